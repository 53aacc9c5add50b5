/*
 * Exposes EMDS retrievals as methods that each return a string-keyed dictionary, forwarding to the
 * CDP, Nw, Smile and general data processors. Instance methods first store a new EmdsDataProcessor
 * in the shared DataProcessor field and call through it, so the field holds whichever processor
 * the latest call created. Static methods build a local processor or call static processor
 * members. A typical call creates a case-insensitive dictionary, replaces it with the processor's
 * result, and on an exception adds the message under ErrorMsg and logs it through
 * EmdsMainView.Log. Callers therefore read success or failure from the dictionary keys, except for
 * ReturnDifferenceTable, which lets exceptions propagate.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading.Tasks;
using ArcGIS.Core.Data;
using EmdsForArcGisPro3.DatabaseServices;
using Reporter = System.IProgress<string>;
using static System.Net.Mime.MediaTypeNames;
namespace EmdsForArcGisPro3.Engines
{
    public partial class EmdsServices
    {
        /// <summary>
        /// Forwards to RetrieveCDPModelAsync with the same arguments and returns its result
        /// unchanged, so behaviour for both spellings is defined in the uppercase version.
        /// </summary>
        public static async Task<Dictionary<string, object>> RetrieveCdpModelAsync(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskOffset, string modelFileName, bool updateMe)
        {
            return await RetrieveCDPModelAsync(projectId, spatialReferenceId, provenanceId, workflowTaskOffset, modelFileName, updateMe).ConfigureAwait(false);
        }

        /// <summary>
        /// Asks a new EmdsCdpProcessor for the model. On a normal return the result carries a
        /// Status key; after an exception from the processor it carries ErrorMsg instead. updateMe
        /// and workflowTaskOffset are passed through untouched.
        /// </summary>
        public static async Task<Dictionary<string, object>> RetrieveCDPModelAsync(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskOffset, string modelFileName, bool updateMe)
        {
            // The caller receives this case-insensitive dictionary only when the processor call
            // throws before assigning. Once the await completes, the processor's own dictionary,
            // with whatever comparer it was built with, replaces it.
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            EmdsCdpProcessor cdpProcessor = new EmdsCdpProcessor();
            try
            {
                // Progress<string> captures the SynchronizationContext current at construction, so
                // any reports the processor makes are posted there. No ProgressChanged handler is
                // attached in this method.
                Reporter reporter = new Progress<string>();
                // ConfigureAwait(false) lets the Status check below run on a thread-pool thread
                // rather than the caller's context, so nothing after this await may touch UI
                // objects.
                response = await cdpProcessor.RetrieveCDPModelAsync(projectId, spatialReferenceId, provenanceId, workflowTaskOffset, modelFileName, updateMe, reporter).ConfigureAwait(false);
                // Both casings are checked because the replacing dictionary may compare keys
                // case-sensitively. A Status the processor already set, such as a failure value,
                // is kept as is, and only a result without one is marked success.
                if (response.ContainsKey("Status") || response.ContainsKey("status"))
                {
                }
                else
                    response.Add("Status", "success");
            }
            catch (Exception ex)
            {
                // When the processor call throws, response is still the initial dictionary, so the
                // caller gets ErrorMsg and no Status.
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Forwards to RetrieveCDPRulesAsync and returns its result unchanged.
        /// </summary>
        public static async Task<Dictionary<string, object>> RetrieveCdpRulesAsync(Guid projectId, string filename)
        {
            return await RetrieveCDPRulesAsync(projectId, filename).ConfigureAwait(false);
        }
        /// <summary>
        /// Loads CDP rules for a project through the static EmdsCdpProcessor.RetrieveCDPRulesAsync,
        /// passing the file name as given. Unlike the model retrieval, no Status key is added. On
        /// success the caller gets exactly what the processor returned and must check for ErrorMsg
        /// to detect failure.
        /// </summary>
        public static async Task<Dictionary<string, object>> RetrieveCDPRulesAsync(Guid projectId, string filename)
        {
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            EmdsCdpProcessor cdpProcessor = new EmdsCdpProcessor();
            try
            {
                Reporter reporter = new Progress<string>();
                response = await EmdsCdpProcessor.RetrieveCDPRulesAsync(projectId, filename, reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Forwards to RetrieveCDPSensitivityAsync. Despite the name, it and its target run
        /// synchronously and return the dictionary directly, so the caller waits until the
        /// processor has produced it.
        /// </summary>
        public static Dictionary<string, object> RetrieveCdpSensitivityAsync(string prioritizationName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, int targetId, string modelFileName)
        {
            return RetrieveCDPSensitivityAsync(prioritizationName, inputTable, levelId, fieldMappingString, projectId, spatialReferenceId, provenanceId, workflowTaskId, targetId, modelFileName);
        }
        /// <summary>
        /// Returns the processor's CDP sensitivity result for one prioritization over inputTable,
        /// passing the level, field mapping string, target and model file through unchanged. No
        /// Status key is added, so success means the absence of ErrorMsg.
        /// </summary>
        public static Dictionary<string, object> RetrieveCDPSensitivityAsync(string prioritizationName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, int targetId, string modelFileName)
        {
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            EmdsCdpProcessor cdpProcessor = new EmdsCdpProcessor();
            try
            {
                Reporter reporter = new Progress<string>();
                response = cdpProcessor.RetrieveCDPSensitivityAsync(prioritizationName, inputTable, levelId, fieldMappingString, projectId, spatialReferenceId, provenanceId, workflowTaskId, targetId, modelFileName, reporter);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Forwards to RetrieveCDPTradeOffsAsync with identical arguments.
        /// </summary>
        public static Dictionary<string, object> RetrieveCdpTradeOffsAsync(string prioritizationName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, int targetId, string modelFileName)
        {
            return RetrieveCDPTradeOffsAsync(prioritizationName, inputTable, levelId, fieldMappingString, projectId, spatialReferenceId, provenanceId, workflowTaskId, targetId, modelFileName);
        }
        /// <summary>
        /// Retrieves CDP trade-off results synchronously with the same parameters as the
        /// sensitivity retrieval. The processor member it calls is spelled
        /// RetrieveCdpTradeOffsAsync. Failure is reported only through ErrorMsg.
        /// </summary>
        public static Dictionary<string, object> RetrieveCDPTradeOffsAsync(string prioritizationName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, int targetId, string modelFileName)
        {
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            EmdsCdpProcessor cdpProcessor = new EmdsCdpProcessor();
            try
            {
                Reporter reporter = new Progress<string>();
                response = cdpProcessor.RetrieveCdpTradeOffsAsync(prioritizationName, inputTable, levelId, fieldMappingString, projectId, spatialReferenceId, provenanceId, workflowTaskId, targetId, modelFileName, reporter);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Forwards to RetrieveCDPWeightsAsync.
        /// </summary>
        public static async Task<Dictionary<string, object>> RetrieveCdpWeightsAsync(Guid projectId, string filename)
        {
            return await RetrieveCDPWeightsAsync(projectId, filename).ConfigureAwait(false);
        }
        /// <summary>
        /// Retrieves CDP weights for a project and file name through the static processor member,
        /// with the same contract as the rules retrieval. The caller gets the processor's
        /// dictionary on success and ErrorMsg on failure, with no added Status.
        /// </summary>
        public static async Task<Dictionary<string, object>> RetrieveCDPWeightsAsync(Guid projectId, string filename)
        {
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            EmdsCdpProcessor cdpProcessor = new EmdsCdpProcessor();
            try
            {
                Reporter reporter = new Progress<string>();
                response = await EmdsCdpProcessor.RetrieveCDPWeightsAsync(projectId, filename, reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        public Dictionary<string, object> RetrieveDataRecordByObjectId(Geodatabase databaseName, string tableName, int objectId)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Reporter reporter = new Progress<string>();
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Returns project information from OpenProjectForInfoAsync with showAllInformation passed
        /// through. RetrieveEmdsProjectMetadataAsync makes the same call with the flag fixed to
        /// true.
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveEmdsProjectCommentsAsync(Guid projectId, bool showAllInformation)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Reporter reporter = new Progress<string>();
                response = await DataProcessor.OpenProjectForInfoAsync(projectId, showAllInformation, reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Same processor call as RetrieveEmdsProjectCommentsAsync with showAllInformation forced
        /// to true, so the two methods differ only in that flag.
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveEmdsProjectMetadataAsync(Guid projectId)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Reporter reporter = new Progress<string>();
                response = await DataProcessor.OpenProjectForInfoAsync(projectId, true, reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Looks up the engine type for the four ids. All four are required here, whereas the
        /// knowledge-base and layer retrievals accept null for all but the project id. No reporter
        /// is passed to this processor call.
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveEngineTypeAsync(Guid projectId, Guid spatialReferenceId,
            Guid provenanceId, Guid workflowTaskId)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                response = await DataProcessor.RetrieveEngineType(projectId, spatialReferenceId, provenanceId,
                    workflowTaskId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }

       
        /// <summary>
        /// Passes the nullable ids through unchanged, so a null spatial reference, provenance or
        /// task id reaches RetrieveKnowledgeBase as null and is interpreted there. No Status key is
        /// added.
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveKnowledgeBaseAsync(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                response = await DataProcessor.RetrieveKnowledgeBase(projectId, spatialReferenceId, provenanceId, workflowTaskId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Retrieves layers for the given ids and, unlike the knowledge-base retrieval, stamps
        /// Status success after the processor returns.
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveLayersAsync(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                response = await DataProcessor.RetrieveLayers(projectId, spatialReferenceId, provenanceId, workflowTaskId).ConfigureAwait(false);
                // Add throws if the processor's dictionary already holds Status under its
                // comparer. The catch then adds ErrorMsg to that same dictionary, so the caller
                // sees the processor's entries alongside ErrorMsg.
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
        /// Lists CDP prioritizations for a project, then marks Status success. The same
        /// duplicate-key behaviour as the layer retrieval applies to the Status entry.
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveListOfCDPPrioritizationsAsync(Guid projectId)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                response = await DataProcessor.RetrieveListOfCDPPrioritizations(projectId).ConfigureAwait(false);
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
        /// Generates an assessment by passing the layer names, layer operations and overlay name,
        /// together with the geodatabase's local file path, to GenerateAssessmentAsync. It blocks
        /// on Result until that task finishes.
        /// </summary>
        public Dictionary<string, object> GenerateAssessment(Guid projectId, Geodatabase databaseName, string[] layerNames
            , string[] layerOperations, string overlayName)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Reporter reporter = new Progress<string>();
                // GetPath returns a Uri, and LocalPath turns it into a plain file system path
                // string for the processor. A null databaseName throws here and is caught below.
                response = DataProcessor.GenerateAssessmentAsync(projectId, databaseName.GetPath().LocalPath, layerNames, layerOperations, overlayName, reporter).Result;
            }
            catch (Exception ex)
            {
                // Result wraps a failure of the task in an AggregateException. ErrorMsg therefore
                // holds the wrapper's message, not the inner exception's message that the awaiting
                // methods in this class record.
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Looks up a lookup table's long name from its short name through a static
        /// EmdsDataProcessor member. It returns the processor's dictionary, or ErrorMsg on failure.
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveLookupTableLongNameFromShortNameAsync(string shortTableName)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string databaseName = "bob";
                response = await EmdsDataProcessor.RetrieveLookupTableLongNameFromShortName(databaseName, shortTableName).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Reverse of the long-name lookup: the long table name goes in, and the processor's
        /// dictionary for the short name comes back.
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveLookupTableShortNameFromLongNameAsync(string longTableName)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string databaseName = "bob";
                response = await EmdsDataProcessor.RetrieveLookupTableShortNameFromLongName(databaseName,
                    longTableName).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Returns what RetrieveMiscFieldByNumbers yields for the given ids, passing nullable ids
        /// through as the knowledge-base retrieval does. No Status is added.
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveMiscFieldByNumbersAsync(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                response = await DataProcessor.RetrieveMiscFieldByNumbers(projectId, spatialReferenceId, provenanceId, workflowTaskId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Unlike the other retrievals, this returns string values: the variables EmdsNwProcessor
        /// yields for the model file and topics string. On failure the exception message is stored
        /// under ErrorMsg, which still fits because it is a string.
        /// </summary>
        public static async Task<Dictionary<string, string>> RetrieveNetweaverVarsAsync(string modelFileName, string topics)
        {
            var response = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            EmdsNwProcessor nwProcessor = new EmdsNwProcessor();
            try
            {
                Reporter reporter = new Progress<string>();
                response = await nwProcessor.RetrieveNetweaverVarsAsync(modelFileName, topics, reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An exception here means the assignment above never completed, so ErrorMsg lands
                // in the initial case-insensitive dictionary.
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Returns the project list as string pairs from the processor. This is the only retrieval
        /// here that also writes an information-level log line with a timestamp when it fails.
        /// </summary>
        public async Task<Dictionary<string, string>> RetrieveProjectListAsync()
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                response = await DataProcessor.RetrieveProjectList().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // AppendToLog writes through Log.Information, so this failure appears twice in the
                // log: once at information level with the time, and once at error level below.
                AppendToLog("Server - Error Calling data service retrieve project list at  " + DateTime.Now + " with error message " + ex.Message +
                                Environment.NewLine);

                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;

        }
        /// <summary>
        /// Writes text at information level. A failure of the logger itself is caught and sent to
        /// debugger output instead, so a call from inside another catch block does not throw again.
        /// </summary>
        public static void AppendToLog(string text)
        {
            try
            {
                EmdsMainView.Log.Information(text);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }
        /// <summary>
        /// Copies the processor's string-valued parameters into an object-valued dictionary so the
        /// result has the same shape as the other dictionary-returning retrievals, then adds Status
        /// success.
        /// </summary>
        public static async Task<Dictionary<string, object>> RetrieveSmileModelParametersAsync(string filename)
        {
            EmdsSmileProcessor smileProcessor = new EmdsSmileProcessor();
            var response = new Dictionary<string, string>();
            // Built with the default comparer, so unlike most results here its keys are
            // case-sensitive: a caller looking up "status" will not find "Status".
            var actualResponse = new Dictionary<string, object>();
            try
            {
                Reporter reporter = new Progress<string>();
                response = await EmdsSmileProcessor.RetrieveSmileModelParameters(filename, reporter).ConfigureAwait(false);
                // Copies each key and value one by one. If the processor already returned a Status
                // key, the Add below throws, and the catch adds ErrorMsg to a dictionary that
                // still holds the copied parameters.
                foreach (var item in response)
                    actualResponse.Add(item.Key, item.Value);

                actualResponse.Add("Status", "success");
            }

            catch (Exception ex)
            {
                actualResponse.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return actualResponse;
        }
        public Dictionary<string, object> RetrieveTable(Geodatabase databaseName,
            string tableName, string sortColumn, string whereClause, bool getInputTable, int startRow,
            int endRow, bool returnShape)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Reporter reporter = new Progress<string>();
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Retrieves a table for the given ids from the named database. It passes the sort column,
        /// where clause, input-table flag, both shape flags, a reporter and the Geodatabase object
        /// straight to the processor.
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveTableByNumbersAsync(string databaseName,
            Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId,
                string sortColumn, string whereClause, bool getInputTable, bool returnShape, bool returnShapeAsWkt, Geodatabase geodatabase)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Reporter reporter = new Progress<string>();
                response = await DataProcessor.RetrieveTableByNumbersAsync(databaseName,
                    projectId, spatialReferenceId, provenanceId, workflowTaskId, 
                        sortColumn, whereClause, getInputTable, returnShape, returnShapeAsWkt, reporter, geodatabase).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Retrieves a table name for the given ids, passing sortColumn, whereClause and
        /// getInputTable through to the processor along with a reporter.
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveTableNameByNumbersAsync(Guid projectId
            , Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId
            , string sortColumn, string whereClause, bool getInputTable, bool returnShape)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Reporter reporter = new Progress<string>();
                string databaseName = string.Empty;
                response = await DataProcessor.RetrieveTableNameByNumbersAsync(databaseName, projectId, spatialReferenceId, provenanceId,
                    workflowTaskId, sortColumn, whereClause, getInputTable, reporter, null).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        public Dictionary<string, object> RetrieveDataTableAdvanced(Geodatabase databaseName, string tableName, bool isSqlServer, bool isSqlExpress,
            bool isSpatialLite, bool isSqlLocalDb, string username, string password, string servername, long startRow, long endRow, Boolean return1Row
            , Boolean sort, string sortBy, string customWhereClause)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Reporter reporter = new Progress<string>();
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Returns the DataTable that EmdsDataProcessor.ReturnDifferenceTable produces for the
        /// source and destination table and field pairs. There is no try/catch, so errors reach the
        /// caller as exceptions instead of an ErrorMsg entry.
        /// </summary>
        public static DataTable ReturnDifferenceTable(Geodatabase databaseName, string srcTable, string srcField,
            string destTable, string destField, bool returnShapeAsText)
        {
            Dictionary<string, object> response = new Dictionary<string, object>();
            var dt = EmdsDataProcessor.ReturnDifferenceTable(databaseName, srcTable, srcField, destTable, destField, returnShapeAsText);
            // The fixed name replaces whatever name the processor gave the table. A null result
            // makes this line throw a NullReferenceException.
            dt.TableName = "DifferenceTable";
            return dt;
        }
        public Dictionary<string, object> RetrieveTableSchema(Geodatabase databaseName,
            string tableName)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Reporter reporter = new Progress<string>();
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Returns task comments for the four ids, with showAllInformation passed through unchanged
        /// as in the project comments retrieval.
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveTaskCommentsAsync(Guid projectId, Guid spatialReferenceId,
            Guid provenanceId, Guid workflowDetailOffset, bool showAllInformation)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Reporter reporter = new Progress<string>();
                response = await DataProcessor.RetrieveTaskCommentsAsync(projectId, spatialReferenceId, provenanceId,
                    workflowDetailOffset, showAllInformation, reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }
        /// <summary>
        /// Retrieves workflow data for the ids. Unlike RetrieveTableByNumbersAsync, the Geodatabase
        /// is passed directly as the database argument instead of as a name string.
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveWorkflowByNumbersAsync(Geodatabase databaseName, Guid projectId, Guid? spatialReferenceId,
            Guid? provenanceId, Guid? workflowTaskId)
        {
            DataProcessor = new EmdsDataProcessor();
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Reporter reporter = new Progress<string>();
                response = await DataProcessor.RetrieveWorkflowByNumbersAsync(databaseName, projectId, spatialReferenceId, provenanceId, workflowTaskId
                    , reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }
            return response;
        }


    }
}
