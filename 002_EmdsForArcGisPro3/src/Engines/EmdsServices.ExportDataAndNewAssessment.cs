/*
 * Exports a project's task tables to Excel and creates new assessments. ExportDataAsync builds a
 * fixed export path and passes the work to ExportToExcelAsync. CreateNewAssessmentAsync first
 * saves the assessment through SaveNewAssessmentAsync. It then records each layer marked for
 * inclusion under the assessment ID that the save returned, so the save must come first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EmdsForArcGisPro3.Engines;

public partial class EmdsServices
{
    /// <summary>Exports the tables of the given tasks to an Excel file under the EMDS exports folder.</summary>
    public Task<Dictionary<string, object>> ExportDataAsync(Guid projectId, string spatialReferenceIds, string provenanceIds, string workflowtaskDetailIds)
    {
        // The path is Documents\Emds9_Projects\exports\<projectId>.xlsx, so every export of the
        // same project uses the same file name.
        var fileName = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\Emds9_Projects\exports\" + projectId + ".xlsx";
        return ExportToExcelAsync(projectId, spatialReferenceIds, provenanceIds, workflowtaskDetailIds, fileName, true, false);
    }

    /// <summary>Saves a new assessment and records the layers it includes.</summary>
    public async Task<Dictionary<string, object>> CreateNewAssessmentAsync(Guid projectId, string spatialReferenceName, string creationUserName,
        DateTime creationDate, string modificationUserName, DateTime modificationDate, string overLayerName, string layers,
        string originalSourceTablesNames, string originalSourceTablesDbConnectionStrings, string originalSourceTablesDbTypes,
        string originalRasterSourceFileNames, string originalRasterSourceTableNames, string rasterOverlayName, string comments, string misc,
        string[] layersToInclude, string[] layersAddedAs, string[] layerTypes)
    {
        var response = await SaveNewAssessmentAsync(projectId, spatialReferenceName, creationUserName, creationDate, modificationUserName,
            modificationDate, overLayerName, layers, originalSourceTablesNames, originalSourceTablesDbConnectionStrings, originalSourceTablesDbTypes,
            originalRasterSourceFileNames, originalRasterSourceTableNames, rasterOverlayName, comments, misc).ConfigureAwait(false);
        // If the response has no SpatialReferenceID, the save produced no assessment ID, so no
        // layers are recorded and the response is returned unchanged.
        if (!response.TryGetValue("SpatialReferenceID", out var assessmentId))
            return response;

        // layersAddedAs is indexed in step with layersToInclude, so it must be at least as long.
        for (int i = 0; i < layersToInclude.Length; i++)
        {
            // The match is a case-insensitive substring test, so "Include" and "included" both
            // pass.
            if (!layersAddedAs[i].Contains("include", StringComparison.OrdinalIgnoreCase))
                continue;
            // Converting to a string before parsing accepts both a Guid and its text form. Each
            // layer is awaited in turn.
            await AddLayerInformationAsync(layersToInclude[i], projectId, Guid.Parse(Convert.ToString(assessmentId)), null, null).ConfigureAwait(false);
        }
        // The caller gets the save's response, not anything returned by the layer calls.
        return response;
    }
}
