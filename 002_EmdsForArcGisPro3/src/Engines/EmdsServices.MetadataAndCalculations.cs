/*
 * Provides the metadata and calculation entry points of EmdsServices: each method creates a
 * processor (EmdsDataProcessor, EmdsCdpProcessor, EmdsNwProcessor or EmdsLpaProcessor), forwards
 * its arguments, and hands back the processor's string-keyed result dictionary. Instance methods
 * that use the data processor first replace the shared DataProcessor property with a new instance;
 * the static ones keep their processor in a local variable. Many wrappers add a "Status" of
 * "success" when the processor did not set one. Exceptions raised while awaiting the processor are
 * caught, logged through EmdsMainView.Log, and usually returned as an "ErrorMsg" entry, so callers
 * inspect keys instead of catching. RetrieveUniqueValueCountActAsync alone queries a geodatabase
 * directly, on the ArcGIS Pro worker thread.
 */
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using EmdsForArcGisPro3.DatabaseServices;
using EmdsForArcGisPro3.Services.Lpa;
using System.Data;
using Task = System.Threading.Tasks.Task;

namespace EmdsForArcGisPro3.Engines;

public partial class EmdsServices
{
    /// <summary>
    /// Creates a processor up front so DataProcessor is non-null even before any method has run.
    /// </summary>
    public EmdsServices()
    {
        DataProcessor = new EmdsDataProcessor();
    }

    public Project? CurrentEmdsProject { get; set; }
    /// <summary>
    /// Most instance methods below assign a fresh EmdsDataProcessor here before use, so an instance
    /// set from outside lasts only until the next such call.
    /// </summary>
    public EmdsDataProcessor DataProcessor { get; set; }
    

    public async Task<Dictionary<string, object>> AddAliasAsync(Guid projectId, Guid spatialReferenceId,
        Guid provenanceId, Guid workflowTaskId, string aliasString, string type, string dbType)
    {
        // Frame 0 of a stack trace built inside this method is the method itself; printing it
        // writes this method's signature to the console as a call trace.
        var st = new System.Diagnostics.StackTrace(0, true);
        var sf = st.GetFrame(0);
        Console.WriteLine(sf?.GetMethod());
        DataProcessor = new EmdsDataProcessor();
        // The initial case-insensitive dictionary is what the catch block writes into when the
        // awaited call throws, because the assignment from the processor never happens in that
        // case.
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if(type.ToLower() == "analysis")
                response = await DataProcessor.AddAlias(projectId, spatialReferenceId, provenanceId, workflowTaskId, aliasString, type, dbType).ConfigureAwait(false);
            else
                response = await DataProcessor.AddAlias(projectId, spatialReferenceId, provenanceId, workflowTaskId, aliasString, type, dbType).ConfigureAwait(false);
            // The processor's dictionary replaces the local one and may use a case-sensitive
            // comparer, so both spellings are checked to avoid adding a second status entry beside
            // a lowercase one.
            if (!response.ContainsKey("Status") && !response.ContainsKey("status"))
            {
                response.Add("Status", "success");
            }
        }
        catch (Exception ex)
        {
            // Errors are reported through the returned dictionary instead of being rethrown, so
            // callers must look for "ErrorMsg" to detect failure.
            response.Add("ErrorMsg",ex.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error in AddAliasAsyncOccurred : {Error}", ex.Message);
        }
        EmdsMainView.Log.Information("EMDSServerService:   Finished AddAlias");
        return response;
    }
    

