/*
 * Reads, pages, deletes, appends to, renumbers and saves tables held either in a SpatiaLite/SQLite
 * file or in SQL Server (LocalDB, a named Express instance, or a given server). Each database
 * method builds its own connection string from the IsSqlLocalDB, IsSqlExpress and SQLite flags,
 * opens its own connections and closes them before returning. Most database errors are written to
 * debug output and swallowed, so callers often get an empty table or a false/true flag rather than
 * an exception. Paged reads depend on RetrieveTableRowCountImplAsync and
 * RetrieveTablePrimaryKeyAsync from elsewhere in the class, and the save methods funnel JSON or
 * DataTable input into the DataTable overload of SaveDataSetAsync. Apart from the JSON
 * SaveDataSetAsync overload, the task-returning methods block on .Result and hand back
 * already-completed tasks.
 */
namespace EmdsForArcGisPro3.DatabaseServices
{
    using Microsoft.Data.Sqlite;
    using Microsoft.Data.SqlClient;
    using Microsoft.EntityFrameworkCore;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    public partial class EmdsDataProcessor
    {
        /// <summary>
        /// Builds and runs a SELECT and returns its rows in a DataTable. IsSpatialLite selects the
        /// SQLite path, where sqlString is completed with the table name; otherwise SQL Server is
        /// used and the query is built here from the table name, the schema and the paging
        /// arguments. startRow of -1 means no paging, and return1Row overrides paging. Progress is
        /// shown through UpdateInformation.
        /// </summary>
        public Task<DataTable> RetrieveDataTableBySqlStringAsync(string DatabaseName, string TableName, string sqlString, bool IsSqlServer, bool IsSqlExpress, bool IsSpatialLite, bool IsSqlLocalDB, IProgress<string> progress, string UserName = "", string Password = "", string ServerName = @".\", long startRow = -1, long endRow = 0, bool return1Row = false, bool sort = false, string sortBy = "", string CustomWhereClause = "")
        {
            // An empty server name falls back to the local default ".\", which the Express branch
            // turns into ".\EMDSSql".
            if (string.IsNullOrEmpty(ServerName))
                ServerName = @".\";

            if (IsSpatialLite)
            {
                // The SQLite file is looked up under the same path with ".gdb" text replaced by
                // ".Sqlite", for example C:\d\Forest.gdb becomes C:\d\Forest.Sqlite.
                DatabaseName = DatabaseName.Replace(".gdb", ".Sqlite");
                // ProtoConnectionString carries a "%INFORMATION%" placeholder that receives the
                // database file path.
                string connetionString = SqliteSupportServices.ProtoConnectionString.Replace("%INFORMATION%", DatabaseName);
                DataTable tblToRet = new DataTable();
                // sqlString must end where a table name belongs, e.g. "Select * from". The name is
                // appended as a single-quoted literal with inner quotes doubled, so my'tbl becomes
                // 'my''tbl'. SQLite accepts a quoted string in that position as a table name.
                var sql = sqlString + " '" + TableName.Replace("'", "''") + "'";
                
                // The clause is appended verbatim, so the caller must supply the WHERE keyword
                // itself.
                if (!string.IsNullOrEmpty(CustomWhereClause))
                    sql += " " + CustomWhereClause;

                if (return1Row) 
                {
                    // OFFSET 1 skips the first row, so this returns the table's second row, or
                    // nothing for a one-row table.
                    sql += " LIMIT 1 OFFSET 1";
                } 
                else
                {                
                    // The limit is the difference of the bounds. For startRow 20 and endRow 50 the
                    // query gets "LIMIT 30 OFFSET 20", i.e. 30 rows after the first 20 are
                    // skipped.
                    if (startRow > -1)
                        sql += " LIMIT " + System.Convert.ToString(endRow - startRow, CultureInfo.CurrentCulture) + " OFFSET " + System.Convert.ToString(startRow, CultureInfo.CurrentCulture);
                }

                // When no paging was requested, tables larger than 10000 rows are capped at their
                // first 10000. The check searches the whole SQL text, so "LIMIT" inside sqlString
                // or the where clause also suppresses the cap. The row count call blocks on
                // .Result.
                if (!sql.Contains("LIMIT", StringComparison.OrdinalIgnoreCase))
                {
                    if (this.RetrieveTableRowCountImplAsync(TableName, DatabaseName, false, false, true, false, progress).Result > 10000)
                        sql += " LIMIT 10000" + " OFFSET " + "0";                    
                }
                
                using (SqliteConnection con = new SqliteConnection(connetionString))
                {
                    con.Open();
                    // Extensions must be enabled before LoadExtension. A missing mod_spatialite is
                    // only logged, so queries that use no spatial functions still run.
                    con.EnableExtensions(true);
                    try
                    {
                        con.LoadExtension("mod_spatialite");
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }

                    // The progress argument only decides whether a message is shown. The text goes
                    // through UpdateInformation, not through progress.Report.
                    if (progress != null)
                        this.UpdateInformation("Retrieving data --- 50");

                    // A failing query is logged and leaves tblToRet with no columns and no rows
                    // instead of throwing.
                    try
                    {
                        using (SqliteCommand myCommand = new SqliteCommand(sql, con))
                        {
                            tblToRet.Load(myCommand.ExecuteReader());
                            myCommand.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }

                    con.Close();
                    con.Dispose();
                }

                // The collect, wait for finalizers, collect sequence runs finalizers of the SQLite
                // objects released above before the method returns.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                if (progress != null)
                    this.UpdateInformation("Done --- 100");

                // All work has already finished synchronously; the table is only wrapped in a
                // completed task.
                return Task.FromResult(tblToRet);
            }
            else
            {
                string connectionString;
                // For LocalDB the catalog name is the file name without ".mdf"/".gdb"
                // (C:\d\Forest.mdf gives 'Forest'). A trial open tests whether that database is
                // already attached. If the open fails, the connection string switches to attaching
                // the file by its full path.
                if (IsSqlLocalDB)
                {
                    var f = new FileInfo(DatabaseName);
                    string databaseName = f.Name.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty);
                    connectionString = $@"Server=(LocalDB)\MSSQLLocalDB;Initial Catalog='{databaseName}';Integrated Security=True;Connect Timeout=30";

                    bool couldConnect = false;
                    try
                    {
                        SqlConnection tmp_con = new SqlConnection(connectionString);
                        tmp_con.Open();
                        tmp_con.Close();
                        couldConnect = true;
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("error with connection: " + ex.Message);
                    }

                    if (!couldConnect)
                        connectionString = $@"Server=(LocalDB)\MSSQLLocalDB;AttachDbFileName='{DatabaseName}';Integrated Security=True;Connect Timeout=30";
                }
                else
                {
                    // ServerName is joined to the instance name without a separator, so it must
                    // end in a backslash, as the default ".\" does. An empty UserName selects
                    // Windows authentication; otherwise a SQL login with Password is used.
                    if (IsSqlExpress)
                    {
                        DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Trim();
                        if (string.IsNullOrEmpty(UserName))
                        {
                            connectionString = $@"Server={ServerName}EMDSSql;Database='{DatabaseName.Replace(".mdf", string.Empty)}'; Connect Timeout=120;Integrated Security = true";
                        }
                        else
                        {
                            connectionString = $"Server={ServerName}EMDSSql; Database = '{DatabaseName.Replace(".mdf", string.Empty)}' ; User Id = {UserName};Password = {Password};";
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(UserName))
                        {
                            connectionString = $@"Server={ServerName};Database='{DatabaseName.Replace(".mdf", string.Empty)}'; Connect Timeout=120;Integrated Security=true";
                        }
                        else
                        {
                            connectionString = $"Server = {ServerName}; Database = '{DatabaseName.Replace(".mdf", string.Empty)}' ; User Id = {UserName};Password = {Password};";
                        }
                    }
                }

                // This connection stays closed here. The branches below open and close it around
                // each use, and SqlDataAdapter.Fill opens and closes a closed connection by
                // itself.
                var dbConnection = new SqlConnection(connectionString);

                // DatabaseName is reduced to a bare catalog name because it prefixes
                // information_schema in the three-part names below. For LocalDB, C:\d\Forest.mdf
                // becomes Forest.
                DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Trim();
                DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Trim();
                if (IsSqlLocalDB)
                    DatabaseName = new FileInfo(DatabaseName).Name.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty);
                string sql = string.Empty;
                // The one-row query lists every column except geometry, geography and varbinary.
                // It numbers rows with ROW_NUMBER over the primary key and keeps rows 1 and 2.
                // This branch has no try/catch, so a schema or key lookup failure propagates to
                // the caller.
                if (return1Row)
                {
                    var sql2 = $"select Column_Name,Data_Type from {DatabaseName}.information_schema.columns where table_name = @tableName";
                    var myCommand2 = new SqlCommand(sql2, dbConnection);
                    myCommand2.Parameters.AddWithValue("@tableName", TableName);
                    var tmpDset2 = new DataSet();
                    var adapte2 = new SqlDataAdapter(myCommand2);
                    adapte2.Fill(tmpDset2);
                    StringBuilder sb = new StringBuilder();
                    foreach (DataRow dr in tmpDset2.Tables[0].Rows)
                    {
                        bool skipCol;
                        // The comparison is exact, matching the lowercase type names that SQL
                        // Server reports in information_schema.
                        switch (Convert.ToString(dr["Data_Type"], CultureInfo.CurrentCulture))
                        {
                            case "geometry":
                            case "geography":
                            case "varbinary":
                                skipCol = true;
                                break;
                            default:
                                skipCol = false;
                                break;
                        }

                        if (skipCol)
                        {
                            continue;
                        }
                        else
                        {
                            // Each kept column is added unbracketed and followed by a comma; the
                            // trailing comma is removed once the list is complete.
                            sb.Append(Convert.ToString($"{dr["Column_Name"]},", CultureInfo.CurrentCulture));
                        }
                    }
                    var fieldNames = sb.ToString();
                    // The first entry returned by RetrieveTablePrimaryKeyAsync orders the
                    // ROW_NUMBER numbering. The call blocks on .Result.
                    var pkField = RetrieveTablePrimaryKeyAsync(DatabaseName, TableName, progress).Result;
                    var pkName = pkField[0];
                    // This drops the trailing comma, e.g. "Name,Area," becomes "Name,Area". At
                    // least one kept column is required; with none the string is empty and
                    // Remove(-1) throws ArgumentOutOfRangeException.
                    fieldNames = fieldNames.Remove(fieldNames.Length - 1);
                    // CustomWhereClause sits inside the inner query, so rows are filtered before
                    // they are numbered. "row between 1 and 2" therefore yields the first two
                    // matching rows in key order. Brackets in the table name are doubled.
                    sql = $"Select {fieldNames} from (Select {fieldNames}, ROW_NUMBER() OVER (Order By {pkName}) as row from [{TableName.Replace("]", "]]")}] {CustomWhereClause}) a where row between 1 and 2";
                    System.Diagnostics.Debug.WriteLine(sql);

                    adapte2.Dispose();
                    myCommand2.Dispose();
                    tmpDset2.Dispose();
                }
                else
                {
                    // An unpaged read on Express gets the filtered column list. Other servers get
                    // "Select *", which includes spatial and binary columns.
                    if (startRow == -1)
                    {
                        if (IsSqlExpress)
                        {
                            // A schema lookup failure here is only logged and leaves sql empty.
                            // The main fill then fails, and the fallback query further down runs
                            // instead.
                            dbConnection.Open();
                            try 
                            {
                            var sql2 = $"select Column_Name,Data_Type from {DatabaseName}.information_schema.columns where table_name = @tableName";
                            var myCommand2 = new SqlCommand(sql2, dbConnection);
                            myCommand2.Parameters.AddWithValue("@tableName", TableName);
                            var tmpDset2 = new DataSet();
                            var adapte2 = new SqlDataAdapter(myCommand2);
                            adapte2.Fill(tmpDset2);
                            StringBuilder sb = new StringBuilder();
                            foreach (DataRow dr in tmpDset2.Tables[0].Rows)
                            {
                                bool skipCol;
                                switch (Convert.ToString(dr["Data_Type"], CultureInfo.CurrentCulture))
                                {
                                    case "geometry":
                                    case "geography":
                                    case "varbinary":
                                        skipCol = true;
                                        break;
                                    default:
                                        skipCol = false;
                                        break;
                                }

                                if (skipCol)
                                {
                                    continue;
                                }
                                else
                                {
                                    sb.Append(Convert.ToString($"{dr["Column_Name"]},", CultureInfo.CurrentCulture));
                                }
                            }

                            var fieldNames = sb.ToString();
                            
                            fieldNames = fieldNames.Remove(fieldNames.Length - 1);
                            sql = $"Select {fieldNames} from [{TableName.Replace("]", "]]")}]";

                            adapte2.Dispose();
                            myCommand2.Dispose();
                            tmpDset2.Dispose();
                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine(ex.Message);
                            }

