/*
 * Reads one table into a DataTable from one of three sources: an ArcGIS geodatabase feature class,
 * a SpatiaLite SQLite file, or SQL Server reached through LocalDB, a named Express instance or a
 * given server. The public wrappers normalise paging arguments, rewrite a .gdb name to the SQLite
 * file and block on RetrieveDataTableAdvAsync, which does the work. For SQL sources that method
 * builds a query with paging, where clause and sort as text. GenerateColumnSelectStringAsync
 * supplies the SpatiaLite column list, and FillDataTableAsync fills rows into the schema table
 * from RetrieveSchemaAsync. Every Task here is already complete when returned, and most failures
 * are only written to debug output and yield an empty table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using static EmdsForArcGisPro3.DatabaseServices.SqliteSupportServices;

namespace EmdsForArcGisPro3.DatabaseServices;

public partial class EmdsDataProcessor
{
    #region Public Methods

    #region Database Subs

    #region Retrieve Datatable


    /// <summary>
    /// Runs the SpatiaLite path of RetrieveDataTableAdvAsync and blocks on its result. A non-empty
    /// sortColumn turns sorting on. Any exception is swallowed and an empty DataTable is returned,
    /// so a caller cannot tell a failure from an empty table.
    /// </summary>
    public Task<DataTable> RetrieveTbl(string databaseName, string tableName, string sortColumn,
        string whereClause, bool getInputTable, int startRow, int endRow, IProgress<string> progress)
    {
        var dt = new DataTable();
        try
        {
            var doSort = false;
            if (!string.IsNullOrEmpty(sortColumn)) doSort = true;

            var return1Row = false;
            // A one-row request is flagged only when startRow is non-negative and exactly one more
            // than endRow, e.g. startRow 5 with endRow 4. The SpatiaLite path then ignores both
            // numbers and uses LIMIT 1 OFFSET 1.
            if (startRow > -1) //For popup retrieval
                if (startRow - endRow == 1)
                    return1Row = true;

            // An endRow of -1 means no end row and becomes 0 before the call.
            if (endRow == -1) endRow = 0;

            dt = RetrieveDataTableAdvAsync(databaseName.Replace(".gdb", ".Sqlite"), tableName, false, false, true, false, progress, startRow: startRow, endRow: endRow,
                return1Row: return1Row, sort: doSort, sortBy: sortColumn, CustomWhereClause: whereClause).Result;
        }
        catch (Exception e)
        {
           // ignore
        }
        return Task.FromResult(dt);
    }

    /// <summary>
    /// Follows the same flow as RetrieveTbl but reports through a case-insensitive dictionary. On
    /// success it holds only TableData; on failure it holds only ErrorMsg with the exception
    /// message. returnShape is passed through so the shape column can be left out.
    /// </summary>
    public Task<Dictionary<string, object>> RetrieveTableAsync(string databaseName, string tableName, string sortColumn,
        string whereClause, bool getInputTable, int startRow, int endRow, bool returnShape, IProgress<string> progress)
    {
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var doSort = false;
            if (!string.IsNullOrEmpty(sortColumn)) doSort = true;

            var return1Row = false;
            if (startRow > -1) //For popup retrieval
                if (startRow - endRow == 1)
                    return1Row = true;

            if (endRow == -1) endRow = 0;

            // A name of the form prefix;;;;table keeps only the piece after the separator, so
            // layer;;;;plots gives plots. A name with no separator is kept whole.
            var seps = new[] { ";;;;" };
            if (tableName.Split(seps, StringSplitOptions.RemoveEmptyEntries).Length > 1)
                tableName = tableName.Split(seps, StringSplitOptions.RemoveEmptyEntries)[1];

            // The table name is lowercased before the query. Failures raised by the wait on Result
            // arrive wrapped in an AggregateException.
            var dt = RetrieveDataTableAdvAsync(databaseName.Replace(".gdb", ".Sqlite"), tableName.ToLower(), false, false, true, false, progress, startRow: startRow,
                endRow: endRow,
                return1Row: return1Row, sort: doSort, sortBy: sortColumn, CustomWhereClause: whereClause, returnShape: returnShape).Result;
            // Ensures the returned table always carries a name by replacing an empty one with
            // rTable.
            if (string.IsNullOrEmpty(dt.TableName)) dt.TableName = "rTable";
            result.Add("TableData", dt);
        }
        catch (Exception e)
        {
            // Only the exception message is kept, and no TableData entry is added on failure.
            result.Add("ErrorMsg", e.Message);
        }
        return Task.FromResult(result);
    }
    /// <summary>
    /// Passes every connection and paging argument straight to RetrieveDataTableAdvAsync and blocks
    /// on it. The result is renamed to TableName and returned under TableData, with success set to
    /// the string true. Nothing is caught, so a failure surfaces as an exception from this call
    /// rather than as a false success entry.
    /// </summary>
    public Task<Dictionary<string, object>> RetrieveDataTableAdvancedAsync(string DatabaseName, string TableName, bool IsSqlServer, bool IsSqlExpress, bool IsSpatialLite,
        bool IsSqlLocalDB, IProgress<string> progress, string UserName = "", string Password = "", string ServerName = @".\", long startRow = -1, long endRow = 0,
        bool return1Row = false, bool sort = false, string sortBy = "", string CustomWhereClause = "")
    {
        var outData = new Dictionary<string, object>();

        var dsMerged = RetrieveDataTableAdvAsync(DatabaseName, TableName, IsSqlServer, IsSqlExpress, IsSpatialLite, IsSqlLocalDB, progress, UserName, Password, ServerName,
            startRow,
            endRow, return1Row, sort, sortBy, CustomWhereClause).Result;
        dsMerged.TableName = TableName;
        outData.Add("TableData", dsMerged);

        outData.Add("success", "true");
        return Task.FromResult(outData);
    }


    /// <summary>
    /// Builds the comma-separated column list for a SpatiaLite Select from the table schema,
    /// treating every column whose name starts with shape, in any case, as geometry. With columns
    /// id, name and Shape, ModifyShape true and ConvertBackToSpatial false, the result is
    /// "id","name",ST_AsText("Shape") as "Shape", which returns the geometry as WKT text.
    /// </summary>
    private async Task<string> GenerateColumnSelectStringAsync(string DatabaseName, string TableName, bool ModifyShape, bool ConvertBackToSpatial, IProgress<string> progress)
    {
        var results = string.Empty;
        var dsMerged = new DataTable();
        try
        {
            // A schema failure is only logged. The empty table then yields no columns, and the
            // trailing-comma removal below throws on the empty string.
            dsMerged = await RetrieveSchemaAsync(DatabaseName, TableName, progress).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Debug.WriteLine(e.Message);
        }

        foreach (DataColumn dr in dsMerged.Columns)
        {
            if (!dr.ColumnName.ToLower().StartsWith("shape", StringComparison.CurrentCultureIgnoreCase))
                results += "\"" + dr.ColumnName + "\"" + ",";
            else //shape
            {
                if (ModifyShape)
                {
                    if (!ConvertBackToSpatial)
                        results += $"ST_AsText(\"{dr.ColumnName}\") as \"{dr.ColumnName}\"" + ",";
                    else
                        results += $"ST_GeomFromText(\"{dr.ColumnName}\") as \"{dr.ColumnName}\"" + ",";
                }
                else
                {
                    // Without ModifyShape the lowercase name shape is written, whatever the
                    // column's actual spelling.
                    results += "\"shape\"" + ",";
                }
            }
        }

        // Drops the trailing comma left by the loop, which requires at least one column.
        results = results.Remove(results.Length - 1);
        return results;
    }

    /// <summary>
    /// Maps a geodatabase field type to the CLR type of the DataTable column that receives it.
    /// Object IDs become int, and both GlobalID and GUID become Guid. Geometry, blob and every type
    /// not listed fall back to string.
    /// </summary>
    private static Type GetTypeFromFieldType(ArcGIS.Core.Data.FieldType fieldType)
    {
        return fieldType switch
        {
            ArcGIS.Core.Data.FieldType.Integer => typeof(int),
            ArcGIS.Core.Data.FieldType.SmallInteger => typeof(short),
            ArcGIS.Core.Data.FieldType.Double => typeof(double),
            ArcGIS.Core.Data.FieldType.Single => typeof(float),
            ArcGIS.Core.Data.FieldType.String => typeof(string),
            ArcGIS.Core.Data.FieldType.Date => typeof(DateTime),
            ArcGIS.Core.Data.FieldType.OID => typeof(int),
            ArcGIS.Core.Data.FieldType.GlobalID => typeof(System.Guid),
            ArcGIS.Core.Data.FieldType.GUID => typeof(System.Guid),
            _ => typeof(string)
        };
    }

    /// <summary>
    /// Checks its sources in this order: a geodatabase feature class when geodatabase is set, a
    /// SpatiaLite file when IsSpatialLite is true, and otherwise SQL Server. The later SQL Server
    /// flags choose between LocalDB, Express and a plain server. Paging, where clause and sort
    /// become SQL text only on the two database paths. Most failures are logged to debug output and
    /// produce an empty or partly filled table rather than an exception.
    /// </summary>
    public async Task<DataTable> RetrieveDataTableAdvAsync(string DatabaseName, string TableName, bool IsSqlServer, bool IsSqlExpress, bool IsSpatialLite,
        bool IsSqlLocalDB, IProgress<string> progress, string UserName = "", string Password = "", string ServerName = @".\", long startRow = -1, long endRow = 0,
        bool return1Row = false, bool sort = false, string sortBy = "", string CustomWhereClause = "", bool returnShape = true, bool returnShapeAsWkt = false,
        Geodatabase geodatabase = null)
    {
        #region Get DataTable Via DataReader

        // An empty server name falls back to .\ , the local default instance, which the Express
        // branch extends into .\EMDSSql.
        if (string.IsNullOrEmpty(ServerName)) ServerName = @".\";

        // In the geodatabase branch only return1Row, returnShape and returnShapeAsWkt affect the
        // result. Paging, sort and the where clause are not applied.
        if (geodatabase != null)
        {
            var dt = new DataTable(TableName);
            // Geodatabase objects are opened and read inside QueuedTask.Run, the ArcGIS Pro worker
            // thread. The table is filled there and returned once that task completes.
            await QueuedTask.Run(() =>
            { 
                using FeatureClass featureClass = geodatabase.OpenDataset<FeatureClass>(TableName);
                FeatureClassDefinition ft2Def = featureClass.GetDefinition();
                foreach (var field in ft2Def.GetFields())
                {
                    // Adds one column per field, typed by GetTypeFromFieldType, so the row copy
                    // below can index by the same field names.
                    dt.Columns.Add(field.Name, GetTypeFromFieldType(field.FieldType));
                }
                var qf = new ArcGIS.Core.Data.QueryFilter()
                {
                    WhereClause = "1=1"
                };

                // A one-row request selects the feature whose objectid is 1, not the first row of
                // the cursor. If no such id exists, the table stays empty.
                if (return1Row) qf = new ArcGIS.Core.Data.QueryFilter()
                {
                    WhereClause = "objectid=1"
                };

                using var rowCursor = featureClass.Search(qf, false);
                while (rowCursor.MoveNext())
                {
                    using var feature = (Feature)rowCursor.Current;
                    var dr = dt.NewRow();
                    foreach (var field in ft2Def.GetFields())
                    {
                        // Null attribute values are stored as DBNull, the value DataRow uses for a
                        // missing cell.
                        dr[field.Name] = feature[field.Name] ?? DBNull.Value;
                    }

                    dt.Rows.Add(dr);
                }

                // The WKT pass reruns the same filter and writes by position, so it relies on the
                // second cursor returning rows in the same order and number as the first.
                if (returnShapeAsWkt)
                {
                    if (!dt.Columns.Contains("wkt")) dt.Columns.Add("wkt", typeof(string));

                    var pos = 0;
                    using var cursor = featureClass.Search(qf, false);
                    while (cursor.MoveNext())
                    {
                        var row = cursor.Current;
                        // access the geometry

                        var geom = row["Shape"] as Geometry;
                        var gt = geom.GeometryType;

                        // Geometry is projected to WGS84 before export, so the WKT is in longitude
                        // and latitude whatever the feature class's spatial reference.
                        var g = GeometryEngine.Instance.Project(geom, SpatialReferences.WGS84);
                        var wkt = string.Empty;
                        // Polygons use the multipolygon export flag, polylines the multilinestring
                        // flag and points the point flag. Any other geometry type also uses the
                        // multipolygon flag.
                        if (gt == GeometryType.Polygon)
                            wkt = GeometryEngine.Instance.ExportToWKT(WktExportFlags.wktExportMultiPolygon, g);
                        else if (gt == GeometryType.Polyline)
                            wkt = GeometryEngine.Instance.ExportToWKT(WktExportFlags.wktExportMultiLineString, g);
                        else if (gt == GeometryType.Point)
                            wkt = GeometryEngine.Instance.ExportToWKT(WktExportFlags.wktExportPoint, g);
                        else
                            wkt = GeometryEngine.Instance.ExportToWKT(WktExportFlags.wktExportMultiPolygon, g);

                        dt.Rows[pos]["wkt"] = wkt;
                        pos++;
                    }
                }

                // When returnShape is false, three spellings are checked. DataColumnCollection
                // name lookups are case-insensitive, so the first match removes the column and the
                // later checks find nothing.
                if (dt.Columns.Contains("shape"))
                    if (!returnShape)
                        dt.Columns.Remove("shape");
                if (dt.Columns.Contains("Shape"))
                    if (!returnShape)
                        dt.Columns.Remove("Shape");
                if (dt.Columns.Contains("SHAPE"))
                    if (!returnShape)
                        dt.Columns.Remove("SHAPE");
            }).ConfigureAwait(false);


            return dt;
        }

        // The SpatiaLite path builds one SQLite query, fills its rows into the schema table from
        // RetrieveSchemaAsync and returns that table.
        if (IsSpatialLite)
        {
            // Progress text goes through UpdateInformation, and only when a progress object was
            // given.
            if (progress != null) UpdateInformation("Opening connection --- 10");
            DatabaseName = DatabaseName.Replace(".gdb", ".sqlite");
            // ProtoConnectionString, from SqliteSupportServices, has its %INFORMATION% placeholder
            // replaced by the database path.
            var connString = ProtoConnectionString.Replace("%INFORMATION%", DatabaseName);
            var dsMerged = new DataTable();

            // When the separator is present, the name must have text after it, as in
            // layer;;;;plots. A name ending in the separator splits into one piece, and index 1
            // throws.
            if (TableName.Contains(";;;;"))
            {
                var seps = new[] { ";;;;" };
                TableName = TableName.Split(seps, StringSplitOptions.RemoveEmptyEntries)[1];
            }

            // Any semicolons still left are removed before the name goes into SQL.
            TableName = TableName.Replace(";", string.Empty).Trim();
            // Shape columns come back as ST_AsText WKT, which needs the mod_spatialite extension
            // loaded below.
            var retrieveString1 = GenerateColumnSelectStringAsync(DatabaseName, TableName, true, false, progress).Result;
            // With returnShape false, only a column spelled shape in lowercase and followed by a
            // comma is cut from the list here; any other shape column is removed after the fill.
            // The table name is single-quoted with inner quotes doubled, so plot's becomes
            // 'plot''s'.
            var retrieveString = !returnShape
                ? $"Select {retrieveString1.Replace("ST_AsText(\"shape\") as \"shape\",", string.Empty).Replace("ST_GeomFromText(\"shape\") as \"shape\",", string.Empty)} from '{TableName.Replace("'", "''")}'"
                : $"Select {retrieveString1} from '{TableName.Replace("'", "''")}'";

            if (!string.IsNullOrEmpty(CustomWhereClause))
            {
                // A clause that already begins with where, in any case, is appended as given.
                // Otherwise the keyword is added, so x > 5 becomes where x > 5.
                if (CustomWhereClause.ToLower().StartsWith("where"))
                    retrieveString += " " + CustomWhereClause;
                else
                    retrieveString += " where " + CustomWhereClause;
            }

            if (return1Row)
            {
                // A one-row request always takes LIMIT 1 OFFSET 1, the second row of the result,
                // whatever startRow and endRow hold.
                retrieveString += " LIMIT 1 OFFSET 1";
            }
            else
            {
                // LIMIT is endRow minus startRow and OFFSET is startRow, so startRow 100 with
                // endRow 150 returns rows 101 to 150. A negative difference, such as startRow 20
                // with endRow 0, gives LIMIT -20, which SQLite treats as no upper bound.
                if (startRow > -1)
                    retrieveString += " LIMIT " + Convert.ToString(endRow - startRow, CultureInfo.CurrentCulture) + " OFFSET " +
                                      Convert.ToString(startRow, CultureInfo.CurrentCulture);
            }

            if (returnShape)
            {
                // With shapes requested and no paging, a table of more than 10000 rows is cut to
                // its first 10000. The row count is a separate query that runs before this
                // connection opens.
                if (!retrieveString.Contains("LIMIT", StringComparison.OrdinalIgnoreCase))
                    if (RetrieveTableRowCountImplAsync(TableName, DatabaseName, false, false, true, false, progress).Result > 10000)
                        retrieveString += " LIMIT 10000 OFFSET 0";
            }

            SqliteConnection conn = new(connString);
            try
            {
                conn.Open();
                // Extension loading must be enabled on the open connection before LoadExtension is
                // called.
                conn.EnableExtensions(true);
                try
                {
                    // A failed load is only logged. The ST_AsText query then fails in the block
                    // below, and the method returns an empty table.
                    conn.LoadExtension("mod_spatialite"); //loading sql spatialite extension plugin
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }


                try
                {
                    SqliteCommand cmd = new(retrieveString, conn);
                    if (progress != null) UpdateInformation("Getting table schema --- 30");
                    // The schema table becomes the result, because FillDataTableAsync adds the
                    // rows to it and returns the same instance.
                    var schemaTable = RetrieveSchemaAsync(DatabaseName, TableName, progress).Result;
                    if (progress != null) UpdateInformation("Retrieve data --- 60");
                    dsMerged = await FillDataTableAsync(cmd, schemaTable, progress).ConfigureAwait(false);
                    // Drops every column whose name starts with shape in any case. The names are
                    // collected first because the column collection cannot change while it is
                    // being enumerated.
                    if (!returnShape)
                    {
                        List<string> columnsToDelete = [];
                        //remove shape column
                        foreach (DataColumn dc in dsMerged.Columns)
                            if (dc.ColumnName.ToLower().StartsWith("shape", StringComparison.CurrentCultureIgnoreCase))
                                columnsToDelete.Add(dc.ColumnName);

                        foreach (var item in columnsToDelete) dsMerged.Columns.Remove(dsMerged.Columns[item]);
                    }

                    cmd.Dispose();
                }
                catch (Exception ex)
                {
                    // Any error in schema retrieval, query or fill leaves dsMerged as it was,
                    // which is an empty table if the fill never returned.
                    Debug.WriteLine(ex.Message);
                }

                conn.Close();
                conn.Dispose();
            }
            finally
            {
                // Disposal runs again here so the connection is released even when Open or
                // EnableExtensions throws.
                if (conn != null) await conn.DisposeAsync();
            }

            if (progress != null) UpdateInformation("Done --- 100");

            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            return dsMerged;
        }

        string connectionString;
        // LocalDB first tries the database by catalog name, the file name without .mdf or .gdb, so
        // Forest.mdf gives Initial Catalog 'Forest'.
        if (IsSqlLocalDB)
        {
            FileInfo file = new FileInfo(DatabaseName);
            var test = file.Name.Replace(".mdf", string.Empty).Replace(".gdb", string.Empty);
            connectionString =
                
                $"Server=(LocalDB)\\MSSQLLocalDB;Initial Catalog='{test}';Integrated Security=True;Connect Timeout=30";
            // A trial open decides the connection string. If the catalog cannot be opened, the
            // file at DatabaseName is attached by its path instead.
            var success = false;
            try
            {
                SqlConnection conn = new(connectionString);
                conn.Open();
                conn.Close();
                success = true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine("error with connection: " + ex.Message);
                //ignore
            }

            //test connection
            if (!success)
                connectionString =
                    $"Server=(LocalDB)\\MSSQLLocalDB;AttachDbFileName='{DatabaseName}';" + @"Integrated Security=True;Connect Timeout=30";
        }
        else if (IsSqlExpress)
        {
            // Express targets the named instance EMDSSql on ServerName, so the default .\ becomes
            // .\EMDSSql. Windows authentication is used when no user name is given; otherwise SQL
            // login uses UserName and Password.
            DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Trim();

            if (string.IsNullOrEmpty(UserName))
                connectionString =
                    $"Server={ServerName}EMDSSql;Database='{DatabaseName.Replace(".mdf", string.Empty)}'; " +
                    $"Connect Timeout=120;Integrated Security = true";
            else
                connectionString =
                    $"Server={ServerName}EMDSSql; Database = '{DatabaseName.Replace(".mdf", string.Empty)}' ; User Id = {UserName};Password = {Password};";
        }
        else
        {
            // Any other server is addressed by ServerName directly, with the same choice between
            // Windows authentication and SQL login.
            if (string.IsNullOrEmpty(UserName))
                connectionString =
                    $"Server={ServerName};Database='" + DatabaseName.Replace(".mdf", string.Empty) + "'; Connect Timeout=120;Integrated Security=true";
            else
                connectionString =
                    $"Server = {ServerName}; Database = '{DatabaseName.Replace(".mdf", string.Empty)}' ; User Id = {UserName};Password = {Password};";
        }

        // The connection is created here but opened only by the branches that need it.
        // SqlDataAdapter.Fill opens and closes a closed connection by itself.
        var con = new SqlConnection(connectionString);
        DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Trim();
        DatabaseName = DatabaseName.Replace(".mdf", string.Empty).Trim();
        var sqlCmd = string.Empty;
        // The one-row branch, the Express unpaged branch and the paged branch each list the
        // table's columns from information_schema. All three leave out geometry, geography and
        // varbinary types, so spatial and binary data do not reach the DataTable.
        if (return1Row)
        {
            // Only the table name is a parameter; the database name is written into the text
            // directly. This schema query runs through Fill without an explicit Open.
            var sqlS =
                $"select Column_Name,Data_Type from {DatabaseName}.information_schema.columns where table_name = @tableName";
            var cm1 = new SqlCommand(sqlS, con);
            cm1.Parameters.AddWithValue("@tableName", TableName);
            var ds1 = new DataSet();
            var da = new SqlDataAdapter(cm1);

            da.Fill(ds1);

            StringBuilder b;
            b = new StringBuilder();
            foreach (DataRow dr in ds1.Tables[0].Rows)
            {
                var isShape = false;
                var types = Convert.ToString(dr["Data_Type"], CultureInfo.CurrentCulture);
                //skip shape columns in other extensions that are not supported
                isShape =types switch
                {
                    "geometry" => true,
                    "geography" => true,
                    "varbinary" => true,
                    _ => false
                };

                if (isShape)
                {
                    //skip  
                }
                else//if not shape then add the whole column
                {
                    b.Append(Convert.ToString($"{dr["Column_Name"]},", CultureInfo.CurrentCulture));
                }
            }

            var fl = b.ToString();

            // Rows are numbered by the first key name that RetrieveTablePrimaryKeyAsync returns.
            var temp = RetrieveTablePrimaryKeyAsync(DatabaseName, TableName, progress).Result;
            var PrimaryKey = temp[0];

            // Requires at least one non-spatial column, since Remove on an empty list throws and
            // no catch in this branch handles it.
            fl = fl.Remove(fl.Length - 1);


            // ROW_NUMBER starts at 1, so row between 1 and 2 returns up to the first two rows in
            // primary-key order.
            sqlCmd =
                $"Select {fl} from (Select {fl}, ROW_NUMBER() OVER (Order By {PrimaryKey}) as row" + " from [" + TableName.Replace("]", "]]") + "]) a where row between 1 and 2";
            Debug.WriteLine(sqlCmd);
            da.Dispose();
            cm1.Dispose();
            ds1.Dispose();
        }
        else
        {
            // With no start row, Express lists only non-spatial columns, while other servers
            // select every column.
            if (startRow == -1) //Just arbitrary
                if (IsSqlExpress)
                {
                    // This connection is opened and closed around the column lookup, leaving it
                    // closed for the final query.
                    con.Open(); //open connection to be able to use connection.state
                    try
                    {
                        var sqlS1 =
                            $"select Column_Name,Data_Type from {DatabaseName}.information_schema.columns where table_name = @tableName";
                        var cm1 = new SqlCommand(sqlS1, con);
                        cm1.Parameters.AddWithValue("@tableName", TableName);
                        var ds1 = new DataSet();
                        var da = new SqlDataAdapter(cm1);

                        da.Fill(ds1);
                        StringBuilder b;
                        b = new StringBuilder();
                        foreach (DataRow dr in ds1.Tables[0].Rows)
                        {
                            var isShape = false;
                            var types = Convert.ToString(dr["Data_Type"], CultureInfo.CurrentCulture);
                            //skip shape columns in other extensions that are not supported
                            isShape =types switch
                            {
                                "geometry" => true,
                                "geography" => true,
                                "varbinary" => true,
                                _ => false
                            };

                            if (isShape)
                            {
                                //skip  
                            }
                            else//if not shape then add the whole column
                            {
                                b.Append(Convert.ToString($"{dr["Column_Name"]},", CultureInfo.CurrentCulture));
                            }
                        }

                        var fl = b.ToString();

                        fl = fl.Remove(fl.Length - 1);


                        // Closing square brackets in the table name are doubled so the bracketed
                        // identifier stays intact, e.g. a]b becomes [a]]b].
                        sqlCmd = $"Select {fl} from [" + TableName.Replace("]", "]]") + "]";
                        da.Dispose();
                        cm1.Dispose();
                        ds1.Dispose();
                    }
                    catch (Exception ex)
                    {
                        // If the lookup fails, sqlCmd stays empty, the final fill fails on it, and
                        // the method returns an empty table. The paged branch below behaves the
                        // same way.
                        Debug.WriteLine(ex.Message);
                    }

                    con.Close();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
                //note: use standard SQL connection 31 Jan 2019 - shape types not supported for ADHOC
                else
                {
                    // Select * also returns the spatial columns that the Express path leaves out.
                    sqlCmd = "Select * from [" + TableName.Replace("]", "]]") + "]";
                }
            else
            {
                con.Open(); //open connection to be able to use connection.state
                try
                {
                    var sqlS = $"select Column_Name,Data_Type from {DatabaseName}.information_schema.columns where table_name = @tableName";
                    var cm1 = new SqlCommand(sqlS, con);
                    cm1.Parameters.AddWithValue("@tableName", TableName);
                    var ds1 = new DataSet();
                    var da = new SqlDataAdapter(cm1);

                    da.Fill(ds1);
                    StringBuilder b;
                    b = new StringBuilder();
                    foreach (DataRow dr in ds1.Tables[0].Rows)
                    {
                        var isShape = false;
                        var types = Convert.ToString(dr["Data_Type"], CultureInfo.CurrentCulture);
                        //skip shape columns in other extensions that are not supported
                        isShape =types switch
                        {
                            "geometry" => true,
                            "geography" => true,
                            "varbinary" => true,
                            _ => false
                        };

                        if (isShape)
                        {
                            //skip  
                        }
                        else//if not shape then add the whole column
                        {
                            b.Append(Convert.ToString($"{dr["Column_Name"]},", CultureInfo.CurrentCulture));
                        }
                    }

                    var fl = b.ToString();

                    var temp = RetrieveTablePrimaryKeyAsync(DatabaseName, TableName, progress).Result;
                    var PrimaryKey = temp[0];
                    fl = fl.Remove(fl.Length - 1);
                    // The row range is inclusive and numbered from 1, unlike the SQLite offset.
                    // startRow 100 with endRow 150 returns 51 rows, numbers 100 to 150.
                    sqlCmd =
                        $"Select {fl} from (Select {fl}, ROW_NUMBER() OVER (Order By {PrimaryKey} ) as row" + 
                        $" from [{TableName.Replace("]", "]]")}]) a where row between {startRow} and {endRow}";
                    Debug.WriteLine(sqlCmd);
                    da.Dispose();
                    cm1.Dispose();
                    ds1.Dispose();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                    //Just ignore
                }

                con.Close();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }


        // The clause is appended verbatim with no keyword added, unlike on the SQLite path. After
        // the row-number queries, which already end in a where, it has to continue that condition.
        if (!string.IsNullOrEmpty(CustomWhereClause))
            sqlCmd = sqlCmd + " " + CustomWhereClause;

        // sortBy is inserted as raw text after the where clause. For paged queries it orders only
        // the rows already chosen by row number.
        if (sort)
            sqlCmd = sqlCmd + " Order By " + sortBy + "";

        // The table tmpCDPTable always gets this fixed query, the 1000 highest PriorityScores. It
        // replaces any paging, where clause and sort built above.
        if (TableName == "tmpCDPTable")
            sqlCmd = "Select Top 1000 * from tmpCDPTable Order By PriorityScores DESC";

        {
            var dsMerged = new DataTable();

            // The final query runs on the shared connection. Every branch above leaves it closed,
            // so the Open below starts from a closed state.
            SqlCommand comm = new(sqlCmd, con);
            try
            {
                //first set up the database

                con.Open();
                SqlDataAdapter sqlAD = new(comm);

                var gotTable = true;
                try
                {
                    sqlAD.Fill(dsMerged);
                }
                catch (Exception ex)
                {
                    gotTable = false;
                    Debug.WriteLine(ex.Message);
                    //ignore no table error. Causes when a dataset contains no tables, it will raise an error because the table does not exist.
                }

                // If the built query fails, a second attempt selects every column from the table
                // with spaces in its name replaced by underscores, so my table becomes [my_table].
                if (!gotTable)
                {
                    //for the scenario where we have an ADHOC query connection where we are trying to retrieve the input table where we want it schema first for a poly-select
                    //this connection scenario is two connections - one to a spatial connection and one to ADHOC connection
                    try
                    {
                        comm = new SqlCommand("Select * from [" + TableName.Replace(" ", "_", StringComparison.OrdinalIgnoreCase).Replace("]", "]]") + "]", con);
                        dsMerged = new DataTable();
                        sqlAD = new SqlDataAdapter(comm);
                        sqlAD.Fill(dsMerged);
                        sqlAD.Dispose();
                        comm.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("second retrieve attempt failed: " + ex.Message);
                        //ignore no table error. Causes when a dataset contains no tables, it will raise an error because the table does not exist.
                    }
                }

                con.Close();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                // Errors from opening the connection or from the retry's setup end here. An open
                // connection is closed, and whatever dsMerged holds, usually an empty table, is
                // returned.
                Debug.WriteLine("Trying to open and fill db: " + ex.Message);

                if (con.State == ConnectionState.Open)
                {
                    con.Close();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }

            return dsMerged;
        }

        #endregion
    }

    /// <summary>
    /// Runs the query synchronously despite the Task return type, reading each result row into a
    /// new row of schemaTable and returning that same table. Each schema column is found by name in
    /// the reader and read with the getter matching its CLR type.
    /// </summary>
    private Task<DataTable> FillDataTableAsync(SqliteCommand cmd, DataTable schemaTable, IProgress<string> progress)
    {
        var myReader = cmd.ExecuteReaderAsync().Result;

        if (schemaTable.Columns.Contains("shape"))
        {
        }

        if (progress != null) UpdateInformation("Iterate through schema --- 20");
        // Row counting, and the report every 100 rows, happen only when a progress object was
        // given.
        long rowCount = 1;
        while (myReader.Read())
        {
            var row = schemaTable.NewRow();
            var i = 0;
            if (progress != null)
            {
                if (rowCount % 100 == 0) UpdateInformation($"Retrieving input row: {rowCount} --- 60");
                rowCount++;
            }

            foreach (DataColumn column in schemaTable.Columns)
            {
                try
                {
                    // A schema column missing from the query, such as a shape column cut from the
                    // Select, makes GetOrdinal throw. The catch logs it and leaves that cell at
                    // its default.
                    i = myReader.GetOrdinal(column.ColumnName);
                    // Types not matched here fall to default and leave the cell unset.
                    switch (column.DataType.FullName)
                    {
                        case "System.Int32":
                            row[column.ColumnName] = (myReader.IsDBNull(i)) ? DBNull.Value : (object)myReader.GetInt32(i);
                            break;
                        case "System.Int64":
                            row[column.ColumnName] = (myReader.IsDBNull(i)) ? DBNull.Value : (object)myReader.GetInt64(i);
                            break;
                        case "System.Int16":
                            row[column.ColumnName] = (myReader.IsDBNull(i)) ? DBNull.Value : (object)myReader.GetInt16(i);
                            break;
                        case "System.String":
                            row[column.ColumnName] = (myReader.IsDBNull(i)) ? DBNull.Value : (object)myReader.GetString(i);
                            break;
                        case "System.Double":
                            row[column.ColumnName] = (myReader.IsDBNull(i)) ? DBNull.Value : (object)myReader.GetDouble(i);
                            break;
                        case "System.Decimal":
                            row[column.ColumnName] = (myReader.IsDBNull(i)) ? DBNull.Value : (object)myReader.GetDecimal(i);
                            break;
                        case "System.Float":
                            row[column.ColumnName] = (myReader.IsDBNull(i)) ? DBNull.Value : (object)myReader.GetFloat(i);
                            break;
                        case "System.Boolean":
                            row[column.ColumnName] = (myReader.IsDBNull(i)) ? DBNull.Value : (object)myReader.GetBoolean(i);
                            break;
                        case "System.Char":
                            row[column.ColumnName] = (myReader.IsDBNull(i)) ? DBNull.Value : (object)myReader.GetChar(i);
                            break;
                        case "System.DateTime":
                            row[column.ColumnName] = (myReader.IsDBNull(i)) ? DBNull.Value : (object)myReader.GetDateTime(i);
                            break;
                        case "System.Guid":
                            row[column.ColumnName] = (myReader.IsDBNull(i)) ? DBNull.Value : (object)myReader.GetGuid(i);
                            break;
                        case "System.Blob":
                            row[column.ColumnName] = (myReader.IsDBNull(i)) ? DBNull.Value : GetBytes(myReader, i);
                            break;
                        case "System.Byte[]":
                            row[column.ColumnName] = (myReader.IsDBNull(i)) ? DBNull.Value : GetBytes(myReader, i);
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }


                i++;
            }

            // Rows are added even when some cells failed, so a partly read row still appears in
            // the result.
            schemaTable.Rows.Add(row);
        }

        if (progress != null) UpdateInformation("Done --- 100");

        // Only the reader is closed here; the caller disposes the command and the connection.
        myReader.Close();

        return Task.FromResult(schemaTable);
    }

    #endregion //Retrieve Datatable

    #endregion //Database Subs
    #endregion //Public Methods
}
