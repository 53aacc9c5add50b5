using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using static EmdsForArcGisPro3.DatabaseServices.SqliteSupportServices;

namespace EmdsForArcGisPro3.DatabaseServices;

public partial class EmdsDataProcessor
{
    public Task<Dictionary<string, object>> RetrieveCDPMetadataByNumbers(
        Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? TaskId, string modelFileName,
        IProgress<string> progress)
    {
        Dictionary<string, object> metadataInfo = new();
        try
        {
            Dictionary<string, object> results = RetrieveCDPMetadataAsync(projectId, spatialReferenceId, provenanceId,
                TaskId, modelFileName, progress).Result;
            metadataInfo.Add("Status", "success");
            foreach (KeyValuePair<string, object> kvp in results)
            {
                metadataInfo.Add(kvp.Key, kvp.Value);
            }
        }
        catch (Exception e)
        {
            System.Diagnostics.Debug.WriteLine(e);
            metadataInfo.Add("ErrorMsg", e.Message);
        }

        return Task.FromResult(metadataInfo);
    }

    public Task<Dictionary<string, object>> RetrieveCDPMetadataAsync(
        Guid ProjectID, Guid? SpatialReferenceID, Guid? ProvenanceID, Guid? TaskID, string modelFileName,
        IProgress<string> progress)
    {
        Dictionary<string, object> metadataInfo = new(StringComparer.OrdinalIgnoreCase);
        if (progress != null)
            UpdateInformation("Getting project info --- 10");
        CheckContext(ProjectID, false);
        foreach (SpatialReference sr in EMDSProject.SpatialReferences)
        {
            if (sr.Id == SpatialReferenceID)
            {
                foreach (Provenance prov in sr.Provenances)
                {
                    if (prov.Id == ProvenanceID)
                    {
                        foreach (TaskDetails wtd in prov.TaskDetails)
                        {
                            if (wtd.Id == TaskID)
                            {
                                try
                                {
                                    if (progress != null)
                                        UpdateInformation("Found cdp metadata --- 60");
                                    MetadataCDP cdpMetadata = Context.MetadataCdps.AsEnumerable()
                                        .Where(c1 => c1.TaskDetailId == wtd.Id).First();
                                    metadataInfo.Add("DisplayFieldName", cdpMetadata.DisplayField);
                                    metadataInfo.Add("ValidationScale",
                                        Convert.ToString(cdpMetadata.ValidationOffScale,
                                            CultureInfo.CurrentCulture));
                                    metadataInfo.Add("ValidationUnknown",
                                        Convert.ToString(cdpMetadata.ValidationUnknown,
                                            CultureInfo.CurrentCulture));
                                    metadataInfo.Add("ValidationUnrated",
                                        Convert.ToString(cdpMetadata.ValidationUnrated,
                                            CultureInfo.CurrentCulture));
                                    string useBorders = "false";
                                    try
                                    {
                                        if (string.IsNullOrEmpty(
                                                Convert.ToString(cdpMetadata.Misc, CultureInfo.CurrentCulture)) ==
                                            false)
                                        {
                                            string[] split =
                                            {
                                                "----"
                                            };
                                            string[] splitB =
                                            {
                                                "---"
                                            };
                                            string[] newParms = Convert
                                                .ToString(cdpMetadata.Misc, CultureInfo.CurrentCulture)
                                                .Split(split, StringSplitOptions.RemoveEmptyEntries);
                                            foreach (string newParm in newParms.Where(newParm =>
                                                         newParm.ToLower().Contains("useborders")))
                                                useBorders = newParm.Split(splitB, StringSplitOptions.RemoveEmptyEntries)[1]
                                                    .Replace('"', ' ').Trim();
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // ignored
                                    }

                                    metadataInfo.Add("UseBorders", useBorders);
                                }
                                catch (Exception e)
                                {
                                    metadataInfo.Add("ErrorMsg", e.Message);
                                }

                                break;
                            }
                        }
                    }
                }
            }
        }

        try
        {
            Context.Database.CloseConnection();
            Context = null;
        }
        catch (Exception)
        {
            // ignored
        }

        if (progress != null)
            UpdateInformation("Done --- 100");
        return Task.FromResult(metadataInfo);
    }

    #region Support methods for shape index

    private static string GenerateShortName(int currentOffset)
    {
        return $"tbl{Convert.ToString(currentOffset, CultureInfo.CurrentCulture)}";
    }

#if !ARCGISPRO
    private static string QuoteSqliteIdentifier(string name)
    {
        return "\"" + name.Replace("\"", "\"\"") + "\"";
    }
#endif

    private static string QuoteSqlServerIdentifier(string name)
    {
        return "[" + name.Replace("]", "]]") + "]";
    }

    #endregion


    public Task<Dictionary<string, object>> CreateViewForJoinAsync(string ViewName, string inputTable,
        string SecondaryTable, string DatabaseName, bool IsSqlServer, bool IsSqlExpress, bool IsSpatialLite,
        bool IsSqlLocalDB, IProgress<string> progress, string UserName = "", string Password = "",
        string ServerName = ".\\", bool Use55OrGreaterSchema = true, bool UseTempViewName = false)
    {
        Dictionary<string, object> response = new()
        {
            {
                "ViewName",
                CreateViewForJoinAsync(ViewName, inputTable, SecondaryTable, DatabaseName, IsSqlServer, IsSqlExpress,
                    IsSpatialLite, IsSqlLocalDB, progress, Use55OrGreaterSchema, UseTempViewName, UserName, Password,
                    ServerName).Result
            }
        };
        return Task.FromResult(response);
    }

    public Task<string> CreateViewForJoinAsync(string ViewName, string inputTable, string SecondaryTable,
        string DatabaseName, bool IsSqlServer, bool IsSqlExpress, bool IsSpatialLite, bool IsSqlLocalDB,
        IProgress<string> progress, bool Use55OrGreaterSchema = true, bool UseTempViewName = false,
        string UserName = "", string Password = "", string ServerName = ".\\")
    {
        if (string.IsNullOrEmpty(ServerName))
            ServerName = ".\\";
        string viewName = string.Empty;
        if (Use55OrGreaterSchema)
        {
        }

        if (IsSpatialLite)
        {
            if (DatabaseName.StartsWith("\\\\", StringComparison.OrdinalIgnoreCase))
                DatabaseName = $"\\\\{DatabaseName}";
            if (progress != null) UpdateInformation("Getting table primary keys --- 10");
            DatabaseName = DatabaseName.Replace(".gdb", ".Sqlite");
            string columnNames = string.Empty;
            string columnNames1 = string.Empty;
            List<string> primaryKeys = RetrieveTablePrimaryKeyAsync(DatabaseName, inputTable, progress).Result;
            string primaryKey1 = primaryKeys[0];
            List<DataColumn> dataColumns = new List<DataColumn>();
            primaryKeys = RetrieveTablePrimaryKeyAsync(DatabaseName, SecondaryTable, progress).Result;
            string primaryKey2 = primaryKeys[0];
            string connectionString1 = ProtoConnectionString.Replace("%INFORMATION%", DatabaseName);
            string connectionString = connectionString1;
            viewName = ViewName.StartsWith("tbl", StringComparison.OrdinalIgnoreCase) ? ViewName : ViewName;
            if (progress != null) UpdateInformation("Retrieve input table --- 20");
            using (SqliteConnection conn = new SqliteConnection(connectionString))
            {
                long maxRows = RetrieveTableRowCountImplAsync(inputTable, DatabaseName, false, false, true, false,
                    progress).Result;
                DataTable sourceFeatureDataTable = RetrieveDataTableAdvAsync(DatabaseName, inputTable, IsSqlServer,
                    IsSqlExpress, IsSpatialLite, IsSqlLocalDB, progress, UserName, Password, ServerName).Result;
                if (progress != null) UpdateInformation("Reading data from database --- 20");
                try
                {
                    if (ColumnExistsAsync(inputTable, DatabaseName, "shapeType", progress).Result == false)
                    {
                        string shapeType = ShapeType(DatabaseName, inputTable);
                        if (string.IsNullOrEmpty(shapeType) || shapeType == "text")
                        {
                        }
                        else
                        {
                            try
                            {
                                using (SqliteCommand deleteCmd =
                                       new SqliteCommand("Alter Table " + QuoteSqliteIdentifier(inputTable) + " Add Column ShapeType varchar(1024)"))
                                {
                                    deleteCmd.Connection = conn;
                                    deleteCmd.ExecuteNonQuery();
                                    deleteCmd.Dispose();
                                }

                                using (SqliteCommand updateCmd =
                                       new SqliteCommand($"Update {QuoteSqliteIdentifier(inputTable)} set ShapeType = @shapeType"))
                                {
                                    updateCmd.Connection = conn;
                                    updateCmd.Parameters.AddWithValue("@shapeType", shapeType);
                                    updateCmd.ExecuteNonQuery();
                                    updateCmd.Dispose();
                                }
                            }
                            catch (Exception e)
                            {
                                System.Diagnostics.Debug.WriteLine("There isn't a view to delete " + e.Message);
                            }
                        }

                        if (progress != null) UpdateInformation("Read data and updated columns --- 50");
                        sourceFeatureDataTable = RetrieveDataTableAdvAsync(
                            DatabaseName,
                            inputTable,
                            IsSqlServer,
                            IsSqlExpress,
                            IsSpatialLite,
                            IsSqlLocalDB,
                            progress,
                            UserName,
                            Password,
                            ServerName).Result;
                        if (progress != null) UpdateInformation("Retrieved all data --- 60");
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine(e.Message);
                }

                if (progress != null) UpdateInformation("Retrieving second table in view --- 65");
                DataTable linkedAttributeDataTable = RetrieveDataTableAdvAsync(DatabaseName, SecondaryTable,
                    IsSqlServer,
                    IsSqlExpress,
                    IsSpatialLite,
                    IsSqlLocalDB,
                    progress,
                    UserName,
                    Password,
                    ServerName).Result;
                if (conn.State != ConnectionState.Open)
                    conn.Open();
                try
                {
                    SqliteCommand delCmd = null;
                    delCmd = new SqliteCommand(
                        "Drop table " + QuoteSqliteIdentifier(ViewName));
                    delCmd.Connection = conn;
                    using (delCmd)
                    {
                        delCmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteLine("There isn't a table to delete " + e.Message);
                }

                string dataType = "System.Int32";
                try
                {
                    primaryKey1 = sourceFeatureDataTable.PrimaryKey[0].ColumnName;
                    dataColumns.Add(sourceFeatureDataTable.PrimaryKey[0]);
                    dataType = sourceFeatureDataTable.PrimaryKey[0].DataType.FullName;
                    primaryKey2 = linkedAttributeDataTable.PrimaryKey[0].ColumnName;
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.Message);
                }

                try
                {
                    List<string> compareColumns = new();
                    foreach (DataColumn dc in sourceFeatureDataTable.Columns)
                    {
                        compareColumns.Add(dc.ColumnName);
                    }

                    foreach (DataColumn dr in linkedAttributeDataTable.Columns)
                    {
                        bool found = false;
                        foreach (string compare in compareColumns)
                            if (compare.ToLower(CultureInfo.CurrentCulture) ==
                                dr.ColumnName.ToLower(CultureInfo.CurrentCulture))
                            {
                                found = true;
                                break;
                            }

                        if (primaryKey2.ToLower(CultureInfo.CurrentCulture) ==
                            dr.ColumnName.ToLower(CultureInfo.CurrentCulture))
                        {
                            columnNames1 += $"{QuoteSqliteIdentifier(SecondaryTable)}.{QuoteSqliteIdentifier(dr.ColumnName)} as {QuoteSqliteIdentifier(SecondaryTable + "_" + dr.ColumnName)}, ";
                        }
                        else
                        {
                            if (found == false)
                            {
                                columnNames1 += $"{QuoteSqliteIdentifier(SecondaryTable)}.{QuoteSqliteIdentifier(dr.ColumnName)} as {QuoteSqliteIdentifier(dr.ColumnName)}, ";
                            }
                            else
                            {
                                columnNames1 +=
                                    $"{QuoteSqliteIdentifier(SecondaryTable)}.{QuoteSqliteIdentifier(dr.ColumnName)} as {QuoteSqliteIdentifier(SecondaryTable + "_" + dr.ColumnName)}, ";
                            }
                        }
                    }

                    columnNames1 = columnNames1.Remove(columnNames1.Length - 2);
                    foreach (string cols in compareColumns)
                    {
                        columnNames += $"{QuoteSqliteIdentifier(inputTable)}.{QuoteSqliteIdentifier(cols)} as {QuoteSqliteIdentifier(cols)}, ";
                    }

                    if (progress != null) UpdateInformation("Merging tables for view --- 80");
                    columnNames = columnNames.Remove(columnNames.Length - 2);
                    //Reset initial variables
                    int offSet = 0;
                    while (offSet < maxRows)
                    {
                        using (SqliteCommand queryContent =
                               new
                                   SqliteCommand(
                                       $"select {columnNames}, {columnNames1} from {QuoteSqliteIdentifier(inputTable)},{QuoteSqliteIdentifier(SecondaryTable)} where {QuoteSqliteIdentifier(inputTable)}.{QuoteSqliteIdentifier(primaryKey1)} = {QuoteSqliteIdentifier(SecondaryTable)}.{QuoteSqliteIdentifier(primaryKey2)} LIMIT 10000 OFFSET {Convert.ToString(offSet, CultureInfo.CurrentCulture)}",
                                       conn))
                        {
                            DataTable dbc =
                                SqliteSupportServices.RetrieveSqliteDataTableAsync(DatabaseName, inputTable,
                                    progress,
                                    queryContent.CommandText, false).Result;
                            try
                            {
                                dbc.PrimaryKey = dataColumns.ToArray();
                            }
                            catch (Exception)
                            {
                                // ignored
                            }

                            dbc.Namespace = "responseItem";
                            if (offSet == 0)
                            {
                                bool result = SqliteSupportServices
                                    .CopyDataTableToSqliteDbAsync(DatabaseName, viewName, dbc, progress, false).Result;
                            }
                            else
                            {
                                string primaryKeyCol =
                                    SqliteSupportServices.RetrievePrimaryKeyAsync(DatabaseName, ViewName, progress)
                                        .Result;
                                bool inserted = SqliteSupportServices.InsertDataIntoSqliteAsync(DatabaseName, viewName,
                                    dbc, primaryKeyCol, progress);
                                Debug.WriteLine(inserted);
                            }

                            queryContent.Dispose();
                        }

                        offSet += 10000;
                    }
                }
                catch (Exception)
                {
                    conn.Close();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    return Task.FromResult(string.Empty);
                }

                conn.Close();
                conn.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                if (progress != null) UpdateInformation("Done --- 100");
            }
        }
        else
        {
            string connectionString;
            if (IsSqlLocalDB)
            {
                FileInfo fi = new FileInfo(DatabaseName);
                string dbLocalName = fi.Name.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty);
                connectionString =
                    $@"Server=(LocalDB)\MSSQLLocalDB;Initial Catalog='{dbLocalName}';Integrated Security=True;Connect Timeout=30";
                bool isAttached = false;
                try
                {
                    SqlConnection connection1 = new SqlConnection(connectionString);
                    connection1.Open();
                    connection1.Close();
                    isAttached = true;
                }
                catch (Exception)
                {
                    // ignored
                }

                if (!isAttached)
                    connectionString =
                        $@"Server=(LocalDB)\MSSQLLocalDB;AttachDbFileName='{DatabaseName}';Integrated Security=True;Connect Timeout=30";
            }
            else if (IsSqlExpress)
            {
                DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty);
                connectionString = string.IsNullOrEmpty(UserName)
                    ? $"Server={ServerName}EMDSSql;Database='{DatabaseName}'; Connect Timeout=120;Integrated Security = true"
                    : $"Server={ServerName}EMDSSql; Database = '{DatabaseName}' ; User Id = {UserName};Password = {Password};";
            }
            else
            {
                DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty);
                connectionString = string.IsNullOrEmpty(UserName)
                    ? $"Server={ServerName};Database='{DatabaseName}'; Connect Timeout=120;Integrated Security=true"
                    : $"Server = {ServerName}; Database = {DatabaseName} ; User Id = {UserName};Password = {Password};";
            }

            SqlConnection conn = new SqlConnection(connectionString);

            //Retrieve our input table
            DataTable inputDataTable = RetrieveDataTableAdvAsync(DatabaseName,
                inputTable,
                IsSqlServer,
                IsSqlExpress,
                IsSpatialLite,
                IsSqlLocalDB,
                progress,
                UserName,
                Password,
                ServerName,
                -1,
                0).Result;

            //Retrieve our secondary table
            DataTable secondaryDataTable = RetrieveDataTableAdvAsync(DatabaseName,
                SecondaryTable,
                IsSqlServer,
                IsSqlExpress,
                IsSpatialLite,
                IsSqlLocalDB,
                progress,
                UserName,
                Password,
                ServerName,
                -1,
                0).Result;

            //Setup columns we are going to remove from the view
            List<string> compareColumns = new();
            foreach (DataColumn dc in inputDataTable.Columns)
            {
                compareColumns.Add(dc.ColumnName);
            }

            for (int i = 0; i < secondaryDataTable.Columns.Count; i++)
            {
                if (secondaryDataTable.Columns[i].ColumnName.ToLower(CultureInfo.CurrentCulture) == "rownum")
                {
                    secondaryDataTable.Columns.Remove(secondaryDataTable.Columns[i]);
                    break;
                }
            }

            if (conn.State != ConnectionState.Open)
                conn.Open();
            try
            {

                //Assemble new columns
                string columnNames = string.Empty;
                int i = 0;
                foreach (DataColumn dr in secondaryDataTable.Columns)
                {
                    if (i > 0)
                    {
                        bool found = false;
                        foreach (string compare in compareColumns)
                            if (compare.ToLower(CultureInfo.CurrentCulture) ==
                                dr.ColumnName.ToLower(CultureInfo.CurrentCulture))
                            {
                                found = true;
                                break;
                            }

                        if (found == false)
                            columnNames += $"{QuoteSqlServerIdentifier(SecondaryTable)}.{QuoteSqlServerIdentifier(dr.ColumnName)}, ";
                    }
                    else
                        i++;
                }

                //Remove trailing comma from columns
                columnNames = columnNames.Remove(columnNames.Length - 2);

                //Create View
                bool passed = true;
                try
                {
                    string comparing = ViewName;
                    if (comparing.ToLower(CultureInfo.CurrentCulture) == ViewName &&
                        ViewName.StartsWith("tbl", StringComparison.OrdinalIgnoreCase))
                    {
                        viewName = ViewName;
                    }
                    else
                    {
                        ViewName = comparing;
                        viewName = IsSqlLocalDB ? ViewName : ViewName;
                    }

                    if (secondaryDataTable.Columns.Contains("origobjectid"))
                    {
                        if (UseTempViewName)
                        {
                            try
                            {
                                SqlCommand cmd = new SqlCommand("Drop VIEW [tempView1]", conn);
                                cmd.ExecuteNonQuery();
                                cmd.Dispose();
                            }
                            catch (Exception)
                            {
                                // ignored
                            }

                            SqlCommand cmd1 = new SqlCommand(
                                $"CREATE VIEW [tempView1] as select {QuoteSqlServerIdentifier(inputTable)}.*, {columnNames} from {QuoteSqlServerIdentifier(inputTable)}, {QuoteSqlServerIdentifier(SecondaryTable)} where {QuoteSqlServerIdentifier(inputTable)}.{QuoteSqlServerIdentifier(inputDataTable.Columns[0].ColumnName)} = {QuoteSqlServerIdentifier(SecondaryTable)}.[origobjectid]",
                                conn);
                            cmd1.ExecuteNonQuery();
                            cmd1.Dispose();
                        }
                        else
                        {
                            SqlCommand cmd = new SqlCommand(
                                $"CREATE VIEW {QuoteSqlServerIdentifier(viewName)} as select {QuoteSqlServerIdentifier(inputTable)}.*, {columnNames} from {QuoteSqlServerIdentifier(inputTable)}, {QuoteSqlServerIdentifier(SecondaryTable)} where {QuoteSqlServerIdentifier(inputTable)}.{QuoteSqlServerIdentifier(inputDataTable.Columns[0].ColumnName)} = {QuoteSqlServerIdentifier(SecondaryTable)}.[origobjectid]",
                                conn);
                            cmd.ExecuteNonQuery();
                            cmd.Dispose();
                        }
                    }
                    else
                    {
                        if (UseTempViewName)
                        {
                            bool viewDeleted = false;
                            try
                            {
                                SqlCommand cmd = new SqlCommand("Drop VIEW [tempView1]", conn);
                                cmd.ExecuteNonQuery();
                                cmd.Dispose();
                                viewDeleted = true;
                            }
                            catch (Exception)
                            {
                                // ignored
                            }

                            if (!viewDeleted)
                            {
                                try
                                {
                                    SqlCommand cmd = new SqlCommand("Drop table [tempView1]", conn);
                                    cmd.ExecuteNonQuery();
                                    cmd.Dispose();
                                }
                                catch (Exception)
                                {
                                    // ignored
                                }
                            }

                            try
                            {
                                SqlCommand cmd1 = new SqlCommand(
                                    $"CREATE VIEW [tempView1] as select {QuoteSqlServerIdentifier(inputTable)}.*, {columnNames} from {QuoteSqlServerIdentifier(inputTable)}, {QuoteSqlServerIdentifier(SecondaryTable)} where {QuoteSqlServerIdentifier(inputTable)}.{QuoteSqlServerIdentifier(inputDataTable.Columns[0].ColumnName)} = {QuoteSqlServerIdentifier(SecondaryTable)}.[objectid]",
                                    conn);
                                cmd1.ExecuteNonQuery();
                                cmd1.Dispose();
                            }
                            catch (Exception e)
                            {
                                Debug.WriteLine("There is in error in create view, tell alex : " + e.Message);
                                passed = false;
                            }
                        }
                        else
                        {
                            SqlCommand cmd = new SqlCommand(
                                $"CREATE VIEW {QuoteSqlServerIdentifier(viewName)} as select {QuoteSqlServerIdentifier(inputTable)}.*, {columnNames} from {QuoteSqlServerIdentifier(inputTable)}, {QuoteSqlServerIdentifier(SecondaryTable)} where {QuoteSqlServerIdentifier(inputTable)}.{QuoteSqlServerIdentifier(inputDataTable.Columns[0].ColumnName)} = {QuoteSqlServerIdentifier(SecondaryTable)}.{QuoteSqlServerIdentifier(inputDataTable.Columns[0].ColumnName)}",
                                conn);
                            cmd.ExecuteNonQuery();
                            cmd.Dispose();
                        }
                    }
                }
                catch (Exception)
                {
                    passed = false;
                }

                try
                {
                    if (passed == false)
                    {
                        columnNames = string.Empty;
                        i = 0;

                        foreach (DataColumn dr in secondaryDataTable.Columns)
                        {
                            if (i > 0)
                                columnNames += $"{QuoteSqlServerIdentifier(SecondaryTable.Replace(" ", "_", StringComparison.OrdinalIgnoreCase))}.{QuoteSqlServerIdentifier(dr.ColumnName)}, ";
                            else
                                i++;
                        }

                        viewName = ViewName;
                        //Remove trailing comma from columns
                        columnNames = columnNames.Remove(columnNames.Length - 2);

                        string query =
                            $"CREATE VIEW {QuoteSqlServerIdentifier(viewName.Replace(" ", "_", StringComparison.OrdinalIgnoreCase))} as select {QuoteSqlServerIdentifier(inputTable.Replace(" ", "_", StringComparison.OrdinalIgnoreCase))}.*, {columnNames} from {QuoteSqlServerIdentifier(inputTable.Replace(" ", "_", StringComparison.OrdinalIgnoreCase))}, {QuoteSqlServerIdentifier(SecondaryTable.Replace(" ", "_", StringComparison.OrdinalIgnoreCase))} where {QuoteSqlServerIdentifier(inputTable.Replace(" ", "_", StringComparison.OrdinalIgnoreCase))}.{QuoteSqlServerIdentifier(inputDataTable.Columns[0].ColumnName)} = {QuoteSqlServerIdentifier(SecondaryTable.Replace(" ", "_", StringComparison.OrdinalIgnoreCase))}.{QuoteSqlServerIdentifier(inputDataTable.Columns[0].ColumnName)}";
                        SqlCommand cmd = new SqlCommand(query, conn);
                        cmd.ExecuteNonQuery();
                        cmd.Dispose();
                    }
                }
                catch (Exception)
                {
                    throw;
                }

                conn.Close();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception)
            {
                conn.Close();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                return Task.FromResult(string.Empty);
            }
        }

        return Task.FromResult(viewName);
    }


    public async Task<Dictionary<string, object>> DeleteProject(Guid projectId, IProgress<string> progress)
    {
        Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            bool success = DeleteSelectedProject(projectId, progress).Result;
            response.Add("Status", Convert.ToString(success, CultureInfo.CurrentCulture));
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
        }

        return response;
    }

    //----------------------------------------------------------------------------
    // DeleteSelectedProject
    //
    // Delete the designated project from the Context database
    //----------------------------------------------------------------------------
    public Task<bool> DeleteSelectedProject(Guid projectID, IProgress<string> progress)
    {
        bool returnValue = true;
        try
        {
            //Delete the project and remove the record from the FDO
            _ = OpenProjectForInfoAsync(projectID, true,
                progress).Result;
            string rootDir = EMDSProjectInfo.GeoDatabaseName;
            string? directory = Path.GetDirectoryName(rootDir);
            Context ??= new EMDSDataContext();
            Context.Projects.Remove(EMDSProjectInfo);
            Context.SaveChanges();
        }
        catch (Exception e)
        {
            returnValue = false;
        }

        return Task.FromResult(returnValue);
    }
}
