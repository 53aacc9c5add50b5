/*
 * Moves tabular data into SQLite and SQL Server tables and wraps related SQLite operations: shape
 * lookups, inserts, updates, script execution and table existence checks. The batch copier reads a
 * one-row template to create the target table. It then pages through the source table in 10000-row
 * windows, renaming columns with a "cdp__", "nw__" or "lpa__" prefix according to the mode flags,
 * and inserts each batch. The SQL Server path picks one of three connection-string forms,
 * recreates the temporary tables and builds a CREATE TABLE from column types through
 * LookupSqlType, then hands the rows to InsertDataIntoSqlTable, which rounds floating columns and
 * bulk copies them. SQLite connection strings come from ProtoConnectionString by replacing its
 * "%INFORMATION%" placeholder with a file path. Most methods block on async helpers with .Result
 * and catch exceptions instead of throwing, reporting through Debug output, the logs, or a
 * dictionary holding "success", "Status" or "ErrorMsg".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using static EmdsForArcGisPro3.DatabaseServices.SqliteSupportServices;


namespace EmdsForArcGisPro3.DatabaseServices;

public partial class EmdsDataProcessor
{
    /// <summary>
    /// Handles creation of slite table from an existing sqlite table in batches, including large tables, and tables that are deemed special from a netweaver, prioritization,
    /// perspectives.
    /// </summary>
    /// <param name="OriginalTableName"></param>
    /// <param name="TableName"></param>
    /// <param name="DatabaseFileName"></param>
    /// <param name="IsNetweaver"></param>
    /// <param name="IsPrioritization"></param>
    /// <param name="IsLPA"></param>
    /// <param name="PrimaryKey"></param>
    /// <param name="RowCount"></param>
    /// <param name="progress"></param>
    public Task<DataTable> CreateSqlLiteTableFromLargeDataTableAsync(string OriginalTableName, string TableName, string DatabaseFileName, bool IsNetweaver,
        bool IsPrioritization, bool IsLPA, string PrimaryKey, long RowCount, IProgress<string> progress)
    {
        // Holds the result. It is replaced by a copy of each batch in turn, so it ends as the last
        // batch copied, or stays empty when no batch succeeds or RowCount is zero or less.
        var lclTable = new DataTable();             
        if (DatabaseFileName.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase))
            DatabaseFileName = @"\\" + DatabaseFileName;

        // Appends ".Sqlite" unless the name already ends in "sqlite" in any casing; for example
        // "Plan" becomes "Plan.Sqlite", while "Plan.sqlite" is left alone.
        if (!DatabaseFileName.ToLower(CultureInfo.CurrentCulture).EndsWith("Sqlite", StringComparison.OrdinalIgnoreCase))
            DatabaseFileName += ".Sqlite";
        // A file that does not yet exist is passed to CreateNewEMDSDatabaseInSqlite, with the
        // target table name, before any connection to it is opened.
        if (!File.Exists(DatabaseFileName))
            CreateNewEMDSDatabaseInSqlite(DatabaseFileName, TableName);   
        
        try
        {
            // The file path replaces the "%INFORMATION%" placeholder in the shared
            // ProtoConnectionString template, the same substitution that ExecuteSqlScript and
            // TableExists use.
            var connectionString = ProtoConnectionString.Replace("%INFORMATION%", DatabaseFileName);
            var sqlCmd = string.Empty;
            var columnNameToFind = string.Empty;

            var limitDataTable = new DataTable();
            // This first read, with the bounds -1 and 1, is replaced on every loop pass. It
            // survives to the final Dispose only when RowCount is zero or less.
            limitDataTable = RetrieveDataTableAdvAsync(DatabaseFileName, OriginalTableName,
                false, false, true, false, progress, string.Empty, string.Empty, string.Empty,
                -1, 1, true).Result;
            
            // One connection serves all batches; it is closed and reopened before each insert
            // below.
            using (var conn = new SqliteConnection(connectionString))
            {
                conn.Open();
                try
                {
                    // Reading the row with rowid 1 gives a table with the source schema. Its first
                    // column becomes the key column that every batch compares names against. An
                    // exception here, such as indexing a table with no columns, is swallowed by
                    // the surrounding catch, and then no batch is copied.
                    var templateTable = SqliteSupportServices.RetrieveSqliteDataTableAsync(DatabaseFileName, OriginalTableName, progress,
                        $"Select * from {OriginalTableName} where rowid = 1").Result;
                    columnNameToFind = templateTable.Columns[0].ColumnName;
                    
                    try
                    {
                        // Emptying the rows keeps only the schema, so the copy below creates
                        // TableName with the template's columns and no data; the rows arrive
                        // later, batch by batch.
                        templateTable.Rows.Clear();
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine(e.Message);
                    }   
                    // .Result blocks until the copy returns, so the target table is in place
                    // before the first batch looks up its primary key.
                    _ = SqliteSupportServices.CopyDataTableToSqliteDbAsync(DatabaseFileName, TableName,
                        templateTable, progress, false).Result;
                    sqlCmd = $"Select * from '" + TableName + "'";
                    // Each pass requests the bounds i and i+9999. With RowCount 25000 the loop
                    // runs for i = 0, 10000 and 20000, asking for 0-9999, 10000-19999 and
                    // 20000-29999.
                    for (long i = 0; i < RowCount; i+=10000)
                    {
                       
                        limitDataTable = RetrieveDataTableAdvAsync(DatabaseFileName, OriginalTableName,
                            false, false, true, false, progress, string.Empty, string.Empty, string.Empty,
                            i, i+9999, true).Result;
                        
                        using var cmd = new SqliteCommand(sqlCmd, conn);

                        // Clone copies the template's columns without rows, so every batch starts
                        // from an empty table with the target schema.
                        var dt2 = templateTable.Clone();
                        foreach (DataRow dataRow in limitDataTable.Rows)
                        {
                            var rowNew = dt2.NewRow();
                            foreach (DataColumn dt2Column in limitDataTable.Columns)
                            {
                                // Writing to a column name that dt2 lacks throws. The empty catch
                                // leaves that cell unset, and the remaining columns of the row are
                                // still copied.
                                try
                                {

                            
                                    // In prioritization mode the key column is matched ignoring
                                    // case, with spaces turned into underscores, so a source
                                    // "Stand Id" matches a key "stand_id". Every other column is
                                    // written to "cdp__" plus its name, with no check for an
                                    // existing prefix.
                                    if (IsPrioritization)
                                    {
                                        if (dt2Column.ColumnName.ToLower(CultureInfo.CurrentCulture)
                                                .Replace(" ", "_", StringComparison.OrdinalIgnoreCase)
                                            == columnNameToFind.ToLower(CultureInfo.CurrentCulture)
                                                .Replace(" ", "_", StringComparison.OrdinalIgnoreCase))
                                            rowNew[dt2Column.ColumnName] = dataRow[dt2Column.ColumnName];
                                        else
                                            rowNew["cdp__" + dt2Column.ColumnName] = dataRow[dt2Column.ColumnName];
                                    }
                                    else if (IsNetweaver)
                                    {
                                        // Network mode matches the key column ignoring case, but
                                        // without the space-to-underscore step used for
                                        // prioritization; the key keeps its own name.
                                        if (dt2Column.ColumnName.ToLower(CultureInfo.CurrentCulture)
                                            == columnNameToFind.ToLower(CultureInfo.CurrentCulture))
                                        {
                                            rowNew[dt2Column.ColumnName] = dataRow[dt2Column.ColumnName];
                                        }
                                        else
                                        {
                                            // This prefix test is case-sensitive: "nw__score"
                                            // keeps its name, while "score" is written to
                                            // "nw__score".
                                            if (!dt2Column.ColumnName.StartsWith("nw__"))
                                            {
                                                rowNew["nw__" + dt2Column.ColumnName] =
                                                    dataRow[dt2Column.ColumnName];
                                            }
                                            else
                                            {
                                                rowNew[dt2Column.ColumnName] = dataRow[dt2Column.ColumnName];
                                            }
                                        }
                                    }
                                    else if (IsLPA)
                                    {
                                        // LPA mode matches the key column the same way as network
                                        // mode, ignoring case, and copies it under its own name.
                                        if (dt2Column.ColumnName.ToLower(CultureInfo.CurrentCulture)
                                            == columnNameToFind.ToLower(CultureInfo.CurrentCulture))
                                        {
                                            rowNew[dt2Column.ColumnName] = dataRow[dt2Column.ColumnName];
                                        }
                                        else
                                        {
                                            // Same rule with "lpa__": "area" is written to
                                            // "lpa__area" and "lpa__area" is kept, so an already
                                            // prefixed lowercase name is not prefixed again.
                                            if (!dt2Column.ColumnName.StartsWith("lpa__"))
                                            {
                                                rowNew["lpa__" + dt2Column.ColumnName] =
                                                    dataRow[dt2Column.ColumnName];
                                            }
                                            else
                                            {
                                                rowNew[dt2Column.ColumnName] = dataRow[dt2Column.ColumnName];
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // With no mode flag set, columns are copied under their
                                        // own names.
                                        rowNew[dt2Column.ColumnName] = dataRow[dt2Column.ColumnName];
                                    }

                                }
                                catch (Exception)
                                {
                                }
                            }
                        
                            // The row is added even if some of its cells failed to copy.
                            dt2.Rows.Add(rowNew);
                        }
                        
                        conn.Close();

                        conn.Open();
                        try
                        {
                            // The target table's primary key is looked up again for every batch
                            // and passed to the insert helper along with the batch rows.
                            var primaryKey = SqliteSupportServices.RetrievePrimaryKeyAsync( DatabaseFileName, TableName, progress).Result;

                            SqliteSupportServices.InsertDataIntoSqliteAsync(DatabaseFileName, TableName, dt2,
                                primaryKey, progress);
                            
                            // A forced collection after each batch lets the tables from the
                            // previous batch be reclaimed before the next 10000 rows are read.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            // Copy detaches the result from dt2, and each successful batch
                            // overwrites the previous one here.
                            lclTable = dt2.Copy();
                        }
                        catch (Exception ex)
                        {
                            // A failed batch is only logged, and the loop moves on to the next
                            // window.
                            Debug.WriteLine("Failed updating database for : " + ex.Message + " InnerTrace = " +
                                            ex.StackTrace);
                        }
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
            }
            limitDataTable.Dispose();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        catch (Exception e)
        {
            Debug.WriteLine(e.Message);
        }
        // All the work has already run on the calling thread, so the task is returned already
        // completed.
        return Task.FromResult(lclTable);
    }

    /// <summary>
    /// Handles creation of slite table from sql server data table, including large tables, and tables that are deemed special from a netweaver, prioritization,
    /// perspectives.
    /// </summary>
    /// <param name="dt"></param>
    /// <param name="TableName"></param>
    /// <param name="DatabaseFileName"></param>
    /// <param name="IsNetweaver"></param>
    /// <param name="IsPrioritization"></param>
    /// <param name="IsLPA"></param>
    /// <param name="PrimaryKey"></param>
    /// <param name="IsLargeTable"></param>
    /// <param name="progress"></param>
    public static Task<DataTable> CreateSqlLiteTableFromDataTableAsync(DataTable dt, string TableName, string DatabaseFileName,
        bool IsNetweaver, bool IsPrioritization, bool IsLPA, string PrimaryKey, bool IsLargeTable, IProgress<string> progress)
    {
        var lclTable = new DataTable();
        try
        {
            if (!IsLargeTable)
                _ = SqliteSupportServices.CopyDataTableToSqliteDbAsync ( DatabaseFileName, TableName, dt, progress).Result;
            else
                _ = SqliteSupportServices.CopyDataTableToSqliteDbAsync(DatabaseFileName, TableName, dt, progress).Result;
            // The returned table is the empty one created above on both the success and the
            // failure path, so it does not show whether the copy worked.
            return Task.FromResult(lclTable);
        }
        catch (Exception e)
        {
            // A failed copy is only written to Debug output.
            Debug.WriteLine(e.Message);
        }

        return Task.FromResult(lclTable);
    }

    /// <summary>
    /// Builds and runs a SQLite CREATE TABLE for dt on an open connection. The first column becomes
    /// an integer primary key, and the other columns get the mode prefix and a type from
    /// LookupSqlLiteType. The statement text and key column name come back through the out
    /// parameters even when execution fails, since both are assigned before the try.
    /// </summary>
    private static void CreateSqliteTable(DataTable dt, string TableName,
        bool IsNetweaver, bool IsPrioritization, bool IsLPA, string PrimaryKey, out string sqlCmd, out string columnNameToFind, SqliteConnection conn)
    {
        if (string.IsNullOrEmpty(PrimaryKey))
        {
            var PKFound = false;
            if (dt.PrimaryKey.Length > 0)
            {
                try
                {
                    columnNameToFind = dt.PrimaryKey[0].ColumnName;
                    PKFound = true;
                }
                catch (Exception)
                {
                    try
                    {
                        columnNameToFind = dt.Columns[0].ColumnName;
                        PKFound = true;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        // Prioritization keys are a plain INTEGER PRIMARY KEY. The other modes add NOT NULL and
        // AUTOINCREMENT, with which SQLite does not reuse the key values of deleted rows.
        if (IsPrioritization)
        {
            columnNameToFind = dt.Columns[0].ColumnName;
            sqlCmd = $"Create Table '{TableName}' ('{columnNameToFind}'  INTEGER PRIMARY KEY ASC,";
        }
        else
        {
            columnNameToFind = dt.Columns[0].ColumnName;
            sqlCmd = $"Create Table '{TableName}' ('{columnNameToFind}'  INTEGER NOT NULL PRIMARY KEY ASC AUTOINCREMENT,";
        }

        try
        {
            foreach (DataColumn column in dt.Columns)
            {
                // The key column is already declared in the header, so it is skipped here to avoid
                // defining it twice.
                if (column.ColumnName == columnNameToFind) continue;

                // Prefix checks here ignore case: "NW__x" and "nw__x" keep their names, while "x"
                // becomes "nw__x".
                if (IsNetweaver)
                {
                    if (column.ColumnName.StartsWith("nw__", StringComparison.OrdinalIgnoreCase))
                        sqlCmd += $"'{column.ColumnName}'  {LookupSqlLiteType(column.DataType.FullName!)}, ";
                    else
                        sqlCmd += $"'nw__{column.ColumnName}'  {LookupSqlLiteType(column.DataType.FullName!)}, ";
                }
                else if (IsPrioritization)
                {
                    if (column.ColumnName.StartsWith("cdp__", StringComparison.OrdinalIgnoreCase))
                        sqlCmd += $"'{column.ColumnName}'  {LookupSqlLiteType(column.DataType.FullName!)}, ";
                    else
                        sqlCmd += $"'cdp__{column.ColumnName}'  {LookupSqlLiteType(column.DataType.FullName!)}, ";
                }
                else if (IsLPA)
                {
                    if (column.ColumnName.StartsWith("lpa__", StringComparison.OrdinalIgnoreCase))
                        sqlCmd += $"'{column.ColumnName}'  {LookupSqlLiteType(column.DataType.FullName!)}, ";
                    else
                        sqlCmd += $"'lpa__{column.ColumnName}'  {LookupSqlLiteType(column.DataType.FullName!)}, ";
                }
                else
                {
                    sqlCmd += $"'{column.ColumnName}'  {LookupSqlLiteType(column.DataType.FullName!)}, ";
                }
            }
            // Each column adds "type, ", so the text ends in ", ". Removing one character at
            // Length-2 drops that comma, and ")" closes the list, so "...'b'  TEXT, " becomes
            // "...'b'  TEXT )".
            sqlCmd = sqlCmd.Remove(sqlCmd.Length - 2, 1) + ")";

            using var cmd = new SqliteCommand(sqlCmd, conn);
            cmd.ExecuteNonQuery();
            cmd.Dispose();
        }
        catch (Exception e)
        {
            // A failed CREATE is only logged; the caller is not told.
            Debug.WriteLine("Error creating table : " + e.Message);
        }
    }

    /// <summary>
    /// Creates a SQL Server table shaped like dt, fills it from dt through InsertDataIntoSqlTable,
    /// and returns an empty table named after the destination. IsSqlLocalDB is checked first, then
    /// IsSqlExpress; otherwise ServerName is used with either Windows authentication or a SQL
    /// login.
    /// </summary>
    public static DataTable CreateSqlServerTableFromDataTable(DataTable dt, string DatabaseName, string TableName, bool IsNetweaver,
        bool IsPrioritization, bool IsLPA, bool IsSqlLocalDB, bool IsSqlExpress, string UserName = "", string Password = "", string ServerName = @".\")
    {
        var success = new DataTable();
        var tableNameFinal = TableName;
        switch (TableName)
        {
            case "tmpCDPTable":
            case "tmpLPATable":
                tableNameFinal = TableName;
                break;
        }

        try
        {
            var connectionString = string.Empty;
            // LocalDB first tries the database by a catalog name taken from the file name; for
            // example "C:\Data\Plan.gdb" gives "Plan.mdf" and Initial Catalog 'Plan'.
            if (IsSqlLocalDB)
            {
                var fileDatabase = new FileInfo(DatabaseName.Replace(".gdb", ".mdf"));
                connectionString =
                    $@"Server=(LocalDB)\MSSQLLocalDB;Initial Catalog='" + fileDatabase.Name.Replace(".mdf", string.Empty) +
                    "';Integrated Security=True;" +
                    "Connect Timeout=30";
                var success2 = false;
                try
                {
                    // The test connection is opened and closed only to decide whether the catalog
                    // name can be used.
                    var testConnection = new SqlConnection(connectionString);
                    testConnection.Open();
                    testConnection.Close();
                    success2 = true;
                }
                catch (Exception)
                {
                }

                // When the catalog cannot be opened, LocalDB is asked to attach the file at
                // DatabaseName, exactly as it was passed in.
                if (success2 == false)
                    connectionString = $@"Server=(LocalDB)\MSSQLLocalDB;AttachDbFileName='{DatabaseName}';" +
                                       "Integrated Security=True;Connect Timeout=30";
            }
            else if (IsSqlExpress)
            {
                // The "EMDSSql" instance name is appended directly to ServerName, so the default
                // ".\" yields ".\EMDSSql". An empty UserName selects Windows authentication;
                // otherwise the user and password form a SQL login.
                DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Trim();
                connectionString =
                    string.IsNullOrEmpty(UserName)
                        ? $@"Server={ServerName}EMDSSql;Database={DatabaseName}; Connect Timeout=120;" + "Integrated Security = true"
                        : $@"Server={ServerName}EMDSSql; Database = {DatabaseName} ; " +
                          $"User Id = {UserName};Password = {Password};";
            }
            else
            {
                // Any other server is addressed by ServerName alone, with the same choice between
                // Windows authentication and a SQL login.
                connectionString =
                    string.IsNullOrEmpty(UserName)
                        ? $@"Server={ServerName};Initial Catalog={DatabaseName}; Connect Timeout=120;" + "Integrated Security=true"
                        : $@"Server = {ServerName}; Database = {DatabaseName} ; " +
                          $"User Id = {UserName};Password = {Password};";
            }

            var conn = new SqlConnection(connectionString);
            conn.Open();
            var sqlCmd = string.Empty;
            var cmd = new SqlCommand();

            // Each of the two temporary names is dropped both as a table and as a view before
            // being recreated. Each drop has its own try, so whichever object does not exist fails
            // quietly without stopping the other drop.
            switch (TableName)
            {
                case "tmpCDPTable":
                case "tmpLPATable":
                    try
                    {
                        sqlCmd = $"Drop Table " + tableNameFinal;
                        var cmd1 = new SqlCommand(sqlCmd, conn);
                        cmd1.ExecuteNonQuery();
                        cmd1.Dispose();
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        sqlCmd = $"Drop View " + tableNameFinal;
                        var cmd1 = new SqlCommand(sqlCmd, conn);
                        cmd1.ExecuteNonQuery();
                        cmd1.Dispose();
                    }
                    catch (Exception)
                    {
                    }

                    break;
            }

            var columnNameToFind = "OBJECTID";

            // In both branches the first column of dt is declared as an int primary key, and the
            // loop below skips it.
            if (IsPrioritization)
            {
                columnNameToFind = dt.Columns[0].ColumnName;
                sqlCmd = $"Create Table [{tableNameFinal}] ([{columnNameToFind}]  int PRIMARY KEY,";
            }
            else
            {
                columnNameToFind = dt.Columns[0].ColumnName;
                sqlCmd = $"Create Table [{tableNameFinal}] ([{columnNameToFind}]  int PRIMARY KEY,";
            }

            try
            {
                foreach (DataColumn column in dt.Columns)
                {
                    if (column.ColumnName == columnNameToFind) continue;

                    // A "priorityscores" column, in any casing, keeps its own name in every mode,
                    // and "misc" and "model" columns are left out of the table.
                    if (column.ColumnName.ToLower(CultureInfo.CurrentCulture) == "priorityscores")
                        sqlCmd += $"[{column.ColumnName}] {LookupSqlType(column.DataType.FullName!)}, ";
                    else
                        switch (column.ColumnName.ToLower(CultureInfo.CurrentCulture))
                        {
                            case "misc":
                            case "model":
                                Debug.WriteLine("skipping " + column.ColumnName);
                                break;
                            default:
                            {
                                if (IsNetweaver)
                                {
                                    // The network test looks only for "nw" at the start, so
                                    // "nwScore" and "nw__Score" keep their names while "Score"
                                    // becomes "nw__Score". Prioritization columns get the "c__"
                                    // prefix here.
                                    if (column.ColumnName.StartsWith("nw", StringComparison.OrdinalIgnoreCase))
                                        sqlCmd += $"[{column.ColumnName}] {LookupSqlType(column.DataType.FullName!)}, ";
                                    else
                                        sqlCmd += $"[nw__{column.ColumnName}] {LookupSqlType(column.DataType.FullName!)}, ";
                                }
                                else if (IsPrioritization)
                                {
                                    if (column.ColumnName.StartsWith("c__", StringComparison.OrdinalIgnoreCase))
                                        sqlCmd += $"[{column.ColumnName}] {LookupSqlType(column.DataType.FullName!)}, ";
                                    else
                                        sqlCmd += $"[c__{column.ColumnName}] {LookupSqlType(column.DataType.FullName!)}, ";
                                }
                                else if (IsLPA)
                                {
                                    if (column.ColumnName.StartsWith("lpa__", StringComparison.OrdinalIgnoreCase))
                                        sqlCmd += $"[{column.ColumnName}] {LookupSqlType(column.DataType.FullName!)}, ";
                                    else
                                        sqlCmd += $"[lpa__{column.ColumnName}] {LookupSqlType(column.DataType.FullName!)}, ";
                                }
                                else
                                {
                                    sqlCmd += $"[{column.ColumnName}] {LookupSqlType(column.DataType.FullName!)}, ";
                                }

                                break;
                            }
                        }
                }

                // Same trailing-comma trim as the SQLite builder: "[b] int NULL, " ends up as "[b]
                // int NULL )".
                sqlCmd = sqlCmd.Remove(sqlCmd.Length - 2, 1) + ")";

                cmd = new SqlCommand(sqlCmd, conn);
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // A failed CREATE, for example when a non-temporary table already exists, is
                // logged, and the method still goes on to read and fill the existing table.
                Debug.WriteLine("Error creating table : " + e.Message);
            }

            // A DataSet is filled from the new table, and SqlCommandBuilder generates insert,
            // delete and update commands. Generating the update and delete commands needs key
            // information, which the primary key declared above supplies.
            sqlCmd = "Select * from [" + tableNameFinal + "]";
            cmd = new SqlCommand(sqlCmd, conn);
            var dbAd = new SqlDataAdapter(cmd);
            var ds = new DataSet();

            dbAd.Fill(ds);

            var builder = new SqlCommandBuilder(dbAd);
            dbAd.InsertCommand = builder.GetInsertCommand();
            dbAd.DeleteCommand = builder.GetDeleteCommand();
            dbAd.UpdateCommand = builder.GetUpdateCommand();

            // Closed here because InsertDataIntoSqlTable opens the same connection itself, and
            // SqlConnection.Open throws on a connection that is already open.
            conn.Close();
            
            // The callee replaces sqlCmd, cmd and ds through the ref parameters, so the disposals
            // below release the objects it created; success is not assigned there.
            InsertDataIntoSqlTable(dt, TableName, ref success, tableNameFinal, conn, ref sqlCmd, ref cmd, ref dbAd, ref ds);

            ds.Dispose();
            dbAd.Dispose();
            builder.Dispose();
            cmd.Dispose();
            GC.Collect();
        }
        catch (Exception e)
        {
            Debug.WriteLine("Error in create sql server table from data table: " + e.Message);
        }

        // success is not null at this point, so the caller receives an empty table whose TableName
        // names the destination.
        if (success != null) success.TableName = tableNameFinal;
        return success;
    }

    /// <summary>
    /// Returns the shape type of the target emds fc or table.
    /// </summary>
    /// <param name="DatabaseName"></param>
    /// <param name="TableName"></param>
    public static Task<Dictionary<string, object>> ReturnShapeType(string DatabaseName, string TableName)
    {
        // On success the dictionary holds "shapeType" and "success"; when the lookup throws it
        // holds only "ErrorMsg".
        var returnItem = new Dictionary<string, object>();
        try
        {
            var shapeType = ShapeType(DatabaseName, TableName);
            returnItem.Add("shapeType", shapeType);
            returnItem.Add("success", "true");
        }
        catch (Exception e)
        {
            Debug.WriteLine(e);
            returnItem.Add("ErrorMsg", e.Message);
        }

        return Task.FromResult(returnItem);
    }

    public static string ShapeName(string DatabaseName, string TableName)
    {
        // A Progress with no handler means reports from the helper are not shown anywhere; .Result
        // blocks until the name is known.
        IProgress<string> progress = new Progress<string>();

        return SqliteSupportServices.ShapeNameAsync(DatabaseName, TableName, progress).Result;
    }

    /// <summary>
    /// Returns the shape type for the target table or fc.
    /// </summary>
    /// <param name="DatabaseName"></param>
    /// <param name="TableName"></param>
    public static string ShapeType(string DatabaseName, string TableName)
    {
        IProgress<string> progress = new Progress<string>();

        // Exceptions are not caught here; ReturnShapeType catches them and reports the message
        // under "ErrorMsg".
        return SqliteSupportServices.ShapeTypeAsync(DatabaseName, TableName, progress).Result;
    }

    /// <summary>
    /// Updates data into sqlite file.
    /// </summary>
    /// <param name="dtResults"></param>
    /// <param name="TableName"></param>
    /// <param name="DatabaseName"></param>
    /// <param name="progress"></param>
    /// <param name="IsNetweaver"></param>
    /// <param name="IsCDP"></param>
    /// <param name="IsLPA"></param>
    /// <param name="IsSmile"></param>
    public static Task<Dictionary<string, object>> UpdateDataIntoSqliteTableAsync(DataTable dtResults,
        string TableName, string DatabaseName, IProgress<string> progress, bool IsNetweaver = false, bool IsCDP = false,
        bool IsLPA = false, bool IsSmile = false)
    {
        var returnItem = new Dictionary<string, object>();
        try
        {
            // The helper's result is discarded; success means only that no exception was thrown.
            _ = SqliteSupportServices.UpdateOutputTableAsync(DatabaseName,
                TableName, dtResults, IsNetweaver, IsCDP, IsLPA, IsSmile, progress).Result;

            returnItem.Add("success", "true");
            // dtResults is disposed only after a successful update, so callers must not reuse it
            // in that case.
            dtResults.Dispose();

        }
        catch (Exception e)
        {
            Debug.WriteLine(e);
            returnItem.Add("ErrorMsg", e.Message);
        }

        return Task.FromResult(returnItem);
    }

    /// <summary>
    /// Inserts data into sqlite.
    /// </summary>
    /// <param name="dtResults"></param>
    /// <param name="TableName"></param>
    /// <param name="DatabaseName"></param>
    /// <param name="progress"></param>
    public static Task<Dictionary<string, object>> InsertDataIntoSqliteTable(
        DataTable dtResults, string TableName, string DatabaseName, IProgress<string> progress)
    {
        var returnItem = new Dictionary<string, object>();
        try
        {
            // The row count is logged before the key lookup, so the log shows the batch size even
            // if the insert fails.
            AppendToLog($@"Server: Insert Data Into Sqlite Table, has data table with:  {dtResults.Rows.Count}");
            var primaryKey = SqliteSupportServices.RetrievePrimaryKeyAsync( DatabaseName, TableName, progress).Result;
            SqliteSupportServices.InsertDataIntoSqliteAsync(DatabaseName, TableName, dtResults, primaryKey, progress);
            returnItem.Add("success", "true");
            // The caller's table is disposed on success only.
            dtResults.Dispose();
        }
        catch (Exception e)
        {
            Debug.WriteLine(e);
            AppendToErrorLog(@"Server: Insert Data Into Sqlite Table, error :  " + e.Message);
            returnItem.Add("ErrorMsg", e.Message);
        }

        return Task.FromResult(returnItem);
    }

    /// <summary>
    /// Inserts a data table into sqlite.
    /// </summary>
    /// <param name="dt"></param>
    /// <param name="TableName"></param>
    /// <param name="DatabaseName"></param>
    /// <param name="progress"></param>
    public static Dictionary<string, object> InsertDataTableIntoSqliteTable(
        DataTable dt, string TableName, string DatabaseName, IProgress<string> progress)
    {
        // This is the synchronous twin of InsertDataIntoSqliteTable. It returns the dictionary
        // directly and likewise disposes dt only on success.
        var returnItem = new Dictionary<string, object>();
        try
        {
            AppendToLog($@"Server: Insert Data Into Sqlite Table, has data table with:  {dt.Rows.Count}");
            Debug.WriteLine("working on table " + TableName);
            var primaryKey = SqliteSupportServices.RetrievePrimaryKeyAsync(DatabaseName, TableName, progress).Result;
            Thread.Sleep(200);
            SqliteSupportServices.InsertDataIntoSqliteAsync(DatabaseName, TableName, dt, primaryKey, progress);
            returnItem.Add("success", "true");
            dt.Dispose();
        }
        catch (Exception e)
        {
            Debug.WriteLine(e);
            AppendToErrorLog(@"Server: Insert Data Into Sqlite Table, error :  " + e.Message);
            returnItem.Add("ErrorMsg", e.Message);
        }

        return returnItem;
    }

    /// <summary>
    /// Inserts data into sql table, using sql bulk copy for optimum speed.
    /// </summary>
    /// <param name="dt"></param>
    /// <param name="TableName"></param>
    /// <param name="success"></param>
    /// <param name="ActualTableName"></param>
    /// <param name="conn"></param>
    /// <param name="sqlCmd"></param>
    /// <param name="cmd"></param>
    /// <param name="dbAd"></param>
    /// <param name="ds"></param>
    public static void InsertDataIntoSqlTable(DataTable dt, string TableName, ref DataTable success, string ActualTableName, SqlConnection conn, ref string sqlCmd, 
        ref SqlCommand cmd, ref SqlDataAdapter dbAd, ref DataSet ds)
    {
        try
        {
            conn.Open();

            // Rounding changes dt in place. In the condition, && binds tighter than ||, so Decimal
            // and Double columns are always processed, and the "DisplayName" exclusion applies
            // only to Single columns.
            for (var i = 0; i < dt.Rows.Count; i++)
            for (var w = 0; w < dt.Columns.Count; w++)
                try
                {
                    if (dt.Columns[w].DataType.FullName == "System.Decimal" ||
                        dt.Columns[w].DataType.FullName == "System.Double" ||
                        dt.Columns[w].DataType.FullName == "System.Single" &&
                        !(dt.Columns[w].ColumnName == "DisplayName"))
                        if (!string.IsNullOrEmpty(
                                Convert.ToString(dt.Rows[i][w], CultureInfo.CurrentCulture)))
                        {
                            // Null cells convert to an empty string and are skipped. Other values
                            // are rounded to 6 decimals, so 3.14159265 becomes 3.141593, matching
                            // the numeric(30,6) columns that LookupSqlType declares.
                            dt.Rows[i][w] =
                                Math.Round(
                                    Convert.ToDouble(dt.Rows[i][w], CultureInfo.InvariantCulture),
                                    6);

                            // Values at or above 1E+15 are replaced with 1000000000000000, so
                            // 2.5E+15 is stored as 1E+15; negative values are not capped.
                            if (Convert.ToDouble(dt.Rows[i][w], CultureInfo.InvariantCulture) >= 1E+15)
                                dt.Rows[i][w] = Convert.ToDecimal(1000000000000000);
                        }
                }
                catch (Exception e)
                {
                    // A cell that cannot be converted is logged and left as it was.
                    Debug.WriteLine(e.Message);
                }

            var reset = true;
            try
            {
                // Without column mappings, SqlBulkCopy pairs source and destination columns by
                // position, so dt's column order has to match the table's.
                var sqlBulkCopy = new SqlBulkCopy(conn){DestinationTableName = TableName};

                sqlBulkCopy.WriteToServer(dt);
                reset = false;
            }
            catch (Exception e)
            {
                Debug.WriteLine("Error in insert data into sql table before did fail: " + e.Message);
            }

            // If the first bulk copy threw, it is retried against ActualTableName. This retry is
            // outside the inner try, so a second failure ends the method through the outer catch.
            if (reset)
            {
                var sqlBulkCopy2 = new SqlBulkCopy(conn){DestinationTableName = ActualTableName};
                sqlBulkCopy2.WriteToServer(dt);
                reset = false;
            }

            conn.Close();
            
            conn.Open();
            // The ref parameters receive a new empty DataSet and a select command on
            // ActualTableName, replacing the caller's objects.
            ds = new DataSet();
            sqlCmd = "Select * from [" + ActualTableName + "]";

            cmd = new SqlCommand(sqlCmd, conn);
            conn.Close();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        catch (Exception e)
        {
            // Any failure is only written to Debug output, and the caller gets no signal.
            Debug.WriteLine("Failed updating database for : " + e.Message + " InnerTrace = " + e.StackTrace);
        }
    }

    /// <summary>
    /// Maps a .NET type's full name to the SQLite column type used in CREATE TABLE. Single widens
    /// to DOUBLE, and any unlisted type, such as System.Guid, falls back to lowercase "text".
    /// </summary>
    private static string LookupSqlLiteType(string p)
    {
        if (p == "System.String")
            return "TEXT";
        if (p == "System.Int32")
            return "INTEGER";
        if (p == "System.Int64")
            return "BIGINT";
        if (p == "System.Double")
            return "DOUBLE";
        if (p == "System.DateTime")
            return "DATETIME";
        if (p == "System.Single")
            return "DOUBLE";
        if (p == "System.Boolean")
            return "BOOLEAN";
        if (p == "System.Decimal")
            return "NUMERIC";
        if( p == "System.Byte[]")
            return "BLOB";

        return "text";
    }

    /// <summary>
    /// SQL Server counterpart of the SQLite mapping. Every type is declared NULL, strings are
    /// capped at varchar(4000), Double, Single and Decimal all become numeric(30,6), and unlisted
    /// types fall back to "text NULL".
    /// </summary>
    private static string LookupSqlType(string p)
    {
        if (p == "System.String")
            return "varchar(4000) NULL";
        if (p == "System.Int32")
            return "int NULL";
        if (p == "System.Int64")
            return "BIGINT NULL";
        if (p == "System.Double")
            return "numeric(30,6) NULL";
        if (p == "System.DateTime")
            return "DATETIME NULL";
        if (p == "System.Single")
            return "numeric(30,6) NULL";
        if (p == "System.Boolean")
            return "bit NULL";
        if (p == "System.Decimal")
            return "NUMERIC(30,6) NULL";
        if (p == "System.Byte[]")
            return "varbinary(MAX) NULL";

        return "text NULL";
    }

    public Task<Dictionary<string, object>> ExecuteSqlScript(string DatabasePath, string projectName, string sqlScript, string parameters)
    {
        // Case-insensitive keys let callers read "status" or "errormsg" in any casing.
        var returnValue = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var success = true;
            try
            {
                // A ".gdb" path is redirected to the ".sqlite" file of the same name; for example
                // "Plan.gdb" becomes "Plan.sqlite".
                var connectionString = ProtoConnectionString.Replace("%INFORMATION%", DatabasePath.Replace(".gdb", ".sqlite"));

                using var conn = new SqliteConnection(connectionString);
                conn.Open();
                // Extension loading must be enabled before LoadExtension. If mod_spatialite cannot
                // be loaded, the error is logged and the script still runs without it.
                conn.EnableExtensions();

               
                
                try
                {
                    conn.LoadExtension("mod_spatialite");
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.Message);
                }

                try
                {
                    // All statements share one serializable transaction, which is committed after
                    // the last one runs.
                    using var transaction = conn.BeginTransaction(System.Data.IsolationLevel.Serializable);
                    try
                    {
                        var sqlStatements = new List<string>();

                        // A script containing a backslash is treated as a file path and read line
                        // by line, and each line is then run as a separate statement; otherwise
                        // the text itself is the script.
                        if (sqlScript.Contains('\\'))
                            sqlStatements = File.ReadAllLines(sqlScript).ToList();

                        using (var command = conn.CreateCommand())
                        {
                            try
                            {
                                command.Transaction = transaction;

                                if (sqlStatements.Count > 0)
                                {
                                    // work with file
                                    foreach (var sqlStatement in sqlStatements)
                                    {
                                        // A failing file line is logged and skipped, so the
                                        // remaining lines still run, the transaction is still
                                        // committed, and success stays true.
                                        try
                                        {
                                            command.CommandText = sqlStatement;

                                            command.ExecuteNonQuery();
                                        }
                                        catch (Exception e)
                                        {
                                            Debug.WriteLine(e.Message);
                                        }
                                    }
                                }
                                else
                                {
                                    // work with text script
                                    command.CommandText = sqlScript.Replace("go ", " ");
                                    // The text script runs as one command after every lowercase
                                    // "go " is replaced by a space. A failure here goes to the
                                    // catch below, which rolls back and reports Status false.
                                    command.ExecuteNonQuery();
                                }

                                command.Dispose();
                                transaction.Commit(); 
                                transaction.Dispose();
                            }
                            catch (Exception e)
                            {
                                Debug.WriteLine(e.Message);
                                success = false;
                                AppendToErrorLog($@"Error running sql script, with statement : {sqlScript}, and parameters: {parameters} with error message of {e.Message}");
                                try
                                {
                                    // Rollback undoes every statement of the script that already
                                    // ran in this transaction.
                                    transaction.Rollback();
                                    Thread.Sleep(250);
                                    transaction.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    Debug.WriteLine($"EMDSDataProcessor - failed rolling back transaction of ExecuteSQLScript at {DateTime.Now} because  {ex.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        AppendToErrorLog(@"EMDSDataProcessor - error in ExecuteSqlScript in creating transaction: " + e.Message);
                        Debug.Write(e.Message);
                        success = false;
                    }

                    conn.Close();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.Message);
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine("Unable to start transaction: " + e.Message);
                returnValue.Add("ErrorMsg", e.Message);
            }

            AppendToLog(@"Finished executing sql script.");
            // Convert.ToString turns the flag into "True" or "False", stored under "Status".
            returnValue.Add("Status", Convert.ToString(success, CultureInfo.CurrentCulture)!);
        }
        catch (Exception e)
        {
            returnValue.Add("ErrorMsg", e.Message);
        }

        return Task.FromResult(returnValue);
    }

    /// <summary>
    /// Checks a target sqlite file for a target table name.
    /// </summary>
    /// <param name="Database"></param>
    /// <param name="TableName"></param>
    public bool TableExists(string Database, string TableName)
    {
        var returnValue = false;

        try
        {
            var connectionString = ProtoConnectionString.Replace("%INFORMATION%", Database);

            using var conn = new SqliteConnection(connectionString);
            conn.Open();

            try
            {
                // The count query binds the name as a parameter, so the table name is never
                // spliced into the SQL text.
                var sqlCommand = "SELECT count(*) as counter FROM sqlite_master WHERE type='table' AND name=@tableName;";
                var command = new SqliteCommand(sqlCommand, conn);
                // A null TableName is bound as DBNull. Comparing name with NULL matches no row, so
                // the count is 0 and the method returns false.
                command.Parameters.AddWithValue("@tableName", (object)TableName ?? DBNull.Value);

                // Any count above zero means the table exists. A failure opening the file or
                // running the query leaves the result false.
                var resultCount = Convert.ToInt32(command.ExecuteScalar());

                if (resultCount > 0)
                    returnValue = true;
            }
            catch (Exception e)
            {
                Debug.WriteLine($"EMDSDataProcessor - error committing transaction in ExecuteSQLScript2 at {DateTime.Now} because {e.Message}");
            }

            conn.Close();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
        catch (Exception e)
        {
            Debug.WriteLine(e.Message);
        }

        return returnValue;
    }
}