    public async Task<Dictionary<string, object>> RetrieveUniqueValueCountAsync(Geodatabase databaseName, string tableName,
        string columnName, CancellationToken token)
    {
        // Forwards to RetrieveUniqueValueCountActAsync, which does its own error handling, so this
        // wrapper adds no try/catch.
        return await RetrieveUniqueValueCountActAsync(databaseName, tableName, columnName, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the processor's own boolean for the deletion; any exception is turned into false
    /// without being logged, so a false result does not say which case occurred.
    /// </summary>
    public async Task<bool> DeleteProjectTaskPath(Guid projectOid, Guid analysisId)
    {
        // Starts as true, so the result is false only when the processor returns false or throws.
        var result = true;

        try
        {
            DataProcessor = new EmdsDataProcessor();
            result =
                await DataProcessor.DeleteProjectTaskPath(projectOid, analysisId).ConfigureAwait(false);
        }
        catch (Exception)
        {
            result = false;
        }

        return result;
    }

    public async Task<bool> DeleteProjectWorkflowTask(Guid projectOid, Guid analysisId, Guid scenarioId)
    {
        var result = true;

        try
        {
        }
        catch (Exception)
        {
            result = false;
        }

        return result;
    }

    /// <summary>
    /// Counts the distinct values of one column in a named feature class and returns the count as
    /// the string entry "UniqueValues" next to "Status". If no feature class matches the name, no
    /// search is run and the count is reported as "0" with a success status.
    /// </summary>
    public async Task<Dictionary<string, object>> RetrieveUniqueValueCountActAsync(Geodatabase databaseName, string tableName, string columnName, CancellationToken token)
    {
        var st = new System.Diagnostics.StackTrace(0, true);
        var sf = st.GetFrame(0);
        var results = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // Declared outside the lambda so the closure running on the worker thread can increment it
        // and the code after the await can read the total.
        long counter = 0;
        Console.WriteLine(sf?.GetMethod());
        DataProcessor = new EmdsDataProcessor();

        try
        {
            var reporter = new Progress<string>();


            // The DISTINCT prefix together with a single sub-field makes the cursor return one row
            // per distinct column value. For example, values A, A, B in the column give two rows
            // and a count of 2.
            var queryFilter = new QueryFilter
            {
                PrefixClause = @"DISTINCT",
                SubFields = columnName
            };
            
            // ArcGIS Pro geodatabase calls have to run on its main CIM thread, which
            // QueuedTask.Run provides; ConfigureAwait(false) lets the code after it continue on
            // any thread.
            await QueuedTask.Run(() =>
            {
                // Only feature class definitions are listed, so a standalone table with the
                // requested name is not found and yields a count of 0.
                var featureClassDefinitions = databaseName.GetDefinitions<FeatureClassDefinition>();
                List<string> fcNames = featureClassDefinitions
                    .Select(fdef => fdef.GetName()).ToList();
                FeatureClass? featureClass = null;
                foreach (var fcName in fcNames)
                {
                    // The names are compared after lowercasing both sides, so "Parcels" matches
                    // "PARCELS"; the loop stops at the first match.
                    if (fcName.ToLower() != tableName.ToLower()) continue;
                    featureClass = databaseName.OpenDataset<FeatureClass>(fcName);
                    break;
                }

                // Cancellation is checked once, after the lookup and before the search, not while
                // rows are counted; the resulting OperationCanceledException is caught below and
                // returned as "ErrorMsg".
                token.ThrowIfCancellationRequested();
                // The null-conditional yields a null cursor when no feature class matched, and the
                // null check that follows skips counting in that case.
                var rowCursor = featureClass?.Search(queryFilter);
                if (rowCursor != null)
                    while (rowCursor.MoveNext())
                    {
                        // Each row the cursor returns is one distinct value, so the number of
                        // MoveNext calls that return true is the count.
                        counter += 1;
                    }
            }, TaskCreationOptions.None).ConfigureAwait(false);

            // The results dictionary is created here and never replaced, so this check always
            // finds no status and adds "success".
            if (!results.ContainsKey("Status") && !results.ContainsKey("status"))
            {
                results.Add("Status", "success");
            }
            // The count is stored as a string, not a number, so callers must parse it.
            results.Add("UniqueValues", counter.ToString());
        }
        catch (Exception ex)
        {
            results.Add("ErrorMsg", ex.Message);
            // Both the error text and the log entry are produced, but neither "Status" nor
            // "UniqueValues" is added on failure.
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred in RetrieveUniqueValueCountActAsync: {Error}.",
                ex.Message);
        }

        EmdsMainView.Log.Information("EMDSServerService:   Finished RetrieveUniqueValueCountActAsync.");
        return results;
    }

    public static Dictionary<string, object> AddSmileMetadata(string modelFileName, string descriptions,
        string answerTableNames, string symbology, string comments, string misc)
    {
        return new Dictionary<string, object>();
    }

    /// <summary>
    /// Forwards CDP metadata to EmdsDataProcessor.AddCDPMetadata and logs the method name as a
    /// fixed string on failure; AddCdpMetadataAsync makes the same processor call and differs in
    /// how it writes its error log.
    /// </summary>
    public async Task<Dictionary<string, object>> AddCDPMetadataAsync(Guid projectId, Guid spatialReferenceId,
        Guid provenanceId, Guid workflowTaskId, string inputTableName, string prioritizationName, string displayFieldName, string misc)
    {
        var st = new System.Diagnostics.StackTrace(0, true);
        var sf = st.GetFrame(0);
        var results = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        Console.WriteLine(sf?.GetMethod());
        DataProcessor = new EmdsDataProcessor();

        try
        {
            results = await DataProcessor.AddCDPMetadata(projectId, spatialReferenceId, provenanceId, workflowTaskId, inputTableName, prioritizationName, displayFieldName, misc).ConfigureAwait(false);
            if (!results.ContainsKey("Status") && !results.ContainsKey("status"))
            {
                results.Add("Status", "success");
            }
        }
        catch (Exception ex)
        {
            results.Add("ErrorMsg", ex.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred in AddCDPMetadataAsync: {Error}.", ex.Message);
        }

        EmdsMainView.Log.Information("EMDSServerService:   Finished AddCDPMetadaAsync");
        return results;
    }

    /// <summary>
    /// Does no asynchronous work, so it returns an already completed task through Task.FromResult
    /// instead of being declared async.
    /// </summary>
    public static Task<Dictionary<string, object>> InitializeWorkflowEngineAsync()
    {
        var st = new System.Diagnostics.StackTrace(0, true);
        var sf = st.GetFrame(0);
        var results = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        Console.WriteLine(sf?.GetMethod());

        try
        {
            if (!results.ContainsKey("Status") && !results.ContainsKey("status"))
            {
                results.Add("Status", "success");
            }
        }
        catch (Exception ex)
        {
            results.Add("ErrorMsg", ex.Message);
            // GetFrame can return null, so the method name is logged only when a frame was
            // captured.
            if (sf != null)
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred in  " + sf.GetMethod()?.Name +
                                       ": " + ex.Message);
        }

        return Task.FromResult(results);
    }

    /// <summary>
    /// Clones a task through the data processor; deepCopy and tablePrefix are passed through
    /// unchanged, and the processor's result decides the returned entries apart from the default
    /// status.
    /// </summary>
    public async Task<Dictionary<string, object>> CloneTaskAsync(Guid projectId, Guid assessmentId, Guid provenanceId,
        Guid selectedGuid, string newAssessmentName, bool deepCopy, string tablePrefix)
    {
        var st = new System.Diagnostics.StackTrace(0, true);
        var sf = st.GetFrame(0);
        var results = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        Console.WriteLine(sf?.GetMethod());
        DataProcessor = new EmdsDataProcessor();

        try
        {
            var reporter = new Progress<string>();

            results = await DataProcessor.CloneTaskAsync(projectId, assessmentId, provenanceId, selectedGuid, newAssessmentName, deepCopy, tablePrefix, reporter).ConfigureAwait(false);
            if (!results.ContainsKey("Status") && !results.ContainsKey("status"))
            {
                results.Add("Status", "success");
            }
        }
        catch (Exception ex)
        {
            results.Add("ErrorMsg", ex.Message);
            if (sf != null)
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred in  " + sf.GetMethod()?.Name +
                                       ": " + ex.Message);
        }

        return results;
    }

