/*
 * Synchronous and forwarding entry points on EmdsServices for projects, assessments, the CDP
 * cache, comments, app settings and database setup. Each method passes its arguments unchanged to
 * an Async counterpart on the same partial class and returns that result, so all logic and any
 * shared state live in those counterparts. The non-async wrappers read Task.Result, which blocks
 * the calling thread until the task finishes and rethrows a failure wrapped in an
 * AggregateException. The few async wrappers await instead, so their failures surface unwrapped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


using CDPNet;

using EmdsForArcGisPro3.DatabaseServices;


namespace EmdsForArcGisPro3.Engines;

// ReSharper disable once InconsistentNaming
public partial class EmdsServices
{


    public Dictionary<string, object> SaveNewAssessment(Guid projectId, string spatialReferenceName, string creationUserName, DateTime creationDate, string modificationUserName, DateTime modificationDate, string overLayerName, string layers,
        string originalSourceTablesNames, string originalSourceTablesDbConnectionStrings, string originalSourceTablesDbTypes, string originalRasterSourceFileNames, string originalRasterSourceTableNames, string rasterOverlayName, string comments, string misc)
    {
        // Blocks until SaveNewAssessmentAsync finishes and hands back the dictionary that method
        // builds, unchanged.
        return SaveNewAssessmentAsync(projectId, spatialReferenceName, creationUserName, creationDate, modificationUserName, modificationDate, overLayerName, layers, originalSourceTablesNames, originalSourceTablesDbConnectionStrings, originalSourceTablesDbTypes,
            originalRasterSourceFileNames, originalRasterSourceTableNames, rasterOverlayName, comments, misc).Result;
    }

    public Dictionary<string, object> CreateNewAssessment(Guid projectId, string spatialReferenceName, string creationUserName, DateTime creationDate, string modificationUserName, DateTime modificationDate, string overLayerName, string layers,
        string originalSourceTablesNames, string originalSourceTablesDbConnectionStrings, string originalSourceTablesDbTypes, string originalRasterSourceFileNames, string originalRasterSourceTableNames, string rasterOverlayName, string comments, string misc,
        string[] layersToInclude, string[] layersAddedAs, string[] layerTypes)
    {
        // Takes the same arguments as SaveNewAssessment plus three parallel layer arrays, all
        // forwarded as they are, so any length or content checks happen in
        // CreateNewAssessmentAsync.
        return CreateNewAssessmentAsync(projectId, spatialReferenceName, creationUserName, creationDate, modificationUserName, modificationDate, overLayerName, layers,
                originalSourceTablesNames, originalSourceTablesDbConnectionStrings, originalSourceTablesDbTypes, originalRasterSourceFileNames, originalRasterSourceTableNames, rasterOverlayName, comments, misc,
                layersToInclude, layersAddedAs, layerTypes)
            .Result;
    }

    public Dictionary<string, object> RetrieveEmdsProjectMetadata(Guid projectId)
    {
        return RetrieveEmdsProjectMetadataAsync(projectId).Result;
    }

    /// <summary>
    /// Static, so it needs no EmdsServices instance; the single name argument is the only input
    /// forwarded.
    /// </summary>
    public static Dictionary<string, object> RetrieveXmlTree(string modelFielName)
    {
        return RetrieveXmlTreeAsync(modelFielName).Result;
    }

    //CDP
    public static async Task<Dictionary<string, object>> InitializeCDP(Guid projectId, string fileName)
    {
        // InitializeCDP and InitializeCdp below both await the same InitializeCdpAsync call with
        // identical arguments, so either spelling gives the same result.
        return await InitializeCdpAsync(projectId, fileName);
    }

    public static async Task<Dictionary<string, object>> InitializeCdp(Guid projectId, string fileName)
    {
        return await InitializeCdpAsync(projectId, fileName);
    }

    public static async Task<Dictionary<string, object>> RemoveCdpInstanceFromCache(Guid projectId, string fileName)
    {
        // Async twin of RemoveCDPInstanceFromCache below; both reach
        // RemoveCdpInstanceFromCacheAsync, this one by awaiting and that one by blocking on
        // Result.
        return await RemoveCdpInstanceFromCacheAsync(projectId, fileName);
    }

    public static Dictionary<string, object> RemoveCDPInstanceFromCache(Guid projectId, string fileName)
    {
        return RemoveCdpInstanceFromCacheAsync(projectId, fileName).Result;
    }

    public Dictionary<string, object> InitClientConnection(string sourceApp, string uniqueId)
    {
        return InitClientConnectionAsync(sourceApp, uniqueId).Result;
    }

    public Dictionary<string, object> SaveEmdsProjectComments(Guid projectId, string comments)
    {
        return SaveEmdsProjectCommentsAsync(projectId, comments).Result;
    }

    public Dictionary<string, object> SaveAssessmentComments(Guid projectId, Guid spatialReferenceId, string comments)
    {
        return SaveAssessmentCommentsAsync(projectId, spatialReferenceId, comments).Result;
    }

    public Dictionary<string, object> SaveTaskComments(Guid projectId, Guid spatialReferenceId, Guid provenanceOffset, Guid workflowTaskId, string comments)
    {
        // All four identifiers go through in the order received; provenanceOffset is declared as a
        // Guid and is passed on without conversion.
        return SaveTaskCommentsAsync(projectId, spatialReferenceId, provenanceOffset, workflowTaskId, comments).Result;
    }


    public Dictionary<string, object> UpdateAppSettings(string versionId, bool downloadDevEdition, bool downloadMajorEditions, string defaultProjectDirectory, string generalSymbology, string misc, string ProjectTree)
    {
        // Both booleans go through in the order received, dev edition first and major editions
        // second; because both are bool, swapping them at a call site still compiles but flips the
        // two settings.
        return UpdateAppSettingsAsync(versionId, downloadDevEdition, downloadMajorEditions, defaultProjectDirectory, generalSymbology, misc, ProjectTree).Result;
    }

    public Dictionary<string, string> RetrieveAppSettings()
    {
        // Unlike most wrappers here, this returns string values rather than objects.
        return RetrieveAppSettingsAsync().Result;
    }

    public Dictionary<string, string> InitDb(string connectionString, string status, string emdsAdminDirector)
    {
        return InitDbAsync(connectionString, status, emdsAdminDirector).Result;
    }

    /// <summary>
    /// The wrapper names differ from the Async methods they call, so search for ShowLorvezaAsync
    /// and ShowLorveza2Async to find the logic.
    /// </summary>
    public static Dictionary<string, object> ShowSteve()
    {
        return ShowLorvezaAsync().Result;
    }

    public Dictionary<string, object> ShowSteve2(string s, int i)
    {
        return ShowLorveza2Async(s, i).Result;
    }

    public Dictionary<string, object> UpdateProjectTree(string tree)
    {
        return UpdateProjectTreeAsync(tree).Result;
    }


    public Dictionary<string, object> DeleteProject(Guid projectId)
    {
        // Blocks on DeleteProjectAsync; no cancellation token is passed, so a caller cannot stop
        // the delete once it has started.
        return DeleteProjectAsync(projectId).Result;
    }
}