                            dbConnection.Close();

                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                        }
                        else
                        {
                            // No schema lookup is made here; the bracketed name is the whole query
                            // before the where clause and sort are added below.
                            sql = "Select * from [" + TableName.Replace("]", "]]") + "]";                            
                        }
                    }
                    else
                    {
                        // This is the paged query, built the same way as the one-row query but
                        // numbered between startRow and endRow. Failures are logged and fall
                        // through to the fallback query, as in the Express branch.
                        dbConnection.Open();
                        try 
                        {
                        var sql2 = $"select Column_Name,Data_Type from {DatabaseName}.information_schema.columns where table_name = @tableName";
                        var myCommand2 = new SqlCommand(sql2, dbConnection);
                        myCommand2.Parameters.AddWithValue("@tableName", TableName);
                        var tmpDset2 = new DataSet();
                        var adapte2 = new SqlDataAdapter(myCommand2);
                        adapte2.Fill(tmpDset2);
                        StringBuilder sb = new StringBuilder();
                        foreach (DataRow dr in tmpDset2.Tables[0].Rows)
                        {
                            bool skipCol;
                            switch (Convert.ToString(dr["Data_Type"], CultureInfo.CurrentCulture))
                            {
                                case "geometry":
                                case "geography":
                                case "varbinary":
                                    skipCol = true;
                                    break;
                                default:
                                    skipCol = false;
                                    break;
                            }

                            if (skipCol)
                            {
                                continue;
                            }
                            else
                            {
                                sb.Append(Convert.ToString($"{dr["Column_Name"]},"));
                            }
                        }

                        var fieldNames = sb.ToString();

                        var pkField = RetrieveTablePrimaryKeyAsync(DatabaseName, TableName, progress).Result;

                        var pkName = pkField[0];
                        fieldNames = fieldNames.Remove(fieldNames.Length - 1);

                        // BETWEEN is inclusive and ROW_NUMBER starts at 1. For startRow 20 and
                        // endRow 50 this returns the 31 rows numbered 20 to 50 after
                        // CustomWhereClause is applied.
                        sql = $"Select {fieldNames} from (Select {fieldNames}, ROW_NUMBER() OVER (Order By {pkName} ) as row from [{TableName.Replace("]", "]]")}] {CustomWhereClause}) a where row between {startRow} and {endRow}";
                        System.Diagnostics.Debug.WriteLine(sql);

                        adapte2.Dispose();
                        myCommand2.Dispose();
                        tmpDset2.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }

                        dbConnection.Close();

                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }

                // Only the unpaged query gets the clause here, because the paged and one-row
                // queries already embed it in their inner SELECT.
                if (!string.IsNullOrEmpty(CustomWhereClause) && startRow == -1 && !return1Row)
                    sql += " " + CustomWhereClause;

                // sortBy is appended verbatim to the outer query and must be a valid ORDER BY
                // list.
                if (sort)
                    sql = sql +  " Order By " + sortBy;

                // A table named tmpCDPTable replaces everything built above with its top 1000 rows
                // by PriorityScores, descending. Paging, the where clause and sort are all ignored
                // for it.
                if (TableName == "tmpCDPTable")
                    sql = "Select Top 1000 * from tmpCDPTable Order By PriorityScores DESC";

                var tblToRet = new DataTable();

                SqlCommand myCommand = new SqlCommand(sql, dbConnection);
                try
                {
                    dbConnection.Open();
                    var adapte = new SqlDataAdapter(myCommand);
                    // stillTrying becomes false when the first fill fails, and that triggers
                    // exactly one retry.
                    bool stillTrying = true;
                    try
                    {
                        adapte.Fill(tblToRet);
                    }
                    catch (Exception ex)
                    {
                        stillTrying = false;
                        System.Diagnostics.Debug.WriteLine(ex.Message);
                    }

                    if (!stillTrying)
                    {
                        try
                        {
                            // The retry reads every column from the name with spaces turned into
                            // underscores, e.g. "Stand Data" is read as [Stand_Data]. A fresh
                            // DataTable discards any partial rows, and paging, filter and sort are
                            // dropped.
                            myCommand = new SqlCommand("Select * from [" + TableName.Replace(" ", "_", StringComparison.OrdinalIgnoreCase).Replace("]", "]]") + "]", dbConnection);
                            tblToRet = new DataTable();
                            adapte = new SqlDataAdapter(myCommand);
                            adapte.Fill(tblToRet);
                            adapte.Dispose();
                            myCommand.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine("second retrieve attempt failed: " + ex.Message);
                        }
                    }

                    dbConnection.Close();

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                catch (Exception ex)
                {
                    // This catch mainly covers a failed Open. The method then returns the empty
                    // table, closing the connection first if it was left open.
                    Debug.WriteLine("Trying to open and fill db: " + ex.Message);
                    if (dbConnection.State == ConnectionState.Open)
                    {
                        dbConnection.Close();
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }

                return Task.FromResult(tblToRet);
            }
        }

        /// <summary>
        /// Drops a table by name. In SQLite a failed drop is only logged. In SQL Server a failed
        /// DROP TABLE is followed by an attempt to drop a view of that name. Errors from the drop
        /// statements are swallowed and true is returned, but a failure to open the connection
        /// propagates to the caller.
        /// </summary>
        public bool DeleteTable(string DatabaseName, string TableName, bool IsSqlServer, bool IsSqlExpress, bool IsSqlLocalDB, bool IsSpatialLite, string UserName = "", string Password = "", string ServerName = @".\")
        {
            string connectionString;
            // The SQL Server connection string is built before the store type is checked. The
            // SQLite branch below does not use it.
            if (IsSqlLocalDB)
            {
                var f = new FileInfo(DatabaseName);
                string databaseName = f.Name.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty);
                connectionString = $@"Server=(LocalDB)\MSSQLLocalDB;Initial Catalog='{databaseName}';Integrated Security=True;Connect Timeout=30";
                bool couldConnect = false;
                try
                {
                    SqlConnection tmp_con = new SqlConnection(connectionString);
                    tmp_con.Open();
                    tmp_con.Close();
                    couldConnect = true;
                }
                catch (Exception)
                {
                }

                if (!couldConnect)
                    connectionString = $@"Server=(LocalDB)\MSSQLLocalDB;AttachDbFileName='{DatabaseName}';Integrated Security=True;Connect Timeout=30";
            }
            else
            {
                if (IsSqlExpress)
                {
                    DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Trim();
                    if (string.IsNullOrEmpty(UserName))
                    {
                        connectionString = $@"Server={ServerName}EMDSSql;Database='{DatabaseName}'; Connect Timeout=120;Integrated Security = true";
                    }
                    else
                    {
                        connectionString = $"Server={ServerName}EMDSSql; Database = '{DatabaseName}' ; User Id = {UserName};Password = {Password};";
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(UserName))
                    {
                        connectionString = $@"Server={ServerName};Database='{DatabaseName}'; Connect Timeout=120;Integrated Security=true";
                    }
                    else
                    {
                        connectionString = $"Server = {ServerName}; Database = '{DatabaseName}' ; User Id = {UserName};Password = {Password};";
                    }
                }
            }


            if (IsSpatialLite)
            {
                // A path that starts with two backslashes gets two more, so \\srv\share\a.Sqlite
                // becomes \\\\srv\share\a.Sqlite before it goes into the connection string.
                if (DatabaseName.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
                    DatabaseName = @"\\" + DatabaseName;

                DatabaseName = DatabaseName.Replace(".gdb", ".Sqlite");
                string connetionString = SqliteSupportServices.ProtoConnectionString.Replace("%INFORMATION%", DatabaseName);

                SqliteConnection conn = new SqliteConnection(connetionString);
                conn.Open();
                try
                {
                    // The name is double-quoted with inner quotes doubled, so it may contain
                    // spaces.
                    var sqlDelTable = "Drop table \"" + TableName.Replace("\"", "\"\"") + "\"";
                    SqliteCommand cmdDelTable = new SqliteCommand(sqlDelTable, conn);
                    cmdDelTable.ExecuteNonQuery();
                    cmdDelTable.Dispose();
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
            }
            else
            {
                string connectionStringBg = connectionString;

                var dbConnectionBg = new SqlConnection(connectionStringBg);
                // Open is outside the try, so an unreachable server throws to the caller instead
                // of returning.
                dbConnectionBg.Open();
                bool didDelete;
                try
                {
                    // On success the connection is closed and disposed here, and didDelete = true
                    // skips the view step.
                    var deleteTableCommandBg = new SqlCommand("Drop Table [" + TableName.Replace("]", "]]") + "]", dbConnectionBg);
                    deleteTableCommandBg.ExecuteNonQuery();
                    didDelete = true;
                    dbConnectionBg.Close();
                    deleteTableCommandBg.Dispose();
                    dbConnectionBg.Dispose();

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                catch (Exception)
                {
                    didDelete = false;
                }

                try
                {
                    if (!didDelete)
                    {
                        // The view drop reuses the connection that is still open after the failed
                        // table drop. If it fails too, the connection is only closed.
                        var dropViewCom = new SqlCommand("Drop View [" + TableName.Replace("]", "]]") + "]", dbConnectionBg);
                        dropViewCom.ExecuteNonQuery();
                        dropViewCom.Dispose();
                        dbConnectionBg.Close();

                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }
                catch (Exception)
                {
                    dbConnectionBg.Close();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }

            return true;
        }

        /// <summary>
        /// Appends rows to DestTable and returns false on failure. For SQLite it copies every row
        /// of SourceTable with INSERT ... SELECT *, which matches columns by position, and dt is
        /// not used. For SQL Server it bulk-copies dt, and SourceTable is not used.
        /// </summary>
        public bool AppendDataTable(string DatabaseName, string SourceTable, string DestTable, DataTable dt, bool IsSqlServer, bool IsSqlExpress, bool IsSqlLocalDB, bool IsSqlLite, string UserName = "", string Password = "", string ServerName = @".\")
        {
            string connectionString;
            if (IsSqlLocalDB)
            {
                var f = new FileInfo(DatabaseName);
                string databaseName = f.Name.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty);
                connectionString = $@"Server=(LocalDB)\MSSQLLocalDB;Initial Catalog='{databaseName}';Integrated Security=True;Connect Timeout=30";
                bool didConnect = false;
                try
                {
                    SqlConnection tmp_con = new SqlConnection(connectionString);
                    tmp_con.Open();
                    tmp_con.Close();
                    didConnect = true;
                }
                catch (Exception)
                {
                }

                if (!didConnect)
                    connectionString = $@"Server=(LocalDB)\MSSQLLocalDB;AttachDbFileName='{DatabaseName}';Integrated Security=True;Connect Timeout=30";
            }
            else
            {
                if (IsSqlExpress)
                {
                    DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Trim();
                    if (string.IsNullOrEmpty(UserName))
                    {
                        connectionString = $@"Server={ServerName}EMDSSql;Database='{DatabaseName}'; Connect Timeout=120;Integrated Security = true";
                    }
                    else
                    {
                        connectionString = $"Server={ServerName}EMDSSql; Database = '{DatabaseName}' ; User Id = {UserName};Password = {Password};";
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(UserName))
                    {
                        connectionString = $@"Server={ServerName};Database='{DatabaseName}'; Connect Timeout=120;Integrated Security=true";
                    }
                    else
                    {
                        connectionString = $"Server = {ServerName}; Database = '{DatabaseName}' ; User Id = {UserName};Password = {Password};";
                    }
                }
            }

            // Unlike the read and delete methods, no ".gdb" to ".Sqlite" swap is done, so
            // DatabaseName must already name the SQLite file.
            if (IsSqlLite)
            {
                if (DatabaseName.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
                    DatabaseName = @"\\" + DatabaseName;

                string connetionString = SqliteSupportServices.ProtoConnectionString.Replace("%INFORMATION%", DatabaseName);

                SqliteConnection dbConnection = new SqliteConnection(connetionString);

                dbConnection.Open();

                try
                {
                    // Both names are single-quoted with inner quotes doubled. The two tables need
                    // compatible column counts and order for SELECT * to insert.
                    var appendData = $"Insert into '{DestTable.Replace("'", "''")}' select * from '{SourceTable.Replace("'", "''")}'";
                    SqliteCommand SqliteCommand = new SqliteCommand(appendData, dbConnection);
                    SqliteCommand.ExecuteNonQuery();
                    SqliteCommand.Dispose();
                }
                catch (Exception)
                {
                    dbConnection.Close();
                    dbConnection.Dispose();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    return false;
                }

                dbConnection.Close();
                dbConnection.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                return true;
            }
            else
            {
                string connectionStringBg = connectionString;
                try
                {
                    // KeepIdentity writes dt's identity values instead of server-generated ones,
                    // and KeepNulls keeps nulls instead of column defaults. Without column
                    // mappings, SqlBulkCopy matches dt's columns to the destination by ordinal.
                    var bulkCopy = new SqlBulkCopy(connectionStringBg, SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.KeepNulls)
                    {
                        DestinationTableName = DestTable
                    };

                    bulkCopy.WriteToServer(dt);

                    bulkCopy = null;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Loads the whole table into memory and returns a copy with the last rows' ColumnName
        /// values replaced by numbers. The values run down from EndRange to StartRange + 1, and
        /// nothing is written back to the database. Every existing value must parse as a Guid;
        /// otherwise the error is logged, the connection is closed and the exception is rethrown.
        /// Example: with 5 rows, StartRange 10 and EndRange 13, rows 4, 3 and 2 get 13, 12 and 11,
        /// and rows 0 and 1 keep their values.
        /// </summary>
        public static DataTable UpdateDataTableColumnWithRangeOfNumbers(string DatabaseName, string TableName, string ColumnName, long StartRange, long EndRange, bool IsSqlServer, bool IsSqlExpress, bool IsSqlLocalDB, string UserName = "", string Password = "", string ServerName = @".\")
        {
            string connectionString;
            if (IsSqlLocalDB)
            {
                var f = new FileInfo(DatabaseName);
                // Here the variable holds the whole "Initial Catalog='...';" segment, including
                // its semicolon, which is spliced into the connection string.
                string databaseName = $@"Initial Catalog='{f.Name.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty)}';";

                connectionString = $@"Server=(LocalDB)\MSSQLLocalDB;{databaseName}Integrated Security=True;Connect Timeout=30";
                bool couldConnect = false;
                try
                {
                    SqlConnection tmp_con = new SqlConnection(connectionString);
                    tmp_con.Open();
                    tmp_con.Close();
                    couldConnect = true;
                }
                catch (Exception)
                {
                }

                if (!couldConnect)
                    connectionString = $@"Server=(LocalDB)\MSSQLLocalDB;AttachDbFileName='{DatabaseName}';Integrated Security=True;Connect Timeout=30";
            }
            else
            {
                if (IsSqlExpress)
                {
                    DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Trim();
                    if (string.IsNullOrEmpty(UserName))
                    {
                        connectionString = $@"Server={ServerName}EMDSSql;Database='{DatabaseName}'; Connect Timeout=120;Integrated Security = true";
                    }
                    else
                    {
                        connectionString = $"Server={ServerName}EMDSSql; Database = '{DatabaseName}' ; User Id = {UserName};Password = {Password};";
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(UserName))
                    {
                        connectionString = $@"Server={ServerName};Database='{DatabaseName}'; Connect Timeout=120;Integrated Security=true";
                    }
                    else
                    {
                        connectionString = $"Server = {ServerName}; Database = '{DatabaseName}' ; User Id = {UserName};Password = {Password};";
                    }
                }
            }

            var sql = "Select * from [" + TableName.Replace("]", "]]") + "]";

            var dbConnection = new SqlConnection(connectionString);
            dbConnection.Open();

            var tmpDset = new DataSet();
            try
            {
                SqlCommand myCommand = new SqlCommand(sql, dbConnection);
                SqlDataAdapter adapte = new SqlDataAdapter(myCommand);
                adapte.Fill(tmpDset);
                // The parsed Guids serve only to count the rows and to make a non-Guid value fail
                // early.
                List<Guid> pkGuids = new List<Guid>();
                foreach (DataRow dr in tmpDset.Tables[0].Rows)
                    pkGuids.Add(Guid.Parse(dr[ColumnName].ToString()));

                // The index starts at the last row. EndRange - StartRange must not exceed the row
                // count, or i goes below zero and the row access throws.
                int i = pkGuids.Count - 1;
                for (long dbId = EndRange; dbId > StartRange; dbId--)
                {
                    tmpDset.Tables[0].Rows[i][ColumnName] = dbId;
                    i--;
                }

                adapte.Dispose();
                myCommand.Dispose();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                dbConnection.Close();
                throw;
            }

            dbConnection.Close();

            GC.Collect();
            GC.WaitForPendingFinalizers();

            // Copy returns a table independent of tmpDset, with the changed values as current
            // values.
            return tmpDset.Tables[0].Copy();
        }

        /// <summary>
        /// Saves a DataTable through the DataTable overload of SaveDataSetAsync with a fixed set of
        /// flags. The response gets "Status" = "success" or "ErrorMsg". The call blocks on .Result,
        /// so a failure arrives as an AggregateException, and ErrorMsg holds that wrapper's
        /// message. tblData is disposed in both cases, so callers must not reuse it.
        /// </summary>
        public async Task<Dictionary<string, object>> SaveTable2(string databaseName, string resultsTableName, DataTable tblData, IProgress<string> progress)
        {
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var b = SaveDataSetAsync(databaseName, resultsTableName, tblData, false, false, false, false, false, false, true, progress).Result;
                response.Add("Status", "success");
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
            }

            tblData.Dispose();

            return response;
        }

        public Task<Dictionary<string, object>> SaveTable(string databaseName, string resultsTableName, string actualTableData, IProgress<string> progress)
        {
            // Deserialization is outside the try, so malformed JSON throws to the caller instead
            // of producing an ErrorMsg entry.
            DataTable tblData = JsonConvert.DeserializeObject<DataTable>(actualTableData);

            // The response keys are case-insensitive, so "status" and "Status" find the same
            // entry.
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var b = SaveDataSetAsync(databaseName, resultsTableName, tblData, false, false, false, false, false, false, true, progress).Result;
                response.Add("Status", "success");
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
            }

            tblData.Dispose();

            return Task.FromResult(response);
        }

        /// <summary>
        /// Deserializes the JSON into a DataTable, settles its primary key and awaits the DataTable
        /// overload with Windows authentication on the local default server. If the table already
        /// has a key, its first column replaces the PrimaryKey argument; otherwise the column named
        /// by PrimaryKey (default OBJECTID) becomes the key. The result holds "success" = "true" or
        /// "ErrorMsg" and, unlike SaveTable's, uses case-sensitive keys.
        /// </summary>
        public async Task<Dictionary<string, object>> SaveDataSetAsync(string DatabaseName, string ResultTableName, string resultTable, bool IsNetweaver, bool IsCDP, bool IsLPA, IProgress<string> progress, string PrimaryKey = "OBJECTID", bool IsBig = false)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            try
            {
                DataTable results = JsonConvert.DeserializeObject<DataTable>(resultTable);
                if (results.PrimaryKey.Length > 0)
                    PrimaryKey = results.PrimaryKey[0].ColumnName;
                else
                    results.PrimaryKey = new[] { results.Columns[PrimaryKey] };
                // ConfigureAwait(false) lets the rest of the method resume without returning to
                // the caller's synchronization context.
                await SaveDataSetAsync(DatabaseName, ResultTableName, results, IsNetweaver, IsCDP, IsLPA, false, false, false, true, progress, string.Empty, string.Empty, @".\", PrimaryKey, IsBig).ConfigureAwait(false);

                result.Add("success", "true");
                results.Dispose();
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
                result.Add("ErrorMsg", e.Message);
            }

            return result;
        }
    }
}
