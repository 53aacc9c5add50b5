using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace EmdsForArcGisPro3.DatabaseServices;

public partial class EmdsDataProcessor
{
    /// <summary>
    /// Keeps Context and EMDSProject loaded for ProjectID. It reloads when no context exists, when
    /// the cached project has another Id, or when ForceRenew is set. Each reload makes a new
    /// EMDSDataContext, loads every project with its related data into memory, and then filters by
    /// Id; First throws if no project matches.
    /// </summary>
    private void CheckContext(Guid ProjectID, bool ForceRenew = false)
    {
        if (Context == null)
        {
            Context = new EMDSDataContext();
            // This first load includes Aliases under TaskDetails but not ProjectTableLookups or
            // LayerSymbologies. The two later branches include those instead, so the loaded graph
            // depends on which branch ran.
            List<Project> testComp = Context.Projects.Include(s => s.SpatialReferences).ThenInclude(
                sn => sn.Provenances).ThenInclude(
                wf => wf.TaskDetails).ThenInclude(
                al => al.Aliases).ToList();

            IEnumerable<Project> tt1 = testComp.Where(c1 => c1.Id == ProjectID);

            EMDSProject = tt1.First();
        }

        // After the first branch has found the project this test is false, so no second reload
        // happens. It runs when an existing context holds a different project.
        if (EMDSProject?.Id != ProjectID)
        {
            Context = new EMDSDataContext();
            List<Project> testComp = Context.Projects.Include(prjt => prjt.ProjectTableLookups).Include(ls=>ls.LayerSymbologies).Include(s => s.SpatialReferences).ThenInclude(
                sn => sn.Provenances).ThenInclude(
                wf => wf.TaskDetails).ToList();

            IEnumerable<Project> tt1 = testComp.Where(c1 => c1.Id == ProjectID);

            EMDSProject = tt1.First();
        }

        // ForceRenew reloads even when the Id matches, and any state tracked by the earlier
        // context is dropped.
        if (ForceRenew)
        {
            Context = new EMDSDataContext();
            List<Project> testComp = Context.Projects.Include(prjt => prjt.ProjectTableLookups).Include(ls => ls.LayerSymbologies).Include(s => s.SpatialReferences).ThenInclude(
                sn => sn.Provenances).ThenInclude(
                wf => wf.TaskDetails).ToList();

            IEnumerable<Project> tt1 = testComp.Where(c1 => c1.Id == ProjectID);

            EMDSProject = tt1.First();
        }
    }


    /// <summary>
    /// Doubles single quotes so a name can sit inside a '...' SQL literal, e.g. O'Neil becomes
    /// O''Neil; null passes through as null.
    /// </summary>
    private static string EscapeSingleQuotes(string value) => value?.Replace("'", "''");

    /// <summary>
    /// Does the same for double-quoted identifiers: a"b becomes a""b; null stays null.
    /// </summary>
    private static string EscapeDoubleQuotes(string value) => value?.Replace("\"", "\"\"");

    // Registers a new table's SHAPE column as its geometry, of the given type or, where its intersections are multi-part, of the multi type.
    private string RecoverShapeColumn(string databaseName, string tableName, string SRID, string shapeType)
    {
        // Returns the scalar as text; in SpatiaLite, recovergeometrycolumn yields 1 on success and
        // 0 when the declared type, SRID or dimension doesn't fit the stored geometries. SRID goes
        // into the SQL unquoted, so it must be numeric text.
        var recovered = ExecuteScalarQueryAgainstSqliteAsync(databaseName,
            $"select recovergeometrycolumn('{EscapeSingleQuotes(tableName)}','SHAPE',{SRID},'{EscapeSingleQuotes(shapeType)}','XY')").Result;
        // E.g. shapeType POLYGON returns "0" when the rows hold MULTIPOLYGON, so the second call
        // tries MULTIPOLYGON, and its result is returned whatever it is.
        return recovered == "0"
            ? ExecuteScalarQueryAgainstSqliteAsync(databaseName,
                $"select recovergeometrycolumn('{EscapeSingleQuotes(tableName)}','SHAPE',{SRID},'MULTI{EscapeSingleQuotes(shapeType)}','XY')").Result
            : recovered;
    }


    /// <summary>
    /// Reads a BLOB column whole into a new array, or returns null when the column holds a database
    /// NULL.
    /// </summary>
    private static byte[] GetBytes(SqliteDataReader reader, int ordinal)
    {
        byte[] result = null;
        if (!reader.IsDBNull(ordinal))
        {
            // Passing a null buffer makes GetBytes return the field's total length instead of
            // copying data.
            long size = reader.GetBytes(ordinal, 0, null, 0, 0); //get the length of data
            result = new byte[size];
            int bufferSize = 1024;
            long bytesRead = 0;
            int curPos = 0;
            while (bytesRead < size)
            {
                // curPos is both the offset in the field and the offset in the target array, so
                // each chunk lands at the matching position; e.g. a 2500-byte blob is read at 0,
                // 1024 and 2048.
                bytesRead += reader.GetBytes(ordinal, curPos, result, curPos, bufferSize);
                curPos += bufferSize;
            }
        }

        return result;
    }


