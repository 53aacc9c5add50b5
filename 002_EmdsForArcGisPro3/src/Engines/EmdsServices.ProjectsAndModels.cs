/*
 * Forwards requests from the add-in to the EMDS data, CDP, NetWeaver and portfolio processors and
 * hands their results back as string-keyed dictionaries. Most methods follow one pattern: build a
 * case-insensitive response, await the processor with a new Progress<string> reporter, and on an
 * exception add the message under "ErrorMsg" and log it, so callers check for that key instead of
 * catching. Instance methods usually replace the shared DataProcessor with a new EmdsDataProcessor
 * first, and OpenProjectAsync copies that processor's project into CurrentEmdsProject. GetSrid
 * creates a processor only when none exists, while TableExists and RetrieveNetWeaverMetadata use
 * whatever processor an earlier call left. The static CDP, NetWeaver and portfolio methods build
 * their own processors, and two synchronous wrappers block on their async counterparts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using ArcGIS.Core.Data;
using EmdsForArcGisPro3.DatabaseServices;
using EmdsForArcGisPro3.Services.Portfolio;
using System.Data;
using System.IO;

namespace EmdsForArcGisPro3.Engines;

/// <summary>
///     Services facade that forwards calls to the EMDS data, CDP, NetWeaver and portfolio processors
/// </summary>
public partial class EmdsServices
{
    //EmdsDataProcesor methods

    /// <summary>
    ///     Initialize database.
    /// </summary>
    /// <param name="connectionString">String representation of the connection to initialize DB process</param>
    public async Task<Dictionary<string, string>> InitDbAsync(string connectionString, string status, string emdsAdminDirectory)
    {
        // A new processor replaces any earlier one on the shared DataProcessor property, so later
        // calls that reuse it, such as TableExists or RetrieveNetWeaverMetadata, work against this
        // instance.
        DataProcessor = new EmdsDataProcessor();
        // The case-insensitive comparer only applies to this initial dictionary; a successful call
        // replaces it with the processor's own dictionary and whatever comparer that has.
        var response = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
          response =  await DataProcessor.InitDb(connectionString, status, emdsAdminDirectory).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // The response is replaced only once InitDb completes, so on failure this adds to the
            // empty dictionary and the caller gets "ErrorMsg" as its only entry.
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }
        return response;
    }



    /// <summary>
    /// Loads a CDP model file for a project through a new EmdsCdpProcessor; unlike the other calls
    /// here, its await has no ConfigureAwait(false), so it resumes on the captured context.
    /// </summary>
    public static async Task<Dictionary<string, object>> InitializeCdpAsync(Guid projectId, string fileName)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var cdpProcessor = new EmdsCdpProcessor();

        try
        {
            // No handler is attached to this reporter, so progress messages from the processor are
            // not shown by this method.
            var reporter = new Progress<string>();

            response = await cdpProcessor.InitializeCdpAsync(projectId, fileName, reporter);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }
        return response;
    }



    //EmdsNetweaverProcessor methods
    public static Dictionary<string, object> RetrieveNetWeaverTopics(string modelName, bool useIgnores, string currentGoal)
    {
        // A goal of "-" is passed on as an empty string; only this wrapper maps it, and the async
        // method passes the goal through unchanged.
        if (currentGoal == "-") currentGoal = string.Empty;
        // Blocks the caller until the async call finishes; because RetrieveNetWeaverTopicsAsync
        // turns processor exceptions into "ErrorMsg", .Result returns a dictionary in that case
        // rather than throwing.
        return RetrieveNetWeaverTopicsAsync(modelName, useIgnores, currentGoal).Result;
    }

    public static async Task<Dictionary<string, object>> RetrieveNetWeaverTopicsAsync(string modelName, bool useIgnores, string currentGoal)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var nwProcessor = new EmdsNwProcessor();

        try
        {
            var reporter = new Progress<string>();
            response = await EmdsNwProcessor.RetrieveTopicsAsync(modelName, useIgnores, reporter, currentGoal).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }
        return response;
    }

    /// <summary>
    /// Same error pattern as the topics retrieval above, but the processor's result and the
    /// response carry string values.
    /// </summary>
    public static async Task<Dictionary<string, string>> LoadNetweaverTopicsAsync(string modelName, bool returnList)
    {
        var response = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var nwProcessor = new EmdsNwProcessor();

        try
        {
            var reporter = new Progress<string>();

            response = await nwProcessor.LoadNetWeaverTopicsAsync(modelName, returnList, reporter).ConfigureAwait(false);

        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }
        return response;
    }



    //EmdsPortfolioProcesor methods
    public static async Task<Dictionary<string, object>> LpaProcessPortfolio1Async(DataTable InputTable, string uniqueFieldName, string benefitsFieldName,
    string fundingCategoryFieldName, string costFieldName, string priortizationFieldName, double overallBudgetLimit, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId,
    string portfolioName, string portfolioDescription, string benefitsUnits, string costUnits, bool isCost, bool isBenefit, bool isCostBenefit, bool isPrioritization, bool isPrioritizationCost, bool isAscending)
    {
        // Written before the processor is built and again just before the call, so the log shows
        // how far the request got.
        AppendToLog("Server Side - inside lpa process portfolio in emds server service" + Environment.NewLine);

        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // The processor is constructed outside the try, so an exception from its constructor
        // reaches the caller instead of becoming "ErrorMsg".
        var lpaProcessor = new EmdsPortfolioProcessor();

        try
        {
            AppendToLog("Server Side - calling lpa processor" + Environment.NewLine);

            var reporter = new Progress<string>();

            // Arguments go through in the same order with the reporter appended; no check of the
            // field names, flags or budget happens here.
            response = await lpaProcessor.LpaProcessPortfolio1(InputTable, uniqueFieldName, benefitsFieldName,
                fundingCategoryFieldName, costFieldName, priortizationFieldName, overallBudgetLimit,
                projectId, spatialReferenceId, provenanceId, workflowTaskId,
                portfolioName, portfolioDescription, benefitsUnits, costUnits, isCost, isBenefit, isCostBenefit, isPrioritization, isPrioritizationCost, isAscending, reporter).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }

        return response;
    }

    public static Dictionary<string, object> LpaProcessPortfolioSimple1(string uniqueFieldName,
        string benefitsFieldName, string fundingCategoryFieldName, string costFieldName, string priortizationFieldName,
        double overallBudgetLimit, DataTable inputTable, string tableName, string portfolioName,
        string portfolioDescription, string benefitsUnits, string costUnits, bool isCost, bool isBenefit,
        bool isCostBenefit, bool isPrioritization, bool isPrioritizationCost, bool isAscending)
    {
        // Blocks until the async version completes; processor exceptions come back as "ErrorMsg",
        // but one from AppendToLog or the processor constructor, both outside the try, surfaces
        // from .Result wrapped in an AggregateException.
        return LpaProcessPortfolioSimple1Async(uniqueFieldName,
         benefitsFieldName, fundingCategoryFieldName, costFieldName, priortizationFieldName,
         overallBudgetLimit, inputTable, tableName, portfolioName,
         portfolioDescription, benefitsUnits, costUnits, isCost, isBenefit,
         isCostBenefit, isPrioritization, isPrioritizationCost, isAscending).Result;
    }

    public static async Task<Dictionary<string, object>> LpaProcessPortfolioSimple1Async(string uniqueFieldName,
        string benefitsFieldName, string fundingCategoryFieldName, string costFieldName, string priortizationFieldName,
        double overallBudgetLimit, DataTable inputTable, string tableName, string portfolioName,
        string portfolioDescription, string benefitsUnits, string costUnits, bool isCost, bool isBenefit,
        bool isCostBenefit, bool isPrioritization, bool isPrioritizationCost, bool isAscending)
    {
        AppendToLog("Server Side - inside lpa process portfolio in emds server service" + Environment.NewLine);

        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var lpaProcessor = new EmdsPortfolioProcessor();

        try
        {
            AppendToLog("Server Side - calling lpa processor" + Environment.NewLine);


            // This variant takes a table name instead of project, spatial reference, provenance
            // and workflow task ids, and passes no reporter.
            response = await lpaProcessor.LpaProcessPortfolioSimple1(uniqueFieldName,
                  benefitsFieldName, fundingCategoryFieldName, costFieldName, priortizationFieldName,
                  overallBudgetLimit, inputTable, tableName, portfolioName,
                  portfolioDescription, benefitsUnits, costUnits, isCost, isBenefit,
                  isCostBenefit, isPrioritization, isPrioritizationCost, isAscending).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }

        return response;
    }

    /// <summary>
    /// LPA processor call that passes the project, spatial reference, provenance and workflow task ids on to the portfolio processor.
    /// </summary>
    public static async Task<Dictionary<string, object>> LpaProcessPortfolioWithPortfolioAsync(DataTable inputTable, string uniqueFieldName, string benefitsFieldName,
        string fundingCategoryFieldName, string costFieldName, double overallBudgetLimit, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId,
        string portfolioName, string portfolioDescription, string benefitsUnits, string costUnits, bool isCost, bool isBenefit, bool isCostBenefit, bool isAscending,
        string funding, string silos)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var lpaProcessor = new EmdsPortfolioProcessor();

        try
        {
            var reporter = new Progress<string>();

            // Unlike LpaProcessPortfolio1Async there is no prioritization field or prioritization
            // flags; the funding and silos strings go through unchanged ahead of the reporter.
            response = await lpaProcessor.LpaProcessPortfolioWithPortfolio(inputTable, uniqueFieldName, benefitsFieldName,
        fundingCategoryFieldName, costFieldName, overallBudgetLimit,
                projectId, spatialReferenceId, provenanceId, workflowTaskId,
                portfolioName, portfolioDescription, benefitsUnits, costUnits, isCost, isBenefit, isCostBenefit, isAscending,
                funding, silos, reporter).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }

        return response;
    }



    //EmdsDataProcesor methods

    public async Task<Dictionary<string, object>> NewEmdsProjectAsync(
        string projectName,
                    string creationUserName,
                    DateTime creationDate,
                    string modificationUserName,
                    DateTime modificationDate,
                    string workspacePaths,
                    string baseLayerNames,
                    string geoDatabaseNames,
                    string geoDatabaseConnectionStrings,
                    string geoDatabaseTypes,
                    string emdsDatabaseName,
                    string emdsRasterFileNames,
                    string symbology,
                    string comments,
                    string misc,
                    string mapDocumentName,
                    string createdByEmdsVersion,
                    string existingMxd,
                    string tempSqliteDatabaseName,
                    string newSqliteDatabaseName,
                    string destinationMxd)
    {
        // Replaces the shared processor, as the other instance methods do.
        DataProcessor = new EmdsDataProcessor();
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // This fallback runs before the try, so if geoDatabaseConnectionStrings is null, empty or
        // not a valid path, the FileInfo exception goes to the caller rather than into "ErrorMsg".
        if (string.IsNullOrEmpty(emdsDatabaseName))
        {
           // if the path has not been set, get the db path from the main layer path 
            var fi = new FileInfo(geoDatabaseConnectionStrings);
            // With geoDatabaseConnectionStrings holding "D:\work\base.sqlite", Name gives
            // "base.sqlite" and DirectoryName gives "D:\work", which overwrite both the database
            // name and workspacePaths.
            emdsDatabaseName = fi.Name;
            workspacePaths = fi.DirectoryName;
        }

        try
        { 
            var reporter = new Progress<string>();

            // The database name and workspace path resolved above, not the caller's empty values,
            // are what reach the processor.
            response = await DataProcessor.NewEmdsProject(projectName, creationUserName,  creationDate,  modificationUserName,  modificationDate,  workspacePaths,  baseLayerNames,  geoDatabaseNames,  geoDatabaseConnectionStrings,  geoDatabaseTypes, string.Empty,  emdsDatabaseName,  symbology, comments, misc, mapDocumentName, createdByEmdsVersion, existingMxd, tempSqliteDatabaseName, newSqliteDatabaseName, destinationMxd, reporter).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }

        return response;
    }

    public async Task<Dictionary<string, string>> OpenProjectAsync(Guid projectId)
    {
        DataProcessor = new EmdsDataProcessor();
        var response = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var reporter = new Progress<string>();

            response = await DataProcessor.OpenProjectAsync(projectId, reporter).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }


        // Runs after a failed open as well, so CurrentEmdsProject takes whatever EMDSProject the
        // new processor holds at that point.
        CurrentEmdsProject = DataProcessor.EMDSProject;
        return response;
    }

    /// <summary>
    ///     Retrieves the spatial info for the specified table.
    /// </summary>
    /// <param name="database">Path to the target geodatabase</param>
    /// <param name="tableName">Name of the target table</param>
    /// <returns>Returns the spatial info dictionary, or if error, the error message under "Error".</returns>
    public Dictionary<string, object> GetSrid(string database, string tableName)
    {
        // Keeps a processor set by an earlier call and creates one only when none exists; the
        // spatial lookup below is static and does not use it.
        if (DataProcessor == null)
            DataProcessor = new EmdsDataProcessor();

        // This dictionary uses the default case-sensitive comparer, and errors go under "Error"
        // with a debug write rather than under "ErrorMsg" with a log entry.
        var response = new Dictionary<string, object>();

        try
        {
            // Replace swaps every ".gdb" in the path, so "D:\maps\site.gdb" is read as
            // "D:\maps\site.sqlite"; a null database throws here and ends up under "Error".
            response = EmdsDataProcessor.RetrieveSpatialInfo(database: database.Replace(".gdb", ".sqlite"), tableName: tableName);
        }
        catch (Exception e)
        {
            Debug.WriteLine(e.Message);
            response.Add("Error", e.Message);
        }

        return response;
    }

    /// <summary>
    ///     Determines if a table exists in the target database. 
    /// </summary>
    /// <param name="database">Path to the target geodatabase</param>
    /// <param name="tableName">Name of the target table to check for</param>
    /// <returns>Returns a dictionary "TableExists" holding "true" or "false", or if error, the error message under "Error".</returns>
    public Dictionary<string, object> TableExists(string database, string tableName)
    {
        var response = new Dictionary<string, object>();

        try
        {
            // Uses the DataProcessor left by an earlier call; if none was set, the null reference
            // is caught and reported under "Error". The value stored is the string "true" or
            // "false", not a bool.
            response.Add("TableExists", DataProcessor.TableExists(database, tableName) ? "true" : "false");
        }
        catch (Exception e)
        {
            Debug.WriteLine(e.Message);
            response.Add("Error", e.Message);
        }

        return response;

    }


    //CDP methods
    public static async Task<Dictionary<string, object>> RecalculateCdpAsync(string prioritizationName, string cdpModelFileName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var cdpProcessor = new EmdsCdpProcessor();
        try
        {
            var reporter = new Progress<string>();

            // On success the processor's dictionary is returned as is; levelId and
            // fieldMappingString are not checked here.
            response = await cdpProcessor.RecalculateCdpAsync(prioritizationName, cdpModelFileName, inputTable, levelId, fieldMappingString, projectId, spatialReferenceId, provenanceId, workflowTaskId, reporter).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }

        return response;
    }

    public static async Task<Dictionary<string, object>> RemoveCdpInstanceFromCacheAsync(Guid projectId, string fileName)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var cdpProcessor = new EmdsCdpProcessor();

        try
        {
            var reporter = new Progress<string>();

            response = await EmdsCdpProcessor.RemoveCdpInstanceFromCacheAsync(projectId, fileName, reporter).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }
        return response;
    }

    public Task<Dictionary<string, object>> RenameTableAsync(Geodatabase databaseName, string originalTableName, string newTableName)
    {
        DataProcessor = new EmdsDataProcessor();
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }

        return Task.FromResult(response);
    }

 
    public async Task<Dictionary<string, string>> RetrieveAliasTableByNumbersAsync(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, bool isInput)
    {
        DataProcessor = new EmdsDataProcessor();
        var response = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // The nullable ids are forwarded as given, so null values reach the processor
            // unchanged.
            response = await DataProcessor.RetrieveAliasTableByNumbers(projectId, spatialReferenceId, provenanceId, workflowTaskId, isInput).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }

        return response;
    }

    public async Task<Dictionary<string, string>> RetrieveAppSettingsAsync()
    {
        DataProcessor = new EmdsDataProcessor();
        var response = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        { 
            var prg = new Progress<string>();

            response = await DataProcessor.RetrieveAppSettingsAsync(prg).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }

        return response;
    }

    public async Task<Dictionary<string, object>> RetrieveAssessmentCommentsAsync(Guid projectId, Guid spatialReferenceId, bool showAllInformation)
    {
        DataProcessor = new EmdsDataProcessor();
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        { 
            response = await DataProcessor.RetrieveAssessmentComments(projectId, spatialReferenceId, showAllInformation).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }

        return response;
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task holding the name and, when present,
    /// the layers and misc text.
    /// </summary>
    public Task<Dictionary<string, object>> RetrieveAssessmentNameFromIdAsync(Guid projectId, Guid spatialReferenceId)
    {
        DataProcessor = new EmdsDataProcessor();
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // The processor returns one '*'-separated string: "North*roads;streams*x" yields
            // AssessmentName "North", Layers "roads;streams" and Misc "x", and any parts after the
            // third are ignored. spatialReferenceId is passed in its string form.
            var pair = DataProcessor.RetrieveAssessmentNameFromID(projectId, spatialReferenceId.ToString()).Split('*');

            response.Add("AssessmentName", pair[0]);

            // A missing part only reaches debug output: a two-part value gives AssessmentName and
            // Layers with no Misc, and a single part gives AssessmentName alone, with no
            // "ErrorMsg".
            try
            {
                response.Add("Layers", pair[1].ToString());
                response.Add("Misc", pair[2].ToString());
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + ex.Message);
        }

        return Task.FromResult(response);
    }

    public async Task<Dictionary<string, object>> RetrieveAssessmentOverlayNameAsync(Guid projectId, Guid spatialReferenceId, Geodatabase databaseName)
    {
        DataProcessor = new EmdsDataProcessor();
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            response = await DataProcessor.RetrieveAssessmentOverlayName(projectId, spatialReferenceId).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }

        return response;
    }



    //CDP methods



    public static async Task<Dictionary<string, object>> RetrieveCdpAllCriteriaAsync(Guid projectId, int levelId, bool suppressPhantoms, string modelFileName)
        => await RetrieveCDPAllCriteriaAsync(projectId, levelId, suppressPhantoms, modelFileName).ConfigureAwait(false);

    /// <summary>
    /// The Cdp-cased methods are expression-bodied aliases that await these CDP-cased versions, so
    /// both names return the same dictionaries.
    /// </summary>
    public static async Task<Dictionary<string, object>> RetrieveCDPAllCriteriaAsync(Guid projectId, int levelId, bool suppressPhantoms, string modelFileName)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var cdpProcessor = new EmdsCdpProcessor();

        try
        {
            var reporter = new Progress<string>();

            // levelId and suppressPhantoms are passed through unchanged with the model file name.
            response = await cdpProcessor.RetrieveCDPAllCriteriaAsync(projectId, levelId, suppressPhantoms, modelFileName, reporter).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }
        return response;
    }

    public static async Task<Dictionary<string, object>> RetrieveCdpHierarchyNoteAsync(Guid projectId, string filename)
        => await RetrieveCDPHierarchyNoteAsync(projectId, filename).ConfigureAwait(false);

    public static async Task<Dictionary<string, object>> RetrieveCDPHierarchyNoteAsync(Guid projectId, string filename)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var cdpProcessor = new EmdsCdpProcessor();

        try
        {
            var reporter = new Progress<string>();

            response = await EmdsCdpProcessor.RetrieveCdpHierarchyNoteAsync(projectId, filename, reporter).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }
        return response;
    }

    public static async Task<Dictionary<string, object>> RetrieveCdpLevelsAsync(Guid projectId, string filename)
        => await RetrieveCDPLevelsAsync(projectId, filename).ConfigureAwait(false);

    public static async Task<Dictionary<string, object>> RetrieveCDPLevelsAsync(Guid projectId, string filename)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var cdpProcessor = new EmdsCdpProcessor();

        try
        {
            var reporter = new Progress<string>();

            response = await EmdsCdpProcessor.RetrieveCDPLevelsAsync(projectId, filename, reporter).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }
        return response;
    }

    public static async Task<Dictionary<string, object>> RetrieveCdpLowestCriteriaAsync(Guid projectId, string filename)
        => await RetrieveCDPLowestCriteriaAsync(projectId, filename).ConfigureAwait(false);

    public static async Task<Dictionary<string, object>> RetrieveCDPLowestCriteriaAsync(Guid projectId, string filename)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var cdpProcessor = new EmdsCdpProcessor();

        try
        {
            var reporter = new Progress<string>();

            response = await EmdsCdpProcessor.RetrieveCDPLowestCriteriaAsync(projectId, filename, reporter).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }
        return response;
    }



    //EmdsDataProcessor methods
    public Dictionary<string, object> RetrieveNetWeaverMetadata(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid taskId)
    {
        // There is no try here, so exceptions from the processor, including one from an unset
        // DataProcessor, reach the caller.
        return DataProcessor.RetrieveNetWeaverMetadata(projectId, spatialReferenceId, provenanceId, taskId);
    }


    //EmdsCdpProcessor methods
    public static async Task<Dictionary<string, object>> RetrieveCdpMetadataByNumbersAsync(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, string modelFileName)
        => await RetrieveCDPMetadataByNumbersAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, modelFileName).ConfigureAwait(false);

    /// <summary>
    /// Unlike the other CDP calls, this one makes sure a successful response carries a "Status"
    /// entry.
    /// </summary>
    public static async Task<Dictionary<string, object>> RetrieveCDPMetadataByNumbersAsync(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, string modelFileName)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        var results = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        var cdpProcessor = new EmdsCdpProcessor();

        try
        {

            var reporter = new Progress<string>();

            response = await cdpProcessor.RetrieveCDPMetadataByNumbersAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, modelFileName, reporter).ConfigureAwait(false);



            foreach (var kv in response)
                results.Add(kv.Key, kv.Value);

            // Both casings are checked because the processor's dictionary may compare keys
            // case-sensitively: a response holding "status" = "failed" is left as is, while one
            // with no status key gains "Status" = "success".
            if (response.ContainsKey("Status") || response.ContainsKey("status"))
            {
            }
            else
            {
                response.Add("Status", "success");
            }

                
        }

        catch (Exception e)
        {
            // A failed call gets only "ErrorMsg" here, with no "Status" entry added.
            response.Add("ErrorMsg", e.Message);
            EmdsMainView.Log.Error("EMDSServerService:   Error occurred : " + e.Message);
        }

        return response;


    }
}
