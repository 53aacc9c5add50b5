/*
 * Gives callers blocking, non-async entry points to the EmdsServices operations: nearly every
 * method passes its arguments unchanged to the matching ...Async method and waits on that Task
 * through .Result. That holds the calling thread until the work finishes, and a failure arrives
 * wrapped in an AggregateException. Several operations appear twice under names that differ only
 * in capitalization, such as CDP versus Cdp or NetWeaver versus Netweaver, and each pair calls the
 * same asynchronous method, so both spellings give the same result. The sensitivity, trade-off and
 * LPA view wrappers return their callee's value directly, and the three CDP calculation methods
 * stay asynchronous and await rather than block. ConvertXmlStringToDataTable builds a DataTable
 * from XML and tries to give it a primary key, while the string overload of SaveTable turns JSON
 * into a DataTable before passing it on; no field or other shared state is touched here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml;
using ArcGIS.Core.Data;
using EmdsForArcGisPro3.Models;
using Newtonsoft.Json;
using Serilog;

namespace EmdsForArcGisPro3.Engines;

public partial class EmdsServices
{
    
    /// <summary>
    /// Static, so it needs no EmdsServices instance; the name is spelled Cdp while the awaited
    /// method is spelled CDP, and this is the only wrapper for that call.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object> RetrieveCdpAllCriteria(Guid projectId, int levelId, bool suppressPhantoms, string modelFileName)
    {
        // .Result blocks until RetrieveCDPAllCriteriaAsync completes; if that task faults, the
        // exception is rethrown inside an AggregateException, so a caller catching a specific
        // exception type has to inspect InnerException.
        return RetrieveCDPAllCriteriaAsync(projectId, levelId, suppressPhantoms, modelFileName).Result;
    }
    
    /// <summary>
    /// Instance method that blocks until the export finishes; the two boolean flags are passed by
    /// position, templates then models, so their order here must match ExportProjectAsync's
    /// signature.
    /// </summary>
    public Dictionary<string, object> ExportProject(Guid projectId, string destinationPath, string exportFileName, bool exportTemplates, bool exportModels)
    {
        return ExportProjectAsync(projectId, destinationPath, exportFileName, exportTemplates, exportModels).Result;
    }
    
    /// <summary>
    /// The input file and project root directory are passed through as given; no path is checked or
    /// combined in this wrapper.
    /// </summary>
    public Dictionary<string, object> ImportProject(string inputFile, string projectRootDirectory)
    {
        return ImportProjectAsync(inputFile, projectRootDirectory).Result;
    }

    /// <summary>
    /// Forwards all seven arguments in order; the three id arguments arrive here as strings rather
    /// than Guids and are handed on without parsing.
    /// </summary>
    public Dictionary<string, object> ExportToExcel(Guid projectId, string spatialReferenceId, string provenanceId, string workflowTaskId, string fileName, bool singleFile, bool singleSpreadSheet)
    {
        return ExportToExcelAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, fileName, singleFile, singleSpreadSheet).Result;
    }

    /// <summary>
    /// Each of the three id lists arrives as a single string and is forwarded without parsing or
    /// checking.
    /// </summary>
    public Dictionary<string, object> ExportData(Guid projectId, string spatialReferenceIds, string provenanceIds, string workflowtaskDetailIds)
    {
        return ExportDataAsync(projectId, spatialReferenceIds, provenanceIds, workflowtaskDetailIds).Result;
    }

    /// <summary>
    /// Static; the nine arguments, including the source and destination level strings, reach
    /// ExportCDPContributionsAsync in the same order, and the caller waits for the whole operation
    /// before getting the result dictionary.
    /// </summary>
    public static Dictionary<string, object> ExportCDPContributions(Guid projectId, string spatialReferenceIds, string provenanceIds, string workflowtaskDetailIds, string sourceLevels, string destLevels,
        string saveFileName, bool singleFile, bool singleWorksheet)
    {
        return ExportCDPContributionsAsync(projectId, spatialReferenceIds, provenanceIds, workflowtaskDetailIds, sourceLevels, destLevels, saveFileName, singleFile, singleWorksheet).Result;
    }

    /// <summary>
    /// Static counterpart of the contributions export that takes criteria names instead of level
    /// lists; it also blocks on .Result.
    /// </summary>
    public static Dictionary<string, object> ExportCDPTradeoffs(Guid projectId, string spatialReferenceIds, string provenanceIds, string workflowtaskDetailIds, string criteriaNames, string saveFileName,
        bool singleFile, bool singleWorksheet)
    {
        return ExportCDPTradeoffsAsync(projectId, spatialReferenceIds, provenanceIds, workflowtaskDetailIds, criteriaNames, saveFileName, singleFile, singleWorksheet).Result;
    }

    /// <summary>
    /// Needs only the project id and blocks until the dictionary is returned.
    /// </summary>
    public Dictionary<string, object> RetrieveListOfCDPPrioritizations(Guid projectId)
    {
        return RetrieveListOfCDPPrioritizationsAsync(projectId).Result;
    }


    /// <summary>
    /// Takes only the project id, so this wrapper offers no narrower scope than a whole project.
    /// </summary>
    public Dictionary<string, object> SynchronizeToArcMap(Guid projectId)
    {
        return SynchronizeToArcMapAsync(projectId).Result;
    }

    /// <summary>
    /// RetrieveCDPSensitivityAsync is called without .Result and its value is returned as a
    /// Dictionary&lt;string, object&gt;, so that method yields the dictionary directly rather than
    /// a Task, and nothing here waits or wraps exceptions.
    /// </summary>
    public static Dictionary<string, object> RetrieveCDPSensitivity(string prioritizationName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, int targetId, string modelFileName)
    {
        return RetrieveCDPSensitivityAsync(prioritizationName, inputTable, levelId, fieldMappingString, projectId, spatialReferenceId, provenanceId, workflowTaskId, targetId, modelFileName);
    }
    /// <summary>
    /// Same callee with the same arguments as RetrieveCDPSensitivity; the two names differ only in
    /// capitalization.
    /// </summary>
    public static Dictionary<string, object> RetrieveCdpSensitivity(string prioritizationName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, int targetId, string modelFileName)
    {
        return RetrieveCDPSensitivityAsync(prioritizationName, inputTable, levelId, fieldMappingString, projectId, spatialReferenceId, provenanceId, workflowTaskId, targetId, modelFileName);
    }

    /// <summary>
    /// Returns RetrieveCDPTradeOffsAsync's value directly with no .Result, so any exception comes
    /// through exactly as that method throws it, not inside an AggregateException.
    /// </summary>
    public static Dictionary<string, object> RetrieveCDPTradeOffs(string prioritizationName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, int targetId, string modelFileName)
    {
        return RetrieveCDPTradeOffsAsync(prioritizationName, inputTable, levelId, fieldMappingString, projectId, spatialReferenceId, provenanceId, workflowTaskId, targetId, modelFileName);
    }
    /// <summary>
    /// Capitalization twin of RetrieveCDPTradeOffs with identical arguments and callee.
    /// </summary>
    public static Dictionary<string, object> RetrieveCdpTradeOffs(string prioritizationName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, int targetId, string modelFileName)
    {
        return RetrieveCDPTradeOffsAsync(prioritizationName, inputTable, levelId, fieldMappingString, projectId, spatialReferenceId, provenanceId, workflowTaskId, targetId, modelFileName);
    }

    /// <summary>
    /// Returns CreateLpaViewAsync's dictionary directly; databaseName is a Geodatabase object
    /// despite its name, so the caller supplies an open geodatabase rather than a name string.
    /// </summary>
    public Dictionary<string, object> CreateLpaView(Geodatabase databaseName, string outputViewName, string inputTableName, string dtResultsTable)
    {
        return CreateLpaViewAsync(databaseName, outputViewName, inputTableName, dtResultsTable);
    }

    /// <summary>
    /// Forwards all twenty-one arguments to LpaProcessPortfolio1Async in order and blocks; the six
    /// adjacent boolean flags are positional, so their order must track that method's signature
    /// exactly or values land in the wrong flag without a compile error.
    /// </summary>
    public static Dictionary<string, object> LpaProcessPortfolio1(DataTable InputTable, string uniqueFieldName, string benefitsFieldName, string fundingCategoryFieldName, string costFieldName, string priortizationFieldName,
        double overallBudgetLimit, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, string portfolioName, string portfolioDescription, string benefitsUnits, string costUnits,
        bool isCost, bool isBenefit, bool isCostBenefit, bool isPrioritization, bool isPrioritizationCost, bool isAscending)
    {
        return LpaProcessPortfolio1Async(InputTable, uniqueFieldName, benefitsFieldName, fundingCategoryFieldName, costFieldName, priortizationFieldName, overallBudgetLimit, projectId,
            spatialReferenceId, provenanceId, workflowTaskId, portfolioName, portfolioDescription, benefitsUnits, costUnits, isCost, isBenefit, isCostBenefit, isPrioritization, isPrioritizationCost, isAscending).Result;
    }

    /// <summary>
    /// Unlike LpaProcessPortfolio1, takes no prioritization field or prioritization flags, keeps
    /// only four booleans, and adds funding and silos strings at the end; it also blocks on
    /// .Result.
    /// </summary>
    public static Dictionary<string, object> LpaProcessPortfolioWithPortfolio(DataTable inputTable, string uniqueFieldName, string benefitsFieldName, string fundingCategoryFieldName, string costFieldName,
        double overallBudgetLimit, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, string portfolioName, string portfolioDescription, string benefitsUnits, string costUnits,
        bool isCost, bool isBenefit, bool isCostBenefit, bool isAscending, string funding, string silos)
    {
        return LpaProcessPortfolioWithPortfolioAsync(inputTable, uniqueFieldName, benefitsFieldName, fundingCategoryFieldName, costFieldName, overallBudgetLimit, projectId,
            spatialReferenceId, provenanceId, workflowTaskId, portfolioName, portfolioDescription, benefitsUnits, costUnits, isCost, isBenefit, isCostBenefit, isAscending, funding, silos).Result;
    }
    
    /// <summary>
    /// The workflow task id goes fourth, after the spatial reference and provenance ids, and
    /// showAllInformation is passed through unchanged.
    /// </summary>
    public Dictionary<string, object> RetrieveTaskComments(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workfowTaskId, bool showAllInformation)
    {
        return RetrieveTaskCommentsAsync(projectId, spatialReferenceId, provenanceId, workfowTaskId, showAllInformation).Result;
    }
    
    /// <summary>
    /// Blocks until the script call completes; script text, file name, parameters and version type
    /// are forwarded as they are, with none checked or combined here.
    /// </summary>
    public Dictionary<string, object> ExecutePythonScript(string scriptText, string scriptFileName, string parameters, string versionType)
    {
        return ExecutePythonScriptAsync(scriptText, scriptFileName, parameters, versionType).Result;
    }

    /// <summary>
    /// Static and blocking; parentTaskOid is nullable and is forwarded as is, so a null here stays
    /// null for CalculateNetweaverAsync.
    /// </summary>
    public static Dictionary<string, object> CalculateNetWeaver(string aliasString, string modelName, string modelFileName, Guid projectId, string analysisName, string assessmentName, DataTable databaseTable,
        string overlayName, string ProjectPath, string uTopics, int levelId, string scenarioName, Guid? parentTaskOid, string outputTableName, bool IsRaster)
    {
        return CalculateNetweaverAsync(aliasString, modelName, modelFileName, projectId, analysisName, assessmentName, databaseTable, overlayName, ProjectPath, uTopics, levelId, scenarioName, parentTaskOid,
            outputTableName, IsRaster).Result;
    }
    
    /// <summary>
    /// Spelling twin of CalculateNetWeaver with identical parameters and the same callee.
    /// </summary>
    public static Dictionary<string, object> CalculateNetweaver(string aliasString, string modelName, string modelFileName, Guid projectId, string analysisName, string assessmentName, DataTable databaseTable,
        string overlayName, string ProjectPath, string uTopics, int levelId, string scenarioName, Guid? parentTaskOid, string outputTableName, bool IsRaster)
    {
        return CalculateNetweaverAsync(aliasString, modelName, modelFileName, projectId, analysisName, assessmentName, databaseTable, overlayName, ProjectPath, uTopics, levelId, scenarioName, parentTaskOid,
            outputTableName, IsRaster).Result;
    }
    /// <summary>
    /// Blocks on the name lookup keyed by project and spatial reference id.
    /// </summary>
    public Dictionary<string, object> RetrieveAssessmentNameFromId(Guid projectId, Guid spatialReferenceId)
    {
        return RetrieveAssessmentNameFromIdAsync(projectId, spatialReferenceId).Result;
    }

    /// <summary>
    /// Same key as the name lookup, plus an open Geodatabase object passed straight through.
    /// </summary>
    public Dictionary<string, object> RetrieveAssessmentOverlayName(Guid projectId, Guid spatialReferenceId, Geodatabase databaseName)
    {
        return RetrieveAssessmentOverlayNameAsync(projectId, spatialReferenceId, databaseName).Result;
    }


    /// <summary>
    /// Forwards twenty-seven fields to SaveNewAnalysisAsync in declaration order and blocks; many
    /// are adjacent strings, so an argument moved out of place would still compile and silently
    /// pass the wrong value.
    /// </summary>
    public Dictionary<string, object> SaveNewAnalysis(Guid projectId, Guid spatialReferenceId, string taskName, string creationUserName, DateTime creationDateTime, string modificationUserName, DateTime modificationDateTime,
        string modelFileName, string finalOutputTableNames, string finalOutputRasterTableNames, string finalOutputRasterFileNames, string finalOutputWebServices, string originalOutputTableNames, string originalInputRasterTableNames,
        string originalInputRasterFileNames, string originalInputTableNames, string originalInputWebService, string model, DateTime startDateTime, DateTime endDateTime, string databaseConnectionString,
        string inputTable, string resultsTable, string misc, string comments, string taskStepsPerfomed, string engineType)
    {
        return SaveNewAnalysisAsync(projectId, spatialReferenceId, taskName, creationUserName, creationDateTime, modificationUserName,
            modificationDateTime, modelFileName, finalOutputTableNames, finalOutputRasterTableNames, finalOutputRasterFileNames,
            finalOutputWebServices, originalOutputTableNames, originalInputRasterTableNames,
            originalInputRasterFileNames,
            originalInputTableNames, originalInputWebService, model, startDateTime, endDateTime, databaseConnectionString,
            inputTable, resultsTable, misc, comments, taskStepsPerfomed, engineType).Result;
    }

    /// <summary>
    /// Unlike most wrappers here, returns Dictionary&lt;string, string&gt;, the result type of
    /// OpenProjectAsync's task.
    /// </summary>
    public Dictionary<string, string> OpenProject(Guid projectId)
    {
        return OpenProjectAsync(projectId).Result;
    }
    
    /// <summary>
    /// Passes the project id and deletion flag through; nothing here checks that the project
    /// exists.
    /// </summary>
    public Dictionary<string, object> UpdateProjectStatus(Guid proejctId, bool isDeleted)
    {
        return UpdateProjectStatusAsync(proejctId, isDeleted).Result;
    }

    /// <summary>
    /// Same pattern one level down, identified by project and spatial reference ids.
    /// </summary>
    public Dictionary<string, object> UpdateAssessmentStatus(Guid projectId, Guid spatialReferenceId, bool isDeleted)
    {
        return UpdateAssessmentStatusAsync(projectId, spatialReferenceId, isDeleted).Result;
    }

    /// <summary>
    /// Only projectId is required; the three lower ids are nullable and forwarded as given, and the
    /// third is named provenanceOffset here.
    /// </summary>
    public Dictionary<string, object> UpdateTaskStatus(Guid projectId, Guid? spatialReferenceId, Guid? provenanceOffset, Guid? workfowTaskId, bool isDeleted)
    {
        return UpdateTaskStatusAsync(projectId, spatialReferenceId, provenanceOffset, workfowTaskId, isDeleted).Result;
    }

    /// <summary>
    /// Blocks on AddCDPMetadataAsync; AddCdpMetadata below is an instance twin making the identical
    /// call.
    /// </summary>
    public Dictionary<string, object> AddCDPMetadata(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId,
        string inputTableName, string prioritizationName, string displayFieldName, string misc)
    {
        return AddCDPMetadataAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, inputTableName, prioritizationName,
            displayFieldName, misc).Result;
    }
    
    public Dictionary<string, object> AddCdpMetadata(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId,
        string inputTableName, string prioritizationName, string displayFieldName, string misc)
    {
        return AddCDPMetadataAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, inputTableName, prioritizationName,
            displayFieldName, misc).Result;
    }
    
    /// <summary>
    /// Stays asynchronous: it awaits CalculateCdpAsync with ConfigureAwait(false), so the rest of
    /// the method does not resume on the caller's synchronization context, and callers receive a
    /// Task rather than a dictionary.
    /// </summary>
    public static async Task<Dictionary<string, object>> CalculateCDP(Geodatabase geodatabase, Guid projectId, string prioritizationName, string cdpModelFileName, string inputTableName, DataTable inputTable, int levelId, string fieldMappingString, Guid spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, bool isClassical, bool IsRaster)
    {
        return await CalculateCdpAsync(geodatabase, projectId, prioritizationName, cdpModelFileName, inputTableName, inputTable, levelId, fieldMappingString, spatialReferenceId, provenanceId, workflowTaskId, isClassical, IsRaster).ConfigureAwait(false);
    }

    /// <summary>
    /// Awaits CalculateClassicCdpAsync without ConfigureAwait(false), so unlike the two
    /// CalculateCdp variants its continuation resumes on a captured context when there is one; it
    /// also takes field group, category and other-field strings and has no IsRaster flag.
    /// </summary>
    public static async Task<Dictionary<string, object>> CalculateClassicCdp(Geodatabase geodb, Guid projectId, string prioritizationName, string cdpModelFileName, string inputTableName, DataTable inputTable, int levelId, string fieldMappingString, string fieldGroupNames, string categoryNames, string otherFields, Guid spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, bool isClassical)
    {
        return await CalculateClassicCdpAsync(geodb, projectId, prioritizationName, cdpModelFileName, inputTableName, inputTable, levelId, fieldMappingString, fieldGroupNames, categoryNames, otherFields, spatialReferenceId, provenanceId, workflowTaskId, isClassical);
    }

    /// <summary>
    /// Same call as CalculateCDP; only the name of the Geodatabase parameter differs.
    /// </summary>
    public static async Task<Dictionary<string, object>> CalculateCdp(Geodatabase MasterWorkspace, Guid projectId, string prioritizationName, string cdpModelFileName, string inputTableName, DataTable inputTable, int levelId, string fieldMappingString, Guid spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, bool isClassical, bool IsRaster)
    {
        return await CalculateCdpAsync(MasterWorkspace, projectId, prioritizationName, cdpModelFileName, inputTableName, inputTable, levelId, fieldMappingString, spatialReferenceId, provenanceId, workflowTaskId, isClassical, IsRaster).ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards the three table names and misc, after the four ids, to AddNwMetadataAsync and
    /// blocks.
    /// </summary>
    public Dictionary<string, object> AddNwMetadata(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, string influenceRankTableName, string influenceTableName, string influenceRankSummaryTableName, string misc)
    {
        return AddNwMetadataAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, influenceRankTableName, influenceTableName, influenceRankSummaryTableName, misc).Result;
    }

    /// <summary>
    /// Returns Dictionary&lt;string, string&gt;; RetrieveNetweaverVars below is its capitalization
    /// twin with the same callee.
    /// </summary>
    public static Dictionary<string, string> RetrieveNetWeaverVars(string modelFileName, string topics)
    {
        return RetrieveNetweaverVarsAsync(modelFileName, topics).Result;
    }
    
    public static Dictionary<string, string> RetrieveNetweaverVars(string modelFileName, string topics)
    {
        return RetrieveNetweaverVarsAsync(modelFileName, topics).Result;
    }
    /// <summary>
    /// returnList is forwarded unchanged; LoadNetweaverTopics below makes the identical call.
    /// </summary>
    public static Dictionary<string, string> LoadNetWeaverTopics(string modelName, bool returnList)
    {
        return LoadNetweaverTopicsAsync(modelName, returnList).Result;
    }
    
    public static Dictionary<string, string> LoadNetweaverTopics(string modelName, bool returnList)
    {
        return LoadNetweaverTopicsAsync(modelName, returnList).Result;
    }
    
    /// <summary>
    /// Only projectId is required; null lower-level ids are forwarded as null.
    /// </summary>
    public Dictionary<string, object> RetrieveKnowledgeBase(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId)
    {
        return RetrieveKnowledgeBaseAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId).Result;
    }

    /// <summary>
    /// Same nullable id pattern as RetrieveKnowledgeBase, blocking on
    /// RetrieveMiscFieldByNumbersAsync.
    /// </summary>
    public Dictionary<string, object> RetrieveMiscFieldByNumbers(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId)
    {
        return RetrieveMiscFieldByNumbersAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId).Result;
    }

    /// <summary>
    /// Takes both a databaseName string and a Geodatabase object and forwards both, with the sort
    /// column, where clause and three flags, in order; returnShape and returnShapeAsWkt sit side by
    /// side, so those booleans must stay in step with the callee's signature.
    /// </summary>
    public Dictionary<string, object> RetrieveTableByNumbers(string databaseName, Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, string sortColumn, string whereClause,
        bool getInputTable, bool returnShape, bool returnShapeAsWkt, Geodatabase geodatabase)
    {
        return RetrieveTableByNumbersAsync(databaseName, projectId, spatialReferenceId, provenanceId, workflowTaskId,
            sortColumn, whereClause, getInputTable, returnShape, returnShapeAsWkt, geodatabase).Result;
    }
    
    /// <summary>
    /// Static and blocking; RecalculateCdp below is identical apart from capitalization.
    /// </summary>
    public static Dictionary<string, object> RecalculateCDP(string prioritizationName, string cdpModelFileName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId)
    {
        return RecalculateCdpAsync(prioritizationName, cdpModelFileName, inputTable, levelId, fieldMappingString, projectId, spatialReferenceId, provenanceId, workflowTaskId).Result;
    }
    
    public static Dictionary<string, object> RecalculateCdp(string prioritizationName, string cdpModelFileName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId)
    {
        return RecalculateCdpAsync(prioritizationName, cdpModelFileName, inputTable, levelId, fieldMappingString, projectId, spatialReferenceId, provenanceId, workflowTaskId).Result;
    }

    /// <summary>
    /// Blocks on RetrieveCDPLowestCriteriaAsync with the project id and file name; the Cdp spelling
    /// follows.
    /// </summary>
    public static Dictionary<string, object> RetrieveCDPLowestCriteria(Guid projectId, string filename)
    {
        return RetrieveCDPLowestCriteriaAsync(projectId, filename).Result;
    }

    public static Dictionary<string, object> RetrieveCdpLowestCriteria(Guid projectId, string filename)
    {
        return RetrieveCDPLowestCriteriaAsync(projectId, filename).Result;
    }

    /// <summary>
    /// The three lower ids are nullable and forwarded unchanged.
    /// </summary>
    public Dictionary<string, object> RetrieveLayers(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId)
    {
        return RetrieveLayersAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId).Result;
    }

    /// <summary>
    /// updateMe is passed through as the last argument; RetrieveCdpModel below is the same call.
    /// </summary>
    public static Dictionary<string, object> RetrieveCDPModel(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, string modelFileName, bool updateMe)
    {
        return RetrieveCDPModelAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, modelFileName, updateMe).Result;
    }
    
    public static Dictionary<string, object> RetrieveCdpModel(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, string modelFileName, bool updateMe)
    {
        return RetrieveCDPModelAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, modelFileName, updateMe).Result;
    }

    /// <summary>
    /// Nullable ids plus the model file name; the Cdp spelling below calls the same method.
    /// </summary>
    public static Dictionary<string, object> RetrieveCDPMetadataByNumbers(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, string modelFileName)
    {
        return RetrieveCDPMetadataByNumbersAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, modelFileName).Result;
    }
    
    public static Dictionary<string, object> RetrieveCdpMetadataByNumbers(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, string modelFileName)
    {
        return RetrieveCDPMetadataByNumbersAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, modelFileName).Result;
    }

    /// <summary>
    /// This pair and the rules, weights and levels pairs below all take a project id and file name
    /// and block on the matching CDP method; in each pair both spellings reach the same callee.
    /// </summary>
    public static Dictionary<string, object> RetrieveCDPHierarchyNote(Guid projectId, string filename)
    {
        return RetrieveCDPHierarchyNoteAsync(projectId, filename).Result;
    }
    
    public static Dictionary<string, object> RetrieveCdpHierarchyNote(Guid projectId, string filename)
    {
        return RetrieveCDPHierarchyNoteAsync(projectId, filename).Result;
    }

    public static Dictionary<string, object> RetrieveCDPRules(Guid projectId, string filename)
    {
        return RetrieveCDPRulesAsync(projectId, filename).Result;
    }
    
    public static Dictionary<string, object> RetrieveCdpRules(Guid projectId, string filename)
    {
        return RetrieveCDPRulesAsync(projectId, filename).Result;
    }

    public static Dictionary<string, object> RetrieveCDPWeights(Guid projectId, string filename)
    {
        return RetrieveCDPWeightsAsync(projectId, filename).Result;
    }
    
    public static Dictionary<string, object> RetrieveCdpWeights(Guid projectId, string filename)
    {
        return RetrieveCDPWeightsAsync(projectId, filename).Result;
    }

    public static Dictionary<string, object> RetrieveCDPLevels(Guid projectId, string filename)
    {
        return RetrieveCDPLevelsAsync(projectId, filename).Result;
    }
    
    public static Dictionary<string, object> RetrieveCdpLevels(Guid projectId, string filename)
    {
        return RetrieveCDPLevelsAsync(projectId, filename).Result;
    }

    /// <summary>
    /// Takes the table data as a string rather than a DataTable, unlike CalculateNetweaver, and
    /// adds a table prefix and Geodatabase; it blocks on .Result.
    /// </summary>
    public static Dictionary<string, object> CalculateSubsetNetweaver(string aliasString, string modelName, string modelFileName, Guid projectId, string analysisName, string assessmentName,
        string tableData, string uTopics, int levelId, string scenarioName, Guid? parentTaskOid, string tablePrefix, Geodatabase databaseName)
    {
        return CalculateSubsetNetweaverAsync(aliasString, modelName, modelFileName, projectId, analysisName, assessmentName, tableData, uTopics, levelId, scenarioName, parentTaskOid,
            tablePrefix, databaseName).Result;
    }

    /// <summary>
    /// Spelling twin of CalculateSubsetNetweaver with identical arguments.
    /// </summary>
    public static Dictionary<string, object> CalculateSubsetNetWeaver(string aliasString, string modelName, string modelFileName, Guid projectId, string analysisName, string assessmentName,
        string tableData, string uTopics, int levelId, string scenarioName, Guid? parentTaskOid, string tablePrefix, Geodatabase databaseName)
    {
        return CalculateSubsetNetweaverAsync(aliasString, modelName, modelFileName, projectId, analysisName, assessmentName, tableData, uTopics, levelId, scenarioName, parentTaskOid,
            tablePrefix, databaseName).Result;
    }

    /// <summary>
    /// The Geodatabase comes first, ahead of the project id and nullable lower ids.
    /// </summary>
    public Dictionary<string, object> RetrieveWorkflowByNumbers(Geodatabase databaseName, Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId)
    {
        return RetrieveWorkflowByNumbersAsync(databaseName, projectId, spatialReferenceId, provenanceId, workflowTaskId).Result;
    }
    /// <summary>
    /// Same filters as RetrieveTableByNumbers but without the database arguments or the WKT flag.
    /// </summary>
    public Dictionary<string, object> RetrieveTableNameByNumbers(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, string sortColumn, string whereClause, bool getInputTable, bool returnShape)
    {
        return RetrieveTableNameByNumbersAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, sortColumn, whereClause, getInputTable, returnShape).Result;
    }
    
    /// <summary>
    /// Returns Dictionary&lt;string, string&gt;; isInput is forwarded unchanged.
    /// </summary>
    public Dictionary<string, string> RetrieveAliasTableByNumbers(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, bool isInput)
    {
        return RetrieveAliasTableByNumbersAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, isInput).Result;
    }

    /// <summary>
    /// All four ids are non-nullable here, so a full project, assessment, provenance and task path
    /// must be given.
    /// </summary>
    public Dictionary<string, object> RetrieveEngineType(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId)
    {
        return RetrieveEngineTypeAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId).Result;
    }

    /// <summary>
    /// Failures while reading or keying the table are caught and written to the debug output, and
    /// dt is returned as it stands, so callers must check Columns and Rows rather than wait for an
    /// exception; only creating the reader happens outside the try, so a null s throws
    /// ArgumentNullException from StringReader.
    /// </summary>
    public static DataTable ConvertXmlStringToDataTable(string s)
    {
        XmlReader xmlReader = XmlReader.Create(new StringReader(s));
        DataTable dt = new DataTable();
        try
        {
            // ReadXml loads dt's schema and rows from the XML; if it throws, control goes to the
            // outer catch and the partly filled or empty table is returned.
            dt.ReadXml(xmlReader);
            // Records whether the constraint route produced a key, which decides if the
            // first-column fallback runs.
            var ok = false;
            // A key is added only when ReadXml left none, so a key already defined by the XML
            // schema is kept.
            if (dt.PrimaryKey.Length < 1)
            {
                try
                {
                    // Uses only the first constraint: if it is a UniqueConstraint over several
                    // columns just its first column becomes the key, and if it is a
                    // ForeignKeyConstraint the cast throws InvalidCastException, which the catch
                    // turns into ok = false.
                    if (dt.Constraints.Count > 0)
                    {
                        dt.PrimaryKey = new[]{
                         ((UniqueConstraint)dt.Constraints[0]).Columns[0]
                     };
                        ok = true;
                    }
                }catch (Exception e)
                {
                    // Resetting ok makes the fallback run whenever the constraint route failed,
                    // including when the PrimaryKey setter itself threw.
                    ok = false;
                    System.Diagnostics.Debug.WriteLine("Error setting pk via constraint: " + e.Message);
                }

                try
                {
                    // Fallback to the first column: with columns OID and Name and no constraints,
                    // Constraints.Count is 0, ok stays false, and OID becomes the key; if OID held
                    // 1, 2, 2, the setter throws on the duplicate and the table keeps no key.
                    if (!ok)
                        dt.PrimaryKey = new[]{
                         dt.Columns[0]
                     };
                }catch (Exception e)
                {
                    // Reached when the table has no columns or its first column holds duplicate or
                    // null values; the table is still returned, just without a primary key.
                    System.Diagnostics.Debug.WriteLine("Unable to set pk via first column, " + e.Message);
                }
            }
        }catch(Exception ex)
        {
            // Catches ReadXml failures and anything else not handled inside; only the message is
            // written, and dt is still returned.
            System.Diagnostics.Debug.WriteLine(ex.Message);
        }
        return dt;
    }

    /// <summary>
    /// Instance overload that accepts the table data as JSON text.
    /// </summary>
    public Dictionary<string, object> SaveTable(Geodatabase databaseName, string resultsTableName, string tblData)
    {
        // Newtonsoft.Json builds the DataTable from the JSON; malformed JSON throws here, and
        // nothing in this method catches it.
        DataTable dataTable = JsonConvert.DeserializeObject<DataTable>(tblData);
        // Because dataTable is typed DataTable, overload resolution picks the SaveTable overload
        // taking a DataTable, not this string overload, so there is no recursion.
        return SaveTable(databaseName, resultsTableName, dataTable);
    }

    /// <summary>
    /// isTask and isAssessment are forwarded as two separate flags, unchanged.
    /// </summary>
    public Dictionary<string, object> SaveLayerInformationForEmdsItem(Guid projectId, Guid emdsItemId, string layerName, bool isTask, bool isAssessment)
    {
        return SaveLayerInformationForEmdsItemAsync(projectId, emdsItemId, layerName, isTask, isAssessment).Result;
    }

    /// <summary>
    /// Keyed only by project id and item id; blocks on RetrieveLayerInformationForEmdsItemAsync.
    /// </summary>
    public Dictionary<string, object> RetrieveLayerInformationForEmdsItem(Guid projectId, Guid emdsItemId)
    {
        return RetrieveLayerInformationForEmdsItemAsync(projectId, emdsItemId).Result;
    }

    /// <summary>
    /// AddOutputAlias below has the same parameters but calls AddOutputAliasAsync instead.
    /// </summary>
    public Dictionary<string, object> AddAlias(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, string aliasString, string type, string dbType)
    {
        return AddAliasAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, aliasString, type, dbType).Result;
    }

    public Dictionary<string, object> AddOutputAlias(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, string aliasString, string type, string dbType)
    {
        return AddOutputAliasAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, aliasString, type, dbType).Result;
    }

    /// <summary>
    /// The workflow task detail id comes second and the spatial reference and provenance ids come
    /// last, an order unlike the other metadata wrappers, so arguments must follow this signature.
    /// </summary>
    public Dictionary<string, object> AddLpaMetadata(Guid projectId, Guid workflowTaskDetailId, string prologFileName, string kslFileName, string comments, string misc, Guid spatialReferenceId, Guid provenanceId)
    {
        return AddLpaMetadataAsync(projectId, workflowTaskDetailId, prologFileName, kslFileName, comments, misc, spatialReferenceId, provenanceId).Result;
    }

    /// <summary>
    /// layerToAdd comes first, before the project id; the lower ids are nullable and forwarded
    /// unchanged.
    /// </summary>
    public Dictionary<string, object> AddLayerInformation(string layerToAdd, Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId)
    {
        return AddLayerInformationAsync(layerToAdd, projectId, spatialReferenceId, provenanceId, workflowTaskId).Result;
    }

    /// <summary>
    /// Forwards twenty-six arguments in order, ending with parentId, which is a non-nullable Guid
    /// here, unlike parentTaskOid in the calculation wrappers.
    /// </summary>
    public Dictionary<string, object> SaveNewTask(Guid projectId, Guid spatialReferenceId, Guid provenanceId, string taskName, string creationUserName, DateTime creationDateTime, string modificationUserName,
        DateTime modificationDateTime, string modelFilename, string finalOutputTableNames, string originalOutputTableNames, string model, DateTime startDateTime, DateTime endDateTime,
        string databaseConnectionString, string inputTables, string inputRasterFileNames, string inputRasterTables, string resultsTables,
        string resultsRasterTableNames, string resultsRasterFileNames, string misc, string comments, string taskStepsPerfomed, string engineType, Guid parentId)
    {
        return SaveNewTaskAsync(projectId, spatialReferenceId, provenanceId, taskName, creationUserName, creationDateTime, modificationUserName, modificationDateTime, modelFilename,
            finalOutputTableNames, originalOutputTableNames, model, startDateTime, endDateTime, databaseConnectionString, inputTables, inputRasterFileNames, inputRasterTables,
            resultsTables, resultsRasterTableNames, resultsRasterFileNames, misc, comments, taskStepsPerfomed, engineType, parentId).Result;
    }

    /// <summary>
    /// Takes no arguments and returns Dictionary&lt;string, string&gt; from
    /// RetrieveProjectListAsync.
    /// </summary>
    public Dictionary<string, string> RetrieveProjectList()
    {
        return RetrieveProjectListAsync().Result;
    }

    /// <summary>
    /// Forwards twenty-one project settings to NewEmdsProjectAsync in order and blocks; apart from
    /// the two DateTime values all are strings, so only position keeps them matched.
    /// </summary>
    public Dictionary<string, object> NewEmdsProject(string projectName, string creationUserName, DateTime creationDate,
        string modificationUserName, DateTime modificationDate, string workspacePaths, string baseLayerNames,
        string geoDatabaseNames, string geoDatabaseConnectionStrings, string geoDatabaseTypes, string emdsDatabaseName,
        string emdsRasterFileNames, string symbology, string comments, string misc, string mapDocumentName,
        string createdByEmdsVersion, string existingMxd, string tempSqliteDatabaseName, string newSqliteDatabaseName, string destinationMxd)
    {
        return NewEmdsProjectAsync(projectName, creationUserName, creationDate, modificationUserName, modificationDate,
            workspacePaths, baseLayerNames, geoDatabaseNames, geoDatabaseConnectionStrings, geoDatabaseTypes, emdsDatabaseName,
            emdsRasterFileNames, symbology, comments, misc, mapDocumentName, createdByEmdsVersion, existingMxd, tempSqliteDatabaseName, newSqliteDatabaseName, destinationMxd).Result;
    }
}
