/*
 * Moves EMDS result tables between SQL Server (full, Express or LocalDB) databases and
 * Sqlite/Spatialite files, adds columns, counts rows, and reads task lists from the entity
 * context. Several methods build a SQL Server connection string the same way from the flags.
 * LocalDB first tries a catalog named after the file and falls back to attaching the file itself
 * if that open fails. Express joins ServerName directly to "EMDSSql". A non-empty user name
 * switches from integrated security to user id and password. Sqlite connections come from
 * ProtoConnectionString with its %INFORMATION% placeholder replaced by the file path. Many steps
 * catch their own exceptions, so callers learn of failure mostly through Debug output and return
 * values such as false, -1, 0 or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using static EmdsForArcGisPro3.DatabaseServices.SqliteSupportServices;

namespace EmdsForArcGisPro3.DatabaseServices
{
    public partial class EmdsDataProcessor
    {
        /// <summary>
        /// Save the EMDS Provenance Results table to new Sql Server or Sqlite spatial table name
        /// </summary>
        /// <param name="DatabaseName"></param>
        /// <param name="ResultTableName"></param>
        /// <param name="results"></param>
        /// <param name="IsNetweaver"></param>
        /// <param name="IsCDP"></param>
        /// <param name="IsLPA"></param>
        /// <param name="IsSqlServer"></param>
        /// <param name="IsSqlExpress"></param>
        /// <param name="IsSqlLocalDB"></param>
        /// <param name="IsSqlLite"></param>
        /// <param name="progress"></param>
        /// <param name="UserName"></param>
        /// <param name="Password"></param>
        /// <param name="ServerName"></param>
        /// <param name="PrimaryKey"></param>
        /// <param name="IsBig"></param>
        /// <returns></returns>
        public static Task<bool> SaveDataSetAsync(string DatabaseName, string ResultTableName, DataTable results,
            bool IsNetweaver,
            bool IsCDP,
            bool IsLPA,
            bool IsSqlServer,
            bool IsSqlExpress,
            bool IsSqlLocalDB,
            bool IsSqlLite,
            IProgress<string> progress,
            string UserName = "",
            string Password = "",
            string ServerName = @".\",
            string PrimaryKey = @"OBJECTID",
            bool IsBig = false)
        {
            // Stays empty when none of the three SQL Server flags is set; the Sqlite branch below
            // returns before it would be used.
            var sqlConnStr = string.Empty;

            // An empty ServerName falls back to ".\", the local machine, so the Express string
            // becomes ".\EMDSSql".
            if (string.IsNullOrEmpty(ServerName))
            {
                ServerName = @".\";
            }

            // localdb
            if (IsSqlLocalDB)
            {
                // FileInfo is used only to cut the file name out of a full path. For example,
                // "C:\data\Forest.mdf" gives "Forest.mdf", which becomes the catalog name
                // "Forest".
                var fi = new FileInfo(DatabaseName);

                var test = fi.Name.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty);

                sqlConnStr = "Server=(LocalDB)\\MSSQLLocalDB;Initial Catalog='" + test + "';Integrated Security=True;Connect Timeout=30";

                #region check to see if the database is available on the server already

                // Opening and closing a connection to the catalog name shows whether LocalDB
                // already has this database attached. Any failure is swallowed and just leaves
                // success false.
                var success = false;

                try
                {
                    // check if dbname can be connected to with windows account
                    var conn = new SqlConnection(sqlConnStr);
                    conn.Open();
                    conn.Close();
                    success = true;
                }
                catch (Exception)
                {
                }

                if (success == false)
                {
                    // Fallback that attaches the .mdf file by its full path instead of looking up
                    // the catalog by name.
                    sqlConnStr = "Server=(LocalDB)\\MSSQLLocalDB;AttachDbFileName='" + DatabaseName + "';Integrated Security=True;Connect Timeout=30";
                }
                #endregion
            }
            // sql server express
            else if (IsSqlExpress)
            {
                // Express strips both extensions and trims, so "Forest.gdb " becomes "Forest".
                DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty).Trim();

                // ServerName is concatenated with "EMDSSql" with no separator added, so it must
                // end in a backslash. For example, "HOST\" gives the instance "HOST\EMDSSql".
                sqlConnStr = string.IsNullOrEmpty(UserName) ? $@"Server={ServerName}EMDSSql;Database='{DatabaseName}'; Connect Timeout=120;Integrated Security = true" : $@"Server={ServerName}EMDSSql; Database = '{DatabaseName}' ; User Id = {UserName};Password = {Password};";
            }
            // sql server
            else if (IsSqlServer)
            {
                DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty);

                // Full SQL Server uses ServerName exactly as given. The database name loses its
                // extensions but is not trimmed here.
                sqlConnStr = string.IsNullOrEmpty(UserName) ? $@"Server={ServerName};Database='{DatabaseName}'; Connect Timeout=120;Integrated Security=true" : $@"Server = {ServerName}; Database = '{DatabaseName}' ; User Id = {UserName};Password = {Password};";
            }
            // This is a separate if, not part of the else-if chain, so the Sqlite path wins even
            // when a SQL Server flag is also set. The copy is waited on synchronously through
            // .Result, its outcome is discarded, and true is returned. Unlike the SQL Server path,
            // results is not disposed here.
            if (IsSqlLite)
            {
                _ = SqliteSupportServices.CopyDataTableToSqliteDbAsync(DatabaseName, ResultTableName, results, progress, false).Result;

                return Task.FromResult(true);
            }

            var sDataSource = sqlConnStr;

            var conn2 = new SqlConnection(sDataSource);

            // Open is outside any try block, so an unreachable server or a bad connection string
            // surfaces as an exception to the caller rather than as false.
            conn2.Open();

            #region First try to delete the table in the sql server database if it already exists

            // A failed drop (the table does not exist, or there is no permission) is swallowed so
            // that the create step below still runs.
            try
            {
                // Bracket quoting with "]" doubled, so the name a]b is sent as [a]]b].
                var sqlCmd = "Drop Table [" + ResultTableName.Replace("]", "]]") + "]";
                var cmd = new SqlCommand(sqlCmd, conn2);
                cmd.ExecuteNonQuery();
                cmd.Dispose();
            }
            catch (Exception)
            {
                // failed do to no permissions
                conn2.Close();

                // Closing here and again below is harmless, because closing an already closed
                // SqlConnection does nothing.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            conn2.Close();

            // Forces a collection and waits for finalizers, so any pending finalizers of
            // undisposed objects run before the table is recreated.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            #endregion

            // based on if the connection string is localdb,sqlexpress or sql server
            // create the appropraite tables and copy the data over
            if (IsSqlExpress == false)
            {
                // Non-Express servers receive the literal database name "emds", not DatabaseName.
                // Only the Express branch passes the stripped DatabaseName.
                CreateSqlServerTableFromDataTable(results, "emds", ResultTableName, IsNetweaver, IsCDP, IsLPA,
                    IsSqlLocalDB, IsSqlExpress, UserName, Password, ServerName);
            }
            else
            {
                CreateSqlServerTableFromDataTable(results, DatabaseName, ResultTableName, IsNetweaver, IsCDP, IsLPA,
                    IsSqlLocalDB,
                    IsSqlExpress, UserName, Password, ServerName);
            }

            // The DataTable is disposed after a SQL Server save, so the caller must not use
            // results afterwards.
            results.Dispose();

            // All the work above runs synchronously; the returned task is already completed.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Create the updated Output table
        /// </summary>
        /// <param name="DatabaseFileName"></param>
        /// <param name="InputTableName"></param>
        /// <param name="tableNames"></param>
        /// <param name="IsSqlServer"></param>
        /// <param name="IsSqlExpress"></param>
        /// <param name="IsSpatialLite"></param>
        /// <param name="IsSqlLocalDB"></param>
        /// <param name="progress"></param>
        /// <param name="UserName"></param>
        /// <param name="Password"></param>
        /// <param name="ServerName"></param>
        /// <param name="AddNewLookupItem"></param>
        /// <param name="IsNetweaver"></param>
        /// <param name="IsCDP"></param>
        /// <param name="IsLPA"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, object>> CreateOutputTablesAsync(string DatabaseFileName, string InputTableName, string[] tableNames, bool IsSqlServer, bool IsSqlExpress, bool IsSpatialLite, bool IsSqlLocalDB, IProgress<string> progress, string UserName = "", string Password = "", string ServerName = @".\", bool AddNewLookupItem = false, bool IsNetweaver = true, bool IsCDP = false, bool IsLPA = false)
        {
            // Clears the existing-name list before the output table is built.
            SetExistingNames(new List<string>());
            var shapeType = string.Empty;

            #region Drop table first if it already exists

            // Drops any earlier output table, with single quotes in the name doubled. The result
            // is ignored, so a missing table does not stop the method. tableNames must have at
            // least one entry.
            _ = await ExecuteSqlAgainstSqliteAsync(DatabaseFileName, "Drop Table '" + tableNames[0]?.Replace("'", "''") + "'", progress).ConfigureAwait(false);

            #endregion

            #region Determine the data structure of the input provenance results

            var sb = new StringBuilder();

            // get schema of table
            var connString = ProtoConnectionString.Replace(oldValue: "%INFORMATION%", DatabaseFileName);
            // This connection loads the Spatialite extension and is disposed at the end of the
            // method. The statements below go through the helper calls using the file name, not
            // through this connection.
            using var sqlConn = new SqliteConnection(connString);

            sqlConn.Open();

            // Enable extension loading.
            sqlConn.EnableExtensions(enable: true);

            // Load the spatialite extension.
            sqlConn.LoadExtension("mod_spatialite", null);


            // The input table's schema drives both the column list and the primary key choice.
            var schema = await RetrieveSchemaAsync(DatabaseFileName, InputTableName, progress).ConfigureAwait(false);

            var sb2 = new StringBuilder();
            var justFieldNames = new StringBuilder();

            var pkey = string.Empty;

            try
            {
                // PrimaryKey[0] throws when the schema has no key. The exception is only logged,
                // and the empty pkey then defaults to OBJECTID.
                pkey = schema.PrimaryKey[0].ColumnName;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

            if (string.IsNullOrEmpty(pkey))
            {
                pkey = "OBJECTID";
            }

            justFieldNames.Append($"{pkey},");
            justFieldNames.Append("SHAPE,");

            // Builds one column definition per input column in sb2. The geometry column gets its
            // type from ShapeType. The key column is skipped because the create statement adds it
            // itself. Every other column is double-quoted, has spaces replaced by underscores, and
            // is typed from its .NET type name; for example, "Tree Height" of System.Double
            // becomes "\"Tree_Height\" <mapped type>,".
            foreach (DataColumn dr in schema.Columns)
            {
                // The match ignores case and surrounding spaces, so "Shape " or "SHAPE" all count
                // as the geometry column.
                if (Convert.ToString(dr.ColumnName, CultureInfo.CurrentCulture).ToLower(CultureInfo.CurrentCulture).Trim() == "shape")
                {
                    // The geometry column is always written as SHAPE, whatever its original
                    // casing.
                    sb2.Append($"SHAPE {ShapeType(DatabaseFileName, InputTableName)},");
                    justFieldNames.Append($"{Convert.ToString(dr.ColumnName.Replace(oldChar: ' ', newChar: '_'), CultureInfo.CurrentCulture)},");
                    continue;
                }

                // Compares against the lower-cased key name, so the key column is dropped from sb2
                // in any casing.
                if (Convert.ToString(dr.ColumnName, CultureInfo.CurrentCulture).ToLower(CultureInfo.CurrentCulture).Trim() == pkey.ToLower(CultureInfo.CurrentCulture))
                {
                    continue;
                }

                if (Convert.ToString(dr.ColumnName, CultureInfo.CurrentCulture).ToLower(CultureInfo.CurrentCulture).Trim() != "shape")
                {
                    sb2.Append($"\"{Convert.ToString(dr.ColumnName.Replace(' ', '_'), CultureInfo.CurrentCulture)}\" {Convert.ToString(LookupSqlLiteType(dr.DataType.FullName), CultureInfo.CurrentCulture)},");
                }
                else
                {
                    sb2.Append($"SHAPE {shapeType},");
                }

                justFieldNames.Append($"\"{Convert.ToString(dr.ColumnName.Replace(oldChar: ' ', newChar: '_'), CultureInfo.CurrentCulture)}\",");
            }

            // The key goes first as INTEGER PRIMARY KEY, which makes it Sqlite's rowid alias. The
            // table name is double-quoted but not escaped.
            sb.Append($"Create table \"{tableNames[0]}\" ({pkey} INTEGER PRIMARY KEY,");
            sb.Append(sb2);

            var finalstring = sb.ToString();
            // Replaces the trailing comma with ")". For example, "(OBJECTID INTEGER PRIMARY
            // KEY,SHAPE T,\"A\" X," becomes "(OBJECTID INTEGER PRIMARY KEY,SHAPE T,\"A\" X)". If
            // sb2 is empty, the comma removed is the one after PRIMARY KEY.
            finalstring = finalstring.Remove(finalstring.Length - 1) + ")";

            _ = await ExecuteSqlAgainstSqliteAsync(DatabaseFileName, finalstring, progress).ConfigureAwait(false);

            #endregion

            #region Then copy the data from the input table into the output table

            sb = new StringBuilder();
            // SELECT * fills the new table by column position. It lines up only when the input's
            // key column comes first and the other columns follow in schema order. The input table
            // name is inserted unquoted.
            sb.Append($"Insert into \"{tableNames[0]}\" SELECT * from {InputTableName}");


            var finalString = sb.ToString();

            _ = await ExecuteSqlAgainstSqliteAsync(DatabaseFileName, finalString, progress).ConfigureAwait(false);

            #endregion

            // These stay empty if the lookups below fail, and the geometry registration then
            // receives empty values.
            var shapeTypeName = string.Empty;
            var SRID = string.Empty;
            var shapeNameForColumn1 = string.Empty;

            try
            {
                shapeTypeName = ShapeType(DatabaseFileName, InputTableName);
                shapeNameForColumn1 = ShapeName(DatabaseFileName, InputTableName).Trim();
                // Reads the SRID of the input's geometry column. The output is registered with
                // this single SRID.
                SRID = await ExecuteScalarQueryAgainstSqliteAsync(DatabaseFileName, $"SELECT DISTINCT SRID(\"{shapeNameForColumn1}\") as SRID from \"{InputTableName.Trim()}\"").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

            // Spatialite's RecoverGeometryColumn registers the copied column in the geometry
            // metadata with the input's SRID, geometry type and the XY dimension. It must run
            // before the spatial index is created. It is not inside a try block, so a failure here
            // propagates.
            _ = await ExecuteScalarQueryAgainstSqliteAsync(DatabaseFileName, $"select recovergeometrycolumn('{tableNames[0]}','{shapeNameForColumn1}',{SRID},'{shapeTypeName}','XY')").ConfigureAwait(false);


            #region Create spatial indexes tables using SPATIALITE functions
            // Creating the spatial index and refreshing layer statistics is best effort: errors
            // are only logged, and the table name is still returned.
            try
            {
                // The shape column name is read from the new output table here, not from the
                // input.
                var shapeNameForColumn = ShapeName(DatabaseFileName, tableNames[0]).Trim();
                _ = await ExecuteSqlAgainstSqliteAsync(DatabaseFileName, $"select CreateSpatialIndex('{tableNames[0]}','{shapeNameForColumn}')", progress).ConfigureAwait(false);
                _ = await ExecuteSqlAgainstSqliteAsync(DatabaseFileName, $"select UpdateLayerStatistics('{tableNames[0]}','{shapeNameForColumn}')", progress).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            #endregion

            var outputTableName = tableNames[0];

            // The caller receives only the output table name under the key "TableName".
            var results = new Dictionary<string, object>
            {
                { "TableName", outputTableName }
            };
            schema.Dispose();

            return results;
        }

        #region EMDS methods to retrieve Task and Provenances, duplicate tasks

        /// <summary>
        /// Return a list of Tasks and Provenances for the selected assessment
        /// EMDS functionality
        /// </summary>
        /// <param name="ProjectOid"></param>
        /// <param name="AssessmentOid"></param>
        /// <returns></returns>
        public Task<Dictionary<string, object>> RetrieveListOfTasksAndParentsPerAssessmentAsync(string ProjectOid, string AssessmentOid)
        {
            // Guid.Parse throws FormatException on a malformed id before any data is read.
            var projGuid = Guid.Parse(ProjectOid);
            var specGuid = Guid.Parse(AssessmentOid);

            // The context is created lazily and then kept on the instance for later calls.
            Context ??= new EMDSDataContext();
            // Loads every project into memory and then filters by id on the client side.
            var projects = Context.Projects.ToList();

            var results = new Dictionary<string, object>();
            var toReturn = new List<string>();

            // At most the project with the matching id is processed. The inner loops read
            // EMDSProject after CheckContext is called with that id and ForceRenew set.
            foreach (var proj in projects.Where(proj => proj.Id == projGuid))
            {
                CheckContext(projGuid, ForceRenew: true);

                #region Find all exisitng tasks including parents and children for current assessment/spatial reference

                foreach (var assessment in EMDSProject.SpatialReferences.Where(predicate: a => a.Id == specGuid))
                {
                    foreach (var provenance in assessment.Provenances)
                    {
                        // Tasks flagged IsDeleted are excluded from the output.
                        foreach (var task in provenance.TaskDetails.Where(predicate: b => !b.IsDeleted))
                        {
                            // A root task is listed as id------name------assessment
                            // id------assessment name.
                            if (task.ParentTaskID == Guid.Empty)
                            {
                                // tasks with out a parent are listed with their assessment
                                toReturn.Add($@"{task.Id}------{task.TaskDetailName}------{assessment.Id}------{assessment.SpatialReferenceName}");
                                continue;
                            }

                            var parentTaskName1 = string.Empty;
                            // The parent is looked up only within the same provenance, and this
                            // lookup does not skip deleted tasks. If no parent is found, the
                            // parent name stays empty.
                            foreach (var task2 in provenance.TaskDetails.Where(predicate: b => b.Id == task.ParentTaskID))
                            {
                                parentTaskName1 = task2.TaskDetailName;
                                break;
                            }

                            // A child task is listed as id------name------parent id------parent
                            // name.
                            toReturn.Add($@"{task.Id}------{task.TaskDetailName}------{task.ParentTaskID}------{parentTaskName1}");
                        }
                    }
                }

                #endregion
            }

            // Entries are joined with commas; for example,
            // "t1------Root------a1------Area,t2------Sub------t1------Root". A name containing a
            // comma or "------" would split wrongly on the reading side. An empty list gives "".
            results.Add("data", string.Join(separator: ',', toReturn.ToArray()));

            return Task.FromResult(results);
        }

        #endregion
        #region Add new column

        /// <summary>
        /// Add new empty column to the data table that  is empty
        /// Sql Server, Sql Express, Sqlite/Spatialite
        /// </summary>
        /// <param name="DatabaseName"></param>
        /// <param name="DataTableName"></param>
        /// <param name="fieldName"></param>
        /// <param name="FieldType"></param>
        /// <param name="IsSqlServer"></param>
        /// <param name="IsSqlExpress"></param>
        /// <param name="IsSpatiaLite"></param>
        /// <param name="IsSqlLocalDB"></param>
        /// <param name="progress"></param>
        /// <param name="UserName"></param>
        /// <param name="Password"></param>
        /// <param name="ServerName"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, object>> AddNewColumnAsync(string DatabaseName, string DataTableName, string fieldName, string FieldType, bool IsSqlServer, bool IsSqlExpress, bool IsSpatiaLite, bool IsSqlLocalDB, IProgress<string> progress, string UserName = "", string Password = "", string ServerName = @".\")
        {
            var dc = new Dictionary<string, object>();

            // Passes the same arguments in a different order, with the credentials placed before
            // the flags. The bool result is stored as the text "True" or "False".
            var data = await AddNewColumn2Async(DatabaseName, DataTableName, fieldName, FieldType, UserName, Password, ServerName, IsSqlServer, IsSqlExpress, IsSpatiaLite, IsSqlLocalDB, progress).ConfigureAwait(false);

            dc.Add("success", Convert.ToString(data, CultureInfo.CurrentCulture));

            return dc;
        }
        #endregion
        #region Assessment/task methods used in open project and open assessment
        /// <summary>
        /// Used in the CreateResult tool
        /// return the Guid oid of the tasks table of an associated EMDS provenance table
        /// EMDS functionality
        /// </summary>
        /// <param name="DatabaseName"></param>
        /// <param name="ProvenanceOid"></param>
        /// <returns>table prefix in string before '___'</returns>
        public string ReturnProvenanceTablePrefix(string DatabaseName, Guid ProvenanceOid)
        {
            var tablePrefix = string.Empty;

            // Loads all task details and matches their Id against ProvenanceOid.
            Context ??= new EMDSDataContext();
            var tasks = Context.TaskDetails.ToList();
            foreach (var provenance in tasks.Where(provenance => provenance.Id == ProvenanceOid))
            {
                // Emptiness is tested on ResultsAliasTables, but the prefix below is taken from
                // ResultsTables.
                if (string.IsNullOrEmpty(provenance.ResultsAliasTables))
                {
                    return string.Empty;
                }

                var seperator = new string[] { "___" };

                // Returns the text before the first "___"; for example, "P01___Tasks" gives "P01".
                // Because empty entries are removed, "___Tasks" gives "Tasks". An empty
                // ResultsTables yields no entries, and [0] throws.
                tablePrefix = provenance.ResultsTables.Split(seperator, StringSplitOptions.RemoveEmptyEntries)[0];
            }

            // Returns an empty string when no task matches the id. If several tasks match, the
            // last one wins.
            return tablePrefix;
        }

        #endregion
        #region Add New Column

        /// <summary>
        /// Add new column to end of the table with the specified field type
        /// </summary>
        /// <param name="DatabaseName"></param>
        /// <param name="DataTableName"></param>
        /// <param name="fieldName"></param>
        /// <param name="FieldType"></param>
        /// <param name="UserName"></param>
        /// <param name="Password"></param>
        /// <param name="ServerName"></param>
        /// <param name="IsSqlServer"></param>
        /// <param name="IsSqlExpress"></param>
        /// <param name="IsSpatiaLite"></param>
        /// <param name="IsSqlLocalDB"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public async Task<bool> AddNewColumn2Async(string DatabaseName, string DataTableName, string fieldName, string FieldType, string UserName, string Password, string ServerName, bool IsSqlServer, bool IsSqlExpress, bool IsSpatiaLite, bool IsSqlLocalDB, IProgress<string> progress)
        {
            #region sql server ecpress settings
            // Only the SQL Server paths map "double" to numeric(30,6) NULL and "string" to
            // varchar(512) NULL. Any other value is used verbatim as the SQL type. The Spatialite
            // path always uses FieldType unchanged.
            if (IsSpatiaLite == false)
            {
                if (FieldType == "double")
                {
                    FieldType = "numeric(30,6) NULL";
                }

                if (FieldType == "string")
                {
                    FieldType = "varchar(512) NULL";
                }

                var success = false;
                var connectionString = string.Empty;

                // local db
                if (IsSqlLocalDB)
                {
                    // Same probe-then-attach LocalDB logic as SaveDataSetAsync.
                    var fi = new FileInfo(DatabaseName);

                    var test = fi.Name.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty);
                    connectionString = "Server=(LocalDB)\\MSSQLLocalDB;Initial Catalog='" + test + "';Integrated Security=True;Connect Timeout=30";

                    var success2 = false;

                    try
                    {
                        var conn2 = new SqlConnection(connectionString);
                        conn2.Open();
                        conn2.Close();
                        success2 = true;
                    }
                    catch (Exception)
                    {
                    }

                    if (success2 == false)
                    {
                        connectionString = "Server=(LocalDB)\\MSSQLLocalDB;AttachDbFileName='" + DatabaseName + "';Integrated Security=True;Connect Timeout=30";
                    }
                }
                else if (IsSqlExpress)
                {
                    // Express strips only ".mdf" here, not ".gdb" as SaveDataSetAsync does.
                    DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Trim();

                    if (string.IsNullOrEmpty(UserName))
                    {
                        DatabaseName = DatabaseName.Replace(".mdf", string.Empty);

                        connectionString = $@"Server={ServerName}EMDSSql;Database='{DatabaseName}'; Connect Timeout=120;Integrated Security = true";
                    }
                    else
                    {
                        connectionString = $@"Server={ServerName}EMDSSql; Database='{DatabaseName}'; User Id = {UserName};Password = {Password};";
                    }
                }
                else
                {
                    // Full SQL Server uses DatabaseName without stripping any extension.
                    connectionString = string.IsNullOrEmpty(UserName) ? $@"Server={ServerName};Database='{DatabaseName}'; Connect Timeout=120;Integrated Security=true" : $@"Server = {ServerName}; Database='{DatabaseName}'; User Id = {UserName};Password = {Password};";
                }

                var conn = new SqlConnection(connectionString);
                // Open is outside the try block, so connection failures throw instead of returning
                // false.
                conn.Open();

                try
                {
                    // For example, table "Out", field "Area" and type "double" produce "alter
                    // table [Out] ADD  [Area] numeric(30,6) NULL". Brackets in the names are
                    // escaped, but the type text is not.
                    var sqlCmd = $@"alter table [{DataTableName.Replace("]", "]]")}] ADD  [{fieldName.Replace("]", "]]")}] {FieldType}";
                    var cmd = new SqlCommand(sqlCmd, conn);
                    cmd.ExecuteNonQuery();
                    // success turns true only once the ALTER has run; any SQL error is swallowed
                    // and the method returns false.
                    success = true;
                    cmd.Dispose();
                }
                catch (Exception)
                {
                }

                conn.Close();

                GC.Collect();
                GC.WaitForPendingFinalizers();

                return success;
            }

            #endregion

            #region spatiaLite settings
            if (IsSpatiaLite)
            {
                var success = false;


                // get connection string
                var connString = ProtoConnectionString.Replace(oldValue: "%INFORMATION%", DatabaseName);
                var conn = new SqliteConnection(connString);

                // Open is not caught here, so a Sqlite open failure propagates to the caller. The
                // finally block still disposes the connection.
                try
                {
                    conn.Open();

                    try
                    {
                        // Names are single-quoted with embedded quotes doubled, which Sqlite
                        // accepts as identifiers in ALTER TABLE. For example, "alter table 'Out'
                        // ADD COLUMN 'Area' double".
                        var sqlCmd = $@"alter table '{DataTableName.Replace("'", "''")}' ADD COLUMN '{fieldName.Replace("'", "''")}' {FieldType}";
                        await using var cmd = new SqliteCommand(sqlCmd, conn);

                        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                        success = true;

                        cmd.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }

                    conn.Close();
                    conn.Dispose();

                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    GC.Collect();


                    return success;
                }
                finally
                {
                    await conn.DisposeAsync();
                }
            }
            #endregion

            if (progress != null)
            {
                UpdateInformation("Done --- 100");
            }

            return false;
        }

        #endregion
        #region retrieve data statistics

        /// <summary>
        /// get amount of rows in table, used in 'attribute' table view
        /// </summary>
        /// <param name="DataTableName"></param>
        /// <param name="DatabaseName"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, object>> RetrieveTableRowCountAsync(string DataTableName, string DatabaseName, IProgress<string> progress)
        {
            var dc = new Dictionary<string, object>();

            try
            {
                // Fixed flags route the count through the Spatialite path only, with no server
                // credentials. The dictionary holds "RowCount" as text on success, or "ErrorMsg"
                // if the call throws.
                var data = await RetrieveTableRowCountImplAsync(DataTableName, DatabaseName, false, false, true, false, progress).ConfigureAwait(false);

                dc.Add("RowCount", Convert.ToString(data, CultureInfo.CurrentCulture));
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
                dc.Add("ErrorMsg", e.Message);
            }

            return dc;
        }

        /// <summary>
        /// get amount of rows in table, data summaries
        /// </summary>
        /// <param name="DataTableName"></param>
        /// <param name="DatabaseName"></param>
        /// <param name="IsSqlServer"></param>
        /// <param name="IsSqlExpress"></param>
        /// <param name="IsSpatiaLite"></param>
        /// <param name="IsSqlLocalDB"></param>
        /// <param name="progress"></param>
        /// <param name="UserName"></param>
        /// <param name="Password"></param>
        /// <param name="ServerName"></param>
        /// <returns></returns>
        public async Task<long> RetrieveTableRowCountImplAsync(string DataTableName, string DatabaseName, bool IsSqlServer, bool IsSqlExpress, bool IsSpatiaLite, bool IsSqlLocalDB, IProgress<string> progress, string UserName = "", string Password = "", string ServerName = @".\")
        {
            // progress is only tested for null. The message itself goes through UpdateInformation.
            if (progress != null)
            {
                UpdateInformation("Retrieving table row count --- 10");
            }

            if (string.IsNullOrEmpty(ServerName))
            {
                ServerName = @".\";
            }

            var connectionString = string.Empty;

            #region Spatiallite
            if (IsSpatiaLite)
            {
                try
                {
                    // Redirects a geodatabase path to its Sqlite file, so "C:\p\emds.gdb" becomes
                    // "C:\p\emds.Sqlite". The replacement is case-sensitive.
                    DatabaseName = DatabaseName.Replace(".gdb", ".Sqlite");

                    // get connection string
                    var connString = ProtoConnectionString.Replace(oldValue: "%INFORMATION%", DatabaseName);

                    await using var conn = new SqliteConnection(connString);
                    conn.Open();

                    // count stays 0 if the query fails, so a result of 0 does not prove that the
                    // table is empty.
                    long count = 0;

                    try
                    {
                        await using var cmd = new SqliteCommand();

                        try
                        {
                            cmd.Connection = conn;
                            cmd.CommandText = "Select Count(*) As RowTotals from '" + DataTableName.Replace("'", "''") + "'";
                            // Sqlite returns the count as an Int64. It is converted with the
                            // invariant culture.
                            count = Convert.ToInt64(await cmd.ExecuteScalarAsync().ConfigureAwait(false), CultureInfo.InvariantCulture);

                            cmd.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine("Error executing sql command: " + cmd.CommandText + " with the error " + ex.Message);
                            Debug.WriteLine(ex.Message);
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

                    // Returns from inside the try block. If opening fails, the outer catch logs
                    // the error and execution falls through to the SQL Server section below. That
                    // section then runs with an empty connection string, its Open fails and is
                    // caught, and the caller gets -1.
                    return count;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }

                if (progress != null)
                {
                    UpdateInformation("Done --- 100");
                }
            }
            #endregion

            else if (IsSqlLocalDB)
            {
                var fi = new FileInfo(DatabaseName);
                var iname = fi.Name.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty);
                // Any file name ending in emds.gdb or emds.mdf maps to the catalog "emds"; for
                // example, "Project_emds.mdf" gives "emds".
                if (fi.Name.EndsWith("emds.gdb") || fi.Name.EndsWith("emds.mdf"))
                {
                    iname = "emds";
                }

                connectionString = "Server=(LocalDB)\\MSSQLLocalDB;Initial Catalog='" + iname + "';Integrated Security=True;Connect Timeout=30";

                #region VX8 - 1Dec2016 - check if localdb has database attached

                var success = false;

                try
                {
                    var conn = new SqlConnection(connectionString);
                    conn.Open();
                    conn.Close();
                    success = true;
                }
                catch (Exception)
                {
                }


                if (success == false)
                {
                    connectionString = "Server=(LocalDB)\\MSSQLLocalDB;AttachDbFileName='" + DatabaseName + "';Integrated Security=True;Connect Timeout=30";
                }

                #endregion
            }
            else if (IsSqlExpress)
            {
                // Express strips ".mdf" and trims. ".gdb" is kept.
                DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Trim();

                connectionString = string.IsNullOrEmpty(UserName) ? $@"Server={ServerName}EMDSSql;Database='{DatabaseName.Replace(".mdf", string.Empty)}'; Connect Timeout=120;Integrated Security = true" : $@"Server={ServerName}EMDSSql; Database='{DatabaseName.Replace(".mdf", string.Empty)}'; User Id = {UserName};Password = {Password};";
            }
            else
            {
                connectionString = string.IsNullOrEmpty(UserName) ? $@"Server={ServerName};Database='{DatabaseName.Replace(".mdf", string.Empty)}'; Connect Timeout=120;Integrated Security=true" : $@"Server = {ServerName}; Database='{DatabaseName.Replace(".mdf", string.Empty)}'; User Id = {UserName};Password = {Password};";
            }

            // -1 is returned when the connection cannot be opened. A failing count query is only
            // logged, and it also leaves -1.
            long result = -1;

            var conn2 = new SqlConnection(connectionString);
            try
            {
                #region code
                conn2.Open();
                try
                {
                    var cmd = new SqlCommand("Select Count(*) As RowTotals from [" + DataTableName.Replace("]", "]]") + "]", conn2);
                    result = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                    cmd.Dispose();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
                #endregion code
                conn2.Close();
                conn2.Dispose();
            }
            catch (Exception ex)
            {
                // Connection errors are logged with the local time and swallowed.
                Debug.WriteLine("EMDSDataProcessor closing connection " + ex.Message + " at:  " + DateTime.Now.ToLongTimeString());
            }
            return result;
        }
        #endregion

        /// <summary>
        /// Create a blank new Sqlite database. Requires that the location of the database
        /// has been chosen using the file browser control
        /// </summary>
        /// <param name="RootFolder"></param>
        /// <param name="ProjectName"></param>
        /// <param name="includeSpatial"></param>
        /// <returns></returns>
        public bool CreateNewEMDSDatabaseInSqlite(string RootFolder, string ProjectName, bool includeSpatial = false)
        {
            Debug.WriteLine(message: "Create EMDSDatabase");

            var results = false;

            // The name is handled in two ways. If it contains "Sqlite" in any case, the existence
            // check uses the name as given. Then ".Sqlite" (case-sensitive) is removed, spaces
            // become underscores, and ".Sqlite" is added back. For example, "My Proj.Sqlite" is
            // checked as "Root\My Proj.Sqlite" and created as "Root\My_Proj.Sqlite".
            if (ProjectName.Contains(value: "Sqlite", StringComparison.OrdinalIgnoreCase))
            {
                // An existing file counts as success and is left untouched.
                if (File.Exists(RootFolder + "\\" + ProjectName) == false)
                {
                    try
                    {
                        ProjectName = ProjectName.Replace(".Sqlite", string.Empty);

                        // File.Create writes a zero-length file, which Sqlite opens as a new empty
                        // database. Closing the stream releases the handle so the connection below
                        // can open the file.
                        var x = File.Create(RootFolder + "\\" + ProjectName.Replace(oldValue: " ", newValue: "_", StringComparison.OrdinalIgnoreCase) + ".Sqlite");
                        x.Close();

                        results = true;
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("Unable to create data table, please let jordan know : " + ex.Message);

                        results = false;
                    }
                }
                else
                {
                    results = true;
                }
            }
            else
            {
                // Without "Sqlite" in the name, both the check and the creation use the
                // underscored name with ".Sqlite" added; for example, "My Proj" becomes
                // "Root\My_Proj.Sqlite".
                if (File.Exists(RootFolder + "\\" + ProjectName.Replace(oldValue: " ", newValue: "_", StringComparison.OrdinalIgnoreCase) + ".Sqlite") == false)
                {
                    try
                    {
                        var x = File.Create(RootFolder + "\\" + ProjectName.Replace(oldValue: " ", newValue: "_", StringComparison.OrdinalIgnoreCase) + ".Sqlite");
                        x.Close();

                        results = true;
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("Unable to create data table, please let jordan know : " + ex.Message);

                        results = false;
                    }
                }
                else
                {
                    results = true;
                }
            }

            if (includeSpatial == true)
            {
                // Derives the same path as the creation step. The spatial setup runs even when
                // creating the file failed.
                var connString = ProtoConnectionString.Replace(oldValue: "%INFORMATION%", RootFolder + "\\" + ProjectName.Replace(".Sqlite", string.Empty).Replace(oldValue: " ", newValue: "_", StringComparison.OrdinalIgnoreCase) + ".Sqlite");

                using var conn = new SqliteConnection(connString);
                conn.Open();

                // Start a transaction when using transactions.
                try
                {
                    // InitSpatialMetaData runs in one serializable transaction, so a failure rolls
                    // back any metadata tables it had started.
                    using var transaction = conn.BeginTransaction(isolationLevel: IsolationLevel.Serializable);
                    try
                    {
                        conn.EnableExtensions(enable: true);

                        try
                        {
                            // A failure to load the extension is only logged. The
                            // InitSpatialMetaData call then fails because the function is unknown,
                            // and the transaction rolls back.
                            conn.LoadExtension("mod_spatialite", null);
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }

                        var cmd = new SqliteCommand(commandText: "Select InitSpatialMetaData()", conn, transaction);
                        cmd.ExecuteNonQuery();

                        cmd.Dispose();

                        transaction.Commit();

                        transaction.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);

                        transaction?.Rollback();

                        transaction?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Error in EMDSDataProcessor in general CreateNewEMDSDatabaseInSqlite  : " + ex.Message + " at " + DateTime.Now.ToString(CultureInfo.CurrentCulture));
                }

                conn.Close();
                conn.Dispose();

                GC.Collect();
                GC.WaitForPendingFinalizers();

                GC.Collect();

            }

            // The result reflects only whether the file exists or was created, not whether the
            // spatial metadata step succeeded.
            return results;
        }
    }
}
