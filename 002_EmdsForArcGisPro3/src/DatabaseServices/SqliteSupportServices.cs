using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;

namespace EmdsForArcGisPro3.DatabaseServices
{
    /// <summary>
    /// Holds no state apart from the two public static strings below; each method either opens its
    /// own SqliteConnection or works on one the caller passes in.
    /// </summary>
    public static class SqliteSupportServices
    {
        /// <summary>
        /// UpdateInformation writes status.txt into this folder under the user's Documents. The
        /// trailing backslash matters because the file name is appended by plain concatenation.
        /// </summary>
        public static string StatusDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                                               + "\\Emds9_Projects\\status\\";

        /// <summary>
        /// RetrievePrimaryKeyAsync, ShapeNameAsync and ShapeTypeAsync build a connection string by
        /// replacing the %INFORMATION% token with a database path.
        /// </summary>
        public static string ProtoConnectionString = "Data Source=%INFORMATION%";

        #region "Helpers"

        /// <summary>
        /// Builds the column list for a SELECT from the table schema, keeping schema order so
        /// FillDataTableAsync can read values by position. For columns id, name and shape, with
        /// ModifySpatial and ConvertBackToSpatial both true, the result is
        /// "id","name",ST_AsText("shape") as "shape".
        /// </summary>
        private static async Task<string> GenerateColumnSelectStringAsync(
            string DatabaseName,
            string TableName,
            bool ModifySpatial,
            bool ConvertBackToSpatial,
            IProgress<string>? progress)
        {
            string results = string.Empty;
            DataTable dsMerged = new ();
            try
            {
                // If the schema lookup throws, the message only goes to Debug output and dsMerged
                // stays an empty table with no columns.
                dsMerged = await RetrieveSchemaAsync(DatabaseName, TableName, progress);
            }
            catch (Exception ee)
            {
                Debug.WriteLine(ee.Message);
            }

            if (progress != null)
            {

                // Status messages follow a "text --- percent" pattern. They are written only when
                // a progress object is supplied, but the object itself is never called.
                UpdateInformation("Building schema table --- 80");

            }

            foreach (DataColumn dr in dsMerged.Columns)
            {
                // The name test ignores case, so Shape and SHAPE also get spatial handling. Double
                // quotes keep names that contain spaces or reserved words valid.
                if (dr.ColumnName.ToLower() != "shape")
                {
                    results = results + "\"" + dr.ColumnName + "\",";
                    continue;
                }

                if (ModifySpatial)
                {
                    // ST_AsText turns the stored geometry into well-known text, so the value fits
                    // the string-typed shape column of the schema. ST_GeomFromText goes the other
                    // way. The alias keeps the result column named shape in both cases.
                    if (ConvertBackToSpatial)
                    {
                        results += "ST_AsText(\"shape\") as \"shape\",";
                    }
                    else
                    {
                        results += "ST_GeomFromText(\"shape\") as \"shape\",";
                    }
                }
                else
                {
                    results += "\"shape\",";
                }
            }

            if (progress != null)
            {

                UpdateInformation("Done --- 100");

            }

            // Every column adds a trailing comma, so when the list ends in a comma rather than a
            // closing quote, that last character is cut off.
            if (!results.EndsWith("\""))
            {
                results = results.Remove(results.Length - 1);
            }

            return results;
        }

        internal static async Task<DataTable> RetrieveSchemaAsync(string databaseName, string tableName, IProgress<string> progress)
        {
            // A .gdb suffix in the path is replaced with .sqlite, so a geodatabase path opens the
            // SQLite file next to it. The replacement is case-sensitive, and no existing "Data
            // Source=" prefix is checked for.
            string connString = "Data Source=" + databaseName.Replace(".gdb", ".sqlite");

            var sqlConn = new SqliteConnection(connString);
            sqlConn.Open();

            try
            {
                sqlConn.EnableExtensions(true);
                sqlConn.LoadExtension("mod_spatialite");
            }
            catch (Exception ee)
            {
                var ex = ee;
                AppendToErrorLog("Server - Failed in retreive schma async for init spatialite: " + ex.Message);
            }
            

            string InputTableName = tableName;
            SqliteCommand cmd = new ("pragma table_info('" + InputTableName + "')", sqlConn);

            var finalTable = new DataTable();

            try
            { 

                if (progress != null)
                {

                    UpdateInformation("Retrieving table schema info --- 10");

                }

                var drReader = await cmd.ExecuteReaderAsync();

                while (drReader.Read())
                {
                    if (progress != null)
                    {

                        UpdateInformation("Determining column information --- 40");

                    }

                    try
                    {
                        string name = drReader.GetString(1);
                        string type = drReader.GetString(2);
                        long notnull = drReader.GetInt64(3);
                        // The pk column is 0 for non-key columns and the 1-based position within
                        // the key otherwise. Any nonzero value counts as a key. For a composite
                        // key (a, b), each key column replaces PrimaryKey in turn, so only b is
                        // left.
                        int isPrimaryKey = drReader.GetInt32(5);
                        var dc = new DataColumn { ColumnName = name };
                        if (name.ToLower() == "shape")
                        {
                            dc.DataType = typeof(string);
                            dc.ExtendedProperties.Add("shapeType", type);
                        }
                        else
                        {
                            // Types are matched in lower case, and any unlisted type falls back to
                            // String. Types written by LookupSqlLiteType such as "int", "BIGINT",
                            // "BOOLEAN" and "varchar(1024)" therefore read back as String, while
                            // "double" reads back as Double.
                            dc.DataType = type.ToLower() switch
                            {
                                "integer_int16" or "int16" => Type.GetType("System.Int16"),
                                "integer" or "integer_int32" or "int32" => Type.GetType("System.Int32"),
                                "long" or "integer_int64" => Type.GetType("System.Int64"),
                                "float" or "double" => Type.GetType("System.Double"),
                                "decimal" => Type.GetType("System.Decimal"),
                                "timestamp" or "datetime" or "text" => Type.GetType("System.String"),
                                _ => Type.GetType("System.String"),
                            };
                        }

                        // notnull is 1 for a NOT NULL column, which gives AllowDBNull = false.
                        dc.AllowDBNull = !Convert.ToBoolean(notnull);
                        try
                        {
                            if (!drReader.IsDBNull(4))
                            {
                                string value;
                                value = drReader.GetString(4);
                                if (Convert.ToString(value).StartsWith("'"))
                                {
                                    value = value.Replace("'", string.Empty);
                                }

                                dc.DefaultValue = value;
                            }
                        }
                        catch (Exception ee)
                        {
                            var ex = ee;
                            Debug.WriteLine(ex.Message);
                        }

                        // Both branches add the column. The key branch also makes it the table's
                        // single-column PrimaryKey.
                        if (Convert.ToBoolean(isPrimaryKey))
                        {
                            finalTable.Columns.Add(dc);
                            finalTable.PrimaryKey = new[] { dc };
                        }
                        else
                        {
                            finalTable.Columns.Add(dc);
                        }
                    }
                    catch (Exception ee)
                    {
                        var ex = ee;
                        Debug.WriteLine(ex.Message);
                    }
                }

                if (progress != null)
                {

                    UpdateInformation("Done --- 100");

                }

                sqlConn.Close();
            }
            catch (Exception ee)
            {
                var ex = ee;
                Debug.WriteLine(
                    ex.Message);
            }

            return finalTable;
        }

        #endregion // "Helpers"

