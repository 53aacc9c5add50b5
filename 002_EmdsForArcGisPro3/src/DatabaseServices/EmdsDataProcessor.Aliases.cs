/*
 * Stores per-task field alias mappings, layer names and LPA metadata in the project's entity
 * model, and adds SQLite/SpatiaLite table copying plus small conversion helpers. The instance
 * methods walk the loaded EMDSProject tree by Guid (spatial reference, then provenance, then task
 * detail), add or change entities on the shared Context and call SaveChanges. Most of them then
 * close the connection and set Context to null. Alias input arrives as one string of entries
 * separated by "----", each with fields separated by "---", plus a "---"-separated list of
 * database types. The public AddAlias and AddOutputAlias wrappers choose the analysis or task
 * variant from a type string and report the outcome in a case-insensitive dictionary. The static
 * helpers convert between byte arrays, hex text, files and XML-backed DataTables, and the copy
 * routine clones a table inside a SQLite file and re-registers its geometry column with
 * SpatiaLite.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Serilog;
using static EmdsForArcGisPro3.DatabaseServices.SqliteSupportServices;

namespace EmdsForArcGisPro3.DatabaseServices
{
    public partial class EmdsDataProcessor
    {
        /// <summary>
        /// Stores a layer name on a spatial reference or on a task detail, depending on the TaskID
        /// text. A value starting with "assessment" (any case) writes straight to the matching
        /// SpatialReference.Layers. Any other value descends spatial reference, then provenance,
        /// then task detail, and hands the work to SaveLayerInformationForEmdsItem. IDs that match
        /// nothing fall through the loops and nothing is written. Context is always left null on
        /// return, so any later use needs a fresh context.
        /// </summary>
        public void UpdateLayerName(string layerNameToAdd, Guid? WorkflowID, string TaskID, Guid? ProvenanceID, Guid? SpatialReferenceID, Guid ProjectID)
        {
            CheckContext(ProjectID, false);

            if (TaskID.ToLower(CultureInfo.CurrentCulture).StartsWith("assessment", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var item in EMDSProject.SpatialReferences)
                {
                    if (item.Id == SpatialReferenceID)
                    {
                        item.Layers = layerNameToAdd;
                        // Saved at once, and the loop stops at the first match, so later entries
                        // with the same Id are left untouched.
                        Context.SaveChanges();
                        break;
                    }
                }
            }
            else
            {
                foreach (var item in EMDSProject.SpatialReferences)
                {
                    if (item.Id == SpatialReferenceID)
                    {
                        foreach (var item2 in item.Provenances)
                        {
                            if (item2.Id == ProvenanceID)
                            {
                                foreach (var item3 in item2.TaskDetails)
                                {
                                    if (item3.Id == WorkflowID)
                                    {
                                        // The asynchronous save is blocked on with Wait(), so this
                                        // method returns only after it finishes, and its failures
                                        // reach the caller wrapped in an AggregateException.
                                        SaveLayerInformationForEmdsItem(ProjectID, item3.Id, layerNameToAdd, true, false).Wait();
                                        break;
                                    }
                                }
                                // These breaks end the search once the matching provenance or
                                // spatial reference has been visited, whether or not a task detail
                                // inside it matched.
                                break;
                            }
                        }
                        break;
                    }
                }
            }

            try
            {
                // Nulling Context here means callers find it null afterwards; the catch also
                // absorbs the NullReferenceException raised when Context was already null.
                Context.Database.CloseConnection();
                Context = null;
            }
            catch (Exception)
            {
                //Do nothing if there is nothing to close
            }
        }

        /// <summary>
        /// Returns the first AppSetting row, creating an EMDSDataContext only when none is active,
        /// then closes and discards it again.
        /// </summary>
        public AppSetting RetrieveAppsetting()
        {
            AppSetting myReturnVal;
            if (Context == null) Context = new EMDSDataContext();
            // The null-forgiving operator only silences the compiler: an empty AppSettings table
            // still returns null.
            myReturnVal = Context.AppSettings.FirstOrDefault()!;
            try
            {
                Context.Database.CloseConnection();
                Context = null;
            }
            catch (Exception)
            {
                //Do nothing if the context is already closed
            }
            return myReturnVal;
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits, so the result is always twice the input
        /// length; for example {0x0A, 0xFF} gives "0aff" and an empty array gives "".
        /// </summary>
        public static string ByteArrayToHexString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba) hex.Append($"{b:x2}");
            return hex.ToString();
        }

        /// <summary>
        /// Inverse of ByteArrayToHexString: reads the text two characters at a time as base 16, so
        /// "0aff" becomes {10, 255}. Upper- and lowercase digits both parse. A non-hex character
        /// throws FormatException, and with an odd length the last Substring runs past the end and
        /// throws.
        /// </summary>
        public static byte[] HexStringToByteArray(String hex)
        {
            int numChars = hex.Length;
            byte[] bytes = new byte[numChars / 2];
            for (int i = 0; i < numChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        // ReSharper disable once UnusedParameter.Local
        public static Task<DataTable> ConvertXmlStringToDataTable(string s, IProgress<string>? progress)
        {
            // Null or empty input returns an empty table instead of throwing.
            if (string.IsNullOrEmpty(s))
            {
                System.Diagnostics.Debug.WriteLine("Big problem, no table");
                return Task.FromResult(new DataTable());
            }

            // DataTable.ReadXml needs a schema in the XML; without one it throws, and the outer
            // catch then returns the still-empty table.
            var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(s));
            var myReturnTable = new DataTable();
            try
            {
                myReturnTable.ReadXml(reader);
                /*Following lines were added to GCP6 to ensure the primary key has been loaded - This pk is typically provided by wrapping the data with a template */
                bool primaryKeySet = false;
                // When the XML declared no primary key, one is chosen: first the column of the
                // first constraint if that constraint is a UniqueConstraint, otherwise the table's
                // first column. A ForeignKeyConstraint at index 0 fails the cast, is caught, and
                // leads to the first-column fallback.
                if (myReturnTable.PrimaryKey.Length < 1)
                {
                    try
                    {
                        if (myReturnTable.Constraints.Count > 0)
                        {
                            myReturnTable.PrimaryKey = new DataColumn[] { ((UniqueConstraint)myReturnTable.Constraints[0]).Columns[0] };
                            primaryKeySet = true;
                        }
                    }
                    catch (Exception e2)
                    {
                        primaryKeySet = false;
                        System.Diagnostics.Debug.WriteLine("Error setting pk via constraint: " + e2.Message);
                    }
                    // Making the first column the key throws if it holds duplicates or nulls, or
                    // if the table has no columns; the table is then returned without a primary
                    // key.
                    try
                    {
                        // ReSharper disable once NegativeEqualityExpression
                        if (!primaryKeySet) myReturnTable.PrimaryKey = new DataColumn[] { myReturnTable.Columns[0] };
                    }
                    catch (Exception e2)
                    {
                        System.Diagnostics.Debug.WriteLine("Unable to set pk via first column: " + e2.Message);
                    }
                }
                /*---------End---------*/
            }
            catch (Exception e2)
            {
                System.Diagnostics.Debug.WriteLine(e2.Message);
            }

            // Completes synchronously; every failure above is reported only to debug output, never
            // to the caller.
            return Task.FromResult(myReturnTable);
        }

        /// <summary>
        /// Reads the whole file into memory and returns null instead of throwing when the file
        /// cannot be opened or read, so callers must test for null. The byte count comes from
        /// FileInfo.
        /// </summary>
        public static byte[]? FileToByteArray(string fileName)
        {
            byte[]? buff = null;
            try
            {
                var fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                var br = new System.IO.BinaryReader(fs);
                long numBytes = new System.IO.FileInfo(fileName).Length;
                buff = br.ReadBytes((int)numBytes);
                fs.Close();
                br.Close();
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine($"Exception caught in process: {e}");
            }

            return buff;
        }

        /// <summary>
        /// Creates or overwrites the file with the given bytes; any I/O or argument failure is
        /// reported as false rather than thrown.
        /// </summary>
        public static bool ByteArrayToFile(string fileName, byte[] data)
        {
            try
            {
                System.IO.File.WriteAllBytes(fileName, data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds metadata information to the eMDS database.
        /// </summary>
        /// <param name="TaskDetailID"> Task detail ID.</param>
        /// <param name="PrologFileName"> Prolog file name.</param>
        /// <param name="KslFileName"> Ksl file name.</param>
        /// <param name="Comments"> Comments.</param>
        /// <param name="Misc"> Misc.</param>
        /// <param name="ProjectID"> Project ID.</param>
        /// <param name="SpatialReferenceID"> Spatial reference ID.</param>
        /// <param name="ProvenanceID"> Provenance ID.</param>
        /// <returns>Success upon return.</returns>
        public string AddLPAMetadata2(Guid TaskDetailID, String PrologFileName, String KslFileName, String Comments, String Misc, Guid ProjectID, Guid SpatialReferenceID, Guid ProvenanceID)
        {
            // Unlike the alias methods, this one does not call CheckContext, so EMDSProject and
            // Context must already be loaded by an earlier call.
            var SpatialRefCount = 0;

            // Each of the three loops leaves its counter at the index of the first matching Id.
            // When no Id matches, the counter equals the collection's count and the indexing that
            // follows throws before anything is added.
            foreach (SpatialReference spatial in EMDSProject.SpatialReferences)
            {
                if (spatial.Id == SpatialReferenceID)
                {
                    break;
                }

                SpatialRefCount++;
            }

            var ProvenanceCount = 0;
            foreach (var item in EMDSProject.SpatialReferences[SpatialRefCount].Provenances)
            {
                if (item.Id == ProvenanceID)
                {
                    break;
                }

                ProvenanceCount++;
            }

            var TaskDetailsCount = 0;
            foreach (var item in EMDSProject.SpatialReferences[SpatialRefCount].Provenances[ProvenanceCount].TaskDetails)
            {
                if (item.Id == TaskDetailID)
                {
                    break;
                }

                TaskDetailsCount++;
            }

            // The record starts as version 1, current and not deleted, and is linked both by
            // TaskDetailId and by the TaskDetail navigation found above.
            var metaD = new MetadataLPA
            {
                Misc = Misc,
                IsCurrent = true,
                IsDeleted = false,
                Comments = Comments,
                KslFileNames = KslFileName,
                PrologFileNames = PrologFileName,
                TaskDetailId = TaskDetailID,
                VersionID = 1,
                TaskDetail = EMDSProject.SpatialReferences[SpatialRefCount].Provenances[ProvenanceCount].TaskDetails[TaskDetailsCount],
            };

            Context.MetadataLpas.Add(metaD);
            // Saved straight away. Context and its connection are left open here, and "success"
            // comes back only when SaveChanges did not throw.
            Context.SaveChanges();
            return "success";
        }

        /// <summary>
        /// Wraps UpdateLayerName for callers that expect a result dictionary: Status = "success"
        /// when it completes, ErrorMsg with the exception text when it throws.
        /// </summary>
        public Task<Dictionary<string, object>> AddLayerInformation(string layerToAdd, Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? TaskId)
        {
            var myReturnVal = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // TaskId is passed both as the workflow Guid and, as text, as the task string. A
                // Guid's text holds only hex digits and hyphens, and a null Guid? converts to "".
                // Neither can start with "assessment", so UpdateLayerName always takes its
                // task-detail branch from here.
                UpdateLayerName(layerToAdd, TaskId, Convert.ToString(TaskId), provenanceId, spatialReferenceId, projectId);

                // The dictionary is new, empty and case-insensitive, so this test always passes
                // and "Status" is always added.
                if (myReturnVal == null || !myReturnVal.ContainsKey("status")) myReturnVal.Add("Status", "success");
            }
            catch (Exception e)
            {
                myReturnVal.Add("ErrorMsg", e.Message);
            }
            return Task.FromResult(myReturnVal);
        }

        //2019-11-27
        public static Task<Dictionary<string, object>> SynchronizeFromArcMapAsync(Guid ProjectID, string fileName, string databaseName, string ArcDBName, IProgress<string> progress)
        {
            // Returns a completed task whose dictionary has the single entry "success" mapped to
            // "not done".
            Dictionary<string, object> returnDictionary = new Dictionary<string, object>();
            returnDictionary.Add("success", "not done");
            return Task.FromResult(returnDictionary);
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' SQL literal, e.g. it's becomes
        /// it''s. Null stays null, which interpolates as empty text.
        /// </summary>
        private static string? EscapeSqlText(string? value) => value?.Replace("'", "''");

        /// <summary>
        /// Adds a ShapeType text column to the named table in the SQLite file at destDatabase and
        /// fills every row with v, or with an empty string when v is null.
        /// </summary>
        private static void AddColumnAndValue(string destDatabase, string table, String v)
        {
            String connectionString = "Data Source=" + destDatabase;
            //2019-08-13 - Spatialite version
            try
            {
                using (Microsoft.Data.Sqlite.SqliteConnection m_dbConnection = new Microsoft.Data.Sqlite.SqliteConnection(connectionString))
                {
                    m_dbConnection.Open();
                    try
                    {
                        // The ALTER and the UPDATE share one try, so a failed ALTER also skips the
                        // UPDATE and leaves existing ShapeType values as they were.
                        using (Microsoft.Data.Sqlite.SqliteCommand createCommand = new Microsoft.Data.Sqlite.SqliteCommand("alter table \"" + table?.Replace("\"", "\"\"") + "\" add column ShapeType varchar(1024)", m_dbConnection))
                        {
                            createCommand.ExecuteNonQuery();
                            createCommand.Dispose();
                        }

                        using (Microsoft.Data.Sqlite.SqliteCommand updateCMD = new Microsoft.Data.Sqlite.SqliteCommand($"update '{EscapeSqlText(table)}' set ShapeType=@shapeType", m_dbConnection))
                        {
                            // The value is bound as a parameter and needs no escaping; only the
                            // table name is spliced into the SQL text.
                            updateCMD.Parameters.AddWithValue("@shapeType", v ?? string.Empty);
                            updateCMD.ExecuteNonQuery();
                            updateCMD.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine(ex.Message);
                        //If the column already exists this will throw an error
                    }
                    m_dbConnection.Close();
                    m_dbConnection.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Failures opening the file end here and are only written to debug output; the
                // caller gets no signal.
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Reports whether the schema of table v in databaseName has a column named item, compared
        /// without regard to case. It blocks on RetrieveSchemaAsync via .Result and completes
        /// synchronously.
        /// </summary>
        private Task<bool> ColumnExistsAsync(string v, string databaseName, string item, IProgress<string>? progress)
        {
            bool myReturnVal;
            myReturnVal = false;
            DataTable tableToSearch = RetrieveSchemaAsync(databaseName, v, progress).Result;
            // Besides being passed on, the progress argument only decides whether these
            // UpdateInformation messages are sent; the number after "---" rises to 100 when done.
            if (progress != null) UpdateInformation("Searching data table for column --- 20");
            foreach (DataColumn column in tableToSearch.Columns)
            {
                if (column.ColumnName.ToLower() == item.ToLower())
                {
                    myReturnVal = true;
                    break;
                }
            }
            if (progress != null)
            {
                UpdateInformation("Done --- 100");
            }
            return Task.FromResult(myReturnVal);
        }

        /// <summary>
        /// Wraps the copy in a result dictionary: "success" = "true" unless an exception escapes
        /// it, otherwise ErrorMsg. The copy catches most of its own errors, so mainly failures
        /// before its inner try blocks, such as opening the connection, reach this catch.
        /// </summary>
        public async Task<Dictionary<string, object>> CopyOneTableToAnotherSqliteTableAsync(string DatabaseName, string tableName, string DestTableName, IProgress<string>? progress)
        {
            var myr = new Dictionary<string, object>();

            try
            {
                await CopyOneTableToAnotherSqliteAsync(DatabaseName, tableName, DestTableName, progress).ConfigureAwait(false);
                myr.Add("success", "true");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.Message);
                myr.Add("ErrorMsg", ex.Message);
            }
            return myr;
        }

        /// <summary>
        /// Copies srctableName to destTableName within one SQLite file. It drops any old
        /// destination, recreates the table from the source's stored CREATE statement and copies
        /// all rows. It then registers and indexes the geometry column through SpatiaLite. Failures
        /// after the drop go only to debug output and true is still returned, so true does not show
        /// that the copy worked.
        /// </summary>
        public async Task<bool> CopyOneTableToAnotherSqliteAsync(string Database, string srctableName, string destTableName, IProgress<string>? progress)
        {
            // Every ".gdb" in the path becomes ".sqlite", e.g. "C:\data\proj.gdb" maps to
            // "C:\data\proj.sqlite"; the same mapping is repeated for the helper calls below.
            string connectionStringSrc = "Data Source=" + Database.Replace(".gdb", ".sqlite");
            Microsoft.Data.Sqlite.SqliteConnection connDest = new Microsoft.Data.Sqlite.SqliteConnection(connectionStringSrc);
            await using (connDest)
            {
                connDest.Open();
                // Extensions must be enabled before LoadExtension. If mod_spatialite cannot load,
                // the error is logged and the copy goes on, but the SpatiaLite functions called
                // later then fail into the catch blocks.
                connDest.EnableExtensions(true);
                try
                {
                    connDest.LoadExtension("mod_spatialite");
                }
                catch (Exception ex)
                {
                    if (!DebugDump) AppendToErrorLog("Server - Failed in retrieving sqlite table for init spatialite: " + ex.Message);
                    System.Diagnostics.Debug.WriteLine(ex.Message);
                }
                if (progress != null) UpdateInformation("Opening source table connection --- 5");
                //Drop the destination table if it exists
                await using var cmd = new Microsoft.Data.Sqlite.SqliteCommand(@"drop table '" + EscapeSqlText(destTableName) + "'", connDest);
                // Dropping first means an earlier destination table is replaced, not appended to.
                try
                {
                    await cmd.ExecuteNonQueryAsync();
                }
                catch (Exception)
                {
                    //The destination table may not exist yet
                }
                try
                {
                    // The source's CREATE statement is looked up first under the lowercased name,
                    // then under the name as given. If the lowercase lookup succeeds, srctableName
                    // itself is lowercased so the text replace and INSERT below use the stored
                    // spelling.
                    Microsoft.Data.Sqlite.SqliteCommand cmdDest = new Microsoft.Data.Sqlite.SqliteCommand("SELECT sql FROM sqlite_master WHERE type = 'table' AND name = '" + EscapeSqlText(srctableName.ToLower()) + "'", connDest);
                    string newCmdStr = Convert.ToString(await cmdDest.ExecuteScalarAsync());
                    if (string.IsNullOrEmpty(newCmdStr))
                    {
                        cmdDest = new Microsoft.Data.Sqlite.SqliteCommand("SELECT sql FROM sqlite_master WHERE type = 'table' AND name = '" + EscapeSqlText(srctableName) + "'", connDest);
                        newCmdStr = Convert.ToString(await cmdDest.ExecuteScalarAsync());
                    }
                    else
                        srctableName = srctableName.ToLower();
                    // Every occurrence of the source name in the CREATE text is replaced, turning
                    // CREATE TABLE "roads" (...) into CREATE TABLE "roads_copy" (...) before it
                    // runs.
                    newCmdStr = newCmdStr.Replace(srctableName, destTableName);
                    cmdDest.CommandText = newCmdStr;
                    await cmdDest.ExecuteNonQueryAsync();
                    // SELECT * needs the new table to have the same columns in the same order,
                    // which holds because it was built from the source's own DDL.
                    cmdDest.CommandText = $"Insert into '{EscapeSqlText(destTableName)}' SELECT * from '{EscapeSqlText(srctableName)}'";
                    await cmdDest.ExecuteNonQueryAsync();

                    //We've got the data now we need to update the geometry column
                    string shapeNameForColumn = ShapeName(Database, srctableName).Trim();
                    // SRID stays "-1" if the lookup below throws.
                    String SRID = "-1";
                    var ShapeInfo = await SqliteSupportServices.ShapeTypeAsync(Database, srctableName, progress).ConfigureAwait(false);
                    try
                    {
                        // Reads the SRID from SpatiaLite's geom_cols_ref_sys view for the source
                        // table's SHAPE column, matching names without regard to case, and blocks
                        // on the result.
                        SRID = ExecuteScalarQueryAgainstSqliteAsync(Database.Replace(".gdb", ".sqlite"), @"SELECT srid FROM geom_cols_ref_sys WHERE Lower(f_table_name) = Lower('" + EscapeSqlText(srctableName) + "') AND Lower(f_geometry_column) = Lower('SHAPE')").Result;
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine(ex.Message);
                    }
                    // RecoverGeometryColumn(table, column, srid, geometry type, 2) registers the
                    // copied column in SpatiaLite's geometry metadata as XY geometry, which CREATE
                    // TABLE and INSERT alone do not do.
                    cmdDest.CommandText = $"SELECT RecoverGeometryColumn('{EscapeSqlText(destTableName)}' , '{EscapeSqlText(shapeNameForColumn)}',{SRID},'{EscapeSqlText(ShapeInfo)}',2)";
                    await cmdDest.ExecuteNonQueryAsync().ConfigureAwait(false);
                    if (progress != null) UpdateInformation("Retrieved geometry data --- 80");
                    try
                    {
                        // Spatial index and layer statistics are built through separate calls on
                        // the same file. A failure here leaves the copied rows and the geometry
                        // registration in place.
                        var index = ExecuteSqlAgainstSqliteAsync(Database.Replace(".gdb", ".sqlite"), $"select CreateSpatialIndex('{EscapeSqlText(destTableName)}','{EscapeSqlText(shapeNameForColumn)}')", progress).Result;
                        var stats = ExecuteSqlAgainstSqliteAsync(Database.Replace(".gdb", ".sqlite"), $"select UpdateLayerStatistics('{EscapeSqlText(destTableName)}','{EscapeSqlText(shapeNameForColumn)}')", progress).Result;
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine(ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(ex.Message);
                }
                if (progress != null) UpdateInformation("Done --- 100");
                // A full collection and a finalizer run happen before returning, whatever the
                // outcome above.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                return true;
            }
        }

        /// <summary>
        /// Parses AliasString into input Alias rows for one task detail. The next unused element of
        /// DbType supplies each new alias's DatabaseTypes. For example
        /// "Slope---SLOPE_PCT----Aspect---********" with DbType "double" adds one alias, Slope to
        /// SLOPE_PCT of type double, and skips Aspect.
        /// </summary>
        public void AddAliasToAnalysis(Guid ProjectID, Guid SpatialReferenceID, Guid ProvenanceID, Guid TaskID, String AliasString, String DbType)
        {
            CheckContext(ProjectID, false);

            string[] separatorTwo = { "----" };
            string[] separatorOne = { "---" };
            // RemoveEmptyEntries drops blank entries, so a trailing "----" adds nothing.
            var DbTypeStringArray = AliasString.Split(separatorTwo, StringSplitOptions.RemoveEmptyEntries);
            var SpatialRefCount = 0;

            // An Id that is absent makes the indexing below throw before any entry is read.
            foreach (SpatialReference spatial in EMDSProject.SpatialReferences)
            {
                if (spatial.Id == SpatialReferenceID)
                {
                    break;
                }

                SpatialRefCount++;
            }

            var ProvenanceCount = 0;
            foreach (var item in EMDSProject.SpatialReferences[SpatialRefCount].Provenances)
            {
                if (item.Id == ProvenanceID)
                {
                    break;
                }

                ProvenanceCount++;
            }

            var TaskDetailsCount = 0;
            foreach (var item in EMDSProject.SpatialReferences[SpatialRefCount].Provenances[ProvenanceCount].TaskDetails)
            {
                if (item.Id == TaskID)
                {
                    break;
                }

                TaskDetailsCount++;
            }

            var InputDataTypesList = new List<String>(DbType.Split(separatorOne, StringSplitOptions.RemoveEmptyEntries));

            int DbTypeCount = 0;
            foreach (string item in DbTypeStringArray)
            {
                string[] InputFieldsValues = item.Split(separatorOne, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    CheckContext(ProjectID, false);
                    var lastColumn = String.Empty;
                    // A second field of "********" creates nothing and, because DbTypeCount only
                    // advances in the else branch, uses no database type. A one-field entry throws
                    // here, is swallowed by the empty catch, and likewise uses no type.
                    if (InputFieldsValues[1] == "********")
                    {
                        lastColumn = InputFieldsValues[0];
                    }
                    else
                    {
                        lastColumn = InputFieldsValues[1];

                        // Two fields: the model field name and the data-source field name, which
                        // is also stored as alias name and field-name list. The record is version
                        // 1, current and not deleted.
                        if (InputFieldsValues.Length == 2)
                        {
                            var alias = new Alias
                            {
                                Id = Guid.NewGuid(),
                                ModelFieldName = InputFieldsValues[0],
                                DataSourceFieldName = InputFieldsValues[1],
                                DatabaseTypes = InputDataTypesList[DbTypeCount],
                                DataSourceAliasName = InputFieldsValues[1],
                                DataSourceFieldNames = InputFieldsValues[1],
                                VersionID = 1,
                                IsCurrent = true,
                                IsDeleted = false,
                                TaskDetail = EMDSProject.SpatialReferences[SpatialRefCount].Provenances[ProvenanceCount].TaskDetails[TaskDetailsCount],
                                TaskDetailId = TaskID
                            };

                            Context.Aliases.Add(alias);
                        }
                        else if (InputFieldsValues.Length == 5)
                        {
                            // Five fields; the third is never read. A fifth field of "true" or
                            // "false" (any case) sets IsDisplayField from it and IsKeyField from
                            // the fourth, which must then also parse as a boolean or the entry is
                            // dropped. Any other fifth value keeps only the text. Both paths store
                            // "fourth;;;;fifth" in Misc, e.g. "true;;;;false".
                            bool isBool;
                            switch (InputFieldsValues[4].ToLower(CultureInfo.CurrentCulture))
                            {
                                case "true":
                                case "false":
                                    isBool = true;
                                    break;

                                default:
                                    isBool = false;
                                    break;
                            }

                            if (isBool)
                            {
                                var alias = new Alias
                                {
                                    Id = Guid.NewGuid(),
                                    TaskDetailId = TaskID,
                                    ModelFieldName = InputFieldsValues[0],
                                    DataSourceFieldName = InputFieldsValues[1],
                                    DataSourceAliasName = InputFieldsValues[1],
                                    DataSourceFieldNames = InputFieldsValues[1],
                                    Misc = InputFieldsValues[3] + ";;;;" + InputFieldsValues[4],
                                    DatabaseTypes = InputDataTypesList[DbTypeCount],
                                    VersionID = 1,
                                    IsCurrent = true,
                                    IsDeleted = false,
                                    IsDisplayField = Convert.ToBoolean(InputFieldsValues[4], CultureInfo.InvariantCulture),
                                    IsKeyField = Convert.ToBoolean(InputFieldsValues[3], CultureInfo.InvariantCulture),
                                    TaskDetail = EMDSProject.SpatialReferences[SpatialRefCount].Provenances[ProvenanceCount].TaskDetails[TaskDetailsCount]
                                };

                                Context.Aliases.Add(alias);
                            }
                            else
                            {
                                var alias = new Alias
                                {
                                    Id = Guid.NewGuid(),
                                    TaskDetailId = TaskID,
                                    ModelFieldName = InputFieldsValues[0],
                                    DataSourceFieldName = InputFieldsValues[1],
                                    DataSourceAliasName = InputFieldsValues[1],
                                    DatabaseTypes = InputDataTypesList[DbTypeCount],
                                    VersionID = 1,
                                    IsCurrent = true,
                                    IsDeleted = false,
                                    DataSourceFieldNames = InputFieldsValues[1],
                                    Misc = InputFieldsValues[3] + ";;;;" + InputFieldsValues[4],
                                    TaskDetail = EMDSProject.SpatialReferences[SpatialRefCount].Provenances[ProvenanceCount].TaskDetails[TaskDetailsCount]
                                };

                                Context.Aliases.Add(alias);
                            }
                        }
                        else if (InputFieldsValues.Length == 3)
                        {
                            // Three fields, third unused: a minimal alias without version or state
                            // flags, saved at once rather than with the rest.
                            var alias = new Alias
                            {
                                Id = Guid.NewGuid(),
                                TaskDetailId = TaskID,
                                ModelFieldName = InputFieldsValues[0],
                                DatabaseTypes = InputDataTypesList[DbTypeCount],
                                DataSourceFieldNames = InputFieldsValues[1],
                                TaskDetail = EMDSProject.SpatialReferences[SpatialRefCount].Provenances[ProvenanceCount].TaskDetails[TaskDetailsCount]
                            };

                            Context.Aliases.Add(alias);
                            Context.SaveChanges();
                        }

                        // Reached only by entries whose second field is not "********" and which
                        // have not thrown, so InputDataTypesList lines up with those entries
                        // alone. An entry of another length, such as 4, creates nothing but still
                        // uses a type.
                        DbTypeCount++;
                    }
                }
                catch (Exception)
                {
                }
            }

            // One save covers the entries not saved at once. RetrieveProject is then called with
            // the project's Id before the context is closed and discarded.
            Context.SaveChanges();
            try
            {
                RetrieveProject(EMDSProject.Id);
                Context.Database.CloseConnection();
                Context = null;
            }
            catch (Exception)
            {
                //Do nothing if the context is already closed
            }
        }

        //2019-11-22
        public Task<Dictionary<string, object>> AddAlias(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid TaskId, string aliasString, string type, string DbType)
        {
            // Picks input-alias handling by type: "analysis" (any case) goes to
            // AddAliasToAnalysis, any other value to AddAliasToTask. The dictionary then holds
            // Status = "success", or ErrorMsg on an exception.
            var myReturnVal = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (type.ToLower(CultureInfo.CurrentCulture) == "analysis")
                    AddAliasToAnalysis(projectId, spatialReferenceId, provenanceId, TaskId, aliasString, DbType);
                else
                {
                    AddAliasToTask(projectId, spatialReferenceId, provenanceId, TaskId, aliasString, DbType);
                }

                if (myReturnVal == null || !myReturnVal.ContainsKey("status")) myReturnVal.Add("Status", "success");
            }
            catch (Exception e)
            {
                myReturnVal.Add("ErrorMsg", e.Message);
            }
            return Task.FromResult(myReturnVal);
        }

        /// <summary>
        /// Task-side variant of AddAliasToAnalysis with the same string format. Its aliases carry
        /// only the model field name, data-source field names, database type and, for five fields,
        /// Misc. No version, state, alias-name or key/display values are set.
        /// </summary>
        public void AddAliasToTask(Guid ProjectID, Guid SpatialReferenceID, Guid ProvenanceID, Guid TaskID, String AliasString, String DbType)
        {
            CheckContext(ProjectID, false);
            string[] separatorTwo = { "----" };
            string[] separatorOne = { "---" };
            var DbTypeStringArray = AliasString.Split(separatorTwo, StringSplitOptions.RemoveEmptyEntries);
            var SpatialRefCount = 0;

            foreach (SpatialReference spatial in EMDSProject.SpatialReferences)
            {
                if (spatial.Id == SpatialReferenceID)
                {
                    break;
                }

                SpatialRefCount++;
            }

            var ProvenanceCount = 0;
            foreach (var item in EMDSProject.SpatialReferences[SpatialRefCount].Provenances)
            {
                if (item.Id == ProvenanceID)
                {
                    break;
                }

                ProvenanceCount++;
            }

            var TaskDetailsCount = 0;
            foreach (var item in EMDSProject.SpatialReferences[SpatialRefCount].Provenances[ProvenanceCount].TaskDetails)
            {
                if (item.Id == TaskID)
                {
                    break;
                }

                TaskDetailsCount++;
            }

            var InputDataTypesList = new List<String>(DbType.Split(separatorOne, StringSplitOptions.RemoveEmptyEntries));

            var DbTypeCount = 0;
            foreach (var item in DbTypeStringArray)
            {
                CheckContext(ProjectID, false);
                var InputFieldsValues = item.Split(separatorOne, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    string lastColumn;
                    if (InputFieldsValues[1] == "********")
                    {
                        lastColumn = InputFieldsValues[0];
                    }
                    else
                    {
                        lastColumn = InputFieldsValues[1];

                        if (InputFieldsValues.Length == 2)
                        {
                            var alias = new Alias
                            {
                                Id = Guid.NewGuid(),
                                TaskDetailId = TaskID,
                                DatabaseTypes = InputDataTypesList[DbTypeCount],
                                ModelFieldName = InputFieldsValues[0],
                                DataSourceFieldNames = InputFieldsValues[1],
                                TaskDetail = EMDSProject.SpatialReferences[SpatialRefCount].Provenances[ProvenanceCount].TaskDetails[TaskDetailsCount]
                            };

                            Context.Aliases.Add(alias);
                        }
                        else if (InputFieldsValues.Length == 5)
                        {
                            var alias = new Alias
                            {
                                Id = Guid.NewGuid(),
                                TaskDetailId = TaskID,
                                DatabaseTypes = InputDataTypesList[DbTypeCount],
                                ModelFieldName = InputFieldsValues[0],
                                DataSourceFieldNames = InputFieldsValues[1],
                                Misc = InputFieldsValues[3] + ";;;;" + InputFieldsValues[4],
                                TaskDetail = EMDSProject.SpatialReferences[SpatialRefCount].Provenances[ProvenanceCount].TaskDetails[TaskDetailsCount]
                            };

                            Context.Aliases.Add(alias);
                            // Only the five-field case saves at once; the other cases wait for the
                            // final SaveChanges.
                            Context.SaveChanges();
                        }
                        else if (InputFieldsValues.Length == 3)
                        {
                            var alias = new Alias
                            {
                                Id = Guid.NewGuid(),
                                TaskDetailId = TaskID,
                                DatabaseTypes = InputDataTypesList[DbTypeCount],
                                ModelFieldName = InputFieldsValues[0],
                                DataSourceFieldNames = InputFieldsValues[1],
                                TaskDetail = EMDSProject.SpatialReferences[SpatialRefCount].Provenances[ProvenanceCount].TaskDetails[TaskDetailsCount]
                            };

                            Context.Aliases.Add(alias);
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Unlike the analysis variant, this counter advances after every entry, including
                // "********" entries and ones that threw, so DbType needs one element per entry.
                DbTypeCount++;
            }

            // As in AddAliasToAnalysis, RetrieveProject is called and then Context is closed and
            // set to null.
            Context.SaveChanges();
            try
            {
                RetrieveProject(EMDSProject.Id);
                Context.Database.CloseConnection();
                Context = null;
            }
            catch (Exception)
            {
                //Do nothing if the context is already closed
            }
        }

        /// <summary>
        /// Builds only a results-view name; the Viewname argument is overwritten. With
        /// "stand__results" and "Fire" the prefix becomes "stand_" and the result
        /// "stand_Fire__results". A name not ending in "_results" gives just "Fire__results".
        /// </summary>
        public Task<string> CreateLPAViewAsync(DataTable InputTable, String OutputViewName, String InputTableName, String dtResultsTable, IProgress<string> progress, String Viewname = "tmpPortfolioView")
        {
            if (!DebugDump) AppendToLog("Server Side - Saving dataset");
            string ablname = string.Empty;
            // The suffix test ignores case but Replace does not, so "STAND__RESULTS" and
            // "stand_results" both stay whole as the prefix, e.g. "stand_resultsFire__results".
            if (InputTableName.ToLower().EndsWith("_results"))
                ablname = InputTableName.Replace("__results", "_");
            Viewname = ablname + OutputViewName + "__results";
            return Task.FromResult(Viewname);
        }

        /// <summary>
        /// Assembles the results table from the calculation portion, and then adds the calculation names and the values as columns.
        /// </summary>
        public Task<Dictionary<string, object>> CreateLpaView(DataTable InputTable, string outputViewName, string inputTableName, string dtResultsTable, IProgress<string> progress)
        {
            // Blocks on CreateLPAViewAsync and returns the name under ViewName and FixNames of it
            // under AliasName. On an exception only ErrorMsg is set, and the message also goes to
            // the error log.
            var myReturn = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!DebugDump) AppendToLog("Server Side - Calling CreateLPA View");
                var vid = CreateLPAViewAsync(InputTable, outputViewName, inputTableName, dtResultsTable, progress).Result;
                if (!DebugDump) AppendToLog("Server Side - set viewname");
                myReturn.Add("ViewName", vid);
                myReturn.Add("AliasName", FixNames(vid));
            }
            catch (Exception ex)
            {
                myReturn.Add("ErrorMsg", ex.Message);
                AppendToErrorLog("Server Side - Error in Create lpa view in emdsdataprocessor : " + ex.Message);
            }
            return Task.FromResult(myReturn);
        }

        /// <summary>
        /// Adds the Data Column aliases to the <see cref="OutputData"/> for a LPA Analysis <see cref="TaskDetails"/> identified by the task_detail_ID
        /// </summary>
        /// <param name="projectId">
        /// The primary key (id) of the <see cref="Project"/> with the <see cref="SpatialReference" /> containing the
        /// <see cref="TaskDetails"/> containing the instance of <see cref="Alias"/> to be updated
        /// </param>
        /// <param name="spatialReferenceId">
        /// The primary key (id) of the <see cref="SpatialReference"/> containing the <see cref="TaskDetails"/> containing the
        /// instance of <see cref="Alias"/> to be updated
        /// </param>
        /// <param name="provenanceId">
        /// The primary key (id) of the <see cref="Provenance"/> containing the <see cref="TaskDetails"/> containing the instance
        /// of <see cref="Alias"/> to be updated
        /// </param>
        /// <param name="TaskId">
        /// The primary key (id) of the <see cref="TaskDetails"/> that should own the instance of <see cref="Alias"/> to be updated
        /// </param>
        public Task<Dictionary<string, object>> AddOutputAlias(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid TaskId, string aliasString, string type, string DbType)
        {
            // Same dispatch as AddAlias, but for output aliases: "analysis" (any case) goes to
            // AddOutputAliasToAnalysis, anything else to AddOutputAliasToTask.
            var myReturn = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                if (type.ToLower(CultureInfo.CurrentCulture) == "analysis")
                    AddOutputAliasToAnalysis(projectId, spatialReferenceId, provenanceId, TaskId, aliasString, DbType);
                else
                {
                    AddOutputAliasToTask(projectId, spatialReferenceId, provenanceId, TaskId, aliasString, DbType);
                }

                if (myReturn == null || !myReturn.ContainsKey("status")) myReturn.Add("Status", "success");
            }
            catch (Exception e)
            {
                myReturn.Add("ErrorMsg", e.Message);
            }

            return Task.FromResult(myReturn);
        }

        /// <summary>
        /// Parses the same "----"/"---" format into OutputAlias rows. They are collected in a list
        /// that is added and saved in one step at the end, so nothing from this call is written if
        /// that save fails.
        /// </summary>
        public void AddOutputAliasToAnalysis(Guid ProjectID, Guid SpatialReferenceID, Guid ProvenanceID, Guid TaskID, String AliasString, String DbType)
        {
            CheckContext(ProjectID, false);

            string[] separatorTwo = { "----" };
            string[] separatorOne = { "---" };
            var DbTypeStringArray = AliasString.Split(separatorTwo, StringSplitOptions.RemoveEmptyEntries);
            var SpatialRefCount = 0;

            foreach (SpatialReference spatial in EMDSProject.SpatialReferences)
            {
                if (spatial.Id == SpatialReferenceID)
                {
                    break;
                }

                SpatialRefCount++;
            }

            var ProvenanceCount = 0;
            foreach (var item in EMDSProject.SpatialReferences[SpatialRefCount].Provenances)
            {
                if (item.Id == ProvenanceID)
                {
                    break;
                }

                ProvenanceCount++;
            }

            var TaskDetailsCount = 0;
            foreach (var item in EMDSProject.SpatialReferences[SpatialRefCount].Provenances[ProvenanceCount].TaskDetails)
            {
                if (item.Id == TaskID)
                {
                    break;
                }

                TaskDetailsCount++;
            }

            var OutputDataTypesList = new List<String>(DbType.Split(separatorOne, StringSplitOptions.RemoveEmptyEntries));

            var DbTypeCount = 0;
            var GeneratedAliases = new List<OutputAlias>();

            foreach (var item in DbTypeStringArray)
            {
                var dataSourceFieldNameArray = item.Split(separatorOne, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    string lastColumn;
                    // "********" entries create nothing, but still advance DbTypeCount below.
                    if (dataSourceFieldNameArray[1] == "********")
                    {
                        lastColumn = dataSourceFieldNameArray[0];
                    }
                    else
                    {
                        lastColumn = dataSourceFieldNameArray[1];

                        // Two fields: OutputAliasName repeats the data-source field name. If
                        // DbType has no element at this position, the inner catch builds the same
                        // alias with DatabaseTypes "double" instead of dropping it.
                        if (dataSourceFieldNameArray.Length == 2)
                        {
                            try
                            {
                                var alias = new OutputAlias
                                {
                                    Id = Guid.NewGuid(),
                                    TaskDetailId = TaskID,
                                    ModelFieldName = dataSourceFieldNameArray[0],
                                    DatabaseTypes = OutputDataTypesList[DbTypeCount],
                                    DataSourceFieldNames = dataSourceFieldNameArray[1],
                                    OutputAliasName = dataSourceFieldNameArray[1],
                                };

                                GeneratedAliases.Add(alias);
                            }
                            catch (Exception)
                            {
                                var alias = new OutputAlias
                                {
                                    Id = Guid.NewGuid(),
                                    TaskDetailId = TaskID,
                                    ModelFieldName = dataSourceFieldNameArray[0],
                                    DatabaseTypes = "double",
                                    DataSourceFieldNames = dataSourceFieldNameArray[1],
                                    OutputAliasName = dataSourceFieldNameArray[1],
                                };

                                GeneratedAliases.Add(alias);
                            }
                        }

                        // Four fields take the alias name from the third field and leave the
                        // fourth unread. The "double" fallback, however, uses the second field as
                        // the alias name.
                        if (dataSourceFieldNameArray.Length == 4)
                        {
                            try
                            {
                                var alias = new OutputAlias
                                {
                                    Id = Guid.NewGuid(),
                                    TaskDetailId = TaskID,
                                    ModelFieldName = dataSourceFieldNameArray[0],
                                    DatabaseTypes = OutputDataTypesList[DbTypeCount],
                                    DataSourceFieldNames = dataSourceFieldNameArray[1],
                                    OutputAliasName = dataSourceFieldNameArray[2]
                                };

                                GeneratedAliases.Add(alias);
                            }
                            catch (Exception)
                            {
                                var alias = new OutputAlias
                                {
                                    Id = Guid.NewGuid(),
                                    TaskDetailId = TaskID,
                                    ModelFieldName = dataSourceFieldNameArray[0],
                                    DatabaseTypes = "double",
                                    DataSourceFieldNames = dataSourceFieldNameArray[1],
                                    OutputAliasName = dataSourceFieldNameArray[1],
                                };

                                GeneratedAliases.Add(alias);
                            }
                        }
                        else if (dataSourceFieldNameArray.Length == 5)
                        {
                            // Five fields store "fourth;;;;fifth" in Misc and set no alias name.
                            // They have no "double" fallback, so a missing type drops the entry
                            // through the outer catch. Five- and three-field aliases also set the
                            // TaskDetail navigation; two- and four-field ones set only
                            // TaskDetailId.
                            var alias = new OutputAlias
                            {
                                Id = Guid.NewGuid(),
                                TaskDetailId = TaskID,
                                DatabaseTypes = OutputDataTypesList[DbTypeCount],
                                ModelFieldName = dataSourceFieldNameArray[0],
                                DataSourceFieldNames = dataSourceFieldNameArray[1],
                                Misc = dataSourceFieldNameArray[3] + ";;;;" + dataSourceFieldNameArray[4],
                                TaskDetail = EMDSProject.SpatialReferences[SpatialRefCount].Provenances[ProvenanceCount].TaskDetails[TaskDetailsCount]
                            };

                            GeneratedAliases.Add(alias);
                        }
                        else if (dataSourceFieldNameArray.Length == 3)
                        {
                            var alias = new OutputAlias
                            {
                                Id = Guid.NewGuid(),
                                TaskDetailId = TaskID,
                                DatabaseTypes = OutputDataTypesList[DbTypeCount],
                                ModelFieldName = dataSourceFieldNameArray[0],
                                DataSourceFieldNames = dataSourceFieldNameArray[1],
                                TaskDetail = EMDSProject.SpatialReferences[SpatialRefCount].Provenances[ProvenanceCount].TaskDetails[TaskDetailsCount]
                            };

                            GeneratedAliases.Add(alias);
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Counts every entry, including "********" ones and ones that failed.
                DbTypeCount++;
            }

            //also now need to save the aliases
            Context.OutputAliases.AddRange(GeneratedAliases);

            // Unlike the input-alias methods, no RetrieveProject call comes before the context is
            // closed and discarded.
            Context.SaveChanges();
            try
            {
                Context.Database.CloseConnection();
                Context = null;
            }
            catch (Exception)
            {
                //Do nothing if the context is already closed
            }
        }
    }
}
