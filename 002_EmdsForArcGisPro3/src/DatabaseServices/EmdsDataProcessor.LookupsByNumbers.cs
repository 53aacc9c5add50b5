/*
 * Looks up data stored for a project by its chain of spatial reference, provenance and task IDs,
 * and works on the project's sqlite tables. Most public methods return a completed task holding a
 * dictionary that has either a result key or an "ErrorMsg" key, so callers check for the error key
 * instead of catching exceptions. The ID lookups call CheckContext, walk
 * EMDSProject.SpatialReferences, then Provenances, then TaskDetails, and read one field: Misc,
 * EngineType, table names or the stored model bytes. They then close the Context connection and
 * set Context to null. Task table names are carried as one string split on "----" or ";;;;;" into
 * a sqlite name and an ArcGIS name, which RetrieveTableByNumbersAsync uses to read the table.
 * Other helpers save output aliases, drop tables by name fragment, count distinct values, copy a
 * table into an overlay table and write model bytes to files under the user's Documents folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Geodatabase = ArcGIS.Core.Data.Geodatabase;
using System.Runtime;
using static EmdsForArcGisPro3.DatabaseServices.SqliteSupportServices;

namespace EmdsForArcGisPro3.DatabaseServices
{
    public partial class EmdsDataProcessor
    {
        /// <summary>
        /// Splits the alias string into its entries and adds an output alias to the given task for each entry.
        /// The database types are taken in order from the delimited DbType string.
        /// </summary>
        /// <param name="ProjectID"></param>
        /// <param name="SpatialReferenceID"></param>
        /// <param name="ProvenanceID"></param>
        /// <param name="TaskID"></param>
        /// <param name="AliasString"></param>
        public void AddOutputAliasToTask(Guid ProjectID, Guid SpatialReferenceID, Guid ProvenanceID, Guid TaskID, string AliasString, string DbType)
        {
            // The alias string is split into entries on "----", and each entry into parts on
            // "---". The same "---" delimiter splits DbType into one database type per entry.
            // Example: "Elev---DEM_ELEV----Slope---SLP" gives two entries, ["Elev","DEM_ELEV"] and
            // ["Slope","SLP"].
            string[] tableSplitDelimiters = new string[] { "----" },
                columnSplitDelimiters = new string[] { "---" };

            string[] columns = AliasString.Split(tableSplitDelimiters, StringSplitOptions.RemoveEmptyEntries);

            int i = 0;
            // The three loops below find the positions of the spatial reference, provenance and
            // task in EMDSProject, so each new alias can point at the loaded TaskDetails object.
            // If an ID is not found, the index ends equal to the list's count. The indexing that
            // follows then throws before any alias is added, and that exception is not caught
            // here.
            CheckContext(ProjectID, false);
            foreach (SpatialReference frefs in EMDSProject.SpatialReferences)
            {
                if (frefs.Id == SpatialReferenceID)
                    break;
                i++;
            }
            int specrefloc = i;
            i = 0;
            foreach (Provenance prov in EMDSProject.SpatialReferences[specrefloc].Provenances)
            {
                if (prov.Id == ProvenanceID)
                    break;
                i++;
            }
            int provloc = i;
            i = 0;
            foreach (TaskDetails task in EMDSProject.SpatialReferences[specrefloc].Provenances[provloc].TaskDetails)
            {
                if (task.Id == TaskID)
                    break;
                i++;
            }
            int taskloc = i;


            // Database types are matched to entries by position through j. j advances once per
            // entry whether the entry adds an alias, is skipped or fails, so the Nth entry always
            // takes the Nth type. With fewer types than entries, dbTypes[j] throws for the extra
            // entries, and that error is recorded like any other.
            List<string> dbTypes = new(DbType.Split(columnSplitDelimiters, StringSplitOptions.RemoveEmptyEntries));

            int j = 0;
            Exception firstError = null;
            foreach (string c in columns)
            {
                CheckContext(ProjectID, false);
                // An entry with only one part makes split[1] throw IndexOutOfRangeException. Like
                // every failure inside this try, it is written to the debug output and kept in
                // firstError if it is the first. The loop then moves on to the next entry.
                string[] split = c.Split(columnSplitDelimiters, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (split[1].Length)
                    {
                        // An entry whose second part is exactly eight asterisks adds no alias. It
                        // only uses up its database type slot.
                        case >= 8 when split[1] == "********":
                            {
                                string S = split[0];
                                break;
                            }
                        default:
                            {
                                string S = split[1];
                                // Two parts add an alias whose OutputAliasName is the data-source
                                // field name. Example: "Elev---DEM_ELEV" stores ModelFieldName
                                // Elev, DataSourceFieldNames DEM_ELEV and OutputAliasName
                                // DEM_ELEV.
                                if (split.Length == 2)
                                {
                                    OutputAlias OA = new OutputAlias
                                    {
                                        Id = Guid.NewGuid(),
                                        TaskDetailId = TaskID,
                                        DatabaseTypes = dbTypes[j],
                                        ModelFieldName = split[0],
                                        DataSourceFieldNames = split[1],
                                        OutputAliasName = S,
                                        TaskDetail = EMDSProject.SpatialReferences[specrefloc].Provenances[provloc].TaskDetails[taskloc]
                                    };

                                    // Each alias is saved on its own and the project is reloaded
                                    // after it. An entry that fails later therefore leaves the
                                    // earlier aliases already stored.
                                    Context.OutputAliases.Add(OA);
                                    Context.SaveChanges();
                                    RetrieveProject(EMDSProject.Id);
                                }
                                else
                                {
                                    // Five parts add an alias whose Misc joins parts 3 and 4 with
                                    // ";;;;", e.g. "A---B---x---C---D" gives Misc "C;;;;D". Three
                                    // parts store only the field names. Any other count, such as
                                    // four or six, adds nothing but still advances j.
                                    switch (split.Length)
                                    {
                                        case 5:
                                            {
                                                OutputAlias OA = new OutputAlias
                                                {
                                                    Id = Guid.NewGuid(),
                                                    TaskDetailId = TaskID,
                                                    ModelFieldName = split[0],
                                                    DatabaseTypes = dbTypes[j],
                                                    DataSourceFieldNames = split[1],
                                                    Misc = split[3] + ";;;;" + split[4],
                                                    TaskDetail = EMDSProject.SpatialReferences[specrefloc].Provenances[provloc].TaskDetails[taskloc]
                                                };

                                                Context.OutputAliases.Add(OA);
                                                Context.SaveChanges();
                                                RetrieveProject(EMDSProject.Id);


                                                break;
                                            }
                                        case 3:
                                            {
                                                OutputAlias OA = new OutputAlias
                                                {
                                                    Id = Guid.NewGuid(),
                                                    TaskDetailId = TaskID,
                                                    DatabaseTypes = dbTypes[j],
                                                    ModelFieldName = split[0],
                                                    DataSourceFieldNames = split[1],
                                                    TaskDetail = EMDSProject.SpatialReferences[specrefloc].Provenances[provloc].TaskDetails[taskloc]
                                                };

                                                Context.OutputAliases.Add(OA);
                                                Context.SaveChanges();
                                                CheckContext(ProjectID, false);
                                                RetrieveProject(EMDSProject.Id);
                                                CheckContext(ProjectID, false);

                                                break;
                                            }
                                    }
                                }

                                break;
                            }
                    }

                    j++;
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.Message);
                    firstError ??= e;
                    j++;
                }
            }

            // The context is closed and cleared after the loop even when entries failed. The first
            // recorded error is then rethrown, so the caller sees a failure even though the
            // entries before it were saved.
            try
            {
                Context.Database.CloseConnection();
                Context = null;
            }
            catch (Exception ei)
            {
            }

            if (firstError != null)
                throw firstError;
        }

        /// <summary>
        /// Wraps the list overload for callers that pass one comma-separated string. Items are
        /// neither trimmed nor filtered, so "a, b" searches for "a" and " b". An empty item, as
        /// from ",,", gives a LIKE pattern of '%%' that matches every table. The response holds
        /// Status=success, or ErrorMsg when the string is null or opening the database throws.
        /// </summary>
        public async Task<Dictionary<string, object>> DeleteTablesBasedOnListAsync(string databaseName, string baseTablesNamesToDelete, IProgress<string> progress)
        {
            Dictionary<string, object> response = new(StringComparer.OrdinalIgnoreCase);

            try
            {
                List<string> baseTableNamesToDelete = new List<string>();
                string[] items = baseTablesNamesToDelete.Split(',');

                foreach (var s in items)
                    baseTableNamesToDelete.Add(s);

                await DeleteTablesBasedOnListAsync(databaseName, baseTableNamesToDelete, progress).ConfigureAwait(false);

                // response is never null at this point, so Status is added whenever the inner call
                // returns. The inner call ignores errors on single tables, so success does not
                // mean every matching table was dropped.
                if (response != null || !response.ContainsKey("Status"))
                    response.Add("Status", "success");
            }
            catch (Exception e)
            {
                response.Add("ErrorMsg", e.Message);
            }

            return response;
        }




        /// <summary>
        /// Opens the sqlite database that belongs to the given database name (a gdb name is changed to its sqlite name),
        /// finds every table whose name contains one of the given base table names and drops it.
        /// Tables that cannot be dropped are skipped.
        /// </summary>
        /// <param name="databaseName"></param>
        /// <param name="baseTableNamesToDelete"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public async Task<bool> DeleteTablesBasedOnListAsync(string databaseName, List<string> baseTableNamesToDelete, IProgress<string> progress)
        {
            // A geodatabase name is mapped to its sqlite name, e.g. "parcels.gdb" becomes
            // "parcels.sqlite". Replace changes every occurrence of "gdb" in the string, not only
            // the extension.
            if (databaseName.EndsWith("gdb"))
                databaseName = databaseName.Replace("gdb", "sqlite");

            // ProtoConnectionString is a template whose %INFORMATION% placeholder receives the
            // database name.
            string connString = ProtoConnectionString.Replace("%INFORMATION%", databaseName);

            await using (SqliteConnection conn = new SqliteConnection(connString))
            {
                // Open sits outside the try below, so a database that cannot be opened throws to
                // the caller instead of being logged.
                conn.Open();
                try
                {
                    foreach (var s in baseTableNamesToDelete)
                    {
                        // Single quotes in the fragment are doubled so the LIKE literal stays
                        // closed. The match is by substring, so "soil" also finds "soil_2020" and
                        // "topsoil". Only this command's text is used: the name lookup runs
                        // through RetrieveSqliteDataTableAsync on databaseName, while conn carries
                        // the drops.
                        await using SqliteCommand comm = new SqliteCommand("select name from Sqlite_master where type='table' and name like '%" + s?.Replace("'", "''") + "%'", conn);
                        DataTable dt = await SqliteSupportServices.RetrieveSqliteDataTableAsync(databaseName, "master", progress, comm.CommandText, false).ConfigureAwait(false);
                        foreach (DataRow dr in dt.Rows)
                        {
                            // The table name is placed in single quotes with embedded quotes
                            // doubled. A drop that throws is ignored, and the next name is tried.
                            SqliteCommand comm2 = new SqliteCommand("drop table '" + Convert.ToString(dr["name"])?.Replace("'", "''") + "'", conn);
                            try
                            {
                                comm2.ExecuteNonQuery();
                            }
                            catch (Exception)
                            {
                            }
                            finally
                            {
                                if (comm2 != null)
                                    await comm2.DisposeAsync();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // An error outside a single drop, such as a failed name lookup, ends the
                    // remaining fragments but is only logged. The method still returns true.
                    Debug.WriteLine(e.Message);
                }

                conn.Close();
            }

            GC.Collect();
            GC.WaitForPendingFinalizers();

            return true;
        }

        /// <summary>
        /// Returns a completed task whose dictionary holds the task's Misc text under "Misc", or
        /// the exception message under "ErrorMsg". Keys are matched ignoring case.
        /// </summary>
        public Task<Dictionary<string, object>> RetrieveMiscFieldByNumbers(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? TaskId)
        {
            Dictionary<string, object> response = new(StringComparer.OrdinalIgnoreCase);

            try
            {
                response.Add("Misc", RetrieveMiscColumn(projectId, spatialReferenceId, provenanceId, TaskId));
            }
            catch (Exception e)
            {
                response.Add("ErrorMsg", e.Message);
            }

            return Task.FromResult(response);
        }

        public string RetrieveMiscColumn(Guid ProjectID, Guid? SpatialReferenceID, Guid? ProvenanceID, Guid? TaskID)
        {
            string Misc = string.Empty;
            // A null or unmatched ID never equals a stored Id, which leaves the result as the
            // empty string. The break only leaves the task loop. The outer loops keep running, so
            // if the same IDs appeared twice the last match would win.
            CheckContext(ProjectID, false);

            foreach (var spec in EMDSProject.SpatialReferences)
            {
                if (spec.Id == SpatialReferenceID)
                {
                    foreach (var prov in spec.Provenances)
                    {
                        if (prov.Id == ProvenanceID)
                        {
                            foreach (var task in prov.TaskDetails)
                            {
                                if (task.Id == TaskID)
                                {
                                    Misc = task.Misc;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Errors while closing the connection are ignored, so the value found is still
            // returned.
            try
            {
                Context.Database.CloseConnection();
                Context = null;
            }
            catch (Exception ex)
            {
            }

            return Misc;
        }




        /// <summary>
        /// Given a task structure, this method looks up the table name of the task and places the sqlite table name
        /// and the ArcGIS table name in the response dictionary that is returned to the caller.
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="spatialReferenceId"></param>
        /// <param name="provenanceId"></param>
        /// <param name="TaskId"></param>
        /// <param name="sortColumn"></param>
        /// <param name="whereClause"></param>
        /// <param name="getInputTable"></param>
        /// <param name="progress"></param>
        /// <param name="geodatabase"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, object>> RetrieveTableNameByNumbersAsync(string databaseName, Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? TaskId, string sortColumn, string whereClause, bool getInputTable, IProgress<string> progress, Geodatabase geodatabase = null)
        {
            Dictionary<string, object> response = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                // tblx is one of three things: a results pair such as "sqlite----arc", the stored
                // InputTables value, or an overlay layer name, depending on the flags and IDs
                // passed.
                var tblx = await RetrieveTableNameAsync(projectId, spatialReferenceId, provenanceId, TaskId, getInputTable, progress).ConfigureAwait(false);
                List<string> items = new() { "----" };
                // Example: "out1----My Results" gives TableName out1 and ArcTableName My Results.
                // When ResultsTables is empty the lookup returns just "----", which splits into no
                // parts. The [0] index then throws, so the response carries ErrorMsg.
                if (tblx.Contains("----"))
                {
                    response.Add("TableName", tblx.Split(items.ToArray(), StringSplitOptions.RemoveEmptyEntries)[0]);
                    response.Add("ArcTableName", tblx.Split(items.ToArray(), StringSplitOptions.RemoveEmptyEntries)[1]);
                }
                else
                {
                    List<string> items2 = new() { ";;;;;" };
                    // In the ";;;;;" form the order is reversed: "Parcels;;;;;parcels_tbl" gives
                    // TableName parcels_tbl and ArcTableName Parcels. A value with neither
                    // delimiter, such as an overlay layer name, is used for both names.
                    if (tblx.Contains(";;;;;"))
                    {
                        response.Add("TableName", tblx.Split(items2.ToArray(), StringSplitOptions.RemoveEmptyEntries)[1]);
                        response.Add("ArcTableName", tblx.Split(items2.ToArray(), StringSplitOptions.RemoveEmptyEntries)[0]);
                    }
                    else
                    {
                        response.Add("TableName", tblx);
                        response.Add("ArcTableName",
                            tblx);
                    }
                }
            }
            catch (Exception e)
            {
                response.Add("ErrorMsg", e.Message);
            }

            return response;
        }

        public async Task<Dictionary<string, object>> RetrieveUniqueValueCountAsync(string DatabaseName, string TableName, string ColumnName, IProgress<string> progress)
        {
            Dictionary<string, object> response = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The column is wrapped in double quotes with embedded double quotes doubled, e.g.
                // a"b becomes "a""b". The table name goes inside single quotes with single quotes
                // doubled. Names with spaces or quotes therefore stay one identifier in the SQL.
                string safeColumnName = "\"" + ColumnName?.Replace("\"", "\"\"") + "\"";
                string safeTableName = TableName?.Replace("'", "''");
                // The AppendToLog calls run only when DebugDump is false.
                if (!DebugDump)
                    AppendToLog("Server side: RetrieveUniqueValueCount");
                string cmdString = $"select  COUNT(DISTINCT {safeColumnName}) as counter from '{safeTableName}'";
                if (!DebugDump)
                    AppendToLog("Server side: RetrieveUniqueValueCount cmd statements");
                var x = ExecuteSqlAgainstSqliteScalarAsync(DatabaseName, cmdString, progress).Result;
                if (!DebugDump)
                    AppendToLog("Server side: RetrieveUniqueValueCount result");
                // The distinct count is stored under "UniqueValues" before the values themselves
                // are added.
                response.Add("UniqueValues", x);

                cmdString = $"select  DISTINCT {safeColumnName} from '{safeTableName}' Group by {safeColumnName}";

                var results = await RetrieveUniqueColumnValues(DatabaseName, cmdString, progress).ConfigureAwait(false);
                // Each entry from RetrieveUniqueColumnValues is copied in under its own key. A key
                // equal to an existing one, ignoring case, makes Add throw. The response then gets
                // ErrorMsg and keeps the entries already added.
                foreach (var item in results)
                    response.Add(item.Key, item.Value);
            }
            catch (Exception e)
            {
                if (!DebugDump)
                    AppendToErrorLog("Server side: RetrieveUniqueValueCount error : " + e.Message);
                response.Add("ErrorMsg", e.Message);
            }

            return response;
        }


        /// <summary>
        /// Given a task structure, and some additional parameters, this method will create a table name and then provide that
        /// table name to an asynchronous method to build a datatable based on the content of the existing table name.  Then it 
        /// will place that datatable in the response dictionary and return the results to the caller.
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="spatialReferenceId"></param>
        /// <param name="provenanceId"></param>
        /// <param name="TaskId"></param>
        /// <param name="sortColumn"></param>
        /// <param name="whereClause"></param>
        /// <param name="getInputTable"></param>
        /// <param name="progress"></param>
        /// <param name="geodatabase"></param>
        /// <returns></returns>
        public async Task<Dictionary<string, object>> RetrieveTableByNumbersAsync(string databaseName, Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? TaskId, string sortColumn, string whereClause, bool getInputTable, bool returnShape, bool returnShapeAsWkt, IProgress<string> progress, Geodatabase geodatabase = null)
        {
            Dictionary<string, object> response = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                var tbl = await RetrieveTableNameByNumbersAsync(databaseName, projectId, spatialReferenceId, provenanceId, TaskId, sortColumn, whereClause, getInputTable, progress, geodatabase).ConfigureAwait(false);
                // If the name lookup failed, its dictionary holds only ErrorMsg, and this indexer
                // throws KeyNotFoundException. The response then reports that message rather than
                // the original one.
                string tableName = Convert.ToString(tbl["TableName"]),
                    originalTableName = Convert.ToString(tbl["ArcTableName"]);
                DataTable dataTable = new DataTable();

                try
                {
                    // A failed read is only logged and leaves the empty DataTable created above.
                    // TableData can therefore be empty with no ErrorMsg present.
                    dataTable = RetrieveDataTableAdvAsync(databaseName, tableName, false, false, true, false, progress, string.Empty, string.Empty, string.Empty, 0, 10000, false, true, sortColumn, whereClause, returnShape, returnShapeAsWkt, geodatabase).Result;
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.Message);
                }

                dataTable.Dispose();
                response.Add("TableData", dataTable);
                response.Add("TableName", tableName);
                response.Add("ArcTableName", originalTableName);
            }
            catch (Exception e)
            {
                response.Add("ErrorMsg", e.Message);
            }

            return response;
        }

        /// <summary>
        /// When given a set of parameters, this function will search the underlying structure to find the correct table name to use.
        /// </summary>
        /// <param name="ProjectID"></param>
        /// <param name="SpatialReferenceID"></param>
        /// <param name="ProvenanceID"></param>
        /// <param name="TaskID"></param>
        /// <param name="UseInputTable"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public Task<string> RetrieveTableNameAsync(Guid ProjectID, Guid? SpatialReferenceID, Guid? ProvenanceID, Guid? TaskID, bool UseInputTable, IProgress<string> progress)
        {
            CheckContext(ProjectID, false);
            string tableName = string.Empty;
            // A provenance ID of Guid.Empty selects the spatial reference's OverlayLayerName. A
            // null provenance ID is not equal to Guid.Empty, so it goes to the task search,
            // matches nothing and leaves the empty string.
            if (ProvenanceID == Guid.Empty)
            {
                foreach (var spec in EMDSProject.SpatialReferences)
                {
                    if (spec.Id == SpatialReferenceID)
                    {
                        tableName = spec.OverlayLayerName;
                        break;
                    }
                }
            }
            else
            {
                foreach (var spec in EMDSProject.SpatialReferences)
                {
                    if (spec.Id == SpatialReferenceID)
                    {
                        foreach (var prov in spec.Provenances)
                        {
                            if (prov.Id == ProvenanceID)
                            {
                                foreach (var task in prov.TaskDetails)
                                {
                                    if (task.Id == TaskID)
                                    {
                                        // The conditional binds after ||. The pair repeats
                                        // ResultsTables when the alias equals it ignoring case or
                                        // when ResultsTables is empty; otherwise it pairs
                                        // ResultsTables with the alias. Example: "Out1" with alias
                                        // "out1" gives "Out1----Out1", and with alias "Stand
                                        // results" gives "Out1----Stand results".
                                        // ResultsAliasTables.ToLower() runs first, so a null alias
                                        // throws before the empty test. InputTables is returned as
                                        // stored, with no "----" added.
                                        tableName = UseInputTable ? task.InputTables :
                                            task.ResultsAliasTables.ToLower() == task.ResultsTables.ToLower() || string.IsNullOrEmpty(task.ResultsTables) ? task.ResultsTables + "----" + task.ResultsTables :
                                            task.ResultsTables + "----" + task.ResultsAliasTables;
                                        break;
                                    }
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
            catch (Exception ex)
            {
            }

            return Task.FromResult(tableName);
        }

        /// <summary>
        /// Returns the task's EngineType under "EngineType", or ErrorMsg, in a completed task with
        /// case-insensitive keys.
        /// </summary>
        public Task<Dictionary<string, object>> RetrieveEngineType(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid TaskId)
        {
            Dictionary<string, object> response = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                response.Add("EngineType", RetrieveEngineTypes(projectId, spatialReferenceId, provenanceId, TaskId));
            }
            catch (Exception e)
            {
                response.Add("ErrorMsg", e.Message);
            }

            return Task.FromResult(response);
        }

        /// <summary>
        /// Walks the same spatial reference, provenance and task chain as the other lookups. With
        /// no match the result is the empty string.
        /// </summary>
        public string RetrieveEngineTypes(Guid ProjectID, Guid SpatialReferenceID, Guid ProvenanceID, Guid TaskID)
        {
            string EngineType = string.Empty;
            CheckContext(ProjectID, false);

            foreach (var spec in EMDSProject.SpatialReferences)
            {
                if (spec.Id == SpatialReferenceID)
                {
                    foreach (var prov in spec.Provenances)
                    {
                        if (prov.Id == ProvenanceID)
                        {
                            foreach (var task in prov.TaskDetails)
                            {
                                if (task.Id == TaskID)
                                {
                                    EngineType = task.EngineType;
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
            catch (Exception ex)
            {
            }

            return EngineType;
        }
        /// <summary>
        /// Returns the task's ResultsTables value on its own, without the "----" alias pairing that
        /// RetrieveTableNameAsync adds. The result is the empty string when nothing matches.
        /// </summary>
        public string RetrieveResultsTableByNumbers(Guid ProjectID, Guid SpatialReferenceID, Guid ProvenanceID, Guid TaskID)
        {
            string tableName = string.Empty;
            CheckContext(ProjectID, false);

            foreach (var spec in EMDSProject.SpatialReferences)
            {
                if (spec.Id == SpatialReferenceID)
                {
                    foreach (var prov in spec.Provenances)
                    {
                        if (prov.Id == ProvenanceID)
                        {
                            foreach (var task in prov.TaskDetails)
                            {
                                if (task.Id == TaskID)
                                {
                                    tableName = task.ResultsTables;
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
            catch (Exception ex)
            {
            }

            return tableName;
        }

        /// <summary>
        /// Looks up the primary key of the given table in the sqlite database and creates the updated overlay input
        /// table from it.  The name of the new table is returned in the response dictionary.
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="analysisname"></param>
        /// <param name="scenarionname"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public Task<Dictionary<string, object>> CreateUpdatedInputTable(string databaseName, string tableName,
            string analysisname, string scenarionname, IProgress<string> progress)
        {
            Dictionary<string, object> response = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The name "parcels.gdb" becomes "parcels.sqlite" for the key lookup. Only the
                // first primary-key column is passed on. An empty key list makes pkList[0] throw,
                // so the response carries ErrorMsg instead of TableName.
                List<string> pkList = RetrieveTablePrimaryKeyAsync(databaseName.Replace(".gdb", ".sqlite"), tableName,
                    progress).Result;
                string PrimaryKey = pkList[0];
                string tbl = CreateUpdatedInputTblAsync(databaseName.Replace(".gdb", ".Sqlite"), tableName,
                    analysisname, scenarionname, PrimaryKey, progress).Result;
                response.Add("TableName", tbl);
            }
            catch (Exception e)
            {
                response.Add("ErrorMsg", e.Message);
            }

            return Task.FromResult(response);
        }

        /// <summary>
        /// Creates the updated overlay input table, named after the scenario and the analysis, as a copy of the given table
        /// keyed on the primary key.  Tables with more than 10000 rows are copied directly from the source table; smaller
        /// tables are first loaded into a datatable and the new sqlite table is created from that datatable.
        /// </summary>
        /// <param name="databaseName"></param>
        /// <param name="tableName"></param>
        /// <param name="analysisname"></param>
        /// <param name="scenarionname"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public Task<string> CreateUpdatedInputTblAsync(string databaseName, string tableName,
            string analysisname, string scenarionname, string PrimaryKey, IProgress<string> progress)
        {
            // The row count decides how the copy is made. It blocks on Result because this method
            // itself returns an already completed task.
            long rowcount = RetrieveTableRowCountImplAsync(tableName, databaseName, false, false, true, false, progress, "", "", @".\").Result;
            // The new table name joins scenario and analysis with double underscores, e.g.
            // scenario "Base" and analysis "Fire" give "Base__Fire__overlay".
            string newtable = scenarionname + "__" + analysisname + "__overlay";
            string savenewtable = newtable;
            switch (rowcount)
            {
                // More than 10000 rows go through the large-table copy, which also receives the
                // row count. Exactly 10000 rows or fewer are read into a DataTable, written to the
                // new table from it, and the DataTable is disposed afterwards.
                case > 10000:
                {
                    var s = CreateSqlLiteTableFromLargeDataTableAsync(tableName, savenewtable,
                        databaseName, false, false, false, PrimaryKey, rowcount, progress).Result;
                    break;
                }
                default:
                {
                    DataTable dataTable = RetrieveDataTableAdvAsync(databaseName,
                        tableName, false, false, true,
                        false, progress, "", "", @".\", -1,
                        0, false, false, string.Empty, string.Empty, true, false, null).Result;
                    var x = CreateSqlLiteTableFromDataTableAsync(dataTable, savenewtable, databaseName,
                        false, false, false, PrimaryKey, false, progress).Result;
                    dataTable.Dispose();
                    break;
                }
            }

            return Task.FromResult(savenewtable);
        }

        /// <summary>
        /// Min-max scales each value into the span from min to max: n = (d - dataMin) / range, then
        /// (1 - n) * min + n * max. Example: {2, 4, 6} with min 0 and max 100 gives range 4, n = 0,
        /// 0.5, 1 and results 0, 50, 100. When all values are equal, range is 0, every n is 0 and
        /// every result equals min. Empty input makes Max throw InvalidOperationException before
        /// any task is returned.
        /// </summary>
        public static Task<double[]> NormalizeDataAsync(IEnumerable<double> data, int min, int max, IProgress<string> progress)
        {
            double[] dataArray = data as double[] ?? data.ToArray();
            double dataMax = dataArray.Max();
            double dataMin = dataArray.Min();
            double range = dataMax - dataMin;
            return Task.FromResult(dataArray.Select((d) => range == 0 ? 0 : (d - dataMin) / range).Select((n) => ((1 - n) * min) + (n * max)).ToArray());
        }

   
        /// <summary>
        /// Writes the task's CDP model to a file through RetrieveCDPModel2Async and returns the
        /// path under "ModelFileName". Unlike the other responses here, this dictionary uses the
        /// default case-sensitive key comparer. RetrieveCDPModel2Async does its work before handing
        /// back a completed task, so its exceptions come straight from the call and land in
        /// ErrorMsg.
        /// </summary>
        public Task<Dictionary<string, object>> RetrieveCDPModelAsync(Guid projectId, Guid spatialReferenceId,
            Guid provenanceId, Guid TaskID, string modelFileName, bool UpdateMe, IProgress<string> progress)
        {
            Dictionary<string, object> response = new();
            try
            {
                response.Add("ModelFileName", RetrieveCDPModel2Async(projectId, spatialReferenceId, provenanceId, TaskID, modelFileName, progress).Result);
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
                response.Add("ErrorMsg", e.Message);
            }

            return Task.FromResult(response);
        }

        /// <summary>
        /// Queries for the data of type iCDP model.  This model is a file that will be persisted to a location in the user's folder structure.
        /// Typically, this is located at mydocuments/EMDS9_Projects/models The caller provides the project, spatialreference ontask id
        /// information that is used to find the individual file in the database.  The call receives a string which is the complete path to the file.  
        /// The caller places that string in an object.
        /// </summary>
        /// <param name="ProjectID"></param>
        /// <param name="SpatialReferenceID"></param>
        /// <param name="ProvenanceID"></param>
        /// <param name="TaskID"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public Task<string> RetrieveCDPModel2Async(Guid ProjectID, Guid SpatialReferenceID, Guid ProvenanceID, Guid TaskID,
            string modelFileName, IProgress<string> progress)
        {
            // If no task matches, no file is written and the empty path is returned.
            string savepath = string.Empty;
            CheckContext(ProjectID, false);
            foreach (var spec in EMDSProject.SpatialReferences)
            {
                if (spec.Id == SpatialReferenceID)
                {
                    foreach (var prov in spec.Provenances)
                    {
                        if (prov.Id == ProvenanceID)
                        {
                            foreach (var task in prov.TaskDetails)
                            {
                                if (task.Id == TaskID)
                                {
                                    byte[] modelBytes = task.Model;
                                    // The models folder sits under the user's Documents folder. If
                                    // it is missing, it is created and the current Windows user's
                                    // SID is granted full control, inherited by subfolders and
                                    // files. Failures to create the folder or set its rules are
                                    // only logged, so a folder that still does not exist surfaces
                                    // as an exception from the file write below.
                                    string dirstring = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) +
                                                       "\\Emds9_Projects\\models\\";
                                    if (!Directory.Exists(dirstring))
                                    {
                                        try
                                        {
                                            DirectoryInfo dirInfo = Directory.CreateDirectory(dirstring);
                                            try
                                            {
                                                DirectorySecurity security = new DirectorySecurity();
                                                IdentityReference everyone =
                                                    WindowsIdentity.GetCurrent().User;
                                                FileSystemAccessRule rule = new FileSystemAccessRule(everyone,
                                                    FileSystemRights.FullControl,
                                                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                    PropagationFlags.None, AccessControlType.Allow);
                                                security.AddAccessRule(rule);
                                                dirInfo.SetAccessControl(security);
                                            }
                                            catch (Exception ex)
                                            {
                                                Debug.WriteLine(ex.Message);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Debug.WriteLine(e.Message);
                                        }
                                    }

                                    FileInfo fi = new FileInfo(modelFileName);
                                    // The file name keeps the model file's name with ".cdpx" or
                                    // ".cdp" removed and spaces trimmed, then adds the current
                                    // millisecond. ".cdpx" is removed first; removing ".cdp" first
                                    // would leave a stray "x". Example: "Forest Plan.cdp" at
                                    // millisecond 37 gives "Forest Plan37.cdpx".
                                    savepath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) +
                                               "\\Emds9_Projects\\models\\" +
                                               fi.Name.Replace(".cdpx", string.Empty).Replace(".cdp", string.Empty)
                                                   .Trim() + DateTime.Now.Millisecond + ".cdpx";
                                    // The millisecond only runs from 0 to 999, so names can
                                    // repeat. An existing file with the same name is deleted
                                    // before the bytes are written.
                                    if (File.Exists(savepath))
                                        File.Delete(savepath);
                                    // A task with no stored Model passes null here, and
                                    // File.WriteAllBytes throws ArgumentNullException. That
                                    // exception leaves the method before Context is closed.
                                    File.WriteAllBytes(savepath, modelBytes);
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
            catch (Exception ex)
            {
            }

            return Task.FromResult(savepath);
        }

        /// <summary>
        /// This method provides the caller a model file based on the information that was provided.  This is a NetWeaver model file in nw2 format.
        /// It writes the binary output of the database field to this file in the defined directory 
        /// of mydocuments/EMDS9_Projects/models and then returns the complete path of that file to the caller.  It is up to the caller to make use of
        /// that file.
        /// </summary>
        /// <param name="ProjectID"></param>
        /// <param name="SpatialReferenceID"></param>
        /// <param name="ProvenanceID"></param>
        /// <param name="TaskID"></param>
        /// <returns></returns>
        public string RetrieveNetweaverModel(Guid ProjectID, Guid? SpatialReferenceID, Guid? ProvenanceID, Guid? TaskID)
        {
            // Uses the same folder setup as RetrieveCDPModel2Async, but always names the file
            // nwmodel plus the current millisecond with the .nw2 extension, e.g. nwmodel512.nw2. A
            // null or unmatched ID writes nothing and returns the empty string.
            string savepath = string.Empty;
            CheckContext(ProjectID, false);
            foreach (var spec in EMDSProject.SpatialReferences)
            {
                if (spec.Id == SpatialReferenceID)
                {
                    foreach (var prov in spec.Provenances)
                    {
                        if (prov.Id == ProvenanceID)
                        {
                            foreach (var task in prov.TaskDetails)
                            {
                                if (task.Id == TaskID)
                                {
                                    byte[]? modelBytes = task.Model;
                                    string dirstring = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) +
                                                       "\\Emds9_Projects\\models\\";
                                    if (!Directory.Exists(dirstring))
                                    {
                                        try
                                        {
                                            DirectoryInfo dirInfo = Directory.CreateDirectory(dirstring);

                                            try
                                            {
                                                DirectorySecurity security = new DirectorySecurity();
                                                IdentityReference everyone =
                                                    WindowsIdentity.GetCurrent().User;
                                                FileSystemAccessRule rule = new FileSystemAccessRule(everyone,
                                                    FileSystemRights.FullControl,
                                                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                    PropagationFlags.None, AccessControlType.Allow);
                                                security.AddAccessRule(rule);
                                                dirInfo.SetAccessControl(security);

                                            }
                                            catch (Exception ez)
                                            {
                                                Debug.WriteLine(ez.Message);

                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Debug.WriteLine(e.Message);
                                        }
                                    }

                                    savepath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) +
                                               "\\Emds9_Projects\\models\\" + "nwmodel" +
                                               DateTime.Now.Millisecond + ".nw2";
                                    // Two calls in the same millisecond of different seconds build
                                    // the same name, so the older file is deleted and replaced.
                                    if (File.Exists(savepath))
                                        File.Delete(savepath);
                                    File.WriteAllBytes(savepath, modelBytes);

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
            catch (Exception ex)
            {
            }

            return savepath;
        }

        /// <summary>
        /// Uses no instance state. It returns a completed task whose dictionary holds
        /// Status=success, because response is never null when the condition is tested.
        /// </summary>
        public static Task<Dictionary<string, object>> InitClientConnection(string sourceApp, string uniqueId)
        {
            Dictionary<string, object> response = new(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (response != null || !response.ContainsKey("Status"))
                    response.Add("Status", "success");
            }
            catch (Exception e)
            {
                response.Add("ErrorMsg", e.Message);
            }

            return Task.FromResult(response);
        }

        /// <summary>
        /// Uses the text file containing the comma-delimited list of values that make up the aliastable to retrieve them and
        /// handle them.  The text file contains fields from the input source table so that the user can manipulate the names
        /// of the views to present to the user rather than the model developer generated names.
        /// Returns a dictionary of strings that comprise the rows of the text file.
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="spatialReferenceId"></param>
        /// <param name="provenanceId"></param>
        /// <param name="TaskId"></param>
        /// <param name="IsInput"></param>
        /// <returns></returns>
        public Task<Dictionary<string, string>> RetrieveAliasTableByNumbers(Guid projectId, Guid? spatialReferenceId,
            Guid? provenanceId, Guid? TaskId, bool IsInput)
        {
            Dictionary<string, string> response = new(StringComparer.OrdinalIgnoreCase);

            try
            {
                // IsInput chooses between RetrieveAliasTable and RetrieveOutputAliasTable. Either
                // result is stored under "TableData", and an exception puts its message under
                // "ErrorMsg" instead.
                if (IsInput)
                {
                    string data = RetrieveAliasTable(projectId, spatialReferenceId, provenanceId, TaskId);
                    response.Add("TableData", data);
                }
                else
                {
                    string data = RetrieveOutputAliasTable(projectId, spatialReferenceId, provenanceId, TaskId);
                    response.Add("TableData", data);
                }
            }
            catch (Exception e)
            {
                response.Add("ErrorMsg", e.Message);
            }

            return Task.FromResult(response);
        }
    }
}
