/*
 * Joins two tables of a project database into one result and reads project administration records,
 * over either a SpatiaLite file or SQL Server (LocalDB, Express or a named server). The join
 * method reads both tables, collects column names, and drops second-table columns whose names
 * already appear in the first. With SQLite it writes a physical table with CREATE TABLE AS SELECT
 * and then updates its geometry; with SQL Server it creates a view and falls back to a second view
 * form when the first fails. The admin method queries four tables in a fixed chain, each query
 * filtered by ids read from the previous result. The schema method wraps one SQLite table read in
 * a dictionary that holds either the data or an error message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using static EmdsForArcGisPro3.DatabaseServices.SqliteSupportServices;

namespace EmdsForArcGisPro3.DatabaseServices
{
    public partial class EmdsDataProcessor
    {
        #region NESCTwo Methods

        

        #region EMDSRecords

        /// <summary>
        /// Picks a backend from the flags, with IsSpatialLite checked first. Returns the name of
        /// the created object: on the SQLite path that is viewName even when creation failed in the
        /// cleanup handler. On the SQL Server path it is viewName on success and string.Empty when
        /// the outer handler runs. Exceptions raised before either try block, such as a missing
        /// primary key or a failed open, propagate to the caller.
        /// </summary>
        public async Task<string> CreateViewForPortfolioJoinAsync(string viewName, string inputTable,
           string secondaryTable, string databaseName, bool IsSqlServer, bool IsSqlExpress, bool IsSpatialLite, bool IsSqlLocalDB, IProgress<string> progress, string UserName = "", string Password = "", string ServerName = @".\",
            bool Use55OrGreaterSchema = true, bool UseTempViewName = false)
        {

            // An empty server name becomes the local default prefix; for Express it is later
            // joined with EMDSSql, so ".\" becomes ".\EMDSSql".
            if (string.IsNullOrEmpty(ServerName)) ServerName = @".\";
            // Holds the return value and stays empty unless a branch assigns it.
            string viewname = string.Empty;
            // First we see if this is a spatialLite Connection
            if (IsSpatialLite)
            {
                // A path that already starts with two backslashes gets two more, so
                // "\\host\share\db.gdb" becomes "\\\\host\share\db.gdb".
                if (databaseName.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase)) databaseName = @"\\" + databaseName;
                viewname = viewName;
                string FieldBuilder2 = string.Empty;
                string FieldBuilder = string.Empty;
                // first we need the primary key of inputTable
                List<string> key_temp = await RetrieveTablePrimaryKeyAsync(databaseName, inputTable, progress).ConfigureAwait(false);
                // ReSharper disable once InconsistentNaming
                string KEY1 = key_temp[0];
                // Indexing element 0 throws ArgumentOutOfRangeException when either helper returns
                // an empty list, and nothing here catches it.
                key_temp = (await RetrieveTablePrimaryKeyAsync(databaseName, secondaryTable, progress).ConfigureAwait(false));
                // ReSharper disable once InconsistentNaming
                string KEY2 = key_temp[0];

                // The key lookups above ran against the original name; from here on the .gdb
                // extension is swapped. Replace is case-sensitive and replaces every occurrence,
                // so "C:\p\proj.gdb" becomes "C:\p\proj.Sqlite".
                databaseName = databaseName.Replace(".gdb", ".Sqlite");
                // ProtoConnectionString carries a %INFORMATION% placeholder that receives the
                // database path.
                string connString = ProtoConnectionString.Replace("%INFORMATION%", databaseName);
                string connectionString = connString;
                // Every log call in this file writes only when DebugDump is false.
                if (!DebugDump) AppendToLog($"Server Side - Inside create view for portfolio join");
                SqliteConnection conn = new SqliteConnection(connectionString);

                // The await using disposes conn at the end of the block, even though both exit
                // paths below also close and dispose it explicitly.
                await using (conn)
                {
                    // Extensions must be enabled before LoadExtension is called. If mod_spatialite
                    // cannot be loaded, the error only goes to debug output and the method carries
                    // on.
                    conn.EnableExtensions(true);
                    try
                    {
                        conn.LoadExtension("mod_spatialite", null);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }

                    if (!DebugDump) AppendToLog($"Server Side - retrieving table1: {inputTable}");
                    if (progress != null) UpdateInformation("Retrieving first table --- 20");
                    // .Result blocks the calling thread until the async read completes. The
                    // trailing 0, 1 arguments match the other SQLite reads in this file.
                    DataTable dt = RetrieveDataTableAdvAsync(databaseName, inputTable, IsSqlServer, IsSqlExpress
                            , IsSpatialLite, IsSqlLocalDB, progress, UserName, Password, ServerName, 0, 1).Result;
                    if (!DebugDump) AppendToLog($"Server Side - retrieved table with {dt.Rows.Count}");
                    // When the input table has no Shape column, the code tries to add a ShapeType
                    // column filled with the detected type. It then re-reads dt so the column list
                    // built below reflects the table as it now stands.
                    try
                    {
                        //check if column Shape is in the table
                        if (!(await ColumnExistsAsync(inputTable, databaseName, @"Shape", progress).ConfigureAwait(false)))
                        {
                            string ShapeTypeTemp = ShapeType(databaseName, inputTable);
                            // The column is added only when ShapeType returns a non-empty value
                            // other than "text"; the re-read at the end of this block happens
                            // either way.
                            if (!string.IsNullOrEmpty(ShapeTypeTemp) && ShapeTypeTemp != "text")
                            {
                                try
                                {
                                    // If ShapeType already exists, ALTER TABLE throws, and the
                                    // UPDATE that follows in the same try is skipped as well.
                                    SqliteCommand cmdCleanUp = new SqliteCommand(@"Alter Table " + inputTable + @" Add Column ShapeType varchar(1024)");
                                    await using (cmdCleanUp)
                                    {
                                        cmdCleanUp.Connection = conn;
                                        cmdCleanUp.ExecuteNonQuery();
                                    }
                                    // Every row receives the same ShapeTypeTemp value.
                                    cmdCleanUp = new SqliteCommand($@"Update '{inputTable}' set ShapeType = '{ShapeTypeTemp}'");
                                    await using (cmdCleanUp)
                                    {
                                        cmdCleanUp.Connection = conn;
                                        cmdCleanUp.ExecuteNonQuery();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Debug.WriteLine(@"There isn't a view to delete " + ex.Message);
                                }
                            }

                            // Re-reading dt makes the ShapeType column added above part of the
                            // first-table field list.
                            dt = RetrieveDataTableAdvAsync(databaseName, inputTable, IsSqlServer, IsSqlExpress
                                , IsSpatialLite, IsSqlLocalDB, progress, UserName, Password, ServerName, 0, 1).Result;
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                        if (!DebugDump) AppendToErrorLog("Server Side - Error retrieving table 1: " + ex.Message);
                    }

                    if (!DebugDump) AppendToLog($"Server Side - Getting Second table: {secondaryTable}");
                    if (progress != null) UpdateInformation("Retrieving table 2 --- 40");
                    DataTable dt2 = RetrieveDataTableAdvAsync(databaseName, secondaryTable,
                        IsSqlServer, IsSqlExpress, IsSpatialLite, IsSqlLocalDB, progress, UserName, Password, ServerName, 0, 1).Result;
                    if (!DebugDump) AppendToLog($"Server Side - Got table 2");
                    // The connection is opened explicitly before the DROP and CREATE statements,
                    // which run on conn directly.
                    if (!(conn.State == ConnectionState.Open)) conn.Open();
                    try
                    {
                        // Drops any existing table named viewName, because the CREATE TABLE below
                        // fails when the name is taken. When nothing exists, the error is written
                        // to debug output only.
                        SqliteCommand cmdCleanUp = new SqliteCommand(@"Drop table " + viewName) { Connection = conn };
                        await using (cmdCleanUp) { cmdCleanUp.ExecuteNonQuery(); };
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(@"There isn't a view to delete " + ex.Message);
                    }

                    try
                    {
                        // Also drops a view named tmpPortfolio1 if present, ignoring failure.
                        SqliteCommand cmdCleanUp = new SqliteCommand(@"Drop view tmpPortfolio1") { Connection = conn };
                        await using (cmdCleanUp) { cmdCleanUp.ExecuteNonQuery(); };
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(@"There isn't a view to delete " + ex.Message);
                    }

                    // Replaces the helper-supplied keys with the first PrimaryKey column of each
                    // DataTable. If dt has no primary key, the exception leaves both keys
                    // unchanged; if only dt2 lacks one, KEY1 is already replaced and KEY2 keeps
                    // the helper value.
                    try
                    {
                        // in some cases the primary key gets messed up
                        KEY1 = dt.PrimaryKey[0].ColumnName;
                        KEY2 = dt2.PrimaryKey[0].ColumnName;

                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }

                    // now figure out all of the fields

                    try
                    {
                        List<string> originalcolumnNames = [];
                        foreach (DataColumn dc1 in dt.Columns)
                            originalcolumnNames.Add(dc1.ColumnName);
                        // i only skips the first dt2 column: it rises to 1 on the first iteration
                        // and never changes afterwards.
                        int i = 0;
                        // Each remaining dt2 column is added only if no dt column matches it
                        // case-insensitively. For example, dt [OBJECTID, Name, Shape] and dt2
                        // [fid, Name, Score] yield "secondary.'Score', ".
                        foreach (DataColumn dc in dt2.Columns)
                            if (i > 0)
                            {
                                bool IsFound = false;
                                //skip duplicate fields
                                foreach (string s in originalcolumnNames)
                                    if (s.ToLower(CultureInfo.CurrentCulture) ==
                                        dc.ColumnName.ToLower(CultureInfo.CurrentCulture))
                                    {
                                        IsFound = true;
                                        break;
                                    }
                                if (!IsFound)
                                    FieldBuilder = $"{FieldBuilder}{secondaryTable}.'{dc.ColumnName}', ";
                            }
                            else i++;

                        // This strips the trailing ", ". If no column survived, Length - 2 is
                        // negative, Remove throws, and the outer handler returns viewname without
                        // creating the table.
                        FieldBuilder = FieldBuilder.Remove(FieldBuilder.Length - 2);
                        // i is not reset, so after a non-empty dt2 it is already 1 and every input
                        // column is listed, including the first: "input.'OBJECTID', input.'Name',
                        // input.'Shape'".
                        foreach (string s in originalcolumnNames)
                            if (i > 0)
                                FieldBuilder2 = $"{FieldBuilder2}{inputTable}.'{s}', ";
                            else i++;

                        FieldBuilder2 = FieldBuilder2.Remove(FieldBuilder2.Length - 2);
                        // An inner join on KEY1 = KEY2 that selects input columns, non-duplicate
                        // secondary columns and the input SHAPE into a new physical table named
                        // viewName.
                        string cmdString = $@"CREATE TABLE ""{viewName}"" as select {FieldBuilder2}, {FieldBuilder}, {inputTable}.'SHAPE'  from {inputTable},{secondaryTable} where {inputTable}.'{KEY1}' = {secondaryTable}.'{KEY2}'";

                        if (progress != null) UpdateInformation("Creating View --- 60");
                        try
                        {
                            SqliteCommand comm1 = new SqliteCommand(cmdString, conn);
                            await using (comm1)
                            {
                                comm1.ExecuteNonQuery();

                                // The SRID is read from the input table's SHAPE column on the open
                                // connection. Together with the input's shape type, it is handed
                                // to UpdateGeometryAsync for the new table.
                                int SRID = 0;
                                SRID = SqliteSupportServices.GetSrid(inputTable, "SHAPE", conn);
                                string ShapeType = SqliteSupportServices.ShapeTypeAsync(databaseName, inputTable, progress)
                                    .Result;
                                await UpdateGeometryAsync(databaseName, viewName, ShapeType,
                                    progress,
                                    SRID).ConfigureAwait(false);
                            };
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the block above (the CREATE, the SRID or shape
                            // lookup, or the geometry update) leads here. The retry selects the
                            // same join without the trailing SHAPE column. If the table was
                            // already created, this CREATE targets an existing name, and its
                            // exception goes to the outer handler.
                            if (!DebugDump) AppendToErrorLog("Server Side - Error creating table the first way with sql: " + cmdString);
                            SqliteCommand comm1 =
                                new SqliteCommand(
                                    $@"CREATE TABLE ""{viewName}"" as select {FieldBuilder2}, {FieldBuilder} from {inputTable},{secondaryTable} where {inputTable}.'{KEY1}' = {secondaryTable}.'{KEY2}'", conn);
                            await using (comm1)
                            {
                                comm1.ExecuteNonQuery();
                                if (!DebugDump) AppendToErrorLog("Server Side - Error creating table the second way with sql: " + comm1.CommandText);
                                Debug.WriteLine("Went second route to create table, because of error: " + ex.Message +
                                                Environment.NewLine);
                            };
                        }
                    }
                    catch (Exception ex)
                    {
                        // The cleanup path for field-list or SQL errors. It returns viewname,
                        // which was set to viewName at the start of this branch.
                        conn.Close();
                        await conn.DisposeAsync();
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        if (!DebugDump) AppendToErrorLog("Server Side - Error with sql, cleaning up: " + ex.Message);
                        return viewname;
                    }
                    if (progress != null) UpdateInformation("Done --- 100");

                    conn.Close();
                    await conn.DisposeAsync();
                    // After disposal, garbage collection is forced and pending finalizers are run
                    // before the method returns.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    if (!DebugDump) AppendToLog("Server Side - Finishing create view for portfolio join");

                };
            }
            else
            {
                // not spatialLite
                string connectionString;
                // LocalDB first tries the database by catalog name derived from the file name, so
                // "C:\db\Portfolio.mdf" becomes "Portfolio". If a test open fails, it falls back
                // to attaching the file at its full path.
                if (IsSqlLocalDB)
                {
                    FileInfo file = new FileInfo(databaseName);
                    string test = file.Name.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty);


                    connectionString =
                        "Server=(LocalDB)\\MSSQLLocalDB;Initial Catalog='" + test +
                        "';Integrated Security=True;Connect Timeout=30";
                    bool success = false;
                    try
                    {
                        SqlConnection conn2 = new SqlConnection(connectionString);
                        conn2.Open();
                        conn2.Close();
                        success = true;
                    }
                    catch (Exception)
                    {
                        // ignored
                    }

                    if (!success)
                        connectionString = "Server=(LocalDB)\\MSSQLLocalDB;AttachDbFileName='" +
                                           databaseName + "';Integrated Security=True;Connect Timeout=30";
                }
                else if (IsSqlExpress)
                {
                    // Extensions are stripped so the database is addressed by name, e.g.
                    // "Portfolio.gdb" becomes "Portfolio". An empty UserName selects integrated
                    // security; otherwise a SQL login is used.
                    databaseName = databaseName.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty);
                    connectionString = string.IsNullOrEmpty(UserName)
            ? $"Server={ServerName}EMDSSql;Database='{databaseName}'; Connect Timeout=120;Integrated Security = true"
            : $@"Server={ServerName}EMDSSql; Database = '{databaseName}' ; User Id = {UserName};Password = {Password};";
                }
                else
                {
                    // Same rules as Express, but ServerName is used as given, without the EMDSSql
                    // instance suffix.
                    databaseName = databaseName.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty);
                    connectionString = string.IsNullOrEmpty(UserName)
            ? $"Server={ServerName};Database='{databaseName}'; Connect Timeout=120;Integrated Security=true"
            : $@"Server = {ServerName}; Database = {databaseName} ; User Id = {UserName};Password = {Password};";
                }

                SqlConnection conn = new SqlConnection(connectionString);
                // For Express and other servers, databaseName was stripped of its extension above,
                // while for LocalDB it is still the full path. These reads pass -1, 0 where the
                // SQLite branch passes 0, 1.
                DataTable dt = RetrieveDataTableAdvAsync(databaseName, inputTable, IsSqlServer, IsSqlExpress , IsSpatialLite, IsSqlLocalDB, progress, UserName ,Password, ServerName , -1, 0).Result;
                DataTable dt2 = RetrieveDataTableAdvAsync(databaseName, secondaryTable, IsSqlServer, IsSqlExpress, IsSpatialLite, IsSqlLocalDB, progress, UserName, Password, ServerName, -1, 0).Result;
                List<string> originalcolumnNames = new();
                foreach (DataColumn dc1 in dt.Columns)
                    originalcolumnNames.Add(dc1.ColumnName);
                //now we will remove the ROWNUM, to avoid later complications
                for (int i = 0; i < dt2.Columns.Count; i++)
                {
                    if (dt2.Columns[i].ColumnName.ToLower(CultureInfo.CurrentCulture) != "rownum") continue;
                    dt2.Columns.Remove(dt2.Columns[i]);
                    break;
                }
                if (!(conn.State == ConnectionState.Open)) conn.Open();
                try
                {
                    string FieldBuilder = string.Empty;
                    int i = 0;
                    // Same duplicate filter as the SQLite branch, but with bracket quoting: first
                    // dt2 column skipped, case-insensitive name matches against dt dropped.
                    foreach (DataColumn dc in dt2.Columns)
                        if (i > 0)
                        {
                            //skip duplicate fields

                            bool IsFound = false;
                            foreach (string s in originalcolumnNames)
                                if (s.ToLower(CultureInfo.CurrentCulture) ==
                                    dc.ColumnName.ToLower(CultureInfo.CurrentCulture))
                                {
                                    IsFound = true;
                                    break;
                                }

                            if (!IsFound)
                                FieldBuilder = FieldBuilder + secondaryTable + ".[" + dc.ColumnName + "], ";
                        }
                        else i++;

                    // An empty list makes Remove throw, which lands in the handler at the end and
                    // returns string.Empty.
                    FieldBuilder = FieldBuilder.Remove(FieldBuilder.Length - 2);


                    // Cleared when the primary CREATE VIEW attempt fails, which triggers the
                    // fallback view further down.
                    bool works = true;
                    try
                    {
                        string newViewName = viewName;
                        // Both branches leave viewname equal to viewName. For example, "tbljoin"
                        // matches the first test, while "tblJoin" lowers to a different string and
                        // takes the else branch, with the same result.
                        if (newViewName.ToLower(CultureInfo.CurrentCulture) == viewName &&
                                   viewName.StartsWith(@"tbl", StringComparison.OrdinalIgnoreCase))
                        {
                            viewname = viewName;
                        }
                        else
                        {
                            viewName = newViewName;
                            viewname = IsSqlLocalDB
                                ? viewName
                                : viewName;
                        }
                        // The join condition depends on dt2's columns: with origobjectid, the
                        // input's first column is matched to it. Otherwise the temp path matches
                        // secondary objectid, and the named path matches the secondary column that
                        // has the input's first column name.
                        if (dt2.Columns.Contains(@"origobjectid"))
                        {
                            // In temp mode the view is created as tempView1, but the method still
                            // returns viewname.
                            if (UseTempViewName)
                            {
                                try
                                {
                                    // An existing tempView1 would make CREATE VIEW fail, so it is
                                    // dropped first, ignoring any error.
                                    SqlCommand comm2 =
                                        new SqlCommand(
                                            "Drop VIEW [tempView1]", conn);
                                    comm2.ExecuteNonQuery();
                                }
                                // ReSharper disable once EmptyGeneralCatchClause
                                catch (Exception)
                                {
                                }
                                SqlCommand comm1 =
                                        new SqlCommand(
                                            @"CREATE VIEW [tempView1] as select " + inputTable + ".*, " +
                                            FieldBuilder + " from " + inputTable + ", " + secondaryTable +
                                            " where " + inputTable + ".[" + dt.Columns[0].ColumnName + "] = " + secondaryTable +
                                            ".[origobjectid]", conn);
                                comm1.ExecuteNonQuery();
                            }
                            else
                            {
                                // Here a failed CREATE VIEW throws to the catch below, which
                                // clears works.
                                SqlCommand comm1 =
                                        new SqlCommand(
                                            "CREATE VIEW [" + viewname + "] as select " + inputTable + ".*, " +
                                            FieldBuilder + " from " + inputTable + ", " + secondaryTable +
                                            " where " + inputTable + ".[" + dt.Columns[0].ColumnName + "] = " + secondaryTable +
                                            ".[origobjectid]", conn);
                                comm1.ExecuteNonQuery();
                            }
                        }
                        else
                        {
                            if (UseTempViewName)
                            {
                                // The name tempView1 may belong to a view or a table. DROP VIEW is
                                // tried first and DROP TABLE only if that failed, so either kind
                                // is cleared.
                                bool DroppedView = false;
                                try
                                {
                                    SqlCommand comm2 =
                                        new SqlCommand(
                                            "Drop VIEW [tempView1]", conn);
                                    comm2.ExecuteNonQuery();
                                    DroppedView = true;
                                }
                                // ReSharper disable once EmptyGeneralCatchClause
                                catch (Exception)
                                {
                                }
                                if (!DroppedView)
                                {
                                    try
                                    {
                                        SqlCommand comm2 =
                                            new SqlCommand(
                                                "Drop table [tempView1]", conn);
                                        comm2.ExecuteNonQuery();
                                    }
                                    // ReSharper disable once EmptyGeneralCatchClause
                                    catch (Exception)
                                    {
                                    }
                                }

                                try
                                {
                                    SqlCommand comm1 =
                                        new SqlCommand(
                                            @"CREATE VIEW [tempView1] as select " + inputTable + ".*, " +
                                            FieldBuilder + " from " + inputTable + ", " + secondaryTable +
                                            " where " + inputTable + ".[" + dt.Columns[0].ColumnName + "] = " +
                                            secondaryTable + ".[objectid]", conn);
                                    comm1.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    // Failure is only written to debug output; clearing works
                                    // sends control to the fallback.
                                    Debug.WriteLine("There is in error in create view, tell jordan : " + ex.Message);
                                    works = false;
                                }
                            }
                            else
                            {
                                SqlCommand comm1 =
                                            new SqlCommand(
                                                "CREATE VIEW [" + viewname + "] as select " + inputTable + ".*, " +
                                                FieldBuilder + " from " + inputTable + ", " + secondaryTable +
                                                " where " + inputTable + ".[" + dt.Columns[0].ColumnName + "] = " +
                                                secondaryTable + ".[" + dt.Columns[0].ColumnName + "]", conn);
                                comm1.ExecuteNonQuery();
                            
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception from the branches above, including the named-view CREATE,
                        // switches to the fallback.
                        works = false;
                    }
                    try
                    {
                        // The fallback rebuilds the field list from every dt2 column after the
                        // first, without the duplicate filter. Spaces in names become underscores,
                        // so "Portfolio Results" becomes "Portfolio_Results". It always creates a
                        // view under viewname, never tempView1, and joins the input's first column
                        // to the same-named secondary column.
                        if (!works)
                        {
                            FieldBuilder = string.Empty;
                            i = 0;
                            foreach (DataColumn dc in dt2.Columns)
                                if (i > 0)
                                    FieldBuilder = FieldBuilder + secondaryTable.Replace(@" ", "_", StringComparison.OrdinalIgnoreCase) + ".[" + dc.ColumnName +
                                                   "], ";
                                else i++;

                            viewname = viewName;
                            FieldBuilder = FieldBuilder.Remove(FieldBuilder.Length - 2);
                            string s = "CREATE VIEW [" + viewname.Replace(" ", "_", StringComparison.OrdinalIgnoreCase) + "] as select " +
                                       inputTable.Replace(" ", "_", StringComparison.OrdinalIgnoreCase) + ".*, " +
                                       FieldBuilder + " from " + inputTable.Replace(" ", "_", StringComparison.OrdinalIgnoreCase) + ", " +
                                       secondaryTable.Replace(" ", "_", StringComparison.OrdinalIgnoreCase) + " where " + inputTable.Replace(" ", "_", StringComparison.OrdinalIgnoreCase) +
                                       ".[" + dt.Columns[0].ColumnName + "] = " + secondaryTable.Replace(" ", "_", StringComparison.OrdinalIgnoreCase) + ".[" + dt.Columns[0].ColumnName + "]";
                            SqlCommand comm1 = new SqlCommand(s, conn);
                            comm1.ExecuteNonQuery();
                        }
                    }
                    catch (Exception)
                    {
                        // A fallback failure is rethrown to the outer handler, which closes the
                        // connection and returns string.Empty.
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
                    return string.Empty;
                }
            }
            return viewname;
        }
        
        /// <summary>
        /// Runs synchronously and returns an already completed task. It reads a project row, then
        /// its spatial references, then provenances of those references, then task details of those
        /// provenances; each query needs ids from the previous table's first column. The resulting
        /// DataSet names the last table TaskDetail, singular.
        /// </summary>
        public Task<DataSet> RetrieveEMDSAdminTablesAsync(long projectID, bool IsSqlServer, bool IsSqlExpress ,bool IsSqlLocalDB, bool IsSpatialLite, string EMDSAdminDirectory,
                string UserName, string Password, string ServerName, IProgress<string> progress)
        {
            DataSet returnVale = new DataSet();
            if (IsSpatialLite)
            {
                // A trailing backslash is added so that "C:\admin" plus the file name becomes
                // "C:\admin\emdsInfo.Sqlite".
                if (!EMDSAdminDirectory.EndsWith(@"\")) EMDSAdminDirectory = EMDSAdminDirectory + @"\";
                string connString = ProtoConnectionString.Replace("%INFORMATION%", EMDSAdminDirectory + "emdsInfo.Sqlite");
                string connectionString = connString;
                SqliteConnection conn = new SqliteConnection(connectionString);
                conn.Open();
                DataTable dt = new DataTable();
                DataTable dt2 = new DataTable();
                DataTable dt3 = new DataTable();
                DataTable dt4 = new DataTable();

                try
                {
                    // The command object only carries the SQL text; each table is read by passing
                    // that text and the database path to the SQLite helper.
                    using (SqliteCommand comm = new SqliteCommand("Select * from [Projects] where [Id] = " +
                                                        Convert.ToString(projectID, CultureInfo.CurrentCulture), conn))
                    {
                        dt = SqliteSupportServices.RetrieveSqliteDataTableAsync(EMDSAdminDirectory + "emdsInfo.Sqlite", "projects", progress,
                            comm.CommandText, false).Result;
                        comm.CommandText = "Select * from [SpatialReferences] where [ProjectId] = " +
                                           Convert.ToString(projectID, CultureInfo.CurrentCulture);
                        dt2 = SqliteSupportServices.RetrieveSqliteDataTableAsync(EMDSAdminDirectory + "emdsInfo.Sqlite", "spatialreferences", progress,
                            comm.CommandText, false).Result;
                        List<Guid> ids = new List<Guid>();
                        // Guid.Parse throws FormatException when a first-column value is not a
                        // GUID.
                        foreach (DataRow dr1 in dt2.Rows)
                            ids.Add(Guid.Parse(dr1[0].ToString()));
                        string idBuilder = string.Empty;
                        foreach (Guid g in ids)
                            idBuilder = idBuilder + "'" + Convert.ToString(g, CultureInfo.CurrentCulture) + "',";
                        // With no spatial references the id list is empty and Remove(-1) throws.
                        // The empty catch below then leaves dt3 and dt4 as new empty tables, while
                        // dt and dt2 keep what was read.
                        idBuilder = idBuilder.Remove(idBuilder.Length - 1);
                        comm.CommandText = "Select * from [Provenances] where [SpatialReferenceId] in (" + idBuilder + ")";
                        dt3 = SqliteSupportServices.RetrieveSqliteDataTableAsync(EMDSAdminDirectory + "emdsInfo.Sqlite", "Provenances", progress,
                            comm.CommandText,false).Result;

                        ids = new List<Guid>();
                        foreach (DataRow dr1 in dt3.Rows)
                            ids.Add(Guid.Parse(dr1[0].ToString()));
                        idBuilder = string.Empty;
                        foreach (Guid g in ids)
                            idBuilder = idBuilder + "'" + Convert.ToString(g, CultureInfo.CurrentCulture) + "',";
                        idBuilder = idBuilder.Remove(idBuilder.Length - 1);
                        comm.CommandText = "Select * from [TaskDetails] where [ProvenanceId] in (" + idBuilder + ")";
                        dt4 = SqliteSupportServices.RetrieveSqliteDataTableAsync(EMDSAdminDirectory + "emdsInfo.Sqlite", "TaskDetails", progress,
                            comm.CommandText, false).Result;
                        comm.Dispose();
                    }
                }
                catch (Exception)
                {
                }
                conn.Close();
                conn.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                // Names are assigned after the try, so a failed lookup still produces the four
                // named tables, empty where a query did not run.
                dt.TableName = "Projects";
                dt2.TableName = "SpatialReferences";
                dt3.TableName = "Provenances";
                dt4.TableName = "TaskDetail";
                returnVale.Tables.Add(dt);
                returnVale.Tables.Add(dt2);
                returnVale.Tables.Add(dt3);
                returnVale.Tables.Add(dt4);

            }
            else
            {
                string connectionString;
                if (IsSqlLocalDB)
                    connectionString =
                        "Server=(LocalDB)\\MSSQLLocalDB;Database=\n        'emdsInfo';Integrated Security=True;Connect Timeout=30";
                else
                    connectionString = IsSqlExpress
            ? string.IsNullOrEmpty(UserName)
                ? $"Server={ServerName}EMDSSql;Database='emdsInfo'; Connect Timeout=120;Integrated Security = true"
                : $@"Server={ServerName}EMDSSql; Database ='emdsInfo'; User Id = {UserName};Password = {Password};"
            : string.IsNullOrEmpty(UserName)
                ? $"Server={ServerName};Database='emdsInfo'; Connect Timeout=120;Integrated Security=true"
                : $@"Server = {ServerName}; Database ='emdsInfo'; User Id = {UserName};Password = {Password};";
                DataTable dt = new DataTable();
                DataTable dt2 = new DataTable();
                DataTable dt3 = new DataTable();
                DataTable dt4 = new DataTable();
                SqlConnection conn = new SqlConnection(connectionString);
                // This branch has no try. Because the method is not async, connection or query
                // errors are thrown directly to the caller rather than returned in a faulted task.
                conn.Open();

                SqlCommand comm = new SqlCommand("Select * from [Projects] where [Id] = " +
                                                 Convert.ToString(projectID, CultureInfo.CurrentCulture), conn);
                SqlDataAdapter adapter = new SqlDataAdapter(comm);

                adapter.Fill(dt);

                comm = new SqlCommand("Select * from [SpatialReferences] where [ProjectId] = " +
                                                 Convert.ToString(projectID, CultureInfo.CurrentCulture), conn);
                adapter = new SqlDataAdapter(comm);
                adapter.Fill(dt2);
                List<Guid> ids = new List<Guid>();
                foreach (DataRow dr1 in dt2.Rows)
                    ids.Add(Guid.Parse(dr1[0].ToString()));
                string idBuilder = string.Empty;
                foreach (Guid g in ids)
                    idBuilder = idBuilder + "'" + Convert.ToString(g, CultureInfo.CurrentCulture) + "',";
                // An empty id list becomes NULL, so "in (NULL)" matches no rows and yields an
                // empty table instead of a syntax error. Two ids produce "'a','b'".
                idBuilder = idBuilder.Length > 0 ? idBuilder.Remove(idBuilder.Length - 1) : "NULL";
                comm = new SqlCommand("Select * from [Provenances] where [SpatialReferenceId] in (" + idBuilder + ")",
                                      conn);
                adapter = new SqlDataAdapter(comm);
                adapter.Fill(dt3);

                ids = new List<Guid>();
                foreach (DataRow dr1 in dt3.Rows)
                    ids.Add(Guid.Parse(dr1[0].ToString()));
                idBuilder = string.Empty;
                foreach (Guid g in ids)
                    idBuilder = idBuilder + "'" + Convert.ToString(g, CultureInfo.CurrentCulture) + "',";
                // Same NULL substitution for the provenance ids feeding the TaskDetails query.
                idBuilder = idBuilder.Length > 0 ? idBuilder.Remove(idBuilder.Length - 1) : "NULL";
                comm = new SqlCommand("Select * from [TaskDetails] where [ProvenanceId] in (" + idBuilder + ")", conn);
                adapter = new SqlDataAdapter(comm);
                adapter.Fill(dt4);


                adapter.Dispose();
                comm.Dispose();
                conn.Close();
                conn.Dispose();
                dt.TableName = "Projects";
                dt2.TableName = "SpatialReferences";
                dt3.TableName = "Provenances";
                dt4.TableName = "TaskDetail";
                returnVale.Tables.Add(dt);
                returnVale.Tables.Add(dt2);
                returnVale.Tables.Add(dt3);
                returnVale.Tables.Add(dt4);
            }
            
            // All work is already done on the calling thread; FromResult only wraps the DataSet.
            return Task.FromResult(returnVale);
        }

        #endregion
        #region Data Manager

        /// <summary>
        /// Reads the table through the SQLite path with the .gdb extension swapped for .Sqlite.
        /// Returns a case-insensitive dictionary holding either "TableData" with the DataTable or
        /// "ErrorMsg" with the exception message, never both, so callers must check which key is
        /// present.
        /// </summary>
        public Task<Dictionary<string, object>> RetrieveTableSchemaAsync(string databaseName, string tableName, IProgress<string> progress)
        {
            Dictionary<string, object> returnVal = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {

                DataTable dt = RetrieveDataTableAdvAsync(databaseName.Replace(@".gdb", ".Sqlite"), tableName, false, false, true, false, progress, string.Empty, string.Empty, string.Empty, 0, 1).Result;
                // A table that comes back without a name gets the name "rSchema".
                if (string.IsNullOrEmpty(dt.TableName)) dt.TableName = "rSchema";

                returnVal.Add("TableData", dt);
            }
            catch (Exception ex)
            {
                
                // Any exception from the read, including one surfaced through .Result, ends up
                // here as a message instead of being thrown.
                returnVal.Add("ErrorMsg", ex.Message);
            }


            return Task.FromResult(returnVal);
        }

        #endregion


        #endregion
    }
}