    public Dictionary<string, object> CompareTaskPathsAsync(Guid projectId, Guid firstTaskId, Guid secondTaskId, bool compareEntireTaskPath)
    {
        var st = new System.Diagnostics.StackTrace(0, true);
        var sf = st.GetFrame(0);
        var results = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        Console.WriteLine(sf?.GetMethod());
        DataProcessor = new EmdsDataProcessor();
        try
        {
            if (!results.ContainsKey("Status") && !results.ContainsKey("status"))
            {
                results.Add("Status", "success");
            }
        }
        catch (Exception ex)
        {
            results.Add("ErrorMsg", ex.Message);
            if (sf != null)
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred in  " + sf.GetMethod()?.Name +
                                       ": " + ex.Message);
        }

        return results;
    }

    /// <summary>
    /// Makes the same EmdsDataProcessor.AddCDPMetadata call as AddCDPMetadataAsync, but logs the
    /// method name taken from the stack frame rather than a fixed string.
    /// </summary>
    public async Task<Dictionary<string, object>> AddCdpMetadataAsync(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, string inputTableName, string prioritizationName, string displayFieldName, string misc)
    {
        var st = new System.Diagnostics.StackTrace(0, true);
        var sf = st.GetFrame(0);
        var results = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        Console.WriteLine(sf?.GetMethod());
        DataProcessor = new EmdsDataProcessor();

        try
        {
            results = await DataProcessor.AddCDPMetadata(projectId, spatialReferenceId, provenanceId, workflowTaskId, inputTableName, prioritizationName, displayFieldName, misc).ConfigureAwait(false);
            if (!results.ContainsKey("Status") && !results.ContainsKey("status"))
            {
                results.Add("Status", "success");
            }
        }
        catch (Exception ex)
        {
            results.Add("ErrorMsg", ex.Message);
            if (sf != null)
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred in  " + sf.GetMethod()?.Name +
                                       ": " + ex.Message);
        }

        return results;
    }

    /// <summary>
    /// The spatial reference, provenance and workflow task ids are optional here and are passed to
    /// the processor as nullable values, unlike most other metadata methods in this class.
    /// </summary>
    public async Task<Dictionary<string, object>> AddLayerInformationAsync(string layerToAdd, Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId)
    {
        var st = new System.Diagnostics.StackTrace(0, true);
        var sf = st.GetFrame(0);
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        DataProcessor = new EmdsDataProcessor();
        try
        {
            response = await DataProcessor.AddLayerInformation(layerToAdd, projectId, spatialReferenceId, provenanceId, workflowTaskId).ConfigureAwait(false);
            // TryAdd leaves an existing "Status" entry in place instead of throwing; whether a
            // differently cased key counts as existing depends on the comparer of the dictionary
            // the processor returned.
            response.TryAdd("Status", "success");
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg",ex.Message);
            if (sf != null)
                EmdsMainView.Log.Error("EMDSServerService:   Error occurred in " + sf.GetMethod()?.Name +
                                       ": " + ex.Message);
        }
        return response;
    }

    /// <summary>
    /// Forwards LPA metadata to the data processor; note the argument order differs from the other
    /// metadata methods, with assessmentId and provenanceId last.
    /// </summary>
    public async Task<Dictionary<string, object>> AddLpaMetadataAsync(Guid projectId, Guid workflowTaskDetailId, string prologFileName, string kslFileName, string comments, string misc, Guid assessmentId, Guid provenanceId)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var st = new System.Diagnostics.StackTrace(0, true);
        st.GetFrame(0);
        DataProcessor = new EmdsDataProcessor();
        try
        {
            // The processor receives the arguments in the same order as this method's parameters,
            // so a reordering on either side must be mirrored on the other.
            response = await DataProcessor.AddLpaMetadata(projectId, workflowTaskDetailId, prologFileName, kslFileName, comments,
                misc, assessmentId, provenanceId).ConfigureAwait(false);
            if (!response.ContainsKey("Status") && !response.ContainsKey("status"))
            {
                response.Add("Status", "success");
            }
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
        }

        return response;
    }

    /// <summary>
    /// Records the three NetWeaver influence table names for a workflow task through the data
    /// processor and applies the usual status default.
    /// </summary>
    public async Task<Dictionary<string, object>> AddNwMetadataAsync(Guid projectId, Guid spatialReferenceId,
        Guid provenanceId, Guid workflowTaskId, string influenceRankTableName, string influenceTableName,
        string influenceRankSummaryTableName, string misc)
    {
        DataProcessor = new EmdsDataProcessor();
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            response = await DataProcessor.AddNwMetadata(projectId, spatialReferenceId, provenanceId, workflowTaskId,
                influenceRankTableName,
                influenceTableName, influenceRankSummaryTableName, misc).ConfigureAwait(false);
            if (!response.ContainsKey("Status") && !response.ContainsKey("status"))
            {
                response.Add("Status", "success");
            }
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
        }

        return response;
    }

    /// <summary>
    /// Same flow as AddAliasAsync but calls the processor's AddOutputAlias, with type and dbType
    /// passed through unchanged.
    /// </summary>
    public async Task<Dictionary<string, object>> AddOutputAliasAsync(Guid projectId,
        Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, string aliasString, string type, string dbType)
    {
        DataProcessor = new EmdsDataProcessor();
        Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            response = await DataProcessor.AddOutputAlias(projectId, spatialReferenceId, provenanceId, workflowTaskId, aliasString, type, dbType).ConfigureAwait(false);
            if (!response.ContainsKey("Status") && !response.ContainsKey("status"))
            {
                response.Add("Status", "success");
            }
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
        }

        return response;
    }

    /// <summary>
    /// Writes a DataTable into a SQLite table through the static EmdsDataProcessor method; it does
    /// not add a "Status" entry, so the returned keys are exactly what that method produced.
    /// </summary>
    public async Task<Dictionary<string, object>> UpdateDataIntoSqliteTableAsync(string databaseName, string tableName,
        DataTable results)
    {
        DataProcessor = new EmdsDataProcessor();
        Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var reporter = new Progress<string>();
            // The processor takes the table first and the database name third, the reverse of this
            // wrapper's parameter order, so the arguments are deliberately swapped here; the four
            // trailing flags are all passed as false.
            response = await EmdsDataProcessor
                .UpdateDataIntoSqliteTableAsync(results, tableName, databaseName, reporter, false, false, false, false).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // On failure the error is only logged, so the caller gets back the empty dictionary
            // with no "ErrorMsg" entry.
            EmdsMainView.Log.Error("Error in UpdateDataIntoSqliteTable in Program.cs - " + ex.Message);
        }

        return response;
    }
    

    /// <summary>
    /// Passes the model file name and message to the data processor for the given project and
    /// returns its dictionary unchanged on success, without a default status.
    /// </summary>
    public async Task<Dictionary<string, object>> AlterUpdatedNetweaverTableAsync(string modelFileName, string message,
        Guid projectId)
    {
        var st = new System.Diagnostics.StackTrace(0, true);
        var sf = st.GetFrame(0);
        DataProcessor = new EmdsDataProcessor();
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var reporter = new Progress<string>();
            response = await DataProcessor.AlterUpdatedNetweaverTableAsync(modelFileName, message, projectId, reporter).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
        }

        return response;
    }

    /// <summary>
    /// Static, so it uses a local EmdsCdpProcessor rather than the shared DataProcessor property;
    /// the processor's dictionary is returned as-is with no default status.
    /// </summary>
    public static async Task<Dictionary<string, object>> RetrieveCDPContributionsAsync(Guid projectId,
        Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, string modelFileName, int targetId, int srcId)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var cdpProcessor = new EmdsCdpProcessor();
        try
        {
            var reporter = new Progress<string>();
            response = await cdpProcessor.RetrieveCDPContributionsAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, 
                modelFileName, targetId, srcId, reporter).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
        }

        return response;
    }

    /// <summary>
    /// Same parameters in the same order as RecalculateCdp2Async, which it simply awaits, so both
    /// spellings of the name reach one implementation.
    /// </summary>
    public static async Task<Dictionary<string, object>> RecalculateCDP2Async(string prioritizationName, string cdpModelFileName,
        DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid spatialReferenceId,
        Guid provenanceId, Guid workflowTaskId, int targetId, int sourceId)
    {
        return await RecalculateCdp2Async(prioritizationName, cdpModelFileName, inputTable, levelId, fieldMappingString,
            projectId, spatialReferenceId, provenanceId,
            workflowTaskId, targetId, sourceId).ConfigureAwait(false);
    }

    // ReSharper disable once MemberCanBePrivate.Global
    public static async Task<Dictionary<string, object>> RecalculateCdp2Async(string prioritizationName, string cdpModelFileName,
        DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid spatialReferenceId,
        Guid provenanceId, Guid workflowTaskId, int targetId, int sourceId)
    {
        // Only exceptions add entries here; any status or result keys come from
        // EmdsCdpProcessor.RecalculateCdp2Async.
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var cdpProcessor = new EmdsCdpProcessor();
        try
        {
            var reporter = new Progress<string>();
            response = await cdpProcessor.RecalculateCdp2Async(prioritizationName, cdpModelFileName, inputTable, levelId, 
                fieldMappingString,
                projectId, spatialReferenceId, provenanceId, workflowTaskId, targetId, sourceId, reporter).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
        }

        return response;
    }

    /// <summary>
    /// Forwards to CalculateCdpAsync with identical arguments, giving a second spelling of the
    /// method name.
    /// </summary>
    public static async Task<Dictionary<string, object>> CalculateCDPAsync(Geodatabase geodatabase, Guid projectId, string prioritizationName,
        string cdpModelFileName, string inputTableName, DataTable inputTable, int levelId, string fieldMappingString,
        Guid spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, bool isClassical, bool IsRaster)
    {
        return await CalculateCdpAsync(geodatabase, projectId, prioritizationName, cdpModelFileName, inputTableName,
            inputTable, levelId, fieldMappingString, spatialReferenceId, provenanceId, workflowTaskId,
            isClassical, IsRaster).ConfigureAwait(false);
    }

    /// <summary>
    /// Classic CDP variant: besides the field mapping it passes field group names, category names
    /// and other fields to the processor, and it takes no raster flag.
    /// </summary>
    public static async Task<Dictionary<string, object>> CalculateClassicCdpAsync(Geodatabase myGeodatabase, Guid projectId, string prioritizationName,
        string cdpModelFileName, string inputTableName, DataTable inputTable, int levelId,
        string fieldMappingString, string fieldGroupNames, string categoryNames,
        string otherFields, Guid spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId,
        bool isClassical)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var cdpProcessor = new EmdsCdpProcessor();
        try
        {
            var reporter = new Progress<string>();
            // This await has no ConfigureAwait(false), so when a synchronization context is
            // present the method resumes on it, unlike the other CDP wrappers.
            response = await cdpProcessor.CalculateClassicCdpAsync(myGeodatabase, projectId, prioritizationName, cdpModelFileName, 
                inputTableName, inputTable, levelId, fieldMappingString, fieldGroupNames, categoryNames, otherFields, 
                spatialReferenceId, provenanceId, workflowTaskId, isClassical, reporter);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
        }

        return response;
    }

    /// <summary>
    /// Runs a CDP calculation against the given geodatabase through a local EmdsCdpProcessor;
    /// isClassical and IsRaster are passed through for the processor to choose its path.
    /// </summary>
    public static async Task<Dictionary<string, object>> CalculateCdpAsync(Geodatabase geodatabase, Guid projectId, string prioritizationName,
        string cdpModelFileName, string inputTableName, DataTable inputTable, int levelId, string fieldMappingString,
        Guid spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, bool isClassical, bool IsRaster)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var cdpProcessor = new EmdsCdpProcessor();
        try
        {
            var reporter = new Progress<string>();
            response = await cdpProcessor.CalculateCdpAsync(geodatabase, projectId, prioritizationName, cdpModelFileName, 
                inputTableName, 
                inputTable, levelId, fieldMappingString, spatialReferenceId, provenanceId, workflowTaskId, 
                isClassical, IsRaster, reporter).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
        }

        return response;
    }

    /// <summary>
    /// Despite the Async suffix this runs synchronously and returns the dictionary directly.
    /// </summary>
    public static Dictionary<string, object> CalculateLPAAsync(DataTable InputTable, string[] schema, string[] mapStrings, string modelName, string outputTableName)
    {
        // These guards run before the try block, so a null argument surfaces to the caller as
        // ArgumentNullException instead of being turned into an "ErrorMsg" entry; InputTable is
        // not checked here.
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(mapStrings);
        ArgumentNullException.ThrowIfNull(modelName);
        ArgumentNullException.ThrowIfNull(outputTableName);
       
        var st = new System.Diagnostics.StackTrace(0, true);
        st.GetFrame(0);
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var engine = new EmdsLpaProcessor();
        try
        {
            var reporter = new Progress<string>();
            // RunLPAModel is static and receives the caller's mapStrings array as given.
            response = EmdsLpaProcessor.RunLPAModel(modelName, InputTable, mapStrings, reporter);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
        }

        return response;
    }


    /// <summary>
    /// Passes every argument, including the optional parent task id and the raster flag, to
    /// EmdsNwProcessor.CalculateNetweaverAsync together with a progress reporter, and returns its
    /// dictionary or an "ErrorMsg" entry.
    /// </summary>
    public static async Task<Dictionary<string, object>> CalculateNetweaverAsync(string aliasString, string modelName,
        string modelFileName, Guid projectId, string analysisName, string assessmentName, DataTable dataTable, string overlayName,
        string ProjectPath, string uTopics, int levelId, string scenarioName, Guid? parentTaskOid,
        string outputTableName, bool IsRaster)
    {
        var st = new System.Diagnostics.StackTrace(0, true);
        st.GetFrame(0);
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var nwProcessor = new EmdsNwProcessor();
        try
        {
            var reporter = new Progress<string>();
            response = await nwProcessor.CalculateNetweaverAsync(aliasString, modelName, modelFileName, projectId, 
                                                                analysisName,
                                                                assessmentName, 
                                                                dataTable,
                                                                overlayName, ProjectPath, uTopics, levelId, scenarioName, 
                                                                parentTaskOid, outputTableName, IsRaster, reporter).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
        }

        return response;
    }


    /// <summary>
    /// Synchronous like CalculateLPAAsync, but it takes the aliases as one comma-separated string
    /// instead of an array.
    /// </summary>
    public static Dictionary<string, object> CalculateSimpleLpaAsync(string modelName, string aliases, DataTable InputTable, string outputTableName)
    {
        var st = new System.Diagnostics.StackTrace(0, true);
        st.GetFrame(0);
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var engine = new EmdsLpaProcessor();
        try
        {
            var reporter = new Progress<string>();
            // Splitting on commas does no trimming: "a, b" becomes "a" and " b", so spaces after
            // commas stay part of the alias. A null aliases string throws inside the try and comes
            // back as "ErrorMsg".
            response = EmdsLpaProcessor.RunLPAModel(modelName, InputTable, aliases.Split(","), reporter);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
        }

        return response;
    }
}
