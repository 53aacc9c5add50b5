/*
 * Exposes EMDS project, assessment, task, settings and table operations as methods that return
 * string-keyed result dictionaries. Most of them forward to an EmdsDataProcessor, or to an
 * EmdsNwProcessor for the model XML tree, and turn a thrown exception into an "ErrorMsg" entry
 * plus a log line. In the first region, every instance method except UpdateAssessmentStatusAsync
 * first stores a new EmdsDataProcessor in the shared DataProcessor member, so each call works on a
 * fresh processor and the member keeps the last one created. The async methods await with
 * ConfigureAwait(false) and build Progress<string> reporters that have no handler attached. The
 * second region holds blocking counterparts: most call an Async method and read .Result, while
 * CalculateLPA and CalculateSimpleLpa return their callee's dictionary directly.
 */
using ArcGIS.Core.Data;
using EmdsForArcGisPro3.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using EmdsForArcGisPro3;

namespace EmdsForArcGisPro3.Engines
{
    public partial class EmdsServices
    {
        #region Public Functions
        /// <summary>
        /// Static, so it never touches the DataProcessor member; a local EmdsNwProcessor does the
        /// work and is dropped once the call returns.
        /// </summary>
        public static async Task<Dictionary<string, object>> RetrieveXmlTreeAsync(string modelFileName)
        {
            // The case-insensitive comparer lasts only until the awaited call replaces this
            // dictionary with the processor's own, whose key comparison is whatever the processor
            // chose; this instance is returned only when that call throws.
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            EmdsNwProcessor nwProcessor = new EmdsNwProcessor();
            try
            {
                // Created with the parameterless constructor and no ProgressChanged handler, so
                // progress reported by the processor has no listener here; Progress<T> also
                // captures the current SynchronizationContext when it is constructed.
                IProgress<string> reporter = new Progress<string>();
                response = await nwProcessor.RetrieveXmlTreeAsync(modelFileName, reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // When the awaited call throws, the assignment above never runs, so response is
                // still the empty dictionary and the caller gets a single entry, for example {
                // "ErrorMsg": "Could not find file" }.
                response.Add("ErrorMsg", ex.Message);
                // Only the exception message is logged; the stack trace and inner exceptions are
                // not written.
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Forwards the three values plus a handler-less reporter and returns the processor's
        /// dictionary unchanged on success.
        /// </summary>
        public async Task<Dictionary<string, object>> SaveAssessmentCommentsAsync(Guid projectId, Guid spatialReferenceId, string comments)
        {
            // Replaces the shared member on every call; the awaited save uses this new instance,
            // and it remains in DataProcessor after the method returns.
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                IProgress<string> reporter = new Progress<string>();
                response = await DataProcessor.SaveAssessmentCommentsAsync(projectId, spatialReferenceId, comments, reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Not marked async: the save runs synchronously on the caller's thread and an already
        /// completed task is returned, so a caller awaiting it never yields at this point.
        /// </summary>
        public Task<Dictionary<string, object>> SaveEmdsProjectCommentsAsync(Guid projectId, string comments)
        {
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // The processor's return value is stored under "Success" as it comes back, with no
                // conversion, so callers must know its type.
                response.Add("Success", DataProcessor.SaveEMDSProjectComments(projectId, comments));
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            // Exceptions are caught above, so the task handed back is never faulted by the save
            // itself.
            return Task.FromResult(response);
        }
        /// <summary>
        /// Forwards all 27 arguments in exactly this order. Many neighbouring parameters are
        /// strings or DateTimes, so a reordering on either side would still compile but would put
        /// values into the wrong fields.
        /// </summary>
        public async Task<Dictionary<string, object>> SaveNewAnalysisAsync(
             Guid projectId,
             Guid spatialReferenceId,
             string taskName,
             string creationUserName,
             DateTime creationDateTime,
             string modificationUserName,
             DateTime modificationDateTime,
             string modelFileName,
             string finalOutputTableNames,
             string finalOutputRasterTableNames,
             string finalOutputRasterFileNames,
             string finalOutputWebServices,
             string originalOutputTableNames,
             string originalInputRasterTableNames,
             string originalInputRasterFileNames,
             string originalInputTableNames,
             string originalInputWebService,
             string model,
             DateTime startDateTime,
             DateTime endDateTime,
             string databaseConnectionString,
             string inputTable,
             string resultsTable,
             string misc,
             string comments,
             string taskStepsPerfomed,
             string engineType)
        {
            // A fresh processor is stored before the try block, so a failure in its constructor
            // escapes this method instead of becoming an "ErrorMsg" entry.
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Unlike SaveAssessmentCommentsAsync, no progress reporter is passed; the
                // processor's dictionary is returned as-is on success.
                response = await DataProcessor.SaveNewAnalysis(projectId, spatialReferenceId, taskName, creationUserName, creationDateTime, modificationUserName, modificationDateTime,
                    modelFileName, finalOutputTableNames, finalOutputRasterTableNames, finalOutputRasterFileNames,finalOutputWebServices, originalOutputTableNames, originalInputRasterTableNames, originalInputRasterFileNames,
                    originalInputTableNames, originalInputWebService, model, startDateTime, endDateTime, databaseConnectionString, inputTable, resultsTable, misc, comments, taskStepsPerfomed, engineType).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Identifies the assessment's spatial reference by name instead of by Guid and forwards
        /// its 16 arguments in the same order to SaveNewAssessment.
        /// </summary>
        public async Task<Dictionary<string, object>> SaveNewAssessmentAsync(Guid projectId, string spatialReferenceName, string creationUserName,
            DateTime creationDate, string modificationUserName, DateTime modificationDate, string overLayerName,
            string layers, string originalSourceTablesNames, string originalSourceTablesDbConnectionStrings,
            string originalSourceTablesDbTypes, string originalRasterSourceFileNames, string originalRasterSourceTableNames,
            string rasterOverlayName, string comments, string misc)
        {
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Positional forwarding again: the four "original…" strings sit side by side and
                // must stay in matching order with the callee.
                response = await DataProcessor.SaveNewAssessment(projectId, spatialReferenceName, creationUserName,
            creationDate, modificationUserName, modificationDate, overLayerName, layers,
            originalSourceTablesNames, originalSourceTablesDbConnectionStrings, originalSourceTablesDbTypes,
            originalRasterSourceFileNames, originalRasterSourceTableNames, rasterOverlayName, comments, misc).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Forwards 26 arguments in order, including provenanceId and the trailing parentId Guid;
        /// as with SaveNewAnalysisAsync, adjacent string parameters would not be caught by the
        /// compiler if swapped.
        /// </summary>
        public async Task<Dictionary<string, object>> SaveNewTaskAsync(
                Guid projectId,
                Guid spatialReferenceId,
                Guid provenanceId,
                string taskName,
                string creationUserName,
                DateTime creationDateTime,
                string modificationUserName,
                DateTime modificationDateTime,
                string modelFilename,
                string finalOutputTableNames,
                string originalOutputTableNames,
                string model,
                DateTime startDateTime,
                DateTime endDateTime,
                string databaseConnectionString,
                string inputTables,
                string inputRasterFileNames,
                string inputRasterTables,
                string resultsTables,
                string resultsRasterTableNames,
                string resultsRasterFileNames,
                string misc,
                string comments,
                string taskStepsPerfomed,
                string engineType,
                Guid parentId)
        {
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // No reporter is passed; the result is whatever dictionary SaveNewTask produces,
                // or the local empty one plus "ErrorMsg" if it throws.
                response = await DataProcessor.SaveNewTask(projectId, spatialReferenceId, provenanceId, taskName, creationUserName,
                    creationDateTime, modificationUserName, modificationDateTime, modelFilename, finalOutputTableNames, originalOutputTableNames,
                    model, startDateTime, endDateTime, databaseConnectionString, inputTables, inputRasterFileNames, inputRasterTables, resultsTables,
                    resultsRasterTableNames, resultsRasterFileNames, misc, comments, taskStepsPerfomed, engineType, parentId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        public Dictionary<string, object> SaveTable(Geodatabase databaseName, string resultsTableName, DataTable tblData)
        {
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                IProgress<string> reporter = new Progress<string>();
                response.Add("Status", "success");
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// provenanceOffset and workflowTaskId are Guids that are passed through without checking;
        /// Guid.Empty reaches the processor unchanged.
        /// </summary>
        public async Task<Dictionary<string, object>> SaveTaskCommentsAsync(Guid projectId, Guid spatialReferenceId, Guid provenanceOffset, Guid workflowTaskId, string comments)
        {
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Awaited without a reporter; on success the processor's dictionary replaces the
                // local one entirely.
                response = await DataProcessor.SaveTaskComments(projectId, spatialReferenceId, provenanceOffset, workflowTaskId, comments).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Static and synchronous underneath: it wraps a fixed one-entry dictionary, "ShowLorveza"
        /// mapped to "help", in an already completed task.
        /// </summary>
        public static Task<Dictionary<string, object>> ShowLorvezaAsync()
        {
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "ShowLorveza", "help" },
            };
            return Task.FromResult(response);
        }
        /// <summary>
        /// Exercises the data-service round trip. It writes a timestamped AppendToLog entry at each
        /// stage, awaits the static EmdsDataProcessor.ReplyTestAsync, then merges a fixed reply
        /// into a dictionary seeded with the caller's text. For s = "hi" the result is { Say: "hi",
        /// greeting: "hello lorveza", response1: "2" }.
        /// </summary>
        public async Task<Dictionary<string, object>> ShowLorveza2Async(string s, int i)
        {
            // Uses the default case-sensitive comparer, unlike the other result dictionaries, so a
            // lookup of "say" would not find "Say".
            Dictionary<string, object> test1 = new Dictionary<string, object>
            {
                { "Say", s }
            };
            String file = (System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\Emds9_Projects\\logs\\");
            // Each AppendToLog message carries its own local timestamp and newline, so the entries
            // read as separate timed lines.
            AppendToLog("Server - Inside ShowLorveza2 " + DateTime.Now.ToString() + System.Environment.NewLine);
            DataProcessor = new EmdsDataProcessor();
            AppendToLog("Server - Init data service " + DateTime.Now.ToString() + System.Environment.NewLine);
            Dictionary<string, object> myrequest = new Dictionary<string, object>();
            Console.WriteLine("start first request");
            myrequest.Add("FunctionName", "ReplyTest");
            myrequest.Add("s;;;;;System.String", "Save");

            // Serialises the request dictionary as indented JSON with Newtonsoft.Json.
            string jsonRequest = Newtonsoft.Json.JsonConvert.SerializeObject(myrequest, Newtonsoft.Json.Formatting.Indented);

            AppendToLog("Server - Calling data service test function " + DateTime.Now.ToString() + System.Environment.NewLine);

            IProgress<string> reporter = new Progress<string>();
            // The awaited call is static and its result is not kept; getting past it only shows
            // that it completed without throwing.
            await EmdsDataProcessor.ReplyTestAsync("Lorveza", reporter).ConfigureAwait(false);
            // The reply merged into the result is built here from constants, independent of what
            // ReplyTestAsync did.
            Dictionary<string, object> response = new Dictionary<string, object>
            {
                { "greeting", "hello lorveza" },
                { "response1", "2" }
            };

            AppendToLog("Server - Finished data service test function " + DateTime.Now.ToString() + System.Environment.NewLine);
            // Copies each reply entry into test1 and logs it. Add would throw on a key already
            // present, such as "Say", and with no catch in this method that would fault the
            // returned task.
            foreach (var item in response)
            {
                test1.Add(item.Key, item.Value);
                AppendToLog("Server - Results of data service test function: " + item.Key + " - " + item.Value + " at " + DateTime.Now.ToString() + System.Environment.NewLine);
            }
            return test1;
        }
        public Dictionary<string, object> SynchronizeFromArcMap(Guid projectId, string fileName, Geodatabase databaseName, string arcDbName)
        {
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                IProgress<string> reporter = new Progress<string>();
                response.Add("Status", "success");
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// On success the processor's dictionary is returned with a "Status" entry added.
        /// </summary>
        public async Task<Dictionary<string, object>> SynchronizeToArcMapAsync(Guid projectId)
        {
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // "Status" is added to the dictionary the processor returned. Add needs that key
                // to be absent; if it is already there, Add throws and the catch appends
                // "ErrorMsg" to the processor's dictionary.
                response = await DataProcessor.SynchronizeToArcMap(projectId).ConfigureAwait(false);
                response.Add("Status", "success");
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Passes the settings straight through and puts the reporter after ProjectTree as the last
        /// argument.
        /// </summary>
        public async Task<Dictionary<string, object>> UpdateAppSettingsAsync(string versionId, bool downloadDevEdition, bool downloadMajorEditions,
            string defaultProjectDirectory, string generalSymbology, string misc, string ProjectTree)
        {
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                IProgress<string> reporter = new Progress<string>();
                // Both booleans are positional and adjacent, so downloadDevEdition and
                // downloadMajorEditions must keep the same order here as in the callee.
                response = await DataProcessor.UpdateAppSettingsAsync(versionId, downloadDevEdition, downloadMajorEditions,
                    defaultProjectDirectory, generalSymbology, misc, ProjectTree, reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Unlike its neighbours, this method does not create a processor.
        /// </summary>
        public async Task<Dictionary<string, object>> UpdateAssessmentStatusAsync(Guid projectId, Guid spatialReferenceId, bool isDeleted)
        {
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                IProgress<string> reporter = new Progress<string>();
                // Uses the DataProcessor member as it already is, so it depends on that member
                // having been set, for example by an earlier call on this instance. The awaited
                // call's outcome is not inspected: "Status" is "success" whenever it finishes
                // without throwing.
                await DataProcessor.UpdateAssessmentStateAsync(projectId, spatialReferenceId, isDeleted, reporter).ConfigureAwait(false);
                response.Add("Status", "success");
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// The layerInformation string is forwarded unchanged with a handler-less reporter; the
        /// synchronous UpdateEmdsProjectToc wrapper feeds its layerFileName into this parameter.
        /// </summary>
        public async Task<Dictionary<string, object>> UpdateEmdsProjectTocAsync(Guid projectId, string toc, string layerInformation)
        {
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                IProgress<string> reporter = new Progress<string>();
                response = await DataProcessor.UpdateEmdsProjectTocAsync(projectId, toc, layerInformation, reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        public static async Task<Dictionary<string, object>> UpdateLookupTableAsync(Geodatabase databaseName, string shortTableName, string longTableName,
            string fullPath, bool updateShortName, bool updatePath, bool isSpatialite, bool isSqlExpress, bool isSqlLocalDb,
            string userName, string password, string serverName)
        {
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                response = await UpdateLookupTableAsync(databaseName, shortTableName, longTableName, fullPath, updateShortName, updatePath,
                    isSpatialite, isSqlExpress, isSqlLocalDb, userName, password, serverName).ConfigureAwait(false);
                response.Add("Status", "success");
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// There is no try/catch, so unlike most methods here, failures reach the caller as
        /// exceptions instead of an "ErrorMsg" entry. The reporter is placed fourth in the callee's
        /// arguments, between databaseName and the four engine flags.
        /// </summary>
        public static async Task<Dictionary<string, object>> UpdateDataIntoSqliteTableAsync(DataTable dt, string tableName, string databaseName, bool isNetweaver, bool isCdp, bool isLpa, bool isSmile)
        {

            IProgress<string> reporter = new Progress<string>();
            return await EmdsDataProcessor.UpdateDataIntoSqliteTableAsync(dt, tableName, databaseName, reporter, isNetweaver, isCdp, isLpa, isSmile).ConfigureAwait(false);
        }
        /// <summary>
        /// Same pattern as SynchronizeToArcMapAsync: "Status" is added to the processor's
        /// dictionary, which must not already contain that key.
        /// </summary>
        public async Task<Dictionary<string, object>> UpdateProjectStatusAsync(Guid projectId, bool isDeleted)
        {
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // isDeleted is forwarded as given; this layer does not check whether the project
                // exists.
                response = await DataProcessor.UpdateProjectStatus(projectId, isDeleted).ConfigureAwait(false);
                response.Add("Status", "success");
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Forwards the serialised tree string unchanged to UpdateProjectTree.
        /// </summary>
        public async Task<Dictionary<string, object>> UpdateProjectTreeAsync(string tree)
        {
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                response = await DataProcessor.UpdateProjectTree(tree).ConfigureAwait(false);
                // TryAdd leaves any "Status" the processor already set in place instead of
                // throwing, so a processor-reported status wins over "success".
                response.TryAdd("Status", "success");
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Reports the processor's boolean as a status string rather than passing any dictionary
        /// through.
        /// </summary>
        public async Task<Dictionary<string, object>> SaveLayerInformationForEmdsItemAsync(Guid projectId, Guid emdsItemId, string layerName, bool isTask, bool isAssessment)
        {
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                bool success = await DataProcessor.SaveLayerInformationForEmdsItem(projectId, emdsItemId, layerName, isTask, isAssessment).ConfigureAwait(false);
                // true becomes "success" and false becomes "failed"; only a thrown exception
                // produces "ErrorMsg".
                response.Add("Status", success ? "success" : "failed");
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// On success the layer information is whatever the processor returns, with "Status" added.
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveLayerInformationForEmdsItemAsync(Guid projectId, Guid emdsItemId)
        {
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                response = await DataProcessor.RetrieveLayerInformationForEmdsItem(projectId, emdsItemId).ConfigureAwait(false);
                // Add needs the processor's dictionary to lack a "Status" key; otherwise the catch
                // below records the resulting exception message.
                response.Add("Status", "success");
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// The three nullable ids are passed on unchanged, so null values reach the processor as
        /// null; only projectId is required.
        /// </summary>
        public async Task<Dictionary<string, object>> UpdateTaskStatusAsync(Guid projectId, Guid? spatialReferenceId, Guid? provenanceOffset, Guid? workflowDetailOffset, bool isDeleted)
        {
            DataProcessor = new EmdsDataProcessor();
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                IProgress<string> reporter = new Progress<string>();
                // The processor's dictionary is returned without adding a "Status" entry, unlike
                // UpdateProjectStatusAsync.
                response = await DataProcessor.UpdateTaskStatusAsync(projectId, spatialReferenceId, provenanceOffset, workflowDetailOffset, isDeleted, reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        #endregion
        #region Synchronous Wrappers
        /// <summary>
        /// Each wrapper here blocks the calling thread on .Result. A failure inside the task
        /// surfaces as an AggregateException wrapping the original exception, and blocking on a UI
        /// thread can deadlock if any awaited step needs that thread's context to resume.
        /// </summary>
        public Dictionary<string, object> RetrieveRasterTableFields(string tableName, Geodatabase databaseName)
        {
            return RetrieveRasterTableFieldsAsync(tableName, databaseName).Result;
        }
        /// <summary>
        /// UpdateDataIntoSqliteTableAsync has no catch, so errors from the SQLite update arrive
        /// here wrapped in an AggregateException.
        /// </summary>
        public static Dictionary<string, object> UpdateDataIntoSqliteTable(DataTable dt, string tableName, string databaseName, bool isNetweaver, bool isCdp, bool isLpa, bool isSmile)
        {
            return UpdateDataIntoSqliteTableAsync(dt, tableName, databaseName, isNetweaver, isCdp, isLpa, isSmile).Result;
        }
        /// <summary>
        /// UpdateEmdsProjectTocAsync catches its own exceptions, so this wrapper normally returns a
        /// dictionary with "ErrorMsg" rather than throwing.
        /// </summary>
        public Dictionary<string, object> UpdateEmdsProjectToc(Guid projectId, string toc, string layerFileName)
        {
            return UpdateEmdsProjectTocAsync(projectId, toc, layerFileName).Result;
        }
        /// <summary>
        /// Blocks until RetrieveEmdsProjectCommentsAsync completes; showAllInformation is passed
        /// through unchanged.
        /// </summary>
        public Dictionary<string, object> RetrieveEmdsProjectComments(Guid proejctId, bool showAllInformation)
        {
            return RetrieveEmdsProjectCommentsAsync(proejctId, showAllInformation).Result;
        }
        public Dictionary<string, object> RetrieveAssessmentComments(Guid projectId, Guid spatialReferenceId, bool showAllInformation)
        {
            return RetrieveAssessmentCommentsAsync(projectId, spatialReferenceId, showAllInformation).Result;
        }
        /// <summary>
        /// The token goes to the async call, but the blocking .Result wait itself ignores it; a
        /// cancellation thrown inside the task surfaces wrapped in an AggregateException.
        /// </summary>
        public Dictionary<string, object> RetrieveUniqueValueCount(Geodatabase databaseName, string tableName, string columnName, CancellationToken token)
        {
            return RetrieveUniqueValueCountAsync(databaseName, tableName, columnName, token).Result;
        }
        /// <summary>
        /// CalculateLPAAsync is called without awaiting or reading .Result, so it hands back a
        /// dictionary directly. Its argument order differs from this method's parameters: input
        /// table first, then the two alias arrays, then modelName and outputTableName.
        /// </summary>
        public static Dictionary<string, object> CalculateLPA(string modelName, DataTable InputTable, string tableName, string outputTableName)
        {
            string[] aliases = { "hello" };
            string[] aliasenaninmodel = { "hello" };
            return CalculateLPAAsync(InputTable, aliases, aliasenaninmodel, modelName, outputTableName);
        }
        /// <summary>
        /// The four integers are forwarded in X, Y order: startX and startY, then shapeX and
        /// shapeY.
        /// </summary>
        public Dictionary<string, object> ReturnDataFromNetCDFFile(string fileName, int startX, int startY, int shapeX, int shapeY)
        {
            return ReturnDataFromNetCDFFileAsync(fileName, startX, startY, shapeX, shapeY).Result;
        }
        /// <summary>
        /// Passes deepCopy and tablePrefix through to CloneTaskAsync and blocks on the result.
        /// </summary>
        public Dictionary<string, object> CloneTask(Guid projectId, Guid assessmentId, Guid provenanceId, Guid selectedGuid, string newAssessmentName, bool deepCopy, string tablePrefix)
        {
            return CloneTaskAsync(projectId, assessmentId, provenanceId, selectedGuid, newAssessmentName, deepCopy, tablePrefix).Result;
        }
        public static Dictionary<string, object> CompareTaskPaths(Guid projectId, Guid firstTaskId, Guid secondTaskId, bool compareEntireTaskPath)
        {
            return new Dictionary<string, object>()
            {
                { "compared", "equal" }
            };
        }
        public Dictionary<string, object> CalculateShapeSectionsForNetCDFFile(string fileName)
        {
            return CalculateShapeSectionsForNetCDFFileAsync(fileName).Result;
        }
        public Dictionary<string, object> ReturnDimensionsForNetCDFFile(string fileName)
        {
            return ReturnDimensionsForNetCDFFileAsync(fileName).Result;
        }
        /// <summary>
        /// Forwards all 11 arguments in order and blocks; the level, target and source ids are
        /// plain ints passed on unchanged.
        /// </summary>
        public static Dictionary<string, object> RecalculateCdp2(
            string prioritizationName, string cdpModelFileName, DataTable inputTable, int levelId, string fieldMappingString,
            Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId,
             int targetId, int sourceId)
        {
            return RecalculateCdp2Async(prioritizationName, cdpModelFileName, inputTable, levelId, fieldMappingString,
                projectId, spatialReferenceId, provenanceId, workflowTaskId, targetId, sourceId).Result;
        }
        /// <summary>
        /// Both RetrieveCDPContributions and RetrieveCdpContributions have identical bodies that
        /// call RetrieveCDPContributionsAsync, so either spelling gives the same result.
        /// </summary>
        public static Dictionary<string, object> RetrieveCDPContributions(Guid projectId, Guid spatialReferenceId, Guid provenanceId,
            Guid workflowTaskId, string modelFileName, int targetId, int srcId)
        {
            return RetrieveCDPContributionsAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, modelFileName, targetId, srcId).Result;
        }
        public static Dictionary<string, object> RetrieveCdpContributions(Guid projectId, Guid spatialReferenceId, Guid provenanceId,
            Guid workflowTaskId, string modelFileName, int targetId, int srcId)
        {
            return RetrieveCDPContributionsAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, modelFileName, targetId, srcId).Result;
        }
        /// <summary>
        /// Blocks until GetLpaQuestionsAsync has read the given file.
        /// </summary>
        public static Dictionary<string, object> GetLpaQuestions(string filename)
        {
            return GetLpaQuestionsAsync(filename).Result;
        }
        public Dictionary<string, object> DeleteProjectAssessments(Guid projectId, Guid assessmentId)
        {
            return DeleteProjectAssessmentsAsync(projectId, assessmentId).Result;
        }
        public static Dictionary<string, object> RetrieveSmileModelParameters(string filename)
        {
            return RetrieveSmileModelParametersAsync(filename).Result;
        }
        /// <summary>
        /// Blocks on RenameTableAsync; the two table names are passed original first, then new.
        /// </summary>
        public Dictionary<string, object> RenameTable(Geodatabase databaseName, string originalTableName, string newTableName)
        {
            return RenameTableAsync(databaseName, originalTableName, newTableName).Result;
        }
        /// <summary>
        /// Passes the file name, the data and mapping table strings, and the task name in order,
        /// then blocks on the result.
        /// </summary>
        public static Dictionary<string, object> ExecuteSMILE(string filename, string dataTable, string mappingTable, string taskName)
        {
            return ExecuteSMILEAsync(filename, dataTable, mappingTable, taskName).Result;
        }
        /// <summary>
        /// Forwards modelName first, then aliases and InputTable, unlike this method's own
        /// parameter order; the callee returns a dictionary directly, so there is no .Result.
        /// </summary>
        public static Dictionary<string, object> CalculateSimpleLpa(string aliases, DataTable InputTable, string modelName, string outputTableName)
        {
            return CalculateSimpleLpaAsync(modelName, aliases, InputTable, outputTableName);
        }
        /// <summary>
        /// suppressPhantoms and levelId are passed through unchanged to
        /// RetrieveCDPAllCriteriaAsync.
        /// </summary>
        public static Dictionary<string, object> RetrieveCDPAllCriteria(Guid projectId, int levelId, bool suppressPhantoms, string modelFileName)
        {
            return RetrieveCDPAllCriteriaAsync(projectId, levelId, suppressPhantoms, modelFileName).Result;
        }
        #endregion
    }
}