        #region "Logging"
        /// <summary>
        /// Appends the specified text to the error log.
        /// </summary>
        /// <param name="text">			The text.</param>
        public static void AppendToErrorLog(string text)
        {
            // Normalises the ending to a single period before logging at Error level. For example,
            // "Failed" becomes "Failed." and "Failed.." becomes "Failed.". Only one character is
            // removed, so "Failed..." keeps two periods. A failure inside logging goes to Debug
            // output and is not rethrown.
            try
            {
                if (text.EndsWith("..", StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Remove(text.Length - 1);
                }

                if (!text.EndsWith(".", StringComparison.OrdinalIgnoreCase))
                {
                    text += ".";
                }

                EmdsMainView.Log.Error(text);
            }
            catch (Exception ee)
            {
                var ex = ee;
                Debug.WriteLine(
                    ex.Message);
            }
        }

        /// <summary>
        /// Appends to log.
        /// </summary>
        /// <param name="text">The text.</param>
        public static void AppendToLog(string text)
        {
            // Uses the same trailing-period rule as AppendToErrorLog but logs at Information
            // level.
            try
            {
                if (text.EndsWith("..", StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Remove(text.Length - 1);
                }

                if (!text.EndsWith(".", StringComparison.OrdinalIgnoreCase))
                {
                    text += ".";
                }

                EmdsMainView.Log.Information(text);
            }
            catch (Exception ee )
            {
                var ex = ee;
                Debug.WriteLine(
                    ex.Message);
            }
        }
        #endregion // "Logging"
        #region CopyDataTableToSqliteDbAsync
        /// <summary>
        /// Copies the data table to sqlite database asynchronous.
        /// </summary>
        /// <param name="databaseName">    Name of the database.</param>
        /// <param name="tableName">       Name of the table.</param>
        /// <param name="dtResults">       The dt results.</param>
        /// <param name="progress">        The progress.</param>
        /// <param name="useWellKnownText">if set to <c>true</c> [use well known text].</param>
        /// <returns>.</returns>
        public static async Task<bool> CopyDataTableToSqliteDbAsync(
            string databaseName,
            string tableName,
            DataTable dtResults,
            IProgress<string> progress,
            bool useWellKnownText = false)
        {
            // Replaces tableName in the target database with the contents of dtResults. It drops
            // the table, creates it again from the column types, then inserts every row through
            // InsertDataIntoSqliteAsync on connDest. dtResults must have at least one primary key
            // column, because PrimaryKey[0] is read without a check. The method returns true
            // whenever it reaches the end; failures in the create and insert steps only show in
            // the logs.
            if (progress != null)
            {
                UpdateInformation(
                    "Copying data table --- 20");
            }

            // Accepts either a bare file path or a full connection string.
            string connectionStringDest = databaseName.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase)
                                              ? databaseName
                                              : "Data Source=" + databaseName;

            var connDest = new SqliteConnection(connectionStringDest);
            await using var cmdDest = new SqliteCommand();

            connDest.Open();
            cmdDest.Connection = connDest;
            connDest.EnableExtensions(true);
            try
            {
                connDest.LoadExtension("mod_spatialite");
            }
            catch (Exception ee)
            {
                var ex = ee;
                AppendToErrorLog("SqliteSupportServices - Error in CopyDataTableToSqliteDbAsync with loading mod_spatialite with error " + ex.Message);
                Debug.WriteLine(ex.Message);
            }
 
            if (databaseName.StartsWith("\\\\", StringComparison.OrdinalIgnoreCase))
            {
                databaseName = "\\\\" + databaseName;
            }

            databaseName = databaseName.Replace(".gdb", ".Sqlite");
            string connectionString;

            string resultTableName = tableName;

            // If the table was already in the database it needs to be deleted and then re added
            connectionString = connectionStringDest;
            await using var conn = new SqliteConnection(connectionString);
            conn.Open();
            try
            {
                // Dropping first lets repeated runs replace the table. When the table does not
                // exist, the exception is caught and the method carries on.
                await using var comm1 = new SqliteCommand("Drop  Table '" + resultTableName + "'", conn);
                await comm1.ExecuteNonQueryAsync();
                comm1.Dispose();
            }
            catch (Exception ee)
            {
                var ex = ee;
                Debug.WriteLine(ex.Message);
            }

            conn.Close();
            conn.Dispose();
            // Forces a full collection and runs pending finalizers after the drop connection is
            // disposed, before connDest is reopened.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            if (progress != null)
            {
                UpdateInformation(
                    "Setting up structures in db --- 40");
            }

            if (databaseName.StartsWith("\\\\", StringComparison.OrdinalIgnoreCase))
            {
                databaseName = "\\\\" + databaseName;
            }

            string sqlCmd;
            connDest.Close();
            connDest.Open();
            string spatialColumnName = "shape";
            string spatialTypeName = "MULTIPOLYGON";
            // The geometry type used in the CREATE text comes from the DataTable's own TableName
            // when that name is a geometry keyword; otherwise it stays MULTIPOLYGON. For example,
            // a table named "Polygon" gives Polygon, and "Parcels" gives MULTIPOLYGON.
            switch (dtResults.TableName.ToLower(CultureInfo.CurrentCulture))
            {
                case "point":
                case "line":
                case "polygon":
                case "multipolygon":
                case "multiline":
                case "multipoint":
                    spatialTypeName = dtResults.TableName;
                    break;
            }

            foreach (DataColumn dc in dtResults.Columns)
            {
                // Only a column whose CLR type name is a geometry keyword replaces the default
                // spatial column name. Ordinary types such as String or Int32 never match, and the
                // name then stays shape.
                string dataTypeName = dc.DataType.Name.ToLower(CultureInfo.CurrentCulture);
                if (dataTypeName is "multipolygon" or "polygon" or "point" or "linestring" or "multipoint" or "multilinestring" or "geometry")
                {
                    spatialColumnName = dc.ColumnName;
                    break;
                }
            }

            string pKey = dtResults.PrimaryKey[0].ColumnName;

            string columnNameToFind = dtResults.PrimaryKey[0].ColumnName;
            // An integer key becomes INTEGER PRIMARY KEY AUTOINCREMENT, which SQLite allows only
            // on an INTEGER PRIMARY KEY. A Guid key is declared as TEXT instead and gets no
            // automatic numbering.
            sqlCmd = $"Create Table '{resultTableName}' ('{columnNameToFind}'  INTEGER NOT NULL PRIMARY KEY ASC AUTOINCREMENT,";
            if (dtResults.PrimaryKey[0].DataType.Name == "Guid")
            {
                sqlCmd = $"Create Table '{resultTableName}' ('{columnNameToFind}' TEXT NOT NULL PRIMARY KEY ASC,";
            }

            // The key and spatial columns are skipped here because the key is declared first and
            // the spatial column is appended last.
            foreach (DataColumn dc in dtResults.Columns)
            {
                if (dc.ColumnName == columnNameToFind)
                {
                    continue;
                }

                if (dc.ColumnName.ToLower(CultureInfo.CurrentCulture) == spatialColumnName.ToLower(CultureInfo.CurrentCulture))
                {
                    continue;
                }

                sqlCmd += $"'{dc.ColumnName}'  {LookupSqlLiteType(dc.DataType.FullName)}, ";
            }

            // The text ends in ", " after the last column. Removing the comma and appending the
            // spatial column gives, for example, "... 'name'  varchar(1024) , shape
            // MULTIPOLYGON)". The spatial column is declared with a plain type name, not
            // registered through spatialite metadata.
            sqlCmd = $"{sqlCmd.Remove(sqlCmd.Length - 2, 1)}, {spatialColumnName} {spatialTypeName})";

            try
            {
                // The CREATE runs on its own short-lived connection. If it fails, the SQL text is
                // logged and the method still goes on to the insert step.
                SqliteConnection myConn = new (connectionStringDest);
                myConn.Open();

                await using var cmd2 = new SqliteCommand(sqlCmd, myConn);
                cmd2.ExecuteNonQuery();
                cmd2.Dispose();

                myConn.Close();
            }
            catch (Exception ee)
            {
                var ex = ee;
                AppendToErrorLog("SqliteSupportServices - Error in CopyDataTableToSqliteDbAsync at cmd2.ExecuteQuery with error " + ex.Message + " with sql statement: " + sqlCmd);
            }

            if (progress != null)
            {
                UpdateInformation("Table created in sqlite --- 60");
            }

            if (!string.IsNullOrEmpty(spatialColumnName))
            {
                int srid = 0;
                // The SRID lookup uses dtResults.TableName and the spatial column name. GetSrid
                // returns 0 when spatialite metadata has no matching row.
                srid = GetSrid(dtResults.TableName, spatialColumnName, connDest);
                Debug.WriteLine(srid);
            }

            if (progress != null)
            {

                UpdateInformation("Now adding data --- 70");

            }

            long counter2 = 1;

            StringBuilder sb = new ();
            // Every column is listed, the key and spatial columns included. For columns id and
            // name the builder holds Insert into 'T' ("id","name"," and the last two characters
            // are then cut, which leaves ("id","name".
            sb.Append($@"Insert into '{resultTableName}' (""");
            {
                foreach (DataColumn dc in dtResults.Columns)
                {
                    sb.Append($"{dc.ColumnName}\",\"");
                }
            }

            long totalRowCount = dtResults.Rows.Count;
            if (progress != null)
            {
                UpdateInformation($"Generating insert statement {counter2} of {totalRowCount}. --- 60");
            }

            string cmdInsert = sb.ToString().Remove(sb.ToString().Length - 2) + ") Values(";
            sb = new StringBuilder();

            // Placeholder names are lowercased, with spaces turned into underscores, so "Land Use"
            // becomes @land_use. In WKT mode the spatial column always binds through @shape,
            // whatever its name, so its text value is converted to geometry.
            if (useWellKnownText)
            {
                foreach (DataColumn dc in dtResults.Columns)
                {
                    if (dc.ColumnName == spatialColumnName)
                    {
                        sb.Append("ST_GeomFromText(@shape),");
                    }
                    else
                    {
                        sb.Append($"@{dc.ColumnName.Replace(' ', '_').ToLower(CultureInfo.CurrentCulture)},");
                    }
                }
            }
            else
            {
                foreach (DataColumn dc in dtResults.Columns)
                {
                    sb.Append($"@{dc.ColumnName.Replace(' ', '_').ToLower(CultureInfo.CurrentCulture)},");
                }
            }

            // Drops the trailing comma, giving for example Insert into 'T' ("id","name")
            // Values(@id,@name).
            cmdInsert = cmdInsert + sb.ToString().Remove(sb.ToString().Length - 1) + ")";

            // Despite its name, InsertDataIntoSqliteAsync runs synchronously on the open connDest.
            // The WKT call also passes the spatial column name so the row loop can route that
            // value to @shape.
            if (!useWellKnownText)
            {
                InsertDataIntoSqliteAsync(
                    dtResults,
                    connDest,
                    cmdInsert,
                    useWellKnownText,
                    pKey,
                    progress);
            }
            else
            {
                InsertDataIntoSqliteAsync(
                    dtResults,
                    connDest,
                    cmdInsert,
                    useWellKnownText,
                    pKey,
                    progress,
                    spatialColumnName);
            }

            // connDest is closed and disposed only after all inserts have finished, because the
            // insert step uses it directly.
            connDest.Close();

            connDest.Dispose();
            AppendToLog("SqliteSupoprtServices finished");
            if (progress != null)
            {

                UpdateInformation("Done --- 100");

            }

            GC.Collect();
           
            return true;
        }
        #endregion // CopyDataTableToSqliteDbAsync
        #region CopyOneTableToAnotherSqliteAsync
        /// <summary>
        /// Copies the one table to another sqlite asynchronous.
        /// </summary>
        /// <param name="srcDb">      The SRC database.</param>
        /// <param name="destDb">     The destination database.</param>
        /// <param name="tableName">  Name of the table.</param>
        /// <param name="progress">   .</param>
        /// <param name="destTableName">Name of the destination table.</param>
        /// <returns>.</returns>
        public static async Task<bool> CopyOneTableToAnotherSqliteAsync(
            string srcDb,
            string destDb,
            string tableName,
            IProgress<string> progress,
            string destTableName = "")
        {
            // Creates destTableName in destDb with the source table's column layout, copies all
            // rows with INSERT ... SELECT, and then registers the shape column with spatialite.
            // When no destination name is given, the source name is reused.
            string statement;
            if (string.IsNullOrEmpty(destTableName))
            {
                statement = "Create Table '" + tableName + "' ( ";
                destTableName = tableName;
            }
            else
            {
                statement = "Create Table '" + destTableName + "' ( ";
            }

            List<string> fieldNames = new ();
            // Both paths are used as raw file paths after "Data Source=", with no check for an
            // existing prefix.
            string connectionStringSrc = "Data Source=" + srcDb;
            string connectionStringDest = "Data Source=" + destDb;

            if (progress != null)
            {
                UpdateInformation(
                    "Opening source connection --- 10");
            }

            await using SqliteConnection connSrc = new (connectionStringSrc);
            
                connSrc.Open();
                SqliteConnection connDest = new (connectionStringDest);
                try
                {
                    connDest.Open();
                    if (progress != null)
                    {
                        UpdateInformation(
                            "Opened destination connection --- 15");

                    }

                    // The outer catch covers EnableExtensions and the inner one covers
                    // LoadExtension. Either failure is logged and the copy continues.
                    try
                    {
                        connDest.EnableExtensions(true);
                        try
                        {
                            connDest.LoadExtension("mod_spatialite");
                        }
                        catch (Exception ee)
                        {
                            var ex = ee;
                            AppendToErrorLog("SqliteSupportServices - error in CopyOneTableToAnotherSqlite with mod_spatialite with error " + ex.Message);
                            Debug.WriteLine(ex.Message);
                        }
                    }
                    catch (Exception ee)
                    {
                        var ex = ee;
                        AppendToErrorLog("SqliteSupportServices - error in CopyOneTableToAnotherSqlite with enabling extensions with error " + ex.Message);
                        Debug.WriteLine(ex.Message);
                    }
                  
                    try
                    {
                        await using SqliteCommand? cmdSrc = new ();
                        cmdSrc.Connection = connSrc;

                        DataTable? schemaTable = new ();

                        // The schema comes from RetrieveSchemaAsync, which opens its own
                        // connection and applies the .gdb to .sqlite substitution to srcDb.
                        schemaTable = await RetrieveSchemaAsync(srcDb, tableName, progress);

                        int counter = 0;
                        StringBuilder sb = new ();
                        string pKey = string.Empty;
                        if (schemaTable.PrimaryKey.Length > 0)
                        {
                            pKey = schemaTable.PrimaryKey[0].ColumnName;
                        }

                        // Every column goes into fieldNames for the copy, but the first schema
                        // column is left out of the definitions. The CREATE text declares pKey as
                        // INTEGER PRIMARY KEY in its place, so this relies on the key being the
                        // first column.
                        foreach (DataColumn dc in schemaTable.Columns)
                        {
                            fieldNames.Add($@"""{dc.ColumnName}""");
                            if (counter > 0)
                            {
                                if (dc.ColumnName.ToLower() != "shape")
                                {
                                    sb.Append($@"""{dc.ColumnName}""  {LookupSqlLiteType(dc.DataType.FullName)},");
                                }
                                else
                                {
                                    // The shape column keeps its original declared type, for
                                    // example SHAPE MULTIPOLYGON. Other columns go through
                                    // LookupSqlLiteType from their CLR type, so a source "text"
                                    // column is created as varchar(1024) and "integer" as int.
                                    sb.Append($"SHAPE {dc.ExtendedProperties["shapeType"]},");
                                }
                            }

                            counter += 1;
                        }

                        if (progress != null)
                        {
                            UpdateInformation(
                                "Creating destination table --- 30");
                        }
                        StringBuilder sb2 = new ();
                        sb2.Append($"Create table '{destTableName}' ({pKey} INTEGER PRIMARY KEY,");
                        sb2.Append(sb);
                        var finalstring = sb2.ToString();
                        // Removes the final comma and closes the list, giving for example Create
                        // table 'Dest' (OBJECTID INTEGER PRIMARY KEY,"name"  varchar(1024),SHAPE
                        // MULTIPOLYGON).
                        finalstring = finalstring.Remove(finalstring.Length - 1) + ")";
                        SqliteCommand cmdDest = new (finalstring, connDest);

                        try
                        {
                            cmdDest.ExecuteNonQuery();
                            if (progress != null)
                            {
                                UpdateInformation(
                                    "Created new table --- 40");
                            }

                            // When both paths match, ignoring case, the rows are copied inside one
                            // database with INSERT ... SELECT and no attach.
                            if (srcDb.ToLower(CultureInfo.CurrentCulture) == destDb.ToLower(CultureInfo.CurrentCulture))
                            {
                                string columns = string.Join(",", fieldNames);
                                string statement2 = $"insert into '{destTableName}' ({columns}) select {columns} from '{tableName}'";
                                // Convert.ToString on a string returns the same text; the culture
                                // argument has no effect on it.
                                statement = Convert.ToString(statement2, CultureInfo.CreateSpecificCulture("en-us"));
                                cmdDest.CommandText = statement;
                                if (progress != null)
                                {
                                    UpdateInformation(
                                        "Copying data --- 70");
                                }

                                await cmdDest.ExecuteNonQueryAsync();
                            }
                            else
                            {
                                // For a different source file, the source is attached as db1 with
                                // its path bound as a parameter, the rows are copied from db1, and
                                // the file is then detached on the same connection.
                                cmdDest.CommandText = "attach @srcDb as db1";
                                cmdDest.Parameters.AddWithValue("@srcDb", srcDb);
                                cmdDest.ExecuteNonQuery();
                                cmdDest.Parameters.Clear();
                                string columns = string.Join(",", fieldNames);
                                cmdDest.CommandText =
                                    $"insert into '{destTableName}' ({columns}) select {columns} from db1.'{tableName}'";
                                if (progress != null)
                                {
                                    UpdateInformation(
                                        "Copying data --- 70");
                                }
                                await cmdDest.ExecuteNonQueryAsync();

                                cmdDest.CommandText = "detach db1";
                                cmdDest.ExecuteNonQuery();
                            }

                            try
                            {
                                // The destination's shape type is read back from the new table. If
                                // it is non-empty, RecoverGeometryColumn registers the column
                                // named shape with the source SRID, that type and 2 dimensions, so
                                // spatialite treats it as a geometry column.
                                string shapeInfo = await ShapeTypeAsync(destDb, destTableName, progress);

                                if (!string.IsNullOrEmpty(shapeInfo))
                                {
                                    try
                                    {
                                        // The SRID comes from the source's spatialite metadata
                                        // through connSrc and is 0 when the source has no metadata
                                        // row.
                                        int srid = GetSrid(tableName, await ShapeNameAsync(srcDb, tableName, progress), connSrc);

                                        cmdDest.CommandText =
                                            "SELECT RecoverGeometryColumn(@destTableName , 'shape',@srid,@shapeInfo,2)";
                                        cmdDest.Parameters.Clear();
                                        cmdDest.Parameters.AddWithValue("@destTableName", destTableName);
                                        cmdDest.Parameters.AddWithValue("@srid", srid);
                                        cmdDest.Parameters.AddWithValue("@shapeInfo", shapeInfo);
                                        cmdDest.ExecuteNonQuery();
                                    }
                                    catch (Exception ee)
                                    {
                                        var ex = ee;
                                        Debug.WriteLine(ex.Message);
                                        AppendToErrorLog("SqliteSupportServices - Error in CopyOneTableToAnother at recovering geometry with error " + ex.Message + " with sql statement: " + cmdDest.CommandText);
                                    }
                                }
                            }
                            catch (Exception ee)
                            {
                                var ex = ee;
                                AppendToErrorLog("SqliteSupportServices - Error in CopyOneTableToAnother at getting shape info with error " + ex.Message + " with sql statement: " + cmdDest.CommandText);
                                Debug.WriteLine(ex.Message);
                            }
                        }
                        catch (Exception ee)
                        {
                            var ex = ee;
                            AppendToErrorLog("SqliteSupportServices - Error in CopyOneTableToAnother at with destination table update with error " + ex.Message);
                            Debug.WriteLine(ex.Message + " with sql statement: " + cmdDest.CommandText);
                        }

                        cmdDest.Dispose();
                        cmdSrc.Dispose();
                    }
                    catch (Exception ee)
                    {
                        var ex = ee;
                        AppendToErrorLog("SqliteSupportServices - Error in CopyOneTableToAnother in general with error " + ex.Message);
                        Debug.WriteLine(ex.Message);
                    }

                    connDest.Close();
                    connDest.Dispose();
                }
                finally
                {
                    // The finally block disposes connDest even when Open or a later step throws
                    // before the explicit Close and Dispose.
                    await connDest.DisposeAsync();
                }
               
                connSrc.Close();
                connSrc.Dispose();
            
            if (progress != null)
            {

                UpdateInformation("Done --- 100");

            }

            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            AppendToLog("SqliteSupoprtServices finished");

            return true;
        }

     
        #endregion // CopyOneTableToAnotherSqliteAsync
        #region Retrieving Data Tables
        /// <summary>
        /// Fills the data table asynchronous.
        /// </summary>
        /// <param name="cmd">        The command.</param>
        /// <param name="schemaTable">The schema table.</param>
        /// <param name="progress">   The progress.</param>
        /// <returns>.</returns>
        public static async Task<DataTable> FillDataTableAsync(
            SqliteCommand cmd,
            DataTable schemaTable,
            IProgress<string> progress)
        {
            // Reads each result row into a new row of schemaTable and returns that same object, so
            // the caller's schema table ends up holding the data. Values are read by position, so
            // the query's columns must follow the schema's column order. A database NULL is
            // skipped, which leaves the column's DefaultValue from the schema or DBNull. A type
            // outside the switch, or a read that throws, also leaves that cell at its default.
            if (progress != null)
            {
                UpdateInformation(
                    "Retrieving data table --- 20");
            }

            var reader = await cmd.ExecuteReaderAsync();
            if (progress != null)
            {
                UpdateInformation(
                    "Created data reader --- 30");
            }

            while (reader.Read())
            {
                if (progress != null)
                {
                    // This overwrites the status file once for every row read.
                    UpdateInformation(
                        $"Reading row :  {schemaTable.Rows.Count} --- 40");
                }

                DataRow newRow = schemaTable.NewRow();
     
                int counter = 0;
                foreach (DataColumn dc in schemaTable.Columns)
                {
                    try
                    {
                        if (!reader.IsDBNull(counter))
                        {
                            switch (dc.DataType.FullName)
                            {
                                case "System.Int32":
                                    newRow[dc.ColumnName] = reader.IsDBNull(counter) ? null : (object)reader.GetInt32(counter);
                                    break;

                                case "System.Int64":
                                    newRow[dc.ColumnName] = reader.IsDBNull(counter) ? null : (object)reader.GetInt64(counter);
                                    break;

                                case "System.Int16":
                                    newRow[dc.ColumnName] = reader.IsDBNull(counter) ? null : (object)reader.GetInt16(counter);
                                    break;

                                case "System.String":
                                    newRow[dc.ColumnName] = reader.IsDBNull(counter) ? null : reader.GetString(counter);
                                    break;

                                case "System.Double":
                                    newRow[dc.ColumnName] = reader.IsDBNull(counter) ? null : (object)reader.GetDouble(counter);
                                    break;

                                case "System.Decimal":
                                    newRow[dc.ColumnName] = reader.IsDBNull(counter) ? null : (object)reader.GetDecimal(counter);
                                    break;

                                case "System.Float":
                                    newRow[dc.ColumnName] = reader.IsDBNull(counter) ? null : (object)reader.GetFloat(counter);
                                    break;

                                case "System.Boolean":
                                    newRow[dc.ColumnName] = reader.IsDBNull(counter) ? null : (object)reader.GetBoolean(counter);
                                    break;

                                case "System.Char":
                                    newRow[dc.ColumnName] = reader.GetChar(counter);
                                    break;

                                case "System.DateTime":
                                    newRow[dc.ColumnName] = reader.GetDateTime(counter);
                                    break;

                                case "System.Guid":
                                    newRow[dc.ColumnName] = reader.GetGuid(counter);
                                    break;

                                case "System.Blob":
                                    // Byte-array columns are read through GetBytes, which returns
                                    // null for a NULL cell.
                                    newRow[dc.ColumnName] = GetBytes(reader, counter);
                                    break;

                                case "System.Byte[]":
                                    newRow[dc.ColumnName] = GetBytes(reader, counter);
                                    break;
                            }
                        }
                    }
                    catch (Exception ee)
                    {
                        var ex = ee;

                        Debug.WriteLine(ex.Message);
                    }

                    counter += 1;
                }

                schemaTable.Rows.Add(newRow);
            }

            if (progress != null)
            {
                UpdateInformation(
                    "Done --- 100");
            }

            return schemaTable;
        }

        /// <summary>
        /// Gets the bytes.
        /// </summary>
        /// <param name="reader"> The reader.</param>
        /// <param name="ordinal">The ordinal.</param>
        /// <returns>.</returns>
        public static byte[] GetBytes(SqliteDataReader reader, int ordinal)
        {
            // Asks for the field length first by passing a null buffer, then copies the value in
            // 1024-byte steps. It adds up the counts each call returns until the full length is
            // reached.
            Byte[] buffer = null;

            if (!reader.IsDBNull(ordinal))
            {
                const int CHUNK_SIZE = 1024;
                long bytesRead = 0;
                int fieldOffset = 0;

                long fieldSize = reader.GetBytes(ordinal, 0, null, 0, 0);
                buffer = new Byte[fieldSize];

                while (bytesRead < fieldSize)
                {
                    bytesRead += reader.GetBytes(ordinal, fieldOffset, buffer, fieldOffset, CHUNK_SIZE);
                    fieldOffset += CHUNK_SIZE;
                }
            }

            return buffer;
        }

     
        #endregion // Retrieving Data Tables

        #region SRID

        /// <summary>
        /// Looks up the SRID in the spatialite geom_cols_ref_sys view, matching table and column
        /// names without regard to case. Null names are bound as empty strings. The result is 0
        /// when there is no matching row or the query throws, for example when the metadata view is
        /// missing. The caller's connection is used and left open.
        /// </summary>
        public static int GetSrid(string tableName, string spatialColumnName, SqliteConnection connDest)
        {
            int value = 0;
            string query;
            query =
                "SELECT srid FROM geom_cols_ref_sys WHERE Lower(f_table_name) = Lower(@tableName) AND Lower(f_geometry_column) = Lower(@spatialColumnName)";

            using SqliteCommand cmd = new (query, connDest);
            cmd.Parameters.AddWithValue("@tableName", tableName ?? string.Empty);
            cmd.Parameters.AddWithValue("@spatialColumnName", spatialColumnName ?? string.Empty);

            try
            {
                SqliteDataReader reader = cmd.ExecuteReader();

                // this wont' be empty if hte spatialite matadat table has been created for the sqlite db otherwise it's value would be zero
                if (reader.Read())
                {
                    value = Convert.ToInt32(reader[0], CultureInfo.InvariantCulture);
                }
            }
            catch (Exception ee)
            {
                var ex = ee;
                Debug.WriteLine(ex.Message);
                AppendToErrorLog("SqliteSupportServices - Error in GetSrid with error " + ex.Message + " with sql statement: " + cmd.CommandText);
            }

            AppendToLog("SqliteSupoprtServices finished");

            return value;
        }
        #endregion // SRID
        #region Insertion

        /// <summary>
        /// Inserts the data into sqlite asynchronous.
        /// </summary>
        /// <param name="databaseName">   Name of the database.</param>
        /// <param name="tableName">      Name of the table.</param>
        /// <param name="dtResults">      The dt results.</param>
        /// <param name="pKey">           The p key.</param>
        /// <param name="progress">       .</param>
        /// <returns>.</returns>
        public static bool InsertDataIntoSqliteAsync(
            string databaseName,
            string tableName,
            DataTable dtResults,
            string pKey,
            IProgress<string> progress)
        {
            // Opens its own connection, builds an INSERT for all columns, and passes the rows to
            // the connection-based overload with WKT mode off. Placeholder names here replace
            // spaces with underscores but keep the original case.
            string connectionStringDest = databaseName.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase)
                                              ? databaseName
                                              : "Data Source=" + databaseName;

            long totalRowCount = dtResults.Rows.Count;
            long counter2 = 1;
         
            if (progress != null)
            {
                UpdateInformation(
                    "Creating insert statements --- 10");
            }

            using var connDest = new SqliteConnection(connectionStringDest);

            connDest.Open();

            try
            {
                StringBuilder sb = new ();
                sb.Append($@"Insert into '{tableName}' (""");
                {
                    foreach (DataColumn dc in dtResults.Columns)
                    {
                        sb.Append($"{dc.ColumnName}\",\"");
                    }
                }

                string cmdInsert = sb.ToString().Remove(sb.ToString().Length - 2) + ") Values(";
                sb = new StringBuilder();
                {
                    foreach (DataColumn dc in dtResults.Columns)
                    {
                        sb.Append($"@{dc.ColumnName.Replace(' ', '_')},");
                    }
                }

                cmdInsert = cmdInsert + sb.ToString().Remove(sb.ToString().Length - 1) + ")";

                if (progress != null)
                {
                    UpdateInformation(
                        $"Generating statement {counter2} out of {totalRowCount}. --- 40");
                }

                InsertDataIntoSqliteAsync(
                    dtResults,
                    connDest,
                    cmdInsert,
                    false,
                    pKey,
                    progress);
            }
            catch (Exception ee)
            {
                var ex = ee;
                Debug.WriteLine(ex.Message);
            }

            connDest.Close();
            connDest.Dispose();

            AppendToLog("SqliteSupoprtServices finished");
            if (progress != null)
            {

                UpdateInformation("Done --- 100");

            }

            return true;
        }

        /// <summary>
        /// Inserts the data into sqlite asynchronous.
        /// </summary>
        /// <param name="dtResults">      The dt results.</param>
        /// <param name="connDest">       The conn dest.</param>
        /// <param name="cmdInsert">      The command insert.</param>
        /// <param name="useWellKnownText">if set to <c>true</c> [use well known text].</param>
        /// <param name="pKey">           The p key.</param>
        /// <param name="progress">       The progress.</param>
        /// <param name="shapeColumnName">Name of the shape column.</param>
        /// <param name="parameterList">  The parameter list.</param>
        /// <returns>.</returns>
        public static bool InsertDataIntoSqliteAsync(
            DataTable dtResults,
            SqliteConnection connDest,
            string cmdInsert,
            bool useWellKnownText,
            string pKey,
            IProgress<string> progress,
            string shapeColumnName = "",
            List<string> parameterList = null)
        {
            // Inserts or updates every row of dtResults with cmdInsert inside one Serializable
            // transaction on connDest. Every column of dtResults is first renamed to lower case,
            // and the caller keeps seeing that change afterwards. A row that fails is logged and
            // skipped, and the transaction is still committed. Only an exception that escapes the
            // row loop causes a rollback. The method returns true whenever it reaches the end.
            bool isUpdate = false;
            foreach (DataColumn dc in dtResults.Columns)
            {
                dc.ColumnName = dc.ColumnName.ToLower();
            }

            // Statement text ending in "pk = @pk" is treated as an UPDATE keyed on pKey, for
            // example "update t set a = @a where objectid = @objectid" with pKey "objectid". pKey
            // itself is not lowercased before the comparison.
            if (cmdInsert.ToLower(CultureInfo.CurrentCulture).EndsWith(pKey + " = @" + pKey))
            {
                isUpdate = true;
            }

            AppendToLog("SqliteSupportServices in InsertDataIntoSqliteAsync.:  Is it an update " + Convert.ToString(isUpdate));

            bool successful = true;

            if (progress != null)
            {
                UpdateInformation(
                    "Inserting data into table --- 20");
            }

            AppendToLog($"IsUpdate in  is {isUpdate}");

            try
            {
                using var trans = connDest.BeginTransaction(IsolationLevel.Serializable);
                // These fixed 250 ms pauses block the calling thread.
                Thread.Sleep(250);
                try
                {
                    AppendToLog(
                        "SqliteSupportServices - success starting transaction in InsertDataIntoSqlite for " + cmdInsert);
                    using var command = new SqliteCommand(cmdInsert, connDest, trans);
                    long currentCount = 1;
                    long totalRowCount = dtResults.Rows.Count;

                    if (progress != null)
                    {

                        UpdateInformation("Done --- 60");

                    }

                    // The parameters added here are removed by the Clear at the start of each row,
                    // and each row then rebuilds its own parameter set.
                    if (isUpdate)
                    {
                        command.Parameters.Add(new SqliteParameter("@" + pKey, Type.GetType("System.Int32")));
                    }

                    if (useWellKnownText)
                    {
                        foreach (DataColumn dc in dtResults.Columns)
                        {
                            if (dc.ColumnName.ToLower(CultureInfo.CurrentCulture) != pKey.ToLower(CultureInfo.CurrentCulture))
                            {
                                command.Parameters.Add(new SqliteParameter("@" + dc.ColumnName.Replace(' ', '_').ToLower(CultureInfo.CurrentCulture), dc.DataType));
                            }
                        }
                    }
                    else
                    {
                        foreach (DataColumn dc in dtResults.Columns)
                        {
                            string lowered = dc.ColumnName.ToLower(CultureInfo.CurrentCulture).Trim();
                            if (parameterList != null)
                            {
                                if (parameterList.Contains("@" + lowered))
                                {
                                    command.Parameters.Add(new SqliteParameter("@" + dc.ColumnName.Replace(' ', '_').ToLower(CultureInfo.CurrentCulture), dc.DataType));
                                }
                            }
                            else
                            {
                                if (dc.ColumnName.ToLower(CultureInfo.CurrentCulture) != pKey.ToLower(CultureInfo.CurrentCulture))
                                {
                                    command.Parameters.Add(new SqliteParameter("@" + dc.ColumnName.Replace(' ', '_').ToLower(CultureInfo.CurrentCulture), dc.DataType));
                                }
                            }
                        }
                    }

                    foreach (DataRow dr in dtResults.Rows)
                    {
                        command.Parameters.Clear();
                        foreach (DataColumn dc in dtResults.Columns)
                        {
                            try
                            {
                                // Each column gets a parameter named after its lowercased name
                                // with spaces turned into underscores, set to DBNull first. Any
                                // column that is not assigned below is therefore inserted as NULL.
                                command.Parameters.Add(new SqliteParameter(
                                    "@" + dc.ColumnName.Replace(' ', '_'),
                                    DBNull.Value));
                  
                                
                                if (useWellKnownText)
                                {

                                    if (dc.ColumnName.ToLower(CultureInfo.CurrentCulture).Trim() == shapeColumnName.ToLower(CultureInfo.CurrentCulture).Trim())
                                    {
                                        // The spatial value is bound to @shape, matching the
                                        // ST_GeomFromText(@shape) placeholder built by
                                        // CopyDataTableToSqliteDbAsync.
                                        command.Parameters["@shape"].Value = dr[shapeColumnName];
                                    }
                                    else
                                    {
                                        // In WKT mode the key column stays NULL. Inserting NULL
                                        // into an INTEGER PRIMARY KEY makes SQLite assign the next
                                        // id.
                                        if (dc.ColumnName.ToLower(CultureInfo.CurrentCulture) != pKey.ToLower(CultureInfo.CurrentCulture))
                                        {
                                            command.Parameters["@" + dc.ColumnName.Replace(' ', '_').ToLower(CultureInfo.CurrentCulture)].Value = dr[dc.ColumnName];
                                        }
                                    }
                                }
                                else
                                {
                                    if (dc.ColumnName.ToLower(CultureInfo.CurrentCulture) != pKey.ToLower(CultureInfo.CurrentCulture))
                                    {
                                        try
                                        {
                                            // Convert.ToString gives "" for DBNull, so both empty
                                            // strings and nulls are stored as NULL.
                                            command.Parameters["@" + dc.ColumnName.Replace(' ', '_').ToLower(CultureInfo.CurrentCulture)].Value =
                                                string.IsNullOrEmpty(Convert.ToString(dr[dc.ColumnName]))
                                                    ? DBNull.Value
                                                    : dr[dc.ColumnName];
                                        }
                                        catch (Exception ee)
                                        {
                                            var ex = ee;
                                            AppendToErrorLog("SqliteSupportServices - Error in InsertDataIntoSqliteAsync:  parameter failed to be added  = " + dc.ColumnName + " because " + ex.Message);
                                        }
                                    }
                                    else
                                    {
                                        // In this mode the key value is copied across when
                                        // present. A Guid key is parsed and written back in its
                                        // standard hyphenated text form, matching the TEXT key
                                        // column created for Guid keys.
                                        if (!string.IsNullOrEmpty(Convert.ToString(dr[dc.ColumnName])))
                                        {
                                            command.Parameters["@" + dc.ColumnName.Replace(' ', '_').ToLower(CultureInfo.CurrentCulture)].Value = dc.DataType.Name == "Guid" ? Guid.Parse(Convert.ToString(dr[dc.ColumnName])).ToString() : dr[dc.ColumnName];
                                        }
                                    }
                                }                                                      
                            }
                            catch (Exception ee)
                            {
                                var ex = ee;
                                AppendToErrorLog("SqliteSupportServices: Error in InsertDataIntoSqliteAsync:  parameter add failed for column   = " + dc.ColumnName + " because " + ex.Message);
                            }
                        }
                        
                        // For an update, the key parameter built for the row gets that row's key
                        // value.
                        if (isUpdate)
                        {
                            command.Parameters["@" + pKey].Value = dr[pKey];
                        }

                        try
                        {
                            if (progress != null)
                            {
                                UpdateInformation(
                                    $"Inserting row {currentCount} out of {totalRowCount}. --- 60");
                                // The counter advances only while a progress object is supplied.
                                currentCount += 1;
                            }

                            command.ExecuteNonQuery();
                        }
                        catch (Exception ee)
                        {
                            var ex = ee;
                            AppendToErrorLog("SqliteSupportServices - Error in InsertDataIntoSqliteAsync during insert with error " + ex.Message);
                        }
                    }

                    command.Dispose();
                }
                catch (Exception ee)
                {
                    var ex = ee;
                    AppendToErrorLog("SqliteSupportServices - Error in InsertDataIntoSqliteAsync with general error: " + ex.Message);
                    Debug.WriteLine(ex.Message);
                    successful = false;
                }

                Debug.WriteLine("Should be inserting data now...");
                // The commit runs only when no exception escaped the row loop; otherwise all
                // inserted rows are rolled back.
                if (successful)
                {
                    Thread.Sleep(250);

                    Debug.WriteLine("Inserting data into table, executing");
                    trans.Commit();
                    Thread.Sleep(250);
                    trans.Dispose();
                    Thread.Sleep(250);

                    AppendToLog("SqliteSupportService - Success in transaction in InsertData Into Sqlite");
                }
                else
                {
                    try
                    {
                        Debug.WriteLine("Had to rollback: ");
                        trans.Rollback();
                        Thread.Sleep(250);
                        AppendToLog(
                            "SqliteSupportServices - InsertDataIntoSqliteAsync : success rollbacking the transaction in InsertDataIntoSqlite");
                        trans.Dispose();
                    }
                    catch (Exception ee)
                    {
                        var ex = ee;
                        AppendToErrorLog("SqliteSupportServices - Error in InsertDataIntoSqliteAsync rollback the transaction in  while rolling back transaction with error " + ex.Message);
                    }
                }
            }
            catch (Exception ee)
            {
                var ex = ee;
                Debug.WriteLine("Error starting transaction : " + ex.Message);
                AppendToErrorLog("SqliteSupportServices - Error in InsertDataIntoSqliteAsync while starting transaction with error " + ex.Message);

                Debug.WriteLine(ex.Message);
            }

            AppendToLog("SqliteSupoprtServices finished");
            if (progress != null)
            {

                UpdateInformation("Done --- 100");

            }

            return true;
        }

        /// <summary>
        /// Lookups the type of the sql lite.
        /// </summary>
        /// <param name="p">The p.</param>
        /// <returns>.</returns>
        public static string LookupSqlLiteType(string p)
        {
            // Maps a CLR full type name to the SQL type used in CREATE statements, with text as
            // the fallback. Single is widened to double. Reading such a table back through
            // RetrieveSchemaAsync gives String for int, BIGINT, BOOLEAN, NUMERIC, blob and
            // DATETIME, because those names are not in its switch.
            if (p == "System.String")
            {
                return "varchar(1024)";
            }

            if (p == "System.Int32")
            {
                return "int";
            }

            if (p == "System.Int64")
            {
                return "BIGINT";
            }

            if (p == "System.Double")
            {
                return "double";
            }

            if (p == "System.DateTime")
            {
                return "DATETIME";
            }

            if (p == "System.Single")
            {
                return "double";
            }

            if (p == "System.Boolean")
            {
                return "BOOLEAN";
            }

            if (p == "System.Decimal")
            {
                return "NUMERIC";
            }

            if (p == "System.Byte[]")
            {
                return "blob";
            }

            if (p == "System.Guid")
            {
                return "text";
            }

            return "text";
        }
        #endregion // Insertion

        #region "Data Retrieval"

        /// <summary>
        /// Retrieves the list of tables.
        /// </summary>
        /// <param name="database">The database.</param>
        /// <returns>.</returns>
        public static List<string> RetrieveListOfTables(string database)
        {
            // Leaves out SQLite, spatialite and index tables by name pattern. SQLite LIKE ignores
            // case for ASCII, so idx_parcels_shape, geometry_columns and any user table whose name
            // contains "geomet" are all excluded.
            string queryString =
                "SELECT name FROM Sqlite_master WHERE type = 'table' AND name NOT LIKE 'Sqlite_%' AND name NOT LIKE 'virts%' AND name Not like 'idx_%' and name not like '%geomet%' and name not like 'spatial%' and name not like 'sql%' and name not like 'data_licenses'";

            List<string> results = new ();

            // Accepts either a bare path or a full connection string.
            string connectionString = database.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase) ? database : "Data Source=" + database;

            using var connection = new SqliteConnection(connectionString);
            using var command = new SqliteCommand();
            connection.Open();
            command.Connection = connection;
            connection.EnableExtensions(true);
            SqliteDataReader reader;

            try
            {
                // If spatialite fails to load, the error is logged and the table query still runs.
                connection.LoadExtension("mod_spatialite");
            }
            catch (Exception ee)
            {
                var ex = ee;
                AppendToErrorLog("Server - Failed in retrieve list of tables for init spatialite: " + ex.Message);
                Debug.WriteLine(ex.Message);
            }
            

            command.CommandText = queryString;
            reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    string tableString = reader.GetString(0);
                    // Each name is added only once.
                    if (!results.Contains(tableString))
                    {
                        results.Add(tableString);
                    }
                }
            }

            AppendToLog("SqliteSupoprtServices finished RetrieveListOfTables");
            return results;
        }

        public static async Task<string> RetrievePrimaryKeyAsync(string databaseName, string tableName, IProgress<string> progress)
        {
            // The key itself is read through RetrieveSchemaAsync, which opens its own connection.
            // The result is the single key column it keeps, or an empty string when the table has
            // no key or the lookup fails.
            string connString = ProtoConnectionString.Replace("%INFORMATION%", databaseName);
            var conn = new SqliteConnection(connString);
            conn.Open();
            string primaryKey = string.Empty;

            try
            {
                var dataSchema = await RetrieveSchemaAsync(databaseName, tableName, progress);
                if (dataSchema.PrimaryKey.Length > 0)
                {
                    primaryKey = dataSchema.PrimaryKey[0].ColumnName;
                }
            }
            catch (Exception ee)
            {
                var ex = ee;
                AppendToErrorLog("SqliteSupportServices - Error in RetrievePrimaryKeyAsync in getting primary key because  " + ex.Message);
            }

            AppendToLog("SqliteSupportServices - primary key equals " + primaryKey);
            conn.Close();
            conn.Dispose();

            return primaryKey;
        }

        /// <summary>
        /// Retrieves the sqlite data table asynchronous.
        /// </summary>
        /// <param name="databaseName">Name of the database.</param>
        /// <param name="tableName">   Name of the table.</param>
        /// <param name="sqlStatement">The SQL statement.</param>
        /// <param name="isWhereClause">if set to <c>true</c> [is where clause].</param>
        /// <param name="progress">    The progress.</param>
        /// <returns>.</returns>
        public static async Task<DataTable> RetrieveSqliteDataTableAsync(
            string databaseName,
            string tableName,
            IProgress<string> progress,
            string sqlStatement = "",
            bool isWhereClause = false)
        {
            // Works in three modes. With no statement, it selects every column with shape
            // converted to well-known text. With isWhereClause, it appends the statement as a
            // WHERE filter. Otherwise it runs the statement as given, whose columns must then
            // follow the schema order because values are read by position.
            string connectionStringDest = databaseName.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase)
                                              ? databaseName
                                              : "Data Source=" + databaseName;

            if (progress != null)
            {

                UpdateInformation("Connecting to table " + tableName + " --- 10");

            }

            await using var connDest = new SqliteConnection(connectionStringDest);
            var cmdDest = new SqliteCommand();

            connDest.Open();
            cmdDest.Connection = connDest;
            connDest.EnableExtensions(true);

            try
            {
                connDest.LoadExtension("mod_spatialite");
            }
            catch (Exception ee)
            {
                var ex = ee;
                AppendToErrorLog("Server - Failed in retrieving sqlite table for init spatialite: " + ex.Message);
                Debug.WriteLine(ex.Message);
            }           

            if (progress != null)
            {
                UpdateInformation("Generate column selection string --- 30");
            }

            if (string.IsNullOrEmpty(sqlStatement))
            {
                cmdDest.CommandText = "Select " + await GenerateColumnSelectStringAsync(databaseName, tableName, true, true, progress) + " from " + tableName;
            }
            else
            {
                if (isWhereClause)
                {
                    // A leading "where" of any case is stripped by position, so "WHERE id > 5"
                    // becomes " id > 5" before " where " is added back.
                    if (sqlStatement.ToLower(CultureInfo.CurrentCulture).StartsWith("where", StringComparison.OrdinalIgnoreCase))
                    {
                        sqlStatement = sqlStatement.Remove(0, 5);
                    }

                    cmdDest.CommandText = "Select " + await GenerateColumnSelectStringAsync(databaseName, tableName, true, true, progress) + " from " + tableName + " where "
                                          + sqlStatement;
                }
                else
                {
                    cmdDest.CommandText = sqlStatement;
                }
            }

            // The schema is read after the command text is set; it supplies both the column types
            // and the empty table that FillDataTableAsync fills.
            DataTable dataSchema = await RetrieveSchemaAsync(databaseName, tableName, progress);

            DataTable destTable = new ();
            if (progress != null)
            {
                UpdateInformation(
                    "Now retrieving table data --- 60");
            }

            try
            {
                // If the fill throws, the error is logged and an empty DataTable is returned.
                destTable = await FillDataTableAsync(cmdDest, dataSchema, progress);
            }
            catch (Exception ee)
            {
                var ex = ee;
                AppendToErrorLog("SqliteSupportServices - error in RetrieveSqliteDataTableAsync during fill with error " + ex.Message);
                Debug.WriteLine(ex.Message);
            }
         
            if (progress != null)
            {

                UpdateInformation("Done --- 100");

            }

            if (cmdDest.CommandText.ToLower(CultureInfo.CurrentCulture).Trim().StartsWith("pragma table_info", StringComparison.OrdinalIgnoreCase))
            {
                return dataSchema;
            }

            AppendToLog("EMDSCdpServices - RetrieveSqliteDataTableAsync: finished retrieve table ");
            cmdDest.Dispose();
            connDest.Close();
            connDest.Dispose();

            AppendToLog("SqliteSupoprtServices finished RetrieveSqliteDataTableAsync.");
            return destTable;
        }

        /// <summary>
        /// Retrieves the sqlite data table asynchronous.
        /// </summary>
        /// <param name="databaseName">Name of the database.</param>
        /// <param name="tableName">   Name of the table.</param>
        /// <param name="progress">    The progress.</param>
        /// <param name="doLimit">     if set to <c>true</c> [do limit].</param>
        /// <param name="rowCount">    The row count.</param>
        /// <returns>.</returns>
        public static async Task<DataTable> RetrieveSqliteDataTableAsync(
            string databaseName,
            string tableName,
            IProgress<string> progress,
            bool doLimit = false,
            int rowCount = 20000)
        {
            string connectionStringDest = databaseName.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase)
                                              ? databaseName
                                              : "Data Source=" + databaseName;

            if (progress != null)
            {

                UpdateInformation("Open database --- 10");

            }

            await using var connDest = new SqliteConnection(connectionStringDest);
            await using var cmdDest = new SqliteCommand();
            
            connDest.Open();
            cmdDest.Connection = connDest;
            connDest.EnableExtensions(true);

            try
            {
                connDest.LoadExtension("mod_spatialite");
            }
            catch (Exception ee)
            {
                var ex = ee;
                AppendToErrorLog("Server - Failed in retrievesqlitedatatableasync for init spatialite: " + ex.Message);
                Debug.WriteLine(ex.Message);
            }

            if (progress != null)
            {
                UpdateInformation("Retrieving data --- 30");
            }

            // rowCount caps the number of rows only when doLimit is true; the default is 20000
            // rows from offset 0.
            cmdDest.CommandText = doLimit ? $"Select * from {tableName} Limit {rowCount} OFFSET 0" : "Select * from " + tableName;
            DataTable dataSchema = await RetrieveSchemaAsync(databaseName, tableName, progress);
            if (dataSchema.Columns.Contains("shape") || dataSchema.Columns.Contains("Shape") ||
                dataSchema.Columns.Contains("SHAPE"))
            {
                cmdDest.CommandText = doLimit
                                          ? $"Select {await GenerateColumnSelectStringAsync(databaseName, tableName, true, true, progress)}  from {tableName} Limit {rowCount} OFFSET 0"
                                          : "Select " + await GenerateColumnSelectStringAsync(databaseName, tableName, true, true, progress) + " from " + tableName;
            }

            DataTable destTable = await FillDataTableAsync(cmdDest, dataSchema, progress);
       
            cmdDest.Dispose();
            connDest.Close();
            connDest.Dispose();

            AppendToLog("SqliteSupoprtServices finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

            return destTable;
        }

        public static async Task<string> ShapeNameAsync(string databaseName, string tableName, IProgress<string> progress)
        {
            string shapeColumnName = string.Empty;
            string connString = ProtoConnectionString.Replace("%INFORMATION%", databaseName.Replace(".gdb", ".sqlite"));
            new DataSet();
            string tName = tableName;
            if (string.IsNullOrEmpty(tableName))
            {
                tableName = tName;
            }

            try
            {
                // Only the column named shape, in any case, gets the shapeType property from
                // RetrieveSchemaAsync. The first column that has it gives the name, and the result
                // is an empty string when there is none or the lookup fails.
                DataTable schemaTable = await RetrieveSchemaAsync(databaseName.Replace(".gdb", ".sqlite"), tableName, progress);

                foreach (DataColumn dc in schemaTable.Columns)
                {
                    if (dc.ExtendedProperties.Count <= 0)
                    {
                        continue;
                    }

                    if (!dc.ExtendedProperties.ContainsKey("shapeType"))
                    {
                        continue;
                    }

                    shapeColumnName = dc.ColumnName;

                    break;
                }

                AppendToLog("SqliteSupoprtServices finished");
            }
            catch (Exception ee)
            {
                var ex = ee;
                AppendToErrorLog("Server - Failed in getting shapename async : " + ex.Message + " with call stack " + ex.StackTrace);
            }

            return shapeColumnName;
        }

        public static async Task<string> ShapeTypeAsync(string databaseName, string tableName, IProgress<string> progress)
        {
            string shapeTypeName = string.Empty;
            try
            {
                string connString = ProtoConnectionString.Replace("%INFORMATION%", databaseName.Replace(".gdb", ".sqlite"));

                new DataSet();
                string tName = tableName;
                if (string.IsNullOrEmpty(tableName))
                {
                    tableName = tName;
                }

                // Returns the declared SQL type of the shape column, such as MULTIPOLYGON, or an
                // empty string when there is no shape column or the lookup throws.
                DataTable schemaTable = await RetrieveSchemaAsync(databaseName.Replace(".gdb", ".sqlite"), tableName, progress);

                foreach (DataColumn dc in schemaTable.Columns)
                {
                    if (dc.ExtendedProperties.Count <= 0)
                    {
                        continue;
                    }

                    if (!dc.ExtendedProperties.ContainsKey("shapeType"))
                    {
                        continue;
                    }

                    shapeTypeName = dc.ExtendedProperties["shapeType"].ToString();

                    break;
                }

                AppendToLog("SqliteSupoprtServices finished");
            }
            catch (Exception ee)
            {
                var ex = ee;
                AppendToErrorLog("Server - Failed in getting shapetype async : " + ex.Message + " with call stack " + ex.StackTrace);
            }

            return shapeTypeName;
        }
        #endregion // "Data Retrieval"

        #region "Update"

        /// <summary>
        /// Updates the data column asynchronous.
        /// </summary>
        /// <param name="dtResults">		The data table results.</param>
        /// <param name="connDest">			The connection destination.</param>
        /// <param name="columnName">		The column name.</param>
        /// <param name="tableName">		The table name.</param>
        /// <param name="progress">			The progress.</param>
        /// <returns>						A Task string resulting in the data column is doon with the update.</returns>
        public static async Task<string> UpdateDataColumnAsync(
            DataTable dtResults,
            SqliteConnection connDest,
            string columnName,
            string tableName,
            IProgress<string> progress)
        {
            // Writes one column of dtResults back to tableName, one UPDATE per row, inside a
            // Serializable transaction on the caller's open connection. Any row failure stops the
            // loop and rolls back every row. It returns "success", or "Rolling back" when the loop
            // or the commit failed.
            bool successful = true;
            string response = string.Empty;
            long counter = 1;
            try
            {
                if (progress != null)
                {
                    UpdateInformation("Starting table update");
                }

                await using var trans = connDest.BeginTransaction(IsolationLevel.Serializable);
                try
                {
                    AppendToLog(
                        "SqliteSupportServices - success starting transaction in UpdateDataIntoSqlite");
                    string primaryKeyName = "OBJECTID";
                    try
                    {
                        // When dtResults has no primary key, the IndexOutOfRangeException is
                        // caught and the key column name stays OBJECTID.
                        primaryKeyName = dtResults.PrimaryKey[0].ColumnName;
                    }
                    catch (Exception ee)
                    {
                        var ex = ee;
                        Debug.WriteLine(ex.Message);
                    }

                    // For column score in table Parcels this gives Update 'Parcels' set "score" =
                    // @Value where OBJECTID = @KeyID. For the shape column, the value is wrapped
                    // in ST_GeomFromText so a well-known-text string is stored as geometry.
                    string cmdInsert = $"Update '{tableName}' set \"{columnName}\" = @Value where {primaryKeyName} = @KeyID";
                    if (columnName.ToLower() == "shape")
                    {
                        cmdInsert = $"Update '{tableName}' set \"{columnName}\" = ST_GeomFromText(@Value) where {primaryKeyName} = @KeyID";
                    }

                    await using SqliteCommand cmd = new (cmdInsert, connDest, trans);

                    cmd.Parameters.Add(new SqliteParameter("@Value", dtResults.Columns[columnName].DataType));
                    cmd.Parameters.Add(new SqliteParameter("@KeyID", dtResults.Columns[columnName].DataType));

                    long totalCount = dtResults.Rows.Count;

                    foreach (DataRow dr in dtResults.Rows)
                    {
                        if (progress != null)
                        {
                            UpdateInformation(
                                $"Updating row {counter} of {totalCount}. --- 10");
                        }

                        counter += 1;

                        // Values are assigned again for each row on the same command, so the
                        // statement text is built only once.
                        cmd.Parameters["@Value"].Value = dr[columnName];
                        cmd.Parameters["@KeyID"].Value = dr[primaryKeyName];
                        await cmd.ExecuteNonQueryAsync();
                    }

                    AppendToLog("SqliteSupportServices - success executed statements UpdateDataIntoSqlite");
                    cmd.Dispose();
                }
                catch (Exception ee)
                {
                    var ex = ee;
                    Debug.WriteLine(ex.Message);
                    successful = false;
                }
                
                if (successful)
                {
                    try
                    {
                        if (progress != null)
                        {
                            UpdateInformation("Committing changes --- 80");
                        }

                        // If the commit throws, response becomes "Rolling back" and the
                        // transaction is left for disposal to end.
                        trans.Commit();

                        trans.Dispose();
                        AppendToLog($"SqliteSupportServices - success finishing transaction in UpdateDataIntoSqlite at {DateTime.Now}");
                    }
                    catch (Exception ee)
                    {
                        var ex = ee;
                        AppendToErrorLog("SqliteSupportServices - Error in UpdateDataColumnAsync because of failed commit to transaction with error message:  " + ex.Message);
                        response = "Rolling back";
                    }
                }
                else
                {
                    try
                    {
                        response = "Rolling back";
                        trans.Rollback();
                        Thread.Sleep(250);
                        AppendToLog(
                            "SqliteSupportServices - success rolling back the transaction in UpdateDataIntoSqlite");
                        trans.Dispose();
                    }
                    catch (Exception ee)
                    {
                        var ex = ee;
                        AppendToErrorLog("SqliteSupportServices - Error in UpdateDataColumnAsync  while rollback with error " + ex.Message);
                    }
                }
            }
            catch (Exception ee)
            {
                var ex = ee;
                AppendToErrorLog("SqliteSupportServices - Error in UpdateDataColumnAsync while starting transaction with error " + ex.Message);
                Debug.WriteLine(ex.Message);
            }

            if (progress != null)
            {
                UpdateInformation("Done --- 100");
            }

            if (string.IsNullOrEmpty(response))
            {
                response = "success";
            }

            AppendToLog("Update data column is done");
            return response;
        }

        /// <summary>
        /// Updates the information.
        /// </summary>
        /// <param name="text">The text.</param>
        public static void UpdateInformation(string text)
        {
            // Overwrites status.txt with the latest message, so only the most recent status
            // remains in the file. The folder is created on first use, and any IO failure is only
            // written to Debug output.
            try
            {
                if (!Directory.Exists(StatusDirectory))
                {
                    Directory.CreateDirectory(StatusDirectory);
                }

                File.WriteAllText(StatusDirectory + "status.txt", text);
            }
            catch (Exception ee)
            {
                var ex = ee;
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Updates the output table asynchronous.
        /// </summary>
        /// <param name="databaseName">		The database name.</param>
        /// <param name="tableName">		The table name.</param>
        /// <param name="results">			The results.</param>
        /// <param name="isNetweaver">		The is netweaver.</param>
        /// <param name="isCdp">			The is CDP.</param>
        /// <param name="isLpa">			The is LPA.</param>
        /// <param name="isSmile">			The is smile.</param>
        /// <param name="progress">			The progress.</param>
        /// <returns>						A Task.</returns>
        public static async Task<bool> UpdateOutputTableAsync(
            string databaseName,
            string tableName,
            DataTable results,
            bool isNetweaver,
            bool isCdp,
            bool isLpa,
            bool isSmile,
            IProgress<string> progress)
        {
            // Writes selected score columns from results back into tableName, in one of two modes
            // chosen by isNetweaver or isCdp. Each selected cell becomes its own UPDATE keyed by
            // the primary key. The statements are collected first and then run in a transaction. A
            // statement that fails is logged or skipped without stopping the others. The method
            // returns true whenever it reaches the end.
            if (progress != null)
            {
                UpdateInformation(
                    "Retrieving table information to update --- 10");
            }

            string dest = databaseName.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase) ? databaseName : "Data Source=" + databaseName;
            await using var conn = new SqliteConnection(dest);

            try
            {
                conn.Open();
                conn.EnableExtensions(true);
                conn.LoadExtension("mod_spatialite");
            }
            catch (Exception ee)
            {
                var ex = ee;
                AppendToErrorLog("Server - Failed in updateoutputtable for init spatialite: " + ex.Message);
            }

            var cmd = new SqliteCommand("pragma table_info('" + tableName + "')", conn);

            // The schema decides which database columns are candidates, and pkey names the WHERE
            // column of every UPDATE.
            var dataSchema = await RetrieveSchemaAsync(databaseName, tableName, progress);

            var netWeaverCol = new DataColumn();
            string[] nwSplit = { "__" };
            string pkey = await RetrievePrimaryKeyAsync(databaseName, tableName, progress);
            List<(string Statement, object Value, object Key)> sqlList = new ();

            if (isNetweaver)
            {
                List<DataColumn> netWeaverColumns = new ();
                foreach (DataColumn dc in dataSchema.Columns)
                {
                    // A column qualifies when its name starts with nw, has a "__" separator, and
                    // the part before it minus nw is an integer. For example, nw12__Score gives 12
                    // and is kept, nwTotal__x fails the parse, and nw5 has no separator.
                    if (dc.ColumnName.ToLower(CultureInfo.CurrentCulture).StartsWith("nw", StringComparison.OrdinalIgnoreCase))
                    {
                        netWeaverCol = dc;
                        string[] test = dc.ColumnName.Split(nwSplit, StringSplitOptions.RemoveEmptyEntries);
                        if (test.Length > 1)
                        {
                            var fieldUsed = test[0].Replace("nw", string.Empty, StringComparison.OrdinalIgnoreCase).Trim().Replace("__", string.Empty, StringComparison.OrdinalIgnoreCase);
                            var isNum = int.TryParse(fieldUsed, out int fieldValue);
                            {
                                if (isNum)
                                {
                                    AppendToLog("Adding column to process: " + netWeaverCol.ColumnName);
                                    netWeaverColumns.Add(new DataColumn(
                                        netWeaverCol.ColumnName,
                                        Type.GetType("System.Double")));
                                }
                            }
                        }
                    }
                }

                AppendToLog("Added all columns");
                int columnCount = netWeaverColumns.Count;
                int totalRowCount = results.Rows.Count;

                foreach (DataRow drNew in results.Rows)
                {
                    foreach (DataColumn dc in netWeaverColumns)
                    {
                        var basicCmd = $"Update '{tableName}' SET {dc.ColumnName} = @Value where {pkey} = @KeyID";
                        // The value and key come from results, looked up by column name, so
                        // results must contain every selected column and the pkey column.
                        sqlList.Add((basicCmd, drNew[dc.ColumnName], drNew[pkey]));
                    }
                }

                long counter = 0;
                SqliteTransaction? trans = null;

                try
                {
                    if (progress != null)
                    {
                        UpdateInformation(
                            "Updating database --- 60");
                    }

                    trans = conn.BeginTransaction();
                    cmd.Transaction = trans;

                    foreach (var sqlStatement in sqlList)
                    {
                        try
                        {
                            if (progress != null)
                            {
                                // A status is written every 350 statements. Dividing by the column
                                // count gives the approximate row; with 4 columns, statement 700
                                // reports row 175. The division runs only inside the loop, which
                                // runs only when there are statements, so columnCount is nonzero
                                // there.
                                if (counter % 350 == 0)
                                {
                                    UpdateInformation(
                                        $"Updating database, processing row {counter / columnCount} of {totalRowCount}  --- 30");
                                }

                                counter++;
                            }

                            cmd.CommandText = sqlStatement.Statement;
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@Value", sqlStatement.Value);
                            cmd.Parameters.AddWithValue("@KeyID", sqlStatement.Key);
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ee)
                        {
                            var ex = ee;
                            Debug.WriteLine(ex.Message);
                            AppendToErrorLog("Sql error in update statments - " + sqlStatement.Statement + " with error " + ex.Message);
                        }

                    }

                    // Statements that failed individually were already logged, and the rest are
                    // committed together. The catch below rolls back only when something outside
                    // the per-statement handling throws.
                    trans.Commit();
                    trans.Dispose();
                    conn.Close();

                    if (progress != null)
                    {
                        UpdateInformation(
                            "Finished updating database --- 80");
                    }
                }
                catch (Exception)
                {
                    if (trans != null)
                    {
                        trans.Rollback();
                        trans.Dispose();
                        conn.Close();
                    }
                }
            }
            else if (isCdp)
            {
                List<DataColumn> cdpColumns = new ();
                foreach (DataColumn dc in dataSchema.Columns)
                {
                    // This takes the text before the first underscore minus its first character
                    // and tests whether it starts with digits. For example, c12_x gives 12 and is
                    // numeric, while cdp3__Rank gives dp3 and is not.
                    string theVal = dc.ColumnName.ToLower(CultureInfo.CurrentCulture).Split('_')[0];
                    theVal = theVal.Remove(0, 1);
                    bool isNumeric = false;
                    if (Regex.IsMatch(theVal, @"^\d+"))
                    {
                        isNumeric = true;
                    }

                    // A column is considered when it starts with cdp, has that numeric prefix, or
                    // is named priorityscores.
                    if (!dc.ColumnName.ToLower(CultureInfo.CurrentCulture).StartsWith("cdp", StringComparison.OrdinalIgnoreCase) && !isNumeric &&
                        dc.ColumnName.ToLower(CultureInfo.CurrentCulture) != "priorityscores")
                    {
                        continue;
                    }

                    netWeaverCol = dc;
                    string[] test = dc.ColumnName.Split(nwSplit, StringSplitOptions.RemoveEmptyEntries);
                    // Apart from priorityscores, a column needs a "__" separator. The part before
                    // it minus cdp must be an integer, unless the numeric-prefix test already
                    // passed. For example, cdp3__Rank is kept and cdpTotal__x is dropped.
                    if (test.Length <= 1 && dc.ColumnName.ToLower(CultureInfo.CurrentCulture) != "priorityscores")
                    {
                        continue;
                    }

                    var nameToCheck = test[0].Replace("cdp", string.Empty, StringComparison.OrdinalIgnoreCase).Trim().Replace("__", string.Empty, StringComparison.OrdinalIgnoreCase);
                    var isNum = int.TryParse(nameToCheck, out int colValueInt);
                    if (!isNum && !isNumeric && dc.ColumnName.ToLower(CultureInfo.CurrentCulture) != "priorityscores")
                    {
                        continue;
                    }

                    cdpColumns.Add(new DataColumn(
                        netWeaverCol.ColumnName,
                        Type.GetType(dc.DataType.FullName!)));
                }

                foreach (DataRow drNew in results.Rows)
                {
                    foreach (DataColumn dc in cdpColumns)
                    {
                        if (dc.DataType.FullName == "System.String")
                        {
                            // Display-name columns are never written back. For string columns, a
                            // missing column in results is checked before the statement is added.
                            if (!dc.ColumnName.ToLower().Contains("__displayname"))
                            {
                                try
                                {
                                    if (results.Columns.Contains(dc.ColumnName))
                                    {
                                        var basicCmd = $"Update '{tableName}' SET {dc.ColumnName} = @Value where {pkey} = @KeyID";
                                        // In this mode the key value is taken from the first
                                        // column of results, not by the pkey name.
                                        sqlList.Add((basicCmd, drNew[dc.ColumnName], drNew[0]));
                                    }
                                }
                                catch (Exception)
                                {
                                    //// no operation necessary to cover situation where fields don't exist in source file anymore.
                                }
                            }
                        }
                        else
                        {
                            if (!dc.ColumnName.ToLower().Contains("__displayname"))
                            {
                                try
                                {
                                    var basicCmd = $"Update '{tableName}' SET {dc.ColumnName} = @Value where {pkey} = @KeyID";
                                    // If results lacks the column, the DataRow indexer throws, and
                                    // the catch simply leaves that cell out.
                                    sqlList.Add((basicCmd, drNew[dc.ColumnName], drNew[0]));
                                }
                                catch (Exception)
                                {
                                    //// no operation necessary to cover situation where fields don't exist in source file anymore.
                                }
                            }
                        }
                    }
                }

                if (progress != null)
                {
                    UpdateInformation(
                        "Updating database --- 60");
                }

                var transCDP = conn.BeginTransaction();
                bool worked = true;
                try
                {
                    cmd.Transaction = transCDP;
                    foreach (var sqlStatement in sqlList)
                    {
                        try
                        {
                            cmd.CommandText = sqlStatement.Statement;
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@Value", sqlStatement.Value);
                            cmd.Parameters.AddWithValue("@KeyID", sqlStatement.Key);
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ee)
                        {
                            var ex = ee;
                            Debug.WriteLine(ex.Message);
                        }
                    }

                    if (progress != null)
                    {
                        UpdateInformation(
                            "Finished updating database --- 80");
                    }

                    transCDP.Commit();
                }
                catch (Exception)
                {
                    worked = false;
                    // When the transaction fails as a whole, it is rolled back and every statement
                    // is run again below on a fresh command outside any transaction, each failure
                    // again skipped on its own.
                    transCDP.Rollback();
                }

                if (!worked)
                {
                    try
                    {
                        cmd = new SqliteCommand
                        {
                            Connection = conn
                        };
                        foreach (var sqlStatement in sqlList)
                        {
                            try
                            {
                                cmd.CommandText = sqlStatement.Statement;
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@Value", sqlStatement.Value);
                                cmd.Parameters.AddWithValue("@KeyID", sqlStatement.Key);
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception ee)
                            {
                                var ex = ee;
                                Debug.WriteLine(ex.Message);
                            }
                        }

                        if (progress != null)
                        {
                            UpdateInformation(
                                "Finished updating database --- 80");
                        }
                    }
                    catch (Exception)
                    {
                        worked = false;
                    }
                }

                conn.Close();
            }

            if (progress != null)
            {
                UpdateInformation(
                    "Done --- 100");
            }

            return true;
        }
        #endregion // Update
        /// <summary>
        /// Initializes the logger.
        /// </summary>
        public static void InitLogger()
        {
        }
    }
}
