/*
 * Wraps calls into the Netweaver, database, SMILE, CDP and LPA processors and hands each result
 * back as a Dictionary<string, object>. The typical method builds an empty case-insensitive
 * dictionary, calls a processor with a Progress<string> reporter, and either returns the
 * processor's own dictionary or, on an exception, adds an "ErrorMsg" entry and writes the message
 * to EmdsMainView.Log. Instance methods share the DataProcessor field, and most of them put a new
 * EmdsDataProcessor into it before doing anything else. Some methods add a "Status" or "Success"
 * marker after the call. The synchronous wrappers block on the async versions through .Result.
 */
using ArcGIS.Core.Data;
using EmdsForArcGisPro3.Services.Lpa;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace EmdsForArcGisPro3.Engines
{
    public partial class EmdsServices
    {
        /// <summary>
        /// Runs a Netweaver subset calculation on a new EmdsNwProcessor created for each call. The
        /// tableData argument comes in as a file path, not as table text. Failures come back as an
        /// "ErrorMsg" entry in the returned dictionary rather than as a thrown exception.
        /// </summary>
        public static async Task<Dictionary<string, object>> CalculateSubsetNetweaverAsync(
            string aliasString, string modelName, string modelFileName, Guid projectId,
            string analysisName, string assessmentName, string tableData, string uTopics,
            int levelId, string scenarioName, Guid? parentTaskOid, string tablePrefix,
            Geodatabase databaseName)
        {
            // If anything below throws, this empty dictionary is the one that receives "ErrorMsg".
            // On success it is replaced by the processor's dictionary, whose key comparer is
            // whatever that processor chose, so case-insensitive lookup holds only for this
            // fallback.
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            var nwProcessor = new EmdsNwProcessor();

            try
            {
                // Built with no handler and no ProgressChanged subscriber, so reports sent to it
                // are not shown anywhere; it exists to satisfy the processor's parameter.
                IProgress<string> reporter = new Progress<string>();

                // Reuses the parameter to hold the whole file text, so the processor receives
                // contents, not the path; a missing or unreadable file throws here and ends up as
                // "ErrorMsg" before the processor is called.
                tableData = File.ReadAllText(tableData);

                response = await nwProcessor.CalculateSubsetNetweaverAsync(aliasString, modelName, modelFileName,
                    projectId, analysisName, assessmentName, tableData, uTopics, levelId, scenarioName,
                    parentTaskOid, tablePrefix, databaseName, reporter).ConfigureAwait(false);
            }

            catch (Exception ex)
            {
                // Both calls that can throw run before response is reassigned, so the key is added
                // to the still-empty fallback dictionary and cannot collide.
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        /// <summary>
        /// Blocking wrapper over RetrieveListOfTasksAndParentsPerAssessmentAsync for callers that
        /// cannot await.
        /// </summary>
        public Dictionary<string, object> RetrieveListOfTasksAndParentsPerAssessment(string projectOid, string assessmentOid)
        {
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // .Result blocks the calling thread until the task finishes; an exception that
                // escapes the task arrives wrapped in an AggregateException.
                response = RetrieveListOfTasksAndParentsPerAssessmentAsync(projectOid, assessmentOid).Result;
            }
            catch (Exception ex)
            {
                // This catch only writes to debug output and returns the empty dictionary, so a
                // caller sees no "ErrorMsg"; errors inside the async method are already recorded
                // there as "ErrorMsg".
                Debug.WriteLine(ex.Message);
            }

            return response;
        }

        public async Task<Dictionary<string, object>> RetrieveListOfTasksAndParentsPerAssessmentAsync(string projectOid, string assessmentOid)
        {
            // Creates a processor only when none is set, so this method reuses whatever instance
            // an earlier call left in the field, unlike the methods below that replace it each
            // time.
            DataProcessor ??= new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                response = await DataProcessor.RetrieveListOfTasksAndParentsPerAssessmentAsync(projectOid, assessmentOid).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }

        /// <summary>
        /// Blocking wrapper with no catch of its own; the async method handles its own exceptions,
        /// so anything reaching the caller here would be an AggregateException from .Result.
        /// </summary>
        public static Dictionary<string, object> CommitNetweaverScenario(String database, String originalInputTableName,
            String outputTableName, String modelFileName, String aliasString, String changesToMake, string uTopics, int levelId)
        {
            return CommitNetweaverScenarioAsync(database, originalInputTableName, outputTableName, modelFileName,
                aliasString, changesToMake, uTopics, levelId).Result;
        }


        public static async Task<Dictionary<string, object>> CommitNetweaverScenarioAsync(String database, String originalInputTableName,
            String outputTableName, String modelFileName, String aliasString, String changesToMake,
            string uTopics, int levelId)
        {
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            var nwProcessor = new EmdsNwProcessor();

            try
            {
                IProgress<string> reporter = new Progress<string>();

                // Called on the EmdsNwProcessor type itself, not on the nwProcessor instance
                // created above.
                var resultItems = await EmdsNwProcessor.CommitNetweaverScenarioAsync(database, originalInputTableName,
                    outputTableName, modelFileName, aliasString, changesToMake, uTopics, levelId,
                    reporter).ConfigureAwait(false);

                // Copies the returned pairs into the case-insensitive dictionary one by one. Keys
                // that differ only by case, such as "Table" and "table", make Add throw
                // ArgumentException; the catch then adds "ErrorMsg" to a dictionary that already
                // holds the pairs copied so far.
                foreach (var item in resultItems)
                    response.Add(item.Key, item.Value);
            }

            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        public Dictionary<string, object> CreateLpaViewAsync(Geodatabase databaseName,
            string outputViewName, string inputTableName, string dtResultsTable)
        {
            // Overwrites the shared DataProcessor field with a new instance, so any later call on
            // this object that reads the field gets this one.
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                IProgress<string> reporter = new Progress<string>();
            }

            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        public Dictionary<string, object> CreateUpdatedInputTable(Geodatabase databaseName,
            string tableName, string analysisname, string scenarionname)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                IProgress<string> reporter = new Progress<string>();
            }

            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        /// <summary>
        /// Deletes the project by its id through the data processor and returns the processor's
        /// dictionary, or the fallback with "ErrorMsg" if the call throws.
        /// </summary>
        public async Task<Dictionary<string, object>> DeleteProjectAsync(Guid projectId)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                IProgress<string> reporter = new Progress<string>();

                response = await DataProcessor.DeleteProject(projectId, reporter).ConfigureAwait(false);
            }

            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }

        public async Task<Dictionary<string, object>> DeleteProjectAssessmentsAsync(Guid projectId, Guid assessmentOid)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                response = await DataProcessor.DeleteProjectAssessments(projectId, assessmentOid).ConfigureAwait(false);
                // Add throws ArgumentException if the processor's dictionary already has a
                // "Status" key (any casing when its comparer ignores case). The catch then adds
                // "ErrorMsg" to that same dictionary, so the caller gets the processor's entries
                // plus the error.
                response.Add("Status", "success");
            }

            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        public Dictionary<string, object> DeleteTablesBasedOnList(Geodatabase databaseName,
            string baseTablesNamesToDelete)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                IProgress<string> reporter = new Progress<string>();
            }

            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }

        public Dictionary<string, object> FixTableNames(Geodatabase databaseName,
            string currentTableName, string newTableName, bool needTemp)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }


        public Dictionary<string, object> UpdatePortfolioYearField(Geodatabase databaseName,
            string masterPortfolioName, string tick, string tableName, string aliasName)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Convert.ToInt32 returns 0 for a null string and throws FormatException or
            // OverflowException for text that is not a 32-bit integer. There is no catch in this
            // method, so those exceptions reach the caller.
            var tickYear = Convert.ToInt32(tick);

            return response;
        }


        public Dictionary<string, object> DeleteTableIfExists(Geodatabase databaseName, string tableName)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }


        public Dictionary<string, object> CopyPortfolioAndAddYearField(Geodatabase databaseName,
            string tableName, string aliasName)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Prefixes "master__" to whichever of the two names is longer. For example, tableName
            // "stands" (6) and aliasName "st" (2) give "master__stands"; on equal lengths the
            // alias wins. A null tableName or aliasName throws NullReferenceException here, since
            // there is no catch in this method.
            if (tableName.Length > aliasName.Length)
                response.Add("MasterPortfolioName", "master__" + tableName);
            else
                response.Add("MasterPortfolioName", "master__" + aliasName);

            return response;
        }

        public Dictionary<string, object> CopyOverlayTableRemovingRows(Geodatabase databaseName,
            string tableName, string tableNameWithInfoToRemove, string tableWithBlockIds)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "NewOverlayName", "somethingelse" }
            };
        }


        /// <summary>
        /// Passes the script text, file name, parameters and version type unchanged to the data
        /// processor and returns its dictionary.
        /// </summary>
        public async Task<Dictionary<string, object>> ExecutePythonScriptAsync(string scriptText,
            string scriptFileName, string parameters, string versionType)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                response = await DataProcessor.ExecutePythonScript(scriptText, scriptFileName, parameters, versionType).ConfigureAwait(false);
            }

            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        public Dictionary<string, object> ExecuteRScript(Geodatabase databaseName,
            string projectName, string scriptText, string scriptFileName, string parameters)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
            }

            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }

        public static async Task<Dictionary<string, object>> ExecuteSMILEAsync(string filename,
            string dataTable, string mappingTable, string taskName)
        {
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            var processor = new EmdsSmileProcessor();


            try
            {
                IProgress<string> reporter = new Progress<string>();

                response = await processor.ExecuteSMILE(filename, dataTable, mappingTable, taskName, reporter).ConfigureAwait(false);

                // Same rule as the other Add-based markers: a "Status" key already present in the
                // processor's result makes this throw, and the catch appends "ErrorMsg" to that
                // result.
                response.Add("Status", "success");
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        public async Task<Dictionary<string, object>> CalculateShapeSectionsForNetCDFFileAsync(string fileName)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Called on the EmdsDataProcessor type, not through the DataProcessor instance
                // assigned above.
                response = await DatabaseServices.EmdsDataProcessor.CalculateShapeSectionsForNetCDFFile(fileName).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        public async Task<Dictionary<string, object>> ReturnDimensionsForNetCDFFileAsync(string fileName)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                IProgress<string> reporter = new Progress<string>();

                // Also a static call; the reporter is handed on, but with no handler it shows
                // nothing.
                response = await DatabaseServices.EmdsDataProcessor.ReturnDimensionsForNetCDFFileAsync(fileName, reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        public async Task<Dictionary<string, object>> RetrieveRasterTableFieldsAsync(string tableName,
            Geodatabase databaseName)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                IProgress<string> reporter = new Progress<string>();

                response = await DataProcessor.RetrieveRasterTableFieldsAsync(tableName, databaseName, reporter).ConfigureAwait(false);

                // TryAdd leaves an existing "Success" entry from the processor untouched and only
                // fills it in when missing. The value is the string "true", not a bool.
                response.TryAdd("Success", "true");
            }

            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        public Dictionary<string, object> GenerateRasterAssessmentTable(string fileNames,
            DataTable inputTable, string tableName)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                IProgress<string> reporter = new Progress<string>();

                response.TryAdd("Success", "true");
            }

            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }

        public async Task<Dictionary<string, object>> ReturnDataFromNetCDFFileAsync(string fileName,
            int startX, int startY, int shapeX, int shapeY)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                IProgress<string> reporter = new Progress<string>();

                // The start and shape arguments are forwarded to the processor as given, with no
                // range check here.
                response = await DatabaseServices.EmdsDataProcessor.ReturnDataFromNetCDFFileAsync(fileName, startX, startY, shapeX, shapeY, reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        public Dictionary<string, object> ExecuteSqlScript(String databaseName, String projectName,
            String scriptText, String parameters)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
            }

            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        public Dictionary<string, object> ExecuteWorkflow(String workflowLibraryName,
            Geodatabase databaseName, String workflowFileName, String workflowName,
            String activitiesNames, String inputParameters, String outputParameters)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
            }

            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }



        /// <summary>
        /// Exports CDP contribution data through a new EmdsCdpProcessor created for each call. All
        /// id, level and file arguments are passed on unchanged, along with the single-file and
        /// single-worksheet flags.
        /// </summary>
        public static async Task<Dictionary<string, object>> ExportCDPContributionsAsync(Guid projectId,
            string spatialReferenceIds, string provenanceIds, string workflowtaskDetailIds, string sourceLevels,
            string destLevels, string saveFileName, bool singleFile, bool singleWorksheet)
        {
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);


            var cdpServices = new EmdsCdpProcessor();


            try
            {
                IProgress<string> reporter = new Progress<string>();


                response = await cdpServices.ExportCDPContributionsAsync(projectId, spatialReferenceIds,
                    provenanceIds, workflowtaskDetailIds, sourceLevels, destLevels, saveFileName,
                    singleFile, singleWorksheet, reporter).ConfigureAwait(false);
            }

            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }

        public static async Task<Dictionary<string, object>> ExportCDPTradeoffsAsync(Guid projectId,
            string spatialReferenceIds, string provenanceIds, string workflowtaskDetailIds, string criteriaNames,
            String saveFileName, bool singleFile, bool singleWorksheet)
        {
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);


            // Created outside the try, unlike the other methods; the constructor only captures the
            // current synchronization context.
            IProgress<string> reporter = new Progress<string>();

            var cdpServices = new EmdsCdpProcessor();

            try
            {
                response = await cdpServices.ExportCDPTradeoffsAsync(projectId, spatialReferenceIds,
                    provenanceIds, workflowtaskDetailIds, criteriaNames, saveFileName, singleFile,
                    singleWorksheet, reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Writes the message to debug output as well as to the log, then adds "ErrorMsg"
                // to the empty fallback dictionary.
                Debug.WriteLine(ex.Message);
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        public async Task<Dictionary<string, object>> ExportProjectAsync(Guid projectId,
            string destinationPath, string exportFileName,
            bool exportTemplates, bool exportModels)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);


            try
            {
                IProgress<string> reporter = new Progress<string>();

                response = await DataProcessor.ExportProjectAsync(projectId, destinationPath,
                    exportFileName, exportTemplates, exportModels, reporter).ConfigureAwait(false);

                // TryAdd does not overwrite a "Status" the export already returned, so a
                // processor-supplied status wins over "success".
                response.TryAdd("Status", "success");
            }

            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        public async Task<Dictionary<string, object>> ExportToExcelAsync(Guid projectId, string spatialReferenceIDs,
            string provenanceIds, string workflowTaskIds, string fileName, bool singleFile, bool singleSpreadSheet)
        {
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            DataProcessor = new DatabaseServices.EmdsDataProcessor();


            try
            {
                IProgress<string> reporter = new Progress<string>();

                response = await DataProcessor.ExportToExcel(projectId, spatialReferenceIDs,
                    provenanceIds, workflowTaskIds, fileName, singleFile,
                    singleSpreadSheet, reporter).ConfigureAwait(false);

                // Uses Add rather than TryAdd, so a "Status" key already in the export result
                // throws and leads to "ErrorMsg" being added to that result.
                response.Add("Status", "success");
            }

            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        public static async Task<Dictionary<string, object>> GetLpaQuestionsAsync(string filename)
        {
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            var lpaProcessor = new EmdsLpaProcessor();

            try
            {
                IProgress<string> reporter = new Progress<string>();


                // Called on the EmdsLpaProcessor type rather than the lpaProcessor instance.
                response = await EmdsLpaProcessor.RetrieveQuestions(filename, reporter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
            }

            return response;
        }


        public async Task<Dictionary<string, object>> ImportProjectAsync(string inputFile, string projectRootDirectory)
        {
            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Proceeds only when the path contains ".zip" anywhere, compared case-sensitively.
            // "proj.zip" and "a.zip.bak" pass, but "Proj.ZIP" returns an empty dictionary with
            // neither "Status" nor "ErrorMsg". A null inputFile throws here, outside the try, and
            // faults the returned task.
            if (inputFile.Contains(".zip"))
            {
                DataProcessor = new DatabaseServices.EmdsDataProcessor();

                try
                {
                    IProgress<string> reporter = new Progress<string>();

                    response = await DataProcessor.ImportProjectAsync(inputFile, projectRootDirectory,
                        reporter).ConfigureAwait(false);

                    // TryAdd keeps any "Status" the import itself returned.
                    response.TryAdd("Status", "success");
                }
                catch (Exception ex)
                {
                    response.Add("ErrorMsg", ex.Message);
                    EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
                }
            }

            return response;
        }


        public async Task<Dictionary<string, object>> InitClientConnectionAsync(string sourceApp, string uniqueId)
        {
            DataProcessor = new DatabaseServices.EmdsDataProcessor();

            var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Static call on EmdsDataProcessor; the source application name and unique id are
                // passed through unchanged.
                response = await DatabaseServices.EmdsDataProcessor.InitClientConnection(sourceApp, uniqueId).ConfigureAwait(false);

                // A "Status" already returned by the connection call makes Add throw, and the
                // catch then adds "ErrorMsg" to that same dictionary.
                response.Add("Status", "success");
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