    #region Generate Assessment New 

    /// <summary>
    /// Runs synchronously and returns a completed task. layerNames and layerOperations are parallel
    /// arrays read by the same counter, so layerOperations needs at least as many entries as
    /// layerNames. The result dictionary holds either "Success" or "ErrorMsg", with
    /// case-insensitive keys.
    /// </summary>
    public Task<Dictionary<string, object>> GenerateAssessmentAsync(Guid projectId, string DatabaseName, string[] layerNames, string[] layerOperations, string OverlayName, IProgress<string> progress)
    {
        // progress only decides whether a status message is sent; the number after "---" is the
        // percent shown.
        if (progress != null) UpdateInformation("Getting project info --- 10");
        CheckContext(projectId);

        var returnResults = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        var fieldList = new List<MergeTableInfo>();
        var newTablesL = new List<MergeTableInfo>();
        var selectedLayers = new List<string>();

        var cntr = 0;
        // A layer is picked when its operation text contains "include" and is not one of the map
        // or spatial-marker variants; e.g. "Include layer" is picked, "Include layer as spatial
        // marker" is not.
        foreach (var layerName in layerNames)
        {
            if (layerOperations[cntr].ToLower(CultureInfo.CurrentCulture).Contains("include", StringComparison.OrdinalIgnoreCase) &&
                layerOperations[cntr].ToLower(CultureInfo.CurrentCulture) != "include layer along with map" &&
                layerOperations[cntr].ToLower(CultureInfo.CurrentCulture) != "include layer along with map" &&
                layerOperations[cntr].ToLower(CultureInfo.CurrentCulture) != "include layer along with map" &&
                layerOperations[cntr].ToLower(CultureInfo.CurrentCulture) != "include layer as spatial marker" &&
                layerOperations[cntr].ToLower(CultureInfo.CurrentCulture) != "not selected")
                selectedLayers.Add(layerName);
            cntr++;
        }

        var primaryKeyName = "OBJECTID";
        var cntr1 = 0;
        var shapeType = string.Empty;
        var shapeName = string.Empty;
        var dbSRID = string.Empty;

        if (progress != null) UpdateInformation("Processing each layer --- 60");
        // Repeats the selection test; "not selected" contains no "include", so the same layers
        // pass here in the same order as in selectedLayers.
        foreach (var layerName in layerNames)
        {
            if (layerOperations[cntr1].ToLower(CultureInfo.CurrentCulture).Contains("include", StringComparison.OrdinalIgnoreCase) &&
                layerOperations[cntr1].ToLower(CultureInfo.CurrentCulture) != "include layer along with map" &&
                layerOperations[cntr1].ToLower(CultureInfo.CurrentCulture) != "include layer along with map" &&
                layerOperations[cntr1].ToLower(CultureInfo.CurrentCulture) != "include layer as spatial marker")
            {
                try
                {
                    // shapeType and shapeName keep the values of the last layer processed, and
                    // those values go to the builders. If the lookup throws, the error is logged
                    // and the previous layer's values remain (empty strings for the first layer).
                    shapeType = SqliteSupportServices.ShapeTypeAsync(DatabaseName, layerName, progress).Result;
                    shapeName = SqliteSupportServices.ShapeNameAsync(DatabaseName, layerName, progress).Result;
                }
                catch (Exception exception)
                {
                    AppendToErrorLog("Server - Failed in generate assessment async for shapetype: " + exception.Message);
                }

                // Set only once: the first layer to reach this point is selectedLayers[0], so
                // shapeName is that layer's geometry column. When the query returns nothing, the
                // SRID falls back to "0".
                if (string.IsNullOrEmpty(dbSRID))
                {
                    dbSRID = ExecuteScalarQueryAgainstSqliteAsync(DatabaseName, $"SELECT DISTINCT SRID(\"{EscapeDoubleQuotes(shapeName)}\") as SRID from \"{EscapeDoubleQuotes(selectedLayers[0].Trim())}\"").Result;
                    if (string.IsNullOrEmpty(dbSRID)) dbSRID = "0";
                }


                // The layer's columns (name, type, pk), as the loop below reads them.
                var layerFields = new DataTable();
                using (var connection = new SqliteConnection(SqliteSupportServices.ProtoConnectionString.Replace("%INFORMATION%", DatabaseName)))
                {
                    connection.Open();
                    using var command = new SqliteCommand("pragma table_info('" + EscapeSingleQuotes(layerName) + "')", connection);
                    layerFields.Load(command.ExecuteReader());
                }
                if (progress != null) UpdateInformation("Processing the data table for the layers --- 80");
                foreach (DataRow row in layerFields.Rows)
                {
                    // The geometry column is left out because each builder writes its own SHAPE
                    // column.
                    if (Convert.ToString(row["name"], CultureInfo.CurrentCulture).ToLower(CultureInfo.CurrentCulture) !=
                        shapeName.ToLower(CultureInfo.CurrentCulture))
                    {
                        // pk is nonzero for primary-key columns, and that column's name replaces
                        // primaryKeyName. With several layers the last key seen wins, and OBJECTID
                        // stays when no layer has a key.
                        if (Convert.ToBoolean(row["pk"]))
                        {
                            primaryKeyName = Convert.ToString(row["name"], CultureInfo.CurrentCulture);
                        }
                        else
                        {
                            var dd = new MergeTableInfo()
                            {
                                TableName = layerName,
                                FieldType = Convert.ToString(row["type"], CultureInfo.CurrentCulture),
                                FieldName = Convert.ToString(row["name"], CultureInfo.CurrentCulture)
                            };
                            fieldList.Add(dd);
                        }
                    }
                }

                // Make certain the data source is no longer retaining the database file being used to generate the assessment
                layerFields.Dispose();

                // Force memory release.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }

            cntr1++;
        }


        if (progress != null) UpdateInformation("Building field list --- 80");
        // Groups fields by name, ignoring case. The first field in each group keeps its name,
        // later ones get their index appended, and each is formatted as a tuple string; e.g. NAME
        // in layers A and B gives "(NAME, A, NAME, TEXT)" and "(NAME, B, NAME1, TEXT)".
        var expandedFieldList = fieldList.GroupBy(x => x.FieldName, StringComparer.InvariantCultureIgnoreCase)
                .Select(g => g.Select((x, i) =>
                    $"{(x.FieldName, x.TableName, i > 0 ? $"{x.FieldName}{i}" : x.FieldName, x.FieldType)}"))
            .SelectMany(x => x);

        var flag = true;

        // The query is lazy, so Count and the loop below each enumerate it. count is the number of
        // expanded fields and serves as a suffix.
        var count = expandedFieldList.Count().ToString();
        foreach (var field in expandedFieldList)
        {
            var cleanString = field.Trim();
            // Splitting on commas undoes the tuple format: parts[0] keeps the leading "(" and
            // parts[3] the trailing ")", and both are stripped below. A name or type that contains
            // its own comma, such as NUMERIC(10,2), splits into more than four parts, so the
            // length check skips that field.
            var parts = cleanString.Split(',');
            if (flag)
            {
                // Only the first field named like the primary key is renamed, so it doesn't clash
                // with the new key column; e.g. OBJECTID with 12 expanded fields becomes
                // OBJECTID12.
                if (string.Equals(parts[0].Trim().Remove(0, 1).Trim(), primaryKeyName, StringComparison.OrdinalIgnoreCase))
                {
                    parts[2] = primaryKeyName + count;
                    flag = false;
                }
            }

            if (parts.Length == 4)
            {
                var ii = new MergeTableInfo()
                {
                    FieldName = parts[0].Trim().Remove(0, 1),
                    TableName = parts[1].Trim(),
                    DestinationFieldName = parts[2].Trim(),
                    FieldType = parts[3].Remove(parts[3].Length - 1).Trim()
                };
                newTablesL.Add(ii);
            }
        }

        if (progress != null) UpdateInformation("Generating layers --- 80");
        bool generated;
        // One layer is copied without intersection, two layers are intersected directly, and more
        // are intersected in a chain.
        if (selectedLayers.Count == 1)
        {
            // The single-layer builder takes the shape name before the shape type; the other two
            // builders take the type first.
            generated = GenerateSingleLayerTableAsync(newTablesL, DatabaseName, selectedLayers[0], OverlayName, shapeName,
                shapeType, dbSRID, primaryKeyName, progress).Result;
        }
        else
        {
            switch (selectedLayers.Count)
            {
                case 2:
                    generated = GenerateTwoLayerTableAsync(newTablesL, DatabaseName, selectedLayers, OverlayName, shapeType,
                        shapeName, dbSRID, primaryKeyName, progress).Result;
                    break;
                default:
                    generated = GenerateMultipleLayerTableAsync(newTablesL, DatabaseName, selectedLayers, OverlayName, shapeType,
                        shapeName, dbSRID, primaryKeyName, progress).Result;
                    break;
            }
        }
        // The overlay's create and insert (their SQL errors are in the error log).
        if (generated)
            returnResults.Add("Success", "Finished this section with " + selectedLayers.Count + " layer(s)");
        else
            returnResults.Add("ErrorMsg", "The overlay " + OverlayName + " could not be made from " + string.Join(", ", selectedLayers));

        if (progress != null) UpdateInformation("Done --- 100");
        return Task.FromResult(returnResults);
    }


    /// <summary>
    /// Intersects the layers pairwise in sequence: layersToInclude[0] with [1] into tbl1, then tbl1
    /// with [2] into tbl2, and so on, and finally the last tbl with the final layer into
    /// overlayName. For four layers the loop builds tbl1 and tbl2 and the overlay is tbl2 ∩ layer
    /// 3; for three layers it builds only tbl1. The intermediate tables remain in the database.
    /// </summary>
    private Task<bool> GenerateMultipleLayerTableAsync(List<MergeTableInfo> fieldList, string databaseName,
        List<string> layersToInclude, string overlayName, string shapeType, string shapeName, string SRID,
        string PrimaryKey, IProgress<string> progress)
    {
        var intersectionCount = layersToInclude.Count;
        var layer1 = layersToInclude[0];
        var layer2 = layersToInclude[1];
        var firstFlag = true;
        var pos = 0;

        var cntr = 1;
        var setExisingNames = new List<string>();
        System.Text.StringBuilder cmdStr;
        System.Text.StringBuilder cmdStr3;
        string cmdText;
        // Runs intersectionCount − 2 times, and layer1 and layer2 always name the next pair to
        // intersect.
        while (cntr < intersectionCount - 1)
        {
            var outTableName = "tbl" + Convert.ToString(cntr, CultureInfo.CurrentCulture);
            cmdText = "Drop Table " + outTableName;
            // Drops any tblN left by an earlier run so the create can succeed; the result is
            // ignored because the drop fails when the table is absent.
            var res = ExecuteSqlAgainstSqliteAsync(databaseName, cmdText, progress).Result;

            cmdStr = new System.Text.StringBuilder();
            cmdStr.Append(
                $"Create table '{outTableName}' (\"{EscapeDoubleQuotes(PrimaryKey)}\" INTEGER PRIMARY KEY AUTOINCREMENT ,  SHAPE {shapeType},");
            // The first intermediate table gets the columns of both original layers, and
            // setExisingNames records every destination name written so far.
            if (firstFlag)
            {
                foreach (var dr in fieldList) //Create New Table with noncolliding header names
                    if (dr.TableName == layer1 || dr.TableName == layer2)
                    {
                        cmdStr.Append($"'{EscapeSingleQuotes(dr.DestinationFieldName.Trim())}' {dr.FieldType.Trim()},");
                        if (!setExisingNames.Contains(dr.DestinationFieldName))
                            setExisingNames.Add(dr.DestinationFieldName.Trim());
                    }

                firstFlag = false;
            }
            else
            {
                foreach (var dr in fieldList) //Create New Table with noncolliding header names
                {
                    // Later tables take the new layer2's fields plus every field whose destination
                    // name is already in setExisingNames, so the columns carried by earlier tblN
                    // tables continue.
                    if (dr.TableName != layer2 && !setExisingNames.Contains(dr.DestinationFieldName.Trim())) continue;
                    cmdStr.Append($"'{EscapeSingleQuotes(dr.DestinationFieldName.Trim())}' {dr.FieldType.Trim()},");
                    if (!setExisingNames.Contains(dr.DestinationFieldName))
                        setExisingNames.Add(dr.DestinationFieldName.Trim());
                }
            }

            cmdText = cmdStr.ToString();
            // Replaces the trailing comma with the closing parenthesis of the column list.
            cmdText = cmdText.Remove(cmdText.Length - 1) + ")";
            dynamic resCreate = ExecuteSqlAgainstSqliteAsync(databaseName, cmdText, progress).Result;

            // Insert spacefield first
            cmdStr = new System.Text.StringBuilder();
            cmdStr.Append($"Insert into '{outTableName}'(Shape, ");

            SetExistingNames(new List<string>());
            GetExistingNames().Add(PrimaryKey);

            var strInsert2 = new System.Text.StringBuilder();
            foreach (var dr in setExisingNames)
                strInsert2.Append($"'{EscapeSingleQuotes(dr)}',");
            var strInsert22 = strInsert2.ToString();

            strInsert22 = strInsert22.Remove(strInsert22.Length - 1) + ") ";

            // ST_CollectionExtract with type 3 keeps only the polygon parts of the intersection,
            // and ST_MULTI wraps the result as a multi geometry.
            cmdText = " Select  ST_MULTI(ST_CollectionExtract(ST_INTERSECTION(";
            dynamic fieldNamesList = new System.Text.StringBuilder();
            var sName = ShapeName(databaseName, layer1).Trim();
            fieldNamesList.Append($"'{EscapeSingleQuotes(layer1)}'.'{EscapeSingleQuotes(sName)}',");
            sName = ShapeName(databaseName, layer2).Trim();
            fieldNamesList.Append($"'{EscapeSingleQuotes(layer2)}'.'{EscapeSingleQuotes(sName)}') ");

            SetExistingNames(new List<string>());
            GetExistingNames().Add(PrimaryKey);

            var sFieldNamesList = fieldNamesList.ToString();
            cmdStr.Append(strInsert22);
            cmdStr.Append(cmdText);
            // Drops the trailing space so that the ",3))" appended next closes the function calls.
            cmdStr.Append(sFieldNamesList.Remove(sFieldNamesList.Length - 1));

            cmdStr.Append(",3)) as Shape,");
            cmdStr3 = new System.Text.StringBuilder();

            // Columns from layer2 are read under their original name. All other columns are read
            // from layer1 under their destination name, which is the name they carry in the
            // previous tblN.
            foreach (var dr4 in setExisingNames)
                foreach (var dr in fieldList)
                    if (dr.DestinationFieldName.Trim() == dr4)
                        if (dr.TableName == layer2)
                            cmdStr3.Append($"'{EscapeSingleQuotes(dr.TableName)}'.'{EscapeSingleQuotes(dr.FieldName)}' as '{EscapeSingleQuotes(dr4)}',");
                        else
                            cmdStr3.Append($"'{EscapeSingleQuotes(layer1)}'.'{EscapeSingleQuotes(dr4)}' as '{EscapeSingleQuotes(dr4)}',");

            var str33 = cmdStr3.ToString();
            cmdStr.Append(str33.Remove(str33.Length - 1));
            cmdStr.Append($" FROM '{EscapeSingleQuotes(layer1)}', '{EscapeSingleQuotes(layer2)}' WHERE ");
            sName = ShapeName(databaseName, layer1).Trim();
            var sName2 = ShapeName(databaseName, layer2).Trim();
            cmdStr.Append($" ST_INTERSECTS('{EscapeSingleQuotes(layer1)}'.'{EscapeSingleQuotes(sName)}', '{EscapeSingleQuotes(layer2)}'.'{EscapeSingleQuotes(sName2)}')");
            cmdText = cmdStr.ToString();
            var result2 = ExecuteSqlAgainstSqliteAsync(databaseName, cmdText, progress).Result;
            //Recover Geometry Column
            var mm = RecoverShapeColumn(databaseName, outTableName, SRID, ShapeType(databaseName, outTableName).Trim());
            //Spatial and Attribute Indexes
            try
            {
                // Failures of the index or statistics steps are only written to debug output and
                // don't stop the chain.
                res = ExecuteSqlAgainstSqliteAsync(databaseName, $"select CreateSpatialIndex('{outTableName}','{EscapeSingleQuotes(sName)}')", progress).Result;
                res = ExecuteSqlAgainstSqliteAsync(databaseName, $"select UpdateLayerStatistics('{outTableName}','{EscapeSingleQuotes(sName)}')", progress).Result;
            }
            catch (Exception exceptionThrown)
            {
                System.Diagnostics.Debug.WriteLine(exceptionThrown.Message);
            }

            //Proceed with next table in sequence
            pos++;
            cntr++;

            // The new table becomes the left side of the next pass, and pos + 1 points at the next
            // original layer.
            layer1 = outTableName;
            layer2 = layersToInclude[pos + 1];
        }


        // This is the overlay operation now
        cmdStr = new System.Text.StringBuilder();

        var cmdStr2 = new System.Text.StringBuilder();
        cmdStr.Append(
            $"Create table '{EscapeSingleQuotes(overlayName)}' (\"{EscapeDoubleQuotes(PrimaryKey)}\" INTEGER PRIMARY KEY AUTOINCREMENT ,  SHAPE {shapeType},");
        // The overlay declares every field in fieldList, because by now the chain has carried the
        // columns of all layers.
        foreach (var dr in fieldList)
            //Create New Table with noncolliding header names
            cmdStr.Append($"'{EscapeSingleQuotes(dr.DestinationFieldName)}' {dr.FieldType},");

        cmdText = cmdStr.ToString();
        cmdText = cmdText.Remove(cmdText.Length - 1) + ")";
        var res3 = ExecuteSqlAgainstSqliteAsync(databaseName, cmdText, progress).Result;

        cmdStr = new System.Text.StringBuilder();
        cmdStr2 = new System.Text.StringBuilder();
        cmdStr.Append($"Insert into '{EscapeSingleQuotes(overlayName)}'(Shape, ");

        SetExistingNames(new List<string>());
        GetExistingNames().Add(PrimaryKey);

        var strInsert = new System.Text.StringBuilder();
        foreach (var dr in fieldList)
            strInsert.Append($"'{EscapeSingleQuotes(dr.DestinationFieldName)}',"); //For Filedlist added 'New Field Name' both Tablea and Table B fields are added
        var strInsertOverlay = strInsert.ToString();

        strInsertOverlay = strInsertOverlay.Remove(strInsertOverlay.Length - 1) + ") ";
        cmdStr3 = new System.Text.StringBuilder();
        cmdText = " Select  ST_MULTI(ST_CollectionExtract(ST_INTERSECTION(";
        // Same rule as in the loop: fields of layer2 are read by their original name, and the rest
        // by destination name from the last intermediate table.
        foreach (var dr in fieldList)
            if (dr.TableName.Trim() == layer2.Trim())
            {
                cmdStr3.Append($"'{EscapeSingleQuotes(dr.TableName)}'.'{EscapeSingleQuotes(dr.FieldName)}' AS '{EscapeSingleQuotes(dr.DestinationFieldName)}',");
            }
            else
            {
                if (dr.TableName.Trim() != layer2.Trim())
                    cmdStr3.Append($"'{EscapeSingleQuotes(layer1)}'.'{EscapeSingleQuotes(dr.DestinationFieldName)}' AS '{EscapeSingleQuotes(dr.DestinationFieldName)}',");
            }

        var cName1 = SqliteSupportServices.ShapeNameAsync(databaseName, layer1, progress).Result;
        var cType1 = SqliteSupportServices.ShapeTypeAsync(databaseName, layer1, progress).Result;
        var cName2 = SqliteSupportServices.ShapeNameAsync(databaseName, layer2, progress).Result;
        var cType2 = SqliteSupportServices.ShapeTypeAsync(databaseName, layer2, progress).Result;

        SetExistingNames(new List<string>());
        GetExistingNames().Add(PrimaryKey);


        cmdStr.Append(strInsertOverlay);
        cmdStr.Append(cmdText);
        cmdStr.Append($"'{EscapeSingleQuotes(layer1)}'.'{EscapeSingleQuotes(cName1)}','{EscapeSingleQuotes(layer2)}'.'{EscapeSingleQuotes(cName2)}'");
        cmdStr.Append("),3)) as Shape,");

        var str3 = cmdStr3.ToString();
        cmdStr.Append(str3.Remove(str3.Length - 1));
        cmdStr.Append($" FROM '{EscapeSingleQuotes(layer1)}', '{EscapeSingleQuotes(layer2)}' WHERE ");
        cmdStr.Append($" ST_INTERSECTS('{EscapeSingleQuotes(layer1)}'.'{EscapeSingleQuotes(cName1)}', '{EscapeSingleQuotes(layer2)}'.'{EscapeSingleQuotes(cName2)}')");
        cmdText = cmdStr.ToString();
        cmdText = cmdText.Remove(cmdText.Length - 1) + ")";
        var res4 = ExecuteSqlAgainstSqliteAsync(databaseName, cmdText, progress).Result;

        // Registers the overlay's SHAPE column with the caller's shape type, retrying as MULTI
        // when needed.
        var value = RecoverShapeColumn(databaseName, overlayName, SRID, shapeType);

        //Spatial and Attribute Indexes
        try
        {
            _ = ExecuteSqlAgainstSqliteAsync(databaseName, $"select CreateSpatialIndex('{EscapeSingleQuotes(overlayName)}','{EscapeSingleQuotes(shapeName)}')", progress)
                .Result;
            _ = ExecuteSqlAgainstSqliteAsync(databaseName, $"select UpdateLayerStatistics('{EscapeSingleQuotes(overlayName)}','{EscapeSingleQuotes(shapeName)}')", progress)
                .Result;
        }
        catch (Exception exceptionThrown)
        {
            System.Diagnostics.Debug.WriteLine(exceptionThrown.Message);
        }

        // Success depends only on the overlay's create and insert; the intermediate tables and the
        // index steps are not counted.
        return Task.FromResult(res3 && res4);
    }


    /// <summary>
    /// Creates overlayName with each field's destination column. For every pair of rows whose
    /// geometries intersect, it inserts the intersected geometry and each field read from its own
    /// table.
    /// </summary>
    private Task<bool> GenerateTwoLayerTableAsync(List<MergeTableInfo> fieldList, string databaseName,
        List<string> layersToInclude, string overlayName, string shapeType, string shapeName, string SRID,
        string PrimaryKey, IProgress<string> progress)
    {
        var cmdStr = new System.Text.StringBuilder();
        cmdStr.Append(
            $"Create table '{EscapeSingleQuotes(overlayName)}' (\"{EscapeDoubleQuotes(PrimaryKey)}\" INTEGER PRIMARY KEY AUTOINCREMENT ,  SHAPE {shapeType},");
        foreach (var dr in fieldList)
            //Create New Table with noncolliding header names
            cmdStr.Append($"'{EscapeSingleQuotes(dr.DestinationFieldName)}' {dr.FieldType},");

        var cmdText = cmdStr.ToString();
        cmdText = cmdText.Remove(cmdText.Length - 1) + ")";
        bool created = ExecuteSqlAgainstSqliteAsync(databaseName, cmdText, progress).Result;

        cmdStr = new System.Text.StringBuilder();
        var cmdStr2 = new System.Text.StringBuilder();
        cmdStr.Append($"Insert into '{EscapeSingleQuotes(overlayName)}'(Shape, ");

        SetExistingNames(new List<string>());
        GetExistingNames().Add(PrimaryKey);

        var strInsert = new System.Text.StringBuilder();
        foreach (var dr in fieldList.ToList())
            strInsert.Append($"'{EscapeSingleQuotes(dr.DestinationFieldName)}',"); //For Filedlist added 'New Field Name' both Tablea and Table B fields are added
        var strInsert2 = strInsert.ToString();

        strInsert2 = strInsert2.Remove(strInsert2.Length - 1) + ") ";

        cmdStr2 = new System.Text.StringBuilder();
        cmdText = " Select  ST_MULTI(ST_CollectionExtract(ST_INTERSECTION(";
        // Each field is read by its own table and original name and stored under its destination
        // name, so duplicate names such as NAME and NAME1 come from different layers.
        foreach (var dr in fieldList)
            cmdStr2.Append(
                $"'{EscapeSingleQuotes(dr.TableName)}'.'{EscapeSingleQuotes(dr.FieldName)}' AS '{EscapeSingleQuotes(dr.DestinationFieldName)}',");

        var cName1 = SqliteSupportServices.ShapeNameAsync(databaseName, layersToInclude[0], progress).Result;
        var cType1 = SqliteSupportServices
            .ShapeTypeAsync(databaseName, layersToInclude[0], progress).Result;
        var cName2 = SqliteSupportServices.ShapeNameAsync(databaseName, layersToInclude[1], progress).Result;
        var cType2 = SqliteSupportServices
            .ShapeTypeAsync(databaseName, layersToInclude[1], progress).Result;

        SetExistingNames(new List<string>());
        GetExistingNames().Add(PrimaryKey);

        cmdStr.Append(strInsert2);
        cmdStr.Append(cmdText);

        cmdStr.Append($"'{EscapeSingleQuotes(layersToInclude[0])}'.'{EscapeSingleQuotes(cName1)}','{EscapeSingleQuotes(layersToInclude[1])}'.'{EscapeSingleQuotes(cName2)}'");
        cmdStr.Append("),3)) as Shape,");
        // Declared dynamic, so Remove runs on the string at runtime and drops the trailing comma.
        dynamic cmdStr3 = cmdStr2.ToString();
        cmdStr2 = new System.Text.StringBuilder();
        cmdStr.Append($"{cmdStr3.Remove(cmdStr3.Length - 1)} ");
        cmdStr.Append(" FROM ");
        cmdStr.Append($"'{EscapeSingleQuotes(layersToInclude[0])}','{EscapeSingleQuotes(layersToInclude[1])}' WHERE ");
        cmdStr.Append(" ST_INTERSECTS(");

        // Appends each layer's geometry column as double-quoted table.column followed by a comma;
        // below, the last comma is replaced with ")" to close ST_INTERSECTS.
        foreach (var dr in layersToInclude) cmdStr.Append($"\"{EscapeDoubleQuotes(dr)}\".\"{EscapeDoubleQuotes(ShapeName(databaseName, dr).Trim())}\",");

        cmdText = cmdStr.ToString();
        cmdText = cmdText.Remove(cmdText.Length - 1) + ")";
        bool inserted = ExecuteSqlAgainstSqliteAsync(databaseName, cmdText, progress).Result;

        // The results of this recover step and of the index calls are not part of the returned
        // result.
        dynamic res = RecoverShapeColumn(databaseName, overlayName, SRID, shapeType);

        //Spatial and Attribute Indexes
        try
        {
            res = ExecuteSqlAgainstSqliteAsync(databaseName, $"select CreateSpatialIndex('{EscapeSingleQuotes(overlayName)}','{EscapeSingleQuotes(shapeName)}')", progress)
                .Result;
            res = ExecuteSqlAgainstSqliteAsync(databaseName, $"select UpdateLayerStatistics('{EscapeSingleQuotes(overlayName)}','{EscapeSingleQuotes(shapeName)}')", progress)
                .Result;
        }
        catch (Exception exceptionThrown)
        {
            System.Diagnostics.Debug.WriteLine(exceptionThrown.Message);
        }

        return Task.FromResult(created && inserted);
    }


    /// <summary>
    /// Copies one layer into OverlayName without intersection: the geometry is unchanged, the
    /// fields are renamed to their destination names, and the rows get new autoincrement keys.
    /// </summary>
    private Task<bool> GenerateSingleLayerTableAsync(List<MergeTableInfo> fieldList, string DatabaseName,
        string layerName, string OverlayName, string ShapeColumnName, string ShapeColumnType, string SRID,
        string PrimaryKey, IProgress<string> progress)
    {
        var cmdStr = new System.Text.StringBuilder();
        cmdStr.Append(
            $"Create table '{EscapeSingleQuotes(OverlayName)}' (\"{EscapeDoubleQuotes(PrimaryKey)}\"  INTEGER PRIMARY KEY AUTOINCREMENT ,  SHAPE {ShapeColumnType},");
        foreach (var dr in fieldList)
        {
            cmdStr.Append($"'{EscapeSingleQuotes(dr.DestinationFieldName)}' {dr.FieldType},");
        }

        var cmdText = cmdStr.ToString();
        // Drops the trailing comma before closing the column list.
        cmdText = cmdText.Remove(cmdText.Length - 1);
        cmdText += " ) ";
        dynamic res = ExecuteSqlAgainstSqliteAsync(DatabaseName, cmdText, progress).Result;

        cmdStr = new System.Text.StringBuilder();
        cmdStr.Append($"Insert into '{EscapeSingleQuotes(OverlayName)}'(SHAPE, ");

        SetExistingNames(new List<string>());
        GetExistingNames().Add(PrimaryKey);

        var strInsert = string.Empty;
        foreach (var dr in fieldList)
        {
            strInsert = strInsert + "'" + EscapeSingleQuotes(dr.DestinationFieldName) + "',";
        }

        strInsert = strInsert.Remove(strInsert.Length - 1) + ") ";
        cmdStr.Append(strInsert);
        cmdStr.Append(" Select ");

        SetExistingNames(new List<string>());
        GetExistingNames().Add(PrimaryKey);

        // The source geometry column is copied into SHAPE unchanged.
        cmdStr.Append($"'{EscapeSingleQuotes(layerName)}'.'{EscapeSingleQuotes(ShapeColumnName)}' as SHAPE, ");
        var strInsert3 = string.Empty;
        foreach (var dr in fieldList)
        {
            // Columns are listed in the same order as the insert list above, so each value lands
            // in its destination column by position.
            strInsert3 = strInsert3 + "'" + EscapeSingleQuotes(dr.TableName) + "'.'" + EscapeSingleQuotes(dr.FieldName) + "',";
        }

        cmdStr.Append(strInsert3.Remove(strInsert3.Length - 1));
        cmdStr.Append($" FROM '{EscapeSingleQuotes(layerName)}'");
        cmdText = cmdStr.ToString();
        var result2 = ExecuteSqlAgainstSqliteAsync(DatabaseName, cmdText, progress).Result;

        var headValue = "recovergeometrycolumn";
        // Registers SHAPE with the declared type of the new table as read back, without the MULTI
        // retry that RecoverShapeColumn performs.
        dynamic cmdText4 = $"select {headValue}('{EscapeSingleQuotes(OverlayName)}','SHAPE',{SRID},'{EscapeSingleQuotes(ShapeType(DatabaseName, OverlayName).Trim())}','XY')";
        dynamic result = ExecuteScalarQueryAgainstSqliteAsync(DatabaseName, cmdText4).Result;

        //Create Spatial Index        
        try
        {
            cmdText4 = $"select CreateSpatialIndex('{EscapeSingleQuotes(OverlayName)}','{EscapeSingleQuotes(ShapeColumnName)}')";
            result = ExecuteSqlAgainstSqliteAsync(DatabaseName, cmdText4, progress).Result;

            cmdText4 = $"select UpdateLayerStatistics('{EscapeSingleQuotes(OverlayName)}','{EscapeSingleQuotes(ShapeColumnName)}')";
            result = ExecuteSqlAgainstSqliteAsync(DatabaseName, cmdText4, progress).Result;
        }
        catch (Exception exceptionThrown)
        {
            System.Diagnostics.Debug.WriteLine(exceptionThrown.Message);
        }

        // res is dynamic and is cast to bool here; index failures go only to debug output and
        // don't affect the result.
        return Task.FromResult((bool)res && result2);
    }

    #endregion
}
