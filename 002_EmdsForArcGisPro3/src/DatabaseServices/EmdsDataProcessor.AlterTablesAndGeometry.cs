/*
 * Persists application settings through an Entity Framework context and changes SQLite tables in
 * place. Changes include renaming tables, scaling or overwriting a column, normalizing a column,
 * and registering SpatiaLite geometry with a spatial index. A caller may send one ";;;;"-separated
 * message to AlterUpdatedNetweaverTableAsync, which parses it and runs the matching
 * table-alteration method. Progress is not pushed through IProgress: when a progress object is
 * supplied, UpdateInformation overwrites a status file with text such as "Done --- 100". Most
 * methods report their outcome as dictionary entries such as "success", "Status", "ErrorMsg" or
 * "Results" rather than by throwing. Shared state is Context, MyAppSetting, StatusDirectory and
 * ProtoConnectionString.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Geodatabase = ArcGIS.Core.Data.Geodatabase;
using static EmdsForArcGisPro3.DatabaseServices.SqliteSupportServices;

namespace EmdsForArcGisPro3.DatabaseServices
{
    public partial class EmdsDataProcessor
    {

        #region Public Methods

        /// <summary>
        /// Runs synchronously and returns an already completed task. It loads or creates the single
        /// settings entity, overwrites every field from the arguments, saves, and then closes and
        /// drops the context. The caller gets "success" as the string "true" or "false", not a
        /// bool.
        /// </summary>
        public Task<Dictionary<string, object>> UpdateAppSettingsAsync(string versionId, bool downloadDevEdition,
            bool downloadMajorEditions, string defaultProjectDirectory, string generalSymbology, string misc,
            string ProjectTree, IProgress<string> progress)
        {
            if (Context == null) Context = new EMDSDataContext();
            if (progress != null)
            {


                // The progress argument only acts as a switch; the text goes to the status file in
                // the form "message --- percent".
                try { UpdateInformation("Updating application settings --- 20"); } catch (Exception se) { Debug.WriteLine(se.Message); }

            }

            bool hasNew = false;
            bool saved = true;
            try
            {

                // MyAppSetting is kept across calls and is looked up only while it is null. If the
                // query throws (for example when the table cannot be read), a new entity is used
                // instead.
                if (MyAppSetting == null)
                    try
                    {
                        MyAppSetting = Context.AppSettings.FirstOrDefault();
                        if (MyAppSetting != null)
                        {
                            // Attaches the loaded entity as modified, so the later Update and
                            // SaveChanges write back to this same row.
                            Context.AppSettings.Update(MyAppSetting);
                        }
                        else
                        {
                            MyAppSetting = new AppSetting();
                            hasNew = true;
                        }
                    }
                    catch (Exception)
                    {
                        MyAppSetting = new AppSetting();
                        hasNew = true;
                    }

                if (progress != null)
                {


                    try { UpdateInformation("Saving to database --- 60"); } catch (Exception se) { Debug.WriteLine(se.Message); }

                }
                // A null versionId throws here inside the try. The catch at the end turns it into
                // success "false" rather than an exception for the caller.
                MyAppSetting.CurrentVersionNumber = versionId ?? throw new ArgumentNullException(nameof(versionId));
                MyAppSetting.DownloadMajorEditionsOnly = downloadMajorEditions;
                MyAppSetting.DownloadDevEditions = downloadDevEdition;
                MyAppSetting.DefaultDataProjectDirectory = defaultProjectDirectory;
                MyAppSetting.GeneralSymbology = generalSymbology;
                MyAppSetting.Misc = misc;
                MyAppSetting.EmdsProjectTree = ProjectTree;
                // hasNew decides between insert and update. An empty AppSettings table gives
                // FirstOrDefault null, a new AppSetting and hasNew true, so Add inserts the first
                // row.
                if (hasNew) Context.AppSettings.Add(MyAppSetting);
                else Context.AppSettings.Update(MyAppSetting);
                Context.SaveChanges();

                if (progress != null)
                {


                    try { UpdateInformation("Saved application settings changes --- 80"); } catch (Exception se) { Debug.WriteLine(se.Message); }

                }}
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                saved = false;
            }

            // Errors while closing are swallowed so the result dictionary is always returned.
            // Nulling Context forces the next call to create a new one.
            try
            {
                Context.Database.CloseConnection();
                Context = null;
            }
            catch (Exception)
            {
            }

            Dictionary<string, object> results = new Dictionary<string, object>()
            {
                { "success", saved ? "true" : "false" }
            };
            
            if (progress != null)
            {


                try { UpdateInformation("Done --- 100"); } catch (Exception se) { Debug.WriteLine(se.Message); }

            }
            return Task.FromResult(results);
        }

        /// <summary>
        /// Blocks the calling thread for about 4 seconds (100 steps of 40 ms), reporting each step.
        /// Unlike the other methods it calls progress.Report directly, so progress must not be
        /// null.
        /// </summary>
        public static Dictionary<string, object> ReplyTestAsync2(string s, IProgress<string> progress)
        {
            Dictionary<string, object> response = new
                Dictionary<string, object>()
                {
                    { "results", "Hello from data services, my friend " + s },
                    { "success", "true" }
                };

            for (int i = 0; i < 100; i++)
            {
                // The text follows the "message --- percent" convention, so step i also reports i
                // percent.
                progress.Report($"Running on {i} out of 100 --- {i}");

                Thread.Sleep(40);
            }

            return response;
        }

        /// <summary>
        /// Returns the same greeting as ReplyTestAsync2 at once, without reporting progress.
        /// </summary>
        public static Task<Dictionary<string, object>> ReplyTestAsync(string s, IProgress<string> progress)
        {
            Dictionary<string, object> response = new
                Dictionary<string, object>()
                {
                    { "results", "Hello from data services, my friend " + s },
                    { "success", "true" }
                };
            return Task.FromResult(response);
        }

        /// <summary>
        /// Counts the table's rows through RetrieveTableRowCountImplAsync and writes the count to
        /// the status file. The returned dictionary is empty and case-insensitive.
        /// </summary>
        public async Task<Dictionary<string, object>> SaveDataTableToNetCDFAsync(string DatabaseName, string TableName,
            string ParameterNames, string TemplateFileName, string OutputDirectory, IProgress<string> progress, string OutputFileName = "")
        {
            if (progress != null)
            {


                try { UpdateInformation("Converting data table to NetCDF --- 10"); } catch (Exception se) { Debug.WriteLine(se.Message); }

            }
            long totalCount = await RetrieveTableRowCountImplAsync(TableName, DatabaseName, false, false, true, false, progress);

            if (progress != null)
            {


                try { UpdateInformation($"Number of records to process = {totalCount}. --- 20"); } catch (Exception se) { Debug.WriteLine(se.Message); }

            }
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns an empty dictionary after writing two status messages and forcing a finalizer
        /// wait and a garbage collection.
        /// </summary>
        public Task<Dictionary<string, object>> RetrieveRasterTableFieldsAsync(string TableName, ArcGIS.Core.Data.Geodatabase DatabaseName, IProgress<string> progress)
        {
            Dictionary<string, object> response = new Dictionary<string, object>();

            if (progress != null)
            {


                try { UpdateInformation("Retrieved schema, enumerating fields. --- 90"); } catch (Exception se) { Debug.WriteLine(se.Message); }

            }
            GC.WaitForPendingFinalizers();
            GC.Collect();


            if (progress != null)
            {


                try { UpdateInformation("Done --- 100"); } catch (Exception se) { Debug.WriteLine(se.Message); }

            }
            return Task.FromResult(response);
        }

        /// <summary>
        /// Writes the start and done status messages and returns an empty case-insensitive
        /// dictionary.
        /// </summary>
        public Task<Dictionary<string, object>> GenerateRasterAssessmentTableAsync(string fileNames,
            string databaseName, string tableName, IProgress<string> progress)
        {
            if (progress != null)
            {


                try { UpdateInformation("Creating raster table for assessment --- 10"); } catch (Exception se) { Debug.WriteLine(se.Message); }

            }
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (progress != null)
            {


                try { UpdateInformation("Done --- 100"); } catch (Exception se) { Debug.WriteLine(se.Message); }

            }
            return Task.FromResult(response);
        }

        /// <summary>
        /// Opens the SQLite file at databaseName and runs ALTER TABLE ... RENAME TO. Success is
        /// reported as "Status" = "success"; a failing command or connection puts the exception
        /// text under "ErrorMsg".
        /// </summary>
        public Task<Dictionary<string, object>> RenameTableAsync(string databaseName, string originalTableName, string newTableName, IProgress<string> progress)
        {
            if (progress != null)
            {


                try { UpdateInformation("Retrieving table info --- 10"); } catch (Exception se) { Debug.WriteLine(se.Message); }

            }
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                SqliteConnectionStringBuilder connectionStringBuilderInput = new SqliteConnectionStringBuilder
                {
                    DataSource = databaseName
                };

                using (SqliteConnection conn = new SqliteConnection(connectionStringBuilderInput.ConnectionString))
                {
                    conn.Open();
                    if (progress != null)
                    {


                        try { UpdateInformation("Altering table --- 30"); } catch (Exception se) { Debug.WriteLine(se.Message); }

                    }
                    // Doubling embedded double quotes keeps each name a single quoted identifier.
                    // For example, my"tab becomes "my""tab". A null name yields an empty
                    // identifier "".
                    string originalName = originalTableName?.Replace("\"", "\"\"", StringComparison.Ordinal);
                    string newName = newTableName?.Replace("\"", "\"\"", StringComparison.Ordinal);
                    using (SqliteCommand myCmd = new SqliteCommand($"Alter table \"{originalName}\" rename to \"{newName}\"", conn))
                    {
                        try
                        {
                            myCmd.ExecuteNonQuery();
                            try
                            {
                                if (response != null || !response.ContainsKey("Status") || response != null || !response.ContainsKey("status"))
                                    response.Add("Status", "success");
                            }
                            catch (Exception)
                            {
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only the command's own failure lands here. Failures opening the file
                            // are caught by the outer handler below.
                            response.Add("ErrorMsg", ex.Message);
                        }

                        myCmd.Dispose();
                    }
                    conn.Close();
                    conn.Dispose();
                }
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
            }
            if (progress != null)
            {


                try { UpdateInformation("Done --- 100"); } catch (Exception se) { Debug.WriteLine(se.Message); }

            }

            return Task.FromResult(response);
        }

        /// <summary>
        /// Wraps RetrieveWorkflowTableAsync and returns the table under "TableData" with its name
        /// set to "WorkflowTable". Any exception from the retrieval is reported as "ErrorMsg".
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveWorkflowByNumbersAsync(Geodatabase databaseName,
            Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? TaskId, IProgress<string> progress)
        {
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                DataTable dt = await RetrieveWorkflowTableAsync(projectId, spatialReferenceId, provenanceId, TaskId, databaseName, progress).ConfigureAwait(false);
                response.Add("Status", "success");
                dt.TableName = "WorkflowTable";
                response.Add("TableData", dt);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
            }

            return response;
        }

        /// <summary>
        /// Dispatches a message of the form Operation;;;;database;;;;table;;;;column;;;;value (the
        /// condition variant adds operation and compare value). For example,
        /// "AlterUpdatedInputTableByValue;;;;C:\d\x.gdb;;;;T;;;;Col;;;;5" runs the by-value update
        /// on C:\d\x.Sqlite and returns "AlterUpdatedInputTableByValue;;;;True" under "Results".
        /// The four prefixes differ and each rewritten message keeps its own prefix, so only one
        /// branch acts.
        /// </summary>
        public async Task<Dictionary<string, object>> AlterUpdatedNetweaverTableAsync(string modelFileName, string message, Guid projectId, IProgress<string> progress)
        {
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(message))
            {
                try
                {
                    if (message.StartsWith("AlterUpdatedInputTableByPercentage",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            string[] seps = { ";;;;" };
                            // RemoveEmptyEntries drops empty fields, so an empty field shifts the
                            // later indexes. Too few fields throw IndexOutOfRangeException, which
                            // is only logged, and the message is then returned unchanged.
                            string[] info = message.Split(seps, StringSplitOptions.RemoveEmptyEntries);
                            // Every ".gdb" in the path is replaced, ignoring case, so a
                            // geodatabase path is redirected to the SQLite file beside it.
                            string databaseName = info[1].Replace(".gdb", ".Sqlite", StringComparison.OrdinalIgnoreCase);
                            string tableName = info[2];
                            string columnName = info[3];
                            string value = info[4];
                            bool success = await AlterUpdatedInputTableByPercentageAsync(databaseName, tableName,
                                columnName, value, progress).ConfigureAwait(false);
                            // Convert.ToString on a bool yields "True" or "False", which becomes
                            // the last field of the reply.
                            message = "AlterUpdatedInputTableByPercentage;;;;" + Convert.ToString(success, CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }
                    }

                    if (message.StartsWith("AlterUpdatedInputTableByValue", StringComparison.OrdinalIgnoreCase))
                        try
                        {
                            string[] seps = { ";;;;" };
                            string[] info = message.Split(seps, StringSplitOptions.RemoveEmptyEntries);
                            string databaseName = info[1].Replace(".gdb", ".Sqlite", StringComparison.OrdinalIgnoreCase);
                            string tableName = info[2];
                            string columnName = info[3];
                            string value = info[4];
                            bool success = await AlterUpdatedInputTableByValueAsync(databaseName, tableName, columnName, value, progress).ConfigureAwait(false);
                            message = "AlterUpdatedInputTableByValue;;;;" + Convert.ToString(success, CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }

                    if (message.StartsWith("AlterUpdatedInputTableByCondition", StringComparison.OrdinalIgnoreCase))
                        try
                        {
                            string[] seps = { ";;;;" };
                            string[] info = message.Split(seps, StringSplitOptions.RemoveEmptyEntries);
                            string databaseName = info[1].Replace(".gdb", ".Sqlite", StringComparison.OrdinalIgnoreCase);
                            string tableName = info[2];
                            string columnName = info[3];
                            string value = info[4];
                            // The condition variant needs seven fields; the comparison operation
                            // and the value to compare with sit at indexes 5 and 6.
                            string operation = info[5];
                            string compareValue = info[6];

                            bool success = await AlterUpdatedInputTableByConditionAsync(databaseName, tableName,
                                columnName, value, operation, compareValue, progress).ConfigureAwait(false);
                            message = "AlterUpdatedInputTableByCondition;;;;" + Convert.ToString(success, CultureInfo.InvariantCulture);
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }

                    if (message.StartsWith("AlterUpdatedInputTableByNormalization"))
                        try
                        {
                            string[] seps = { ";;;;" };
                            string[] info = message.Split(seps, StringSplitOptions.RemoveEmptyEntries);
                            string databaseName = info[1].Replace(".gdb", ".Sqlite", StringComparison.OrdinalIgnoreCase);
                            string tableName = info[2];
                            // Normalization needs only four fields because the new values are
                            // computed from the column itself.
                            string columnName = info[3];

                            bool success = await AlterUpdatedInputTableByNormalizationAsync(databaseName, tableName,
                                columnName, progress);
                            if (success)
                                Debug.WriteLine("no problems");
                            message = "AlterUpdatedInputTableByNormalization;;;;" + Convert.ToString(success);
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }

                    // Added even when no prefix matched, in which case the caller gets its own
                    // message echoed back.
                    response.Add("Results", message);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
            }


            // The dictionary is empty only when the message was null or empty, or when something
            // threw before "Results" was added.
            if (response.Count == 0) response.Add("ErrorMsg", "There are no message parameters");
            return response;
        }


        #endregion

        /// <summary>
        /// Normalizes the trailing period before writing at Information level. "Done" becomes
        /// "Done." and "Done.." becomes "Done."; "Loading..." loses one character to "Loading.."
        /// and then keeps it. A null text throws inside the try and is only written to debug
        /// output.
        /// </summary>
        public static void AppendToLog(string text)
        {
            try
            {
                if (text.EndsWith("..")) text = text.Remove(text.Length - 1);
                if (!text.EndsWith(".")) text += ".";
                EmdsMainView.Log.Information(text);
        }
        catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

        }

        /// <summary>
        /// Same period handling as AppendToLog, but writes at Error level.
        /// </summary>
        public static void AppendToErrorLog(string text)
        {
            try
            {
                if (text.EndsWith("..")) text = text.Remove(text.Length - 1);
                if (!text.EndsWith(".")) text += ".";
                EmdsMainView.Log.Error(text);
        }
        catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

        }


        /// <summary>
        /// Overwrites status.txt on every call, so the file holds only the latest message. The path
        /// is built by plain concatenation, so StatusDirectory needs a trailing separator for the
        /// file to land inside it. Failures are written to debug output and never reach the caller.
        /// </summary>
        public void UpdateInformation(string text)
        {
            try
            {
                if (!System.IO.Directory.Exists(StatusDirectory))
                    System.IO.Directory.CreateDirectory(StatusDirectory);
                File.WriteAllText(StatusDirectory + "status.txt", text);
            }

        catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

        }

        /// <summary>
        /// Loads the table, converts the column to doubles, and passes them with bounds -1 and 1 to
        /// NormalizeDataAsync. It writes the results back into the rows in order and stores the
        /// column through UpdateDataColumnAsync. Failures after the connection opens are only
        /// logged and the method still returns true. A failure in Open propagates to the caller.
        /// </summary>
        public async Task<bool> AlterUpdatedInputTableByNormalizationAsync(string databaseName, string tableName,
            string columnName, IProgress<string> progress)
        {
            if (databaseName.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase)) databaseName = @"\\" + databaseName;

            // ProtoConnectionString is a template whose %INFORMATION% placeholder is replaced,
            // ignoring case, by the database path.
            string connString = ProtoConnectionString.Replace("%INFORMATION%", databaseName, StringComparison.OrdinalIgnoreCase);
            if (progress != null)
            {


                try { UpdateInformation("Updating input table via normalization --- 10"); } catch (Exception se) { Debug.WriteLine(se.Message); }

            }
            var conn = new SqliteConnection(connString);

            try
            {
                conn.Open();
                try
                {
                    DataTable dt = await SqliteSupportServices.RetrieveSqliteDataTableAsync(databaseName, tableName, progress,false, 20000);

                    List<double> inputData = new List<double>();
                    foreach (DataRow dr in dt.Rows)
                        inputData.Add(Convert.ToDouble(dr[columnName], CultureInfo.InvariantCulture));
                    if (progress != null) UpdateInformation("Retrieved data --- 40");
                    double[] newvalues = await NormalizeDataAsync(inputData, -1, 1, progress);
                    int counter = 0;
                    // newvalues must match the rows in count and order; counter pairs the i-th
                    // normalized value with the i-th row.
                    foreach (DataRow dr in dt.Rows)
                    {
                        dr[columnName] = newvalues[counter];
                        counter += 1;
                    }
                    if (progress != null) UpdateInformation("Updating normalized data --- 60");
                    string worked2 = await SqliteSupportServices.UpdateDataColumnAsync(dt, conn, columnName, tableName, progress);
                    if (worked2 != null) Debug.WriteLine(worked2);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                    conn.Close();
                    conn.Dispose();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }

                conn.Close();
                conn.Dispose();
                // Collecting, waiting for finalizers and collecting again also reclaims objects
                // that only become unreachable once their finalizers have run.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            finally
            {
                // The finally block runs even when Open throws, so the connection is disposed on
                // every path out of the try.
                if (conn != null) await conn.DisposeAsync();
            }

            if (progress != null)
            {


                try { UpdateInformation("Done --- 100"); } catch (Exception se) { Debug.WriteLine(se.Message); }

            }
            return true;
        }

        /// <summary>
        /// Finds the column whose name matches case-insensitively, with spaces treated as
        /// underscores, and scales every row by (1 + value/100). For example, value "10" on an
        /// integer 45 gives ROUND(1.1 * 45) = 50. The same value on a double 8.0 with "-25" gives
        /// 0.75 * 8 = 6.0. Integer types are rounded; decimal and floating types are not. Command
        /// errors are only logged, and the method returns true unless Open fails.
        /// </summary>
        public async Task<bool> AlterUpdatedInputTableByPercentageAsync(string databaseName, string tableName, string columnName,
            string value, IProgress<string> progress)
        {
            string currentColumnName = columnName;
            if (databaseName.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase)) databaseName = @"\\" + databaseName;

            string connString = ProtoConnectionString.Replace("%INFORMATION%", databaseName, StringComparison.OrdinalIgnoreCase);
            var conn = new SqliteConnection(connString);

            try
            {
                conn.Open();

                try
                {
                    if (progress != null)
                    {


                        try { UpdateInformation("Retrieving table info --- 10"); } catch (Exception se) { Debug.WriteLine(se.Message); }

                    }
                    // Only the column metadata of the returned table is used here, to find the
                    // column's name and .NET type.
                    DataTable dt = await SqliteSupportServices.RetrieveSqliteDataTableAsync(databaseName, tableName, progress,true, 2);
                    
                    // If no column matches, dcInfo remains a new DataColumn of type string. String
                    // matches neither type list below, so no update runs.
                    DataColumn dcInfo = new DataColumn();
                    foreach (DataColumn dc in dt.Columns)
                        if (currentColumnName.ToLower(CultureInfo.CurrentCulture).Replace(" ", "_", StringComparison.OrdinalIgnoreCase) ==
                            dc.ColumnName.ToLower(CultureInfo.CurrentCulture)
                                .Replace(" ", "_", StringComparison.OrdinalIgnoreCase))
                        {
                            dcInfo = dc;
                            break;
                        }

                    // Single quotes in the table name are doubled so it stays one quoted token in
                    // the statement.
                    string tableNameForSql = tableName?.Replace("'", "''", StringComparison.Ordinal);
                    string updateStmt = $"Update '{tableNameForSql}' Set '{dcInfo.ColumnName}' = ";
                    bool performUpdate = false;
                    if (dcInfo.DataType.FullName != null
                        && (dcInfo.DataType.FullName.ToLower() == "system.int32"
                            || dcInfo.DataType.FullName.ToLower() == "system.int64"
                            || dcInfo.DataType.FullName.ToLower() == "system.int16"))
                    {
                        // SQLite's ROUND returns a real, so the integer column receives
                        // whole-number reals such as 50.0.
                        updateStmt += $"ROUND ((1 + (@value/100.0)) * \"{dcInfo.ColumnName}\")"; 
                        performUpdate = true;
                    }

                    if (dcInfo.DataType.FullName != null 
                        && (dcInfo.DataType.FullName.ToLower() == "system.decimal"
                            || dcInfo.DataType.FullName.ToLower() == "system.float"
                            || dcInfo.DataType.FullName.ToLower() == "system.double"
                            || dcInfo.DataType.FullName.ToLower() == "system.single"))
                    {
                        updateStmt += $"(1 + (@value/100.0)) * \"{dcInfo.ColumnName}\"";
                        performUpdate = true;
                    }

                    if (performUpdate)
                    {
                        // update the column with values provided
                        SqliteCommand cmd = new SqliteCommand(updateStmt, conn);
                        // The percentage is bound as a parameter. SQLite converts a numeric string
                        // such as "10" in arithmetic. A null value binds NULL, and then every row
                        // of the column becomes NULL.
                        cmd.Parameters.AddWithValue("@value", (object)value ?? DBNull.Value);
                        try
                        {
                            // The statement has no WHERE clause, so every row of the table is
                            // updated.
                            cmd.ExecuteNonQuery();
                        }

                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }
                    }

                    dcInfo.Dispose();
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
            finally
            {
                if (conn != null) await conn.DisposeAsync();
            }
            if (progress != null)
            {


                try { UpdateInformation("Done --- 100"); } catch (Exception se) { Debug.WriteLine(se.Message); }

            }
            return true;
        }

        /// <summary>
        /// Calls the geometry overload with SRID 0 and converts the outcome to "success" and, on
        /// failure, "ErrorMsg". Only exceptions that escape the overload, such as a failed Open,
        /// produce "false".
        /// </summary>
        public async Task<Dictionary<string, object>> UpdateGeometryAsync(string databaseName, string actualViewName, string shapeInfo, 
            bool update, IProgress<string> progress)
        {
            var results = new Dictionary<string, object>();
            try
            {
                await UpdateGeometryAsync(databaseName, actualViewName, shapeInfo, progress,0).ConfigureAwait(false);
                results.Add("success", "true");
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                results.Add("ErrorMsg", ex.Message);
                results.Add("success", "false");
            }
            return results;
        }

        /// <summary>
        /// Opens the database with its path in single quotes and loads the mod_spatialite
        /// extension. It then returns the SRID that SqliteSupportServices.GetSrid reads for the
        /// given spatial column. Failures to open or load the extension propagate.
        /// </summary>
        public static int GetSrid(string tableName, string spatialColumnName, string connDest)
        {
            var connection = new SqliteConnection("Data Source='" + connDest + "'");
            connection.Open();
            connection.EnableExtensions(true);
            connection.LoadExtension("mod_spatialite");
            int results = SqliteSupportServices.GetSrid(tableName, spatialColumnName, connection);
            connection.Close();
            return results;
        }
        /// <summary>
        /// First registers the view's "shape" column with SpatiaLite through RecoverGeometryColumn.
        /// It then looks up the actual shape column name and creates a spatial index and layer
        /// statistics for it. Each stage catches and logs its own errors. The method returns true
        /// whenever the connection opened, and a failed Open propagates.
        /// </summary>
        public async Task<bool> UpdateGeometryAsync(string databaseName, string actualViewName, string shapeType, 
            IProgress<string> progress, int SRID = 0)
        {

            string connectionStringDest = "Data Source=" + databaseName;
            var connDest = new SqliteConnection(connectionStringDest);

            try
            {
                connDest.Open();

                SqliteCommand cmdDest =
                    new SqliteCommand();
                try
                {
                    if (progress != null)
                    {


                        try { UpdateInformation("Open connection --- 10"); } catch (Exception se) { Debug.WriteLine(se.Message); }

                    }
                    try
                    {
                        // A failure to load SpatiaLite is only logged. Every SpatiaLite function
                        // called below depends on this extension.
                        connDest.EnableExtensions(true);
                        connDest.LoadExtension("mod_spatialite");
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }

                    cmdDest.Connection = connDest;
                    cmdDest.CommandText =
                        "SELECT RecoverGeometryColumn(@viewName , 'shape',@srid,@shapeType,2)";
                    cmdDest.Parameters.AddWithValue("@viewName", (object)actualViewName ?? DBNull.Value);
                    cmdDest.Parameters.AddWithValue("@srid", SRID);
                    cmdDest.Parameters.AddWithValue("@shapeType", (object)shapeType ?? DBNull.Value);
                    if (progress != null)
                    {


                        try { UpdateInformation("Retrieving geometry information  --- 30"); } catch (Exception se) { Debug.WriteLine(se.Message); }

                    };
                    var info = cmdDest.ExecuteNonQueryAsync();
                    Debug.WriteLine(info);
                    if (progress != null)
                    {


                        try { UpdateInformation("Retrieved geometry information --- 70"); } catch (Exception se) { Debug.WriteLine(se.Message); }

                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }

                cmdDest.Dispose();

                try
                {
                    if (progress != null)
                    {


                        try { UpdateInformation("Retrieving shape column name --- 80"); } catch (Exception se) { Debug.WriteLine(se.Message); }

                    }
                    // The index and statistics use the name returned by ShapeName rather than the
                    // fixed 'shape'. Single quotes in the view name are doubled for the quoted
                    // literal.
                    string shapeNameForColumn = ShapeName(databaseName, actualViewName).Trim();
                    string viewNameForSql = actualViewName?.Replace("'", "''", StringComparison.Ordinal);
                    
                    // CreateSpatialIndex needs the column already registered as geometry, so it
                    // must run after the recovery step. UpdateLayerStatistics then follows the
                    // index.
                    await ExecuteSqlAgainstSqliteAsync(databaseName, $"select CreateSpatialIndex('{viewNameForSql}','{shapeNameForColumn}')",progress);
                    await ExecuteSqlAgainstSqliteAsync(databaseName, $"select UpdateLayerStatistics('{viewNameForSql}','{shapeNameForColumn}')",progress);
                   
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }

        if (progress != null)
        {


            try { UpdateInformation("Retrieved shape column name --- 90"); } catch (Exception se) { Debug.WriteLine(se.Message); }

        }

        connDest.Close();
                connDest.Dispose();

        if (progress != null)
        {


            try { UpdateInformation("Done --- 100"); } catch (Exception se) { Debug.WriteLine(se.Message); }

        }

                return true;

            }
            finally
            {
                if (connDest != null) await connDest.DisposeAsync();
            }
        }

        /// <summary>
        /// Finds the target column the same way as the percentage method and sets every row of it
        /// to value. This happens only when the column's type is integer, decimal, floating or
        /// string. A null tableName throws ArgumentNullException. No catch wraps the retrieval, so
        /// its exceptions reach the caller; the method otherwise returns true.
        /// </summary>
        public async Task<bool> AlterUpdatedInputTableByValueAsync(string databaseName, string tableName, string columnName, string value,
            IProgress<string> progress)
        {
            if (tableName == null) throw new ArgumentNullException(nameof(tableName));
            if (databaseName.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase)) databaseName = @"\\" + databaseName;
            // This Replace is ordinal and case-sensitive, so the placeholder must appear as
            // %INFORMATION% exactly.
            string connString = ProtoConnectionString.Replace("%INFORMATION%", databaseName);
            
            if (progress != null)
            {


                try { UpdateInformation("Opening connection --- 10"); } catch (Exception se) { Debug.WriteLine(se.Message); }

            }
            var conn = new SqliteConnection(connString);

            try
            {
                conn.Open();

                DataTable dt = await SqliteSupportServices.RetrieveSqliteDataTableAsync(databaseName, tableName, progress,true, 2).ConfigureAwait(false);

                DataColumn dcInfo = new DataColumn();
                foreach (DataColumn dc in dt.Columns)
                    if (columnName.ToLower(CultureInfo.CurrentCulture).Replace(" ", "_", StringComparison.OrdinalIgnoreCase) ==
                        dc.ColumnName.ToLower(CultureInfo.CurrentCulture)
                            .Replace(" ", "_", StringComparison.OrdinalIgnoreCase))
                    {
                        dcInfo = dc;
                        break;
                    }

                string tableNameForSql = tableName.Replace("'", "''", StringComparison.Ordinal);
                string updateStmt = $"Update '{tableNameForSql}' Set '{dcInfo.ColumnName}' = ";
                bool performUpdate = false;
                if (dcInfo.DataType.FullName != null
                    && (dcInfo.DataType.FullName.ToLower() == "system.int32"
                        || dcInfo.DataType.FullName.ToLower() == "system.int64"
                        || dcInfo.DataType.FullName.ToLower() == "system.int16"))
                {
                    // All three type branches bind the same @value; the type checks decide only
                    // whether the update runs. SQLite column affinity converts a text such as "3"
                    // to a number in numeric columns.
                    updateStmt += "@value"; 
                    performUpdate = true;
                }

                if (dcInfo.DataType.FullName != null 
                    && (dcInfo.DataType.FullName.ToLower() == "system.decimal"
                        || dcInfo.DataType.FullName.ToLower() == "system.float"
                        || dcInfo.DataType.FullName.ToLower() == "system.double"
                        || dcInfo.DataType.FullName.ToLower() == "system.single"))
                {
                    updateStmt += "@value";
                    performUpdate = true;
                } else if (dcInfo.DataType.FullName != null && dcInfo.DataType.FullName.ToLower() == "system.string")
                {
                    updateStmt += "@value";
                    performUpdate = true;
                }

                if (performUpdate)
                {
                    // update the column with values provided
                    SqliteCommand cmd = new SqliteCommand(updateStmt, conn);
                    cmd.Parameters.AddWithValue("@value", (object)value ?? DBNull.Value);
                    try
                    {
                        // No WHERE clause, so every row receives the value. Errors are only
                        // logged.
                        cmd.ExecuteNonQuery();
                    }

                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }
                }

                conn.Close();
                conn.Dispose();
                dcInfo.Dispose();
            }
            finally
            {
                if (conn != null) await conn.DisposeAsync();
            }

            if (progress != null)
            {


                try { UpdateInformation("Done --- 100"); } catch (Exception se) { Debug.WriteLine(se.Message); }

            }
            return true;
        }
    }
}
