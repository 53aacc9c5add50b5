/*
 * Rewrites one column of a SQLite table where a numeric comparison holds, packages a project into
 * a zip archive, and resolves a task's Guid from a composite file name. The export methods read
 * EMDSProject after CheckContext, then walk its spatial references, provenances and task details
 * in nested order. For each task they write per-task tables from a shared admin database as XML
 * files into a temporary "data" folder under the destination, zip that folder and delete it. Two
 * wrapper methods turn a result or an exception into a case-insensitive dictionary. Progress text
 * goes through UpdateInformation only when a progress object is passed.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using static EmdsForArcGisPro3.DatabaseServices.SqliteSupportServices;

namespace EmdsForArcGisPro3.DatabaseServices
{
    public partial class EmdsDataProcessor
    {
        /// <summary>
        /// Loads the table into a DataTable, sets the matched column to value in each row whose
        /// number passes the comparison, then writes that one column back through
        /// UpdateDataColumnAsync. It returns false as soon as any row's cell can't be parsed as a
        /// double in the invariant culture, and then nothing is written back. An operation other
        /// than "equal to", "greater than" or "less than" leaves every row unchanged but still
        /// writes the column and returns true. An unparseable comparevalue throws out of the method
        /// once the first row reaches its branch.
        /// </summary>
        public async Task<bool> AlterUpdatedInputTableByConditionAsync(string databaseName, string tableName, string columnName, string value,
            string operation, string comparevalue,
           IProgress<string> progress)
        {
            // Keeps the caller's spelling for matching, because columnName is overwritten below
            // with the table's own spelling.
            var CurrentColumnName = columnName;
            // A path starting with two backslashes gets two more put in front, so a UNC path
            // "\\host\share\db.sqlite" becomes "\\\\host\share\db.sqlite". The changed value is
            // used both in the connection string and in the read below.
            if (databaseName.StartsWith("\\\\", StringComparison.OrdinalIgnoreCase))
                databaseName = "\\\\" + databaseName;
            // ProtoConnectionString is a template whose %INFORMATION% placeholder takes the
            // database path.
            var connString = ProtoConnectionString.Replace("%INFORMATION%", databaseName);
            var dsMerged = new DataSet();
            if (progress != null)
                UpdateInformation("Opening connection --- 10");

            // This connection is used only for the write-back at the end. The read below goes
            // through a helper that opens the database by name.
            var conn = new SqliteConnection(connString);
            try
            {
                conn.Open();
                var dt = await SqliteSupportServices.RetrieveSqliteDataTableAsync(databaseName, tableName, progress, false, 20000);

                var colIndex = 0;
                DataColumn dcInfo = new();
                foreach (DataColumn dc in dt.Columns)
                {
                    // Both names are lowercased and their spaces turned into underscores. For
                    // example, "Tree Count" matches a column "tree_count", and columnName becomes
                    // "tree_count". If no column matches, columnName stays as passed in and is
                    // used as-is for the row lookups and the write-back.
                    if (CurrentColumnName.ToLower(CultureInfo.CurrentCulture)
                        .Replace(" ", "_", StringComparison.OrdinalIgnoreCase) ==
                        dc.ColumnName.ToLower(CultureInfo.CurrentCulture).Replace(" ", "_", StringComparison.OrdinalIgnoreCase))
                    {
                        dcInfo = dc;
                        columnName = dc.ColumnName;
                        break;
                    }
                    colIndex++;
                }

                if (progress != null)
                    UpdateInformation("Updating each row --- 40");
                var totalCount = dt.Rows.Count;
                // The counter advances only when progress is reported, since it feeds only the
                // progress text.
                var counter = 1L;
                foreach (DataRow dr in dt.Rows)
                {
                    if (progress != null)
                    {
                        UpdateInformation($"Updating row : {counter} of {totalCount} --- 60");
                        counter++;
                    }
                    // A DBNull cell converts to an empty string, which fails the parse below and
                    // so aborts the whole update.
                    var tempValue = Convert.ToString(dr[columnName], CultureInfo.InvariantCulture);
                    // This parse is only a test. On failure the method returns false before any
                    // write-back and without the "Done" message, while the finally still disposes
                    // the connection.
                    try
                    {
                        var newtempValue = Convert.ToDouble(tempValue, CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    var skipIt = true;
                    
                    var actualValue = Convert.ToDouble(tempValue, CultureInfo.InvariantCulture);
                    // Equality allows a tolerance of 0.0003. With comparevalue "3", a cell of
                    // 2.9998 matches (difference 0.0002) but 2.9996 does not (difference 0.0004).
                    if (operation == "equal to")
                    {
                        var comparisionValue = Convert.ToDouble(comparevalue, CultureInfo.InvariantCulture);
                        if (Math.Abs(comparisionValue - actualValue) < 0.0003)
                            skipIt = false;
                    }
                    // The greater-than and less-than tests are strict, so a cell equal to
                    // comparevalue passes neither.
                    if (operation == "greater than")
                    {
                        var comparisionValue = Convert.ToDouble(comparevalue, CultureInfo.InvariantCulture);
                        // The comparison value is parsed again for every row, and only inside the
                        // branch that matches the operation.
                        if (actualValue > comparisionValue)
                            skipIt = false;
                    }
                    if (operation == "less than")
                    {
                        var comparisionValue = Convert.ToDouble(comparevalue, CultureInfo.InvariantCulture);
                        if (actualValue < comparisionValue)
                            skipIt = false;
                    }
                    if (!skipIt)
                    {
                        try
                        {
                            // The new value is stored as a string, and the DataTable converts it
                            // to the column's type.
                            dr[columnName] = value;
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine("Error in updating values : " + ex.Message);
                        }
                    }
                    dcInfo.Dispose();
                }
                // Only the named column of the in-memory table is written, through the connection
                // opened above.
                await SqliteSupportServices.UpdateDataColumnAsync(dt, conn, columnName, tableName, progress);
                dsMerged.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            finally
            {
                // The connection is disposed on every path, including the early false return and
                // any exception.
                if (conn != null)
                    await conn.DisposeAsync();
            }
            if (progress != null)
                UpdateInformation("Done --- 100");
            return true;
        }

        public async Task<Dictionary<string, object>> ExportToExcel(Guid projectId, string spatialReferenceID, string provenanceId, string workflowTaskId, string FileName, bool SingleFile, bool SingleSpreadSheet, IProgress<string> progress)
        {
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Calls the string-returning overload, whose first two parameters come in the other order.
        /// On success the dictionary holds "Status" = "success" and "OutputFile" = the zip path. On
        /// an exception it holds only "ErrorMsg" with the exception's message.
        /// </summary>
        public async Task<Dictionary<string, object>> ExportProjectAsync(Guid projectId, string destinationPath, string exportFileName, bool exportTemplates, bool exportModels, IProgress<string> progress)
        {
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var fileName = await ExportProjectAsync(destinationPath, projectId, exportFileName, exportTemplates, exportModels, progress).ConfigureAwait(false);
                if (response != null || !response.ContainsKey("Status"))
                    response.Add("Status", "success");
                response.TryAdd("OutputFile", fileName);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
            }
            return response;
        }


        /// <summary>
        /// File.WriteAllBytes replaces any file already at destinationPath.
        /// </summary>
        private static void ExportModel(byte[] model, string destinationPath)
        {
            File.WriteAllBytes(destinationPath, model);
        }

        /// <summary>
        /// Gathers every task across all spatial references and provenances, then writes each
        /// task's Model bytes into destinationPath. Each file is named only by the file-name part
        /// of the task's ModelFilename. Two tasks whose model files share a name leave only the one
        /// written last.
        /// </summary>
        private void ExportAllModels(string destinationPath)
        {
            var workflowtasks = new List<TaskDetails>();
            foreach (var spatialrefExp in EMDSProject.SpatialReferences)
            {
                foreach (var prove in spatialrefExp.Provenances)
                {
                    foreach (var task in prove.TaskDetails)
                    {
                        workflowtasks.Add(task);
                    }
                }
            }

            // Makes sure plain concatenation with a file name lands inside the folder rather than
            // beside it.
            if (!destinationPath.EndsWith("\\"))
                destinationPath = destinationPath + "\\";

            // a task path's own task has no model
            foreach (var task in workflowtasks.Where(t => !string.IsNullOrEmpty(t.ModelFilename)))
            {
                // FileInfo is used only to drop the directory part. For example, a ModelFilename
                // of C:\m\fire.dat gives fire.dat.
                var fileInformation = new System.IO.FileInfo(task.ModelFilename);
                ExportModel(task.Model, destinationPath + fileInformation.Name);
            }

        }



        /// <summary>
        /// Builds a zip of the project's JSON plus per-task XML tables, reading the admin database
        /// tables Aliases, OutputAliases, Layers and the engine-specific Metadata tables. Unlike
        /// ExportProjectAsync, it exports no models, copies no project folder and reports only the
        /// serialization step. Its data folder is deleted only if zipping succeeds. It returns the
        /// full path of the zip file.
        /// </summary>
        public async Task<string> ExportProjectInfoForSync(string destinationPath, Guid projectId, string exportFileName, IProgress<string> progress)
        {
            if (!destinationPath.EndsWith("\\"))
                destinationPath = destinationPath + "\\";
            // After this call, the method works from EMDSProject rather than from projectId.
            CheckContext(projectId, false);
            // Indented JSON. Any property that would loop back to an object already being
            // serialized is skipped instead of making the serializer throw.
            var sets = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };
            var info = JsonConvert.SerializeObject(EMDSProject, sets);
            if (progress != null)
                UpdateInformation("Serializing data --- 40");
            var projectDirectory = EMDSProject.GeoDatabaseName.ToLower().Replace("emds.sqlite", string.Empty).Replace("emds.gdb", string.Empty).Trim();
            try
            {
                // Failures in creating either folder are swallowed. If a folder really is missing,
                // the metadata.txt write below throws instead.
                if (!string.IsNullOrEmpty(destinationPath))
                    Directory.CreateDirectory(destinationPath);
            }
            catch (Exception) { }
            try
            {
                Directory.CreateDirectory(destinationPath + "data");
            }
            catch (Exception) { }
            // The serialized project graph goes into data\metadata.txt at the root of the future
            // archive.
            File.WriteAllText(Path.Combine(destinationPath + "data", "metadata.txt"), info);

            // All per-task tables come from this admin database under the user's Documents folder,
            // not from the project's own geodatabase.
            var emdsAdminDB = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\Emds9_Projects\\emdsInfo.sqlite";

            foreach (var sr in EMDSProject.SpatialReferences)
            {
                foreach (var prv in sr.Provenances)
                {
                    foreach (var task in prv.TaskDetails)
                    {
                        // Braces are removed and the text uppercased, so "{ab-12}" and "AB-12"
                        // both become "AB-12" for the TaskDetailId filter.
                        var idToLookup = task.Id.ToString().Replace('{', ' ').Replace('}', ' ').Trim().ToUpper();
                        // Each query selects every column of one admin table, filtered by this
                        // task's id. The result is renamed and written as XML with an inline
                        // schema, so the column types travel with the rows.
                        var dt1 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "Aliases", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                        dt1.TableName = task.TaskDetailName.Replace(" ", "_") + "__Aliases";
                        // Files are named spatialReference__provenance__task___suffix.xml with
                        // spaces turned into underscores. For example, "North Zone", "Field 2" and
                        // "Fire Risk" give North_Zone__Field_2__Fire_Risk___aliases.xml. The
                        // double underscores are the separator LookupTaskIDFromTaskName splits on.
                        dt1.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___aliases.xml", XmlWriteMode.WriteSchema);
                        var dt2 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "OutputAliases", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                        dt2.TableName = task.TaskDetailName.Replace(" ", "_") + "__OutputAliases";
                        dt2.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___outputaliases.xml", XmlWriteMode.WriteSchema);
                        var dt31 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "Layers", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                        dt31.TableName = task.TaskDetailName.Replace(" ", "_") + "__Layers";
                        dt31.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___layers.xml", XmlWriteMode.WriteSchema);
                        // The engine type picks the metadata table. "Generic" reads the same table
                        // as this first branch and writes the same metadatanws file name. Any type
                        // matching no branch falls to the last branch's generic table.
                        if (task.EngineType == "Netweaver")
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "MetadataNws", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__MetadataNws";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadatanws.xml", XmlWriteMode.WriteSchema);
                        }
                        else if (task.EngineType == "CDP")
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "MetadataCdps", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__MetadataCdps";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadatacdps.xml", XmlWriteMode.WriteSchema);
                        }
                        else if (task.EngineType == "BayesFusion")
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "MetadataBayesFusions", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__MetadataBayesFusions";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadataBayesFusions.xml", XmlWriteMode.WriteSchema);
                        }
                        else if (task.EngineType == "LPA")
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "Metadatalpas", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__Metadatalpas";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadatalpas.xml", XmlWriteMode.WriteSchema);
                        }
                        else if (task.EngineType is "ArcPy" or "ArcToolBox" or "Python" or "CScript" or "R")
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "MetadataScripts", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__MetadataScripts";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadataScripts.xml", XmlWriteMode.WriteSchema);
                        }
                        else if (task.EngineType == "Generic")
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "MetadataNws", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__MetadataNws";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadatanws.xml", XmlWriteMode.WriteSchema);
                        }
                        else if (task.EngineType == "Workflow")
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "MetadataWorkflows", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__MetadataWorkflows";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadataWorkflows.xml", XmlWriteMode.WriteSchema);
                        }
                        else
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "MetadataGenerics", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__MetadataGenerics";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadataGenerics.xml", XmlWriteMode.WriteSchema);
                        }
                    }
                }
            }

            // Only the contents of the data folder go into the zip, not the folder itself.
            // CreateFromDirectory throws if a zip of that name already exists, and in that case
            // the data folder is not deleted here.
            ZipFile.CreateFromDirectory(destinationPath + "data", destinationPath + exportFileName + ".zip", CompressionLevel.Optimal, false);
            Directory.Delete(destinationPath + "data", true);
            return destinationPath + exportFileName + ".zip";
        }


        /// <summary>
        /// Main export. It reports progress, loads the project through CheckContext and serializes
        /// it, then creates the destination and data folders. It optionally writes the model files,
        /// writes metadata.txt, and writes per-task XML tables read from the admin database's tbl_
        /// tables. It then copies the whole project directory in, zips the data folder and deletes
        /// it. The XML file and table names match those of ExportProjectInfoForSync even though the
        /// source tables differ.
        /// </summary>
        public async Task<string> ExportProjectAsync(string destinationPath, Guid projectId, string exportFileName, bool exportTemplates, bool exportModels, IProgress<string> progress)
        {
            if (progress != null)
                UpdateInformation("Retrieving project information --- 10");
            if (!destinationPath.EndsWith("\\"))
                destinationPath = destinationPath + "\\";
            CheckContext(projectId, false);
            var sets = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };
            var info = JsonConvert.SerializeObject(EMDSProject, sets);
            if (progress != null)
                UpdateInformation("Serializing data --- 40");
            // The geodatabase path is lowercased and the file name "emds.sqlite" or "emds.gdb" is
            // removed, which leaves the project folder. For example, C:\Proj\Emds.sqlite gives
            // c:\proj\. If the file has another name, nothing is removed and the path still points
            // at the file.
            var projectDirectory = EMDSProject.GeoDatabaseName.ToLower().Replace("emds.sqlite", string.Empty).Replace("emds.gdb", string.Empty).Trim();
            try
            {
                if (!string.IsNullOrEmpty(destinationPath))
                    Directory.CreateDirectory(destinationPath);
            }
            catch (Exception) { }
            try
            {
                Directory.CreateDirectory(destinationPath + "data");
            }
            catch (Exception) { }

            // Model files are written into the root of the data folder before anything else, so
            // later files with the same name would meet them there.
            if (exportModels)
                ExportAllModels(destinationPath + "data");
            if (progress != null)
                UpdateInformation("Compressing metadata and map --- 60");
            File.WriteAllText(Path.Combine(destinationPath + "data", "metadata.txt"), info);

            var emdsAdminDB = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\Emds9_Projects\\emdsInfo.Sqlite";

            foreach (var sr in EMDSProject.SpatialReferences)
            {
                foreach (var prv in sr.Provenances)
                {
                    foreach (var task in prv.TaskDetails)
                    {
                        var idToLookup = task.Id.ToString().Replace('{', ' ').Replace('}', ' ').Trim().ToUpper();
                        var dt1 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "Aliases", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                        dt1.TableName = task.TaskDetailName.Replace(" ", "_") + "__Aliases";
                        dt1.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___aliases.xml", XmlWriteMode.WriteSchema);
                        var dt2 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "OutputAliases", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                        dt2.TableName = task.TaskDetailName.Replace(" ", "_") + "__OutputAliases";
                        dt2.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___outputaliases.xml", XmlWriteMode.WriteSchema);
                        // Layers are read from tblEMDS_ProjectLayer but still named "__Layers" and
                        // written as ___layers.xml, the same names the sync export uses for its
                        // Layers table.
                        var dt31 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "tblEMDS_ProjectLayer", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                        dt31.TableName = task.TaskDetailName.Replace(" ", "_") + "__Layers";
                        dt31.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___layers.xml", XmlWriteMode.WriteSchema);
                        if (task.EngineType == "Netweaver")
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "tbl_EMDS_MetadataAnalysis_NW", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__MetadataNws";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadatanws.xml", XmlWriteMode.WriteSchema);
                        }
                        else if (task.EngineType == "CDP")
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "tbl_EMDS_MetadataAnalysis_CDP", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__MetadataCdps";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadatacdps.xml", XmlWriteMode.WriteSchema);
                        }
                        else if (task.EngineType == "BayesFusion")
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "tbl_EMDS_MetadataAnalysis_BayesFusion", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__MetadataBayesFusions";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadataBayesFusions.xml", XmlWriteMode.WriteSchema);
                        }
                        else if (task.EngineType == "LPA")
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "tbl_EMDS_MetadataAnalysis_LPA", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__Metadatalpas";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadatalpas.xml", XmlWriteMode.WriteSchema);
                        }
                        else if (task.EngineType is "ArcPy" or "ArcToolBox" or "Python" or "CScript" or "R")
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "tbl_EMDS_MetadataAnalysis_Script", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__MetadataScripts";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadataScripts.xml", XmlWriteMode.WriteSchema);
                        }
                        else if (task.EngineType == "Generic")
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "tbl_EMDS_MetadataAnalysis_NW", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__MetadataNws";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadatanws.xml", XmlWriteMode.WriteSchema);
                        }

                        else if (task.EngineType == "Workflow")
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "tbl_EMDS_MetadataWorkflows", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__MetadataWorkflows";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadataWorkflows.xml", XmlWriteMode.WriteSchema);
                        }
                        else
                        {
                            var dt3 = await RetrieveDataTableBySqlStringAsync(emdsAdminDB, "tbl_EMDS_MetadataAnalysis_Generic", "Select * from ", false, false, true, false, progress, "", "", @".\", -1, 0, false,
            false, "", "where TaskDetailId = '" + idToLookup + "'").ConfigureAwait(false);
                            dt3.TableName = task.TaskDetailName.Replace(" ", "_") + "__MetadataGenerics";
                            dt3.WriteXml($@"{destinationPath}data\{sr.SpatialReferenceName.Replace(" ", "_")}__{prv.ProvenanceName.Replace(" ", "_")}__{task.TaskDetailName.Replace(" ", "_")}___metadataGenerics.xml", XmlWriteMode.WriteSchema);
                        }
                    }
                }
            }

            // Runs after every generated file exists. CopyFolderAsync copies without overwriting,
            // so a project file named like a generated one makes the export throw here, before the
            // try below.
            await CopyFolderAsync(projectDirectory, destinationPath + "data", progress);
            // The finally removes the data folder whether zipping succeeds or throws.
            try
            {
                ZipFile.CreateFromDirectory(destinationPath + "data", destinationPath + exportFileName + ".zip", CompressionLevel.Optimal, false);
            }
            finally
            {
                Directory.Delete(destinationPath + "data", true);
            }
            if (progress != null)
                UpdateInformation("Done --- 100");
            return destinationPath + exportFileName + ".zip";
        }


        /// <summary>
        /// Copies every file in sourceFolder into destFolder, then recurses into each subfolder,
        /// creating destination folders as needed. It contains no await, so it runs to completion
        /// on the caller's thread and returns true unless something throws. Existing destination
        /// files are not overwritten; File.Copy throws instead. With a null destFolder nothing is
        /// created or copied, though sourceFolder is still listed.
        /// </summary>
        public static async Task<bool> CopyFolderAsync(string sourceFolder, string destFolder, IProgress<string> progress)
        {
            if (!Directory.Exists(destFolder))
                if (destFolder != null)
                    Directory.CreateDirectory(destFolder);

            var files = Directory.GetFiles(sourceFolder);
            foreach (var file in files)
            {
                var name = Path.GetFileName(file);
                if (destFolder != null)
                {
                    var dest = Path.Combine(destFolder, name);
                    File.Copy(file, dest);
                }
            }
            var folders = Directory.GetDirectories(sourceFolder);
            foreach (var folder in folders)
            {
                var name = Path.GetFileName(folder);
                if (destFolder != null)
                {
                    var dest = Path.Combine(destFolder, name ?? throw new InvalidOperationException());
                    // The child task has already completed, so .Result doesn't wait. A failure in
                    // a subfolder is rethrown wrapped in AggregateException, with one more layer
                    // of wrapping for each nesting level on its way to the caller.
                    var res = CopyFolderAsync(folder, dest, progress).Result;
                    Debug.WriteLine(res);
                }
            }
            return true;
        }

        /// <summary>
        /// Blocks on ImportPrjAsync through .Result. On success the dictionary holds "Status" =
        /// "success" and "OutputFile". On failure it holds only "ErrorMsg", which is then the
        /// message of the AggregateException thrown by .Result.
        /// </summary>
        public async Task<Dictionary<string, object>> ImportProjectAsync(string InputFile, string ProjectRootDirectory, IProgress<string> progress)
        {
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var fileName = ImportPrjAsync(InputFile, ProjectRootDirectory, progress).Result;
                if (response != null || !response.ContainsKey("Status"))
                    response.Add("Status", "success");
                response.Add("OutputFile", fileName);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Splits a name shaped like the export file names and resolves it step by step: spatial
        /// reference name to its id, that id plus the provenance name to a provenance id, then the
        /// task name plus the provenance id to the task's Id. For example,
        /// C:\out\North_Zone__Field_2__Fire_Risk___aliases.xml splits on "__" into
        /// "C:\out\North_Zone", "Field_2", "Fire_Risk" and "_aliases.xml". The last path segment
        /// gives North_Zone, the provenance is Field_2 and the task is Fire_Risk.
        /// </summary>
        public static Guid LookupTaskIDFromTaskName(string geoDatabaseName, string taskname)
        {
            string[] sep = { "__" };
            string[] sep2 = { "\\" };
            // A name with fewer than three "__" pieces throws IndexOutOfRangeException here,
            // before any connection is opened.
            var name1 = taskname.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            var name2 = name1[0].Split(sep2, StringSplitOptions.RemoveEmptyEntries);
            // Splitting the first piece on backslashes keeps only its last segment, dropping any
            // folder path in front of the spatial reference name.
            var spatialref = name2[name2.Length - 1];
            var provname = name1[1];
            var nwname = name1[2];
            var conn = new SqliteConnection("Data Source ='" + geoDatabaseName + "'");
            var nwId = string.Empty;

            // The pieces keep their underscores, so they match only rows whose stored names are
            // spelled the same way.
            conn.Open();
            try
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "Select Id from SpatialReferences where SpatialReferenceName  = @spatialRefName";
                cmd.Parameters.AddWithValue("@spatialRefName", spatialref);
                // A missing row makes ExecuteScalar return null, which Convert.ToString turns into
                // an empty string. The next lookup then finds nothing, and the method ends with
                // Guid.Empty.
                var spatialrefId = Convert.ToString(cmd.ExecuteScalar());
                cmd.Parameters.Clear();
                cmd.CommandText = "Select Id from Provenances where SpatialReferenceId  = @spatialRefId and ProvenanceName = @provName";
                cmd.Parameters.AddWithValue("@spatialRefId", spatialrefId);
                cmd.Parameters.AddWithValue("@provName", provname);
                var provId = Convert.ToString(cmd.ExecuteScalar());
                cmd.Parameters.Clear();
                cmd.CommandText = "Select Id from TaskDetails where TaskDetailName = @taskName and ProvenanceID = @provId";
                cmd.Parameters.AddWithValue("@taskName", nwname);
                cmd.Parameters.AddWithValue("@provId", provId);
                nwId = Convert.ToString(cmd.ExecuteScalar());
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            conn.Close();
            // Guid.Parse throws if the stored Id text is not in a Guid format.
            return !string.IsNullOrEmpty(nwId) ? Guid.Parse(nwId) : Guid.Empty;
        }
    }
}
