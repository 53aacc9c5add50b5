/*
 * Reads and writes task-level records of the loaded project. It builds delimited alias strings for
 * a task, adds new tasks and their metadata rows, returns a task's stored model, and switches the
 * deleted state of tasks while renaming their results tables. Each method that touches the project
 * calls CheckContext(ProjectID, false) first, then reads the shared EMDSProject and Context, then
 * walks SpatialReferences, Provenances and TaskDetails to reach the target task by id. Most of
 * these methods end by closing the database connection and setting Context to null, and they
 * ignore any error while doing so. The wrapper methods return a case-insensitive dictionary that
 * holds either "Status" = "success" or an "ErrorMsg" entry.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Serilog;

namespace EmdsForArcGisPro3.DatabaseServices;

public partial class EmdsDataProcessor
{
    /// <summary>
    /// Builds one string from every input alias row of the task that matches all three ids. Fields
    /// within a row are joined by "---" and each row ends with "----". It returns an empty string
    /// when no spatial reference, provenance or task matches.
    /// </summary>
    public string RetrieveAliasTable(Guid ProjectID, Guid? SpatialReferenceID, Guid? ProvenanceID, Guid? TaskID)
    {
        string strAliases = string.Empty;
        // CheckContext has to run first, because the loops below read EMDSProject and the query
        // reads Context.
        CheckContext(ProjectID, false);
        foreach (SpatialReference spatialReference in EMDSProject.SpatialReferences)
        {
            // The Guid? ids are compared with lifted equality, so a null SpatialReferenceID (or
            // provenance or task id) matches nothing and the result stays empty.
            if (spatialReference.Id == SpatialReferenceID)
            {
                foreach (Provenance provenance in spatialReference.Provenances)
                {
                    if (provenance.Id == ProvenanceID)
                    {
                        foreach (TaskDetails wtd in provenance.TaskDetails)
                        {
                            if (wtd.Id == TaskID)
                            {
                                // AsEnumerable loads the whole Aliases set and filters it in
                                // memory by TaskDetailId, not in the database query.
                                IEnumerable<Alias> obWorkflowAliases = from aliases in Context.Aliases.AsEnumerable()
                                                                       where aliases.TaskDetailId == wtd.Id
                                                                       select aliases;
                                foreach (var wa in obWorkflowAliases)
                                {
                                    // Rows without Misc end with DatabaseTypes. Rows with Misc end
                                    // with the first two Misc parts in its place, with no
                                    // DatabaseTypes.
                                    if (string.IsNullOrEmpty(wa.Misc))
                                    {
                                        // Example: ModelFieldName "Depth", no source names,
                                        // display true, key false gives
                                        // "Depth---none---True---False---" followed by the
                                        // DatabaseTypes text and "----".
                                        if (string.IsNullOrEmpty(wa.DataSourceFieldNames))
                                            strAliases += $"{wa.ModelFieldName}---none---{Convert.ToString(wa.IsDisplayField, CultureInfo.CurrentCulture)
                                            }---{Convert.ToString(wa.IsKeyField, CultureInfo.CurrentCulture)}---{Convert.ToString(wa.DatabaseTypes)}----";
                                        else
                                            strAliases += $"{wa.ModelFieldName}---{wa.DataSourceFieldNames}---{Convert.ToString(
                                            wa.IsDisplayField, CultureInfo.CurrentCulture)}---{Convert.ToString(wa.IsKeyField, CultureInfo.CurrentCulture)}---{Convert.ToString(wa.DatabaseTypes)}----";
                                    }
                                    else
                                    {
                                        if (string.IsNullOrEmpty(wa.DataSourceFieldNames))
                                        {
                                            string[] stringSeparators = { ";;;;" };
                                            // The Misc value is split on ";;;;" with empty parts
                                            // dropped, and only parts 0 and 1 are used. Example:
                                            // "A;;;;B" yields A and B; a Misc with fewer than two
                                            // non-empty parts makes this indexing throw.
                                            string[] DataSourceProcessingProperties = wa.Misc.Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries);
                                            strAliases += $"{wa.ModelFieldName}---none---{Convert.ToString(wa.IsDisplayField, CultureInfo.CurrentCulture)}---{Convert.ToString(wa.IsKeyField, CultureInfo.CurrentCulture)}---{
                                                DataSourceProcessingProperties[0]}---{DataSourceProcessingProperties[1]}----";
                                        }
                                        else
                                        {
                                            string[] stringSeparators = { ";;;;" };
                                            string[] DataSourceProcessingProperties = wa.Misc.Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries);
                                            strAliases += $"{wa.ModelFieldName}---{wa.DataSourceFieldNames}---{
                                                Convert.ToString(wa.IsDisplayField, CultureInfo.CurrentCulture)
}---{Convert.ToString(wa.IsKeyField, CultureInfo.CurrentCulture)}---{DataSourceProcessingProperties[0]}---{DataSourceProcessingProperties[1]}----";
                                        }
                                    }
                                }
                                // Stops scanning the provenance's tasks once the matching task has
                                // been processed.
                                break;
                            }
                        }
                    }
                }
            }
        }
        // Closes the connection and clears Context after the read. A failure while closing is
        // swallowed, so the built string is still returned.
        try
        {
            Context.Database.CloseConnection();
            Context = null;
        }
        catch (Exception)
        {
        }
        return strAliases;
    }

    /// <summary>
    /// Works like RetrieveAliasTable but reads OutputAliases. It skips some fields and puts
    /// DatabaseTypes before the Misc parts.
    /// </summary>
    public string RetrieveOutputAliasTable(Guid ProjectID, Guid? SpatialReferenceID, Guid? ProvenanceID, Guid? TaskID)
    {
        string strAliases = string.Empty;
        CheckContext(ProjectID, false);
        foreach (SpatialReference spatialReference in EMDSProject.SpatialReferences)
        {
            if (spatialReference.Id == SpatialReferenceID)
            {
                foreach (Provenance provenance in spatialReference.Provenances)
                {
                    if (provenance.Id == ProvenanceID)
                    {
                        foreach (TaskDetails wtd in provenance.TaskDetails)
                        {
                            if (wtd.Id == TaskID)
                            {
                                // As with input aliases, the whole OutputAliases set is enumerated
                                // and filtered in memory by task id.
                                IEnumerable<OutputAlias> obWorkflowAliases = from aliases in Context.OutputAliases.AsEnumerable()
                                                                             where aliases.TaskDetailId == wtd.Id
                                                                             select aliases;
                                foreach (var wa in obWorkflowAliases)
                                {
                                    if (string.IsNullOrEmpty(wa.Misc))
                                    {
                                        // The suffix check is case-insensitive through ToLower.
                                        // "Score_DD" and "x_ddd" are dropped, but only when Misc
                                        // is empty: rows with Misc are always included whatever
                                        // their name.
                                        if (wa.ModelFieldName.ToLower().EndsWith("_dd") || wa.ModelFieldName.ToLower().EndsWith("_ddd"))
                                            //these fields should not be in the output table, so ignore it!
                                            continue;
                                        else
                                        {
                                            if (string.IsNullOrEmpty(wa.DataSourceFieldNames))
                                                strAliases += $"{wa.ModelFieldName}---none---{Convert.ToString(wa.IsDisplayField, CultureInfo.CurrentCulture)}---{Convert.ToString(wa.IsKeyField, CultureInfo.CurrentCulture)}---{wa.DatabaseTypes}----";
                                            else
                                                strAliases += $"{wa.ModelFieldName}---{wa.DataSourceFieldNames}---{Convert.ToString(wa.IsDisplayField, CultureInfo.CurrentCulture)}---{Convert.ToString(wa.IsKeyField, CultureInfo.CurrentCulture)}---{wa.DatabaseTypes}----";
                                        }
                                    }
                                    else
                                    {
                                        if (string.IsNullOrEmpty(wa.DataSourceFieldNames))
                                        {
                                            string[] stringSeparators = {";;;;"};
                                            string[] DataSourceProcessingProperties = wa.Misc.Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries);
                                            // Unlike the input alias format, both Misc branches
                                            // keep DatabaseTypes before the two Misc parts, so a
                                            // row has six fields, e.g.
                                            // "F---none---True---False---{types}---{part0}---{part1}----".
                                            strAliases += $"{wa.ModelFieldName}---none---{Convert.ToString(wa.IsDisplayField, CultureInfo.CurrentCulture)}---{Convert.ToString(wa.IsKeyField, CultureInfo.CurrentCulture)}---{wa.DatabaseTypes}---{DataSourceProcessingProperties[0]}---{DataSourceProcessingProperties[1]}----";
                                        }
                                        else
                                        {
                                            string[] stringSeparators = {";;;;"};
                                            string[] DataSourceProcessingProperties = wa.Misc.Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries);
                                            strAliases += $"{wa.ModelFieldName}---{wa.DataSourceFieldNames}---{Convert.ToString(wa.IsDisplayField, CultureInfo.CurrentCulture)}---{Convert.ToString(wa.IsKeyField, CultureInfo.CurrentCulture)}---{wa.DatabaseTypes}---{DataSourceProcessingProperties[0]}---{DataSourceProcessingProperties[1]}----";
                                        }
                                    }
                                }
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
        catch (Exception)
        {
        }
        return strAliases;
    }

    /// <summary>
    /// Returns a completed task whose case-insensitive dictionary gets an "ErrorMsg" entry only if
    /// the try block throws.
    /// </summary>
    public static Task<Dictionary<string, object>> RetrieveLookupTableLongNameFromShortName(string databaseName, string shortTableName)
    {
        var retVal = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
        }
        catch (Exception e)
        {
            // "ErrorMsg" is the key callers of these dictionary-returning methods check for
            // failure.
            retVal.Add("ErrorMsg", e.Message);
        }

        return Task.FromResult(retVal);
    }

    /// <summary>
    /// Same pattern as the short-to-long lookup: a completed task with a case-insensitive
    /// dictionary that can only carry "ErrorMsg".
    /// </summary>
    public static Task<Dictionary<string, object>> RetrieveLookupTableShortNameFromLongName(string databaseName, string longTableName)
    {
        var retVal = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
        }
        catch (Exception e)
        {
            retVal.Add("ErrorMsg", e.Message);
        }

        return Task.FromResult(retVal);
    }

    /// <summary>
    /// Creates a new current TaskDetails (version 1, not deleted, Sqlite type) under the given
    /// provenance and saves it. It then reloads the project and returns the ids and names that
    /// identify the new task.
    /// </summary>
    public Task<Dictionary<string, object>> SaveNewTask(
        Guid ProjectID, 
        Guid SpatialReferenceID, 
        Guid ProvenanceID, 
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
        // Unlike the wrapper methods, exceptions from this method are not caught here and reach
        // the caller.
        CheckContext(ProjectID, false);
        var retVal = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // The loop stops at the first spatial reference with the id. If the id is absent, the
        // index ends equal to the count and the indexing below fails.
        var indexOfSpatialReference = 0;
        foreach (var spatialReference in EMDSProject.SpatialReferences)
        {
            if (spatialReference.Id == SpatialReferenceID) break;
            indexOfSpatialReference++;
        }
        // The provenance index is found within the chosen spatial reference in the same way, so it
        // is only valid together with indexOfSpatialReference.
        var indexOfProvenance = 0;
        foreach (var provenance in EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances)
        {
            if (provenance.Id == ProvenanceID) break;
            indexOfProvenance++;
        }

        // The model file is read into the Model bytes at save time, and ModelUpdateDate takes the
        // local clock. ResultsAliasTables is derived from resultsTables through FixNames.
        var taskDetails = new TaskDetails
        {
            Id = Guid.NewGuid(),
            Comments = comments,
            TaskDetailName = taskName,
            CreationDateTime = creationDateTime,
            CreationUserNames = creationUserName,
            ModificationDate = modificationDateTime,
            ModificationUserName = modificationUserName,
            DatabaseConnectionString = databaseConnectionString,
            DatabaseType = "Sqlite",
            InputTables = inputTables,
            EndDateTime = endDateTime,
            StartDateTime = startDateTime,
            ResultsTables = resultsTables,
            InputRasterFileNames = inputRasterFileNames,
            InputRasterTables = inputRasterTables,
            ResultsRasterFileNames = resultsRasterFileNames,
            ResultsRasterTableNames = resultsRasterTableNames,
            Misc = misc,
            ModelFilename = modelFilename,
            ResultsAliasTables = FixNames(resultsTables),
            Model = FileToByteArray(modelFilename),
            ModelUpdateDate = DateTime.Now,
            EngineType = engineType,
            ParentTaskID = parentId,
            VersionID = 1,
            IsDeleted = false,
            IsCurrent = true,
            TaskStepsPerformed = taskStepsPerfomed,
            ProvenanceId = EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances[indexOfProvenance].Id,
            Provenance = EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances[indexOfProvenance]
        };

        // Adds the task and saves it before the reload, so RetrieveProject sees the new row.
        Context.TaskDetails.Add(taskDetails);
        Context.SaveChanges();

        // Reloads EMDSProject after the save. The indices found earlier are then reused on the
        // reloaded graph to read the provenance id and name.
        RetrieveProject(EMDSProject.Id);
        retVal.Add("ProvenanceID", Convert.ToString(EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances[indexOfProvenance].Id));
        retVal.Add("ProvenanceName", EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances[indexOfProvenance].ProvenanceName);
        retVal.Add("WorkflowTaskID", taskDetails.Id.ToString());
        retVal.Add("WorkflowName", taskDetails.TaskDetailName);
        retVal.Add("ParentID", taskDetails.ParentTaskID.ToString());
        retVal.Add("TableName", resultsTables);
        // Spaces and dots in the alias name become underscores, e.g. "my table.v1" becomes
        // "my_table_v1".
        retVal.Add("AliasName", taskDetails.ResultsAliasTables.Replace(" ", "_").Replace(".", "_"));
        // The connection is closed only after the return values are read from the reloaded
        // project.
        try
        {
            Context.Database.CloseConnection();
            Context = null;
        }
        catch (Exception)
        {
        }
        return Task.FromResult(retVal);
    }

    /// <summary>
    /// Wraps AddNWMetadata2 so any exception becomes an "ErrorMsg" entry instead of propagating.
    /// Success adds "Status" = "success".
    /// </summary>
    public Task<Dictionary<string, object>> AddNwMetadata(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid TaskId,
        string influenceRankTableName, string influenceTableName, string influenceRankSummaryTableName, string misc)
    {
        var retVal = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            AddNWMetadata2(projectId, spatialReferenceId, provenanceId, TaskId, influenceRankTableName, influenceTableName, influenceRankSummaryTableName, misc);
            retVal.Add("Status", "success");
        }
        catch (Exception e)
        {
            retVal.Add("ErrorMsg", e.Message);
        }

        return Task.FromResult(retVal);
    }

    /// <summary>
    /// Inserts a version-1, current, non-deleted MetadataNW row for the task, linked both by
    /// TaskDetailId and by the TaskDetail navigation object, then reloads the project.
    /// </summary>
    public void AddNWMetadata2(Guid ProjectID, Guid SpatialReferenceID, Guid ProvenanceID, Guid TaskID, string influenceRankTableName,
        string influenceTableName, string influenceRankSummaryTableName, string misc)
    {
        CheckContext(ProjectID, false);
        var indexOfSpatialReference = 0;
        foreach (var spatialReference in EMDSProject.SpatialReferences)
        {
            if (spatialReference.Id == SpatialReferenceID) break;
            indexOfSpatialReference++;
        }
        var indexOfProvenance = 0;
        foreach (var provenance in EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances)
        {
            if (provenance.Id == ProvenanceID) break;
            indexOfProvenance++;
        }
        // The task index is needed only to fetch the TaskDetails object for the navigation
        // property. A missing task id leaves the index at the count and that lookup fails.
        var indexOfTask = 0;
        foreach (var task in EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances[indexOfProvenance].TaskDetails)
        {
            if (task.Id == TaskID) break;
            indexOfTask++;
        }

        var metadataNw = new MetadataNW
        {
            Id = Guid.NewGuid(),
            InfluenceRankTableName = influenceRankTableName,
            InfluenceTableName = influenceTableName,
            InfluenceRankSummaryTableName = influenceRankSummaryTableName,
            TaskDetailId = TaskID,
            VersionID = 1,
            IsCurrent = true,
            IsDeleted = false,
            Misc = misc,
            TaskDetail = EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances[indexOfProvenance].TaskDetails[indexOfTask]
        };
        // Saved right away; RetrieveProject then refreshes EMDSProject so the in-memory graph
        // includes the new metadata.
        Context.MetadataNws.Add(metadataNw);
        Context.SaveChanges();

        RetrieveProject(EMDSProject.Id);
        try
        {
            Context.Database.CloseConnection();
            Context = null;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns the model file name and the stored model bytes of one task as
    /// "{ModelFilename}*{hex}", with the bytes converted by ByteArrayToHexString. ScenarioId is
    /// matched against task ids.
    /// </summary>
    public string RetrieveNetweaverInformation(Guid ProjectID, Guid SpatialReferenceID, Guid ProvenanceID, Guid ScenarioId)
    {
        CheckContext(ProjectID, false);
        var indexOfSpatialReference = 0;
        foreach (var spatialReference in EMDSProject.SpatialReferences)
        {
            if (spatialReference.Id == SpatialReferenceID) break;
            indexOfSpatialReference++;
        }
        var indexOfProvenance = 0;
        foreach (var provenance in EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances)
        {
            if (provenance.Id == ProvenanceID) break;
            indexOfProvenance++;
        }
        var indexOfTask = 0;
        foreach (var task in EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances[indexOfProvenance].TaskDetails)
        {
            if (task.Id == ScenarioId) break;
            indexOfTask++;
        }
        // The connection can be closed before the return because the result is read from the
        // already loaded EMDSProject, not from Context.
        try
        {
            Context.Database.CloseConnection();
            Context = null;
        }
        catch (Exception)
        {
        }

        // The "*" separator lets the caller split the file name from the encoded model content.
        return $"{EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances[indexOfProvenance].TaskDetails[indexOfTask].ModelFilename}*{ByteArrayToHexString(EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances[indexOfProvenance].TaskDetails[indexOfTask].Model)}";
    }

    /// <summary>
    /// Reads the NetWeaver metadata row of a task into a dictionary with Misc, the three influence
    /// table names and "Status". Any failure, including a missing row, comes back as "ErrorMsg".
    /// This method does not close the connection or clear Context.
    /// </summary>
    public Dictionary<string, object> RetrieveNetWeaverMetadata(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid taskId)
    {
        var retVal = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            CheckContext(projectId, false);
            var indexOfSpatialReference = 0;
            foreach (var spatialReference in EMDSProject.SpatialReferences)
            {
                if (spatialReference.Id == spatialReferenceId) break;
                indexOfSpatialReference++;
            }
            var indexOfProvenance = 0;
            foreach (var provenance in EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances)
            {
                if (provenance.Id == provenanceId) break;
                indexOfProvenance++;
            }
            var indexOfTask = 0;
            foreach (var task in EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances[indexOfProvenance].TaskDetails)
            {
                if (task.Id == taskId) break;
                indexOfTask++;
            }

            // The row is looked up in Context by taskId alone. First throws when the task has no
            // MetadataNW row, and the catch below turns that into "ErrorMsg".
            var nwMetadata = (from c1 in Context.MetadataNws
                              where c1.TaskDetailId == taskId
                              select c1).First();
            var strMisc = string.Empty;
            // An empty or null Misc is reported as "DrawBorders:False" so callers always receive a
            // value.
            strMisc = string.IsNullOrEmpty(nwMetadata.Misc) ? "DrawBorders:False" : nwMetadata.Misc;

            retVal.Add("Misc", strMisc);

            retVal.Add("InfluenceTableName", nwMetadata.InfluenceTableName);
            retVal.Add("InfluenceRankTableName", nwMetadata.InfluenceRankTableName);
            retVal.Add("InfluenceRankSummaryTableName", nwMetadata.InfluenceRankSummaryTableName);

            retVal.Add("Status", "success");
        }
        catch (Exception e)
        {
            retVal.Add("ErrorMsg", e.Message);
        }

        return retVal;
    }

    /// <summary>
    /// Wraps AddCdpMetadata2, returning "Status" = "success" or the exception message under
    /// "ErrorMsg".
    /// </summary>
    public Task<Dictionary<string, object>> AddCDPMetadata(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid TaskId, string inputTableName,
        string prioritizationName, string displayFieldName, string misc)
    {
        var retVal = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            AddCdpMetadata2(projectId, spatialReferenceId, provenanceId, TaskId, inputTableName, prioritizationName, displayFieldName, misc);
            retVal.Add("Status", "success");
        }
        catch (Exception e)
        {
            retVal.Add("ErrorMsg", e.Message);
        }
    
        return Task.FromResult(retVal);
    }

    /// <summary>
    /// Inserts a version-1, current, non-deleted MetadataCDP row for the task, stamping
    /// InputTableUpdated with the local time, then reloads the project and closes the connection.
    /// </summary>
    public void AddCdpMetadata2(Guid ProjectID, Guid SpatialReferenceID, Guid ProvenanceID, Guid TaskID, string inputTableName, string prioritizationName, string displayFieldName, string misc)
    {
        CheckContext(ProjectID, false);
        var indexOfSpatialReference = 0;
        foreach (var spatialReference in EMDSProject.SpatialReferences)
        {
            if (spatialReference.Id == SpatialReferenceID) break;
            indexOfSpatialReference++;
        }
        var indexOfProvenance = 0;
        foreach (var provenance in EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances)
        {
            if (provenance.Id == ProvenanceID) break;
            indexOfProvenance++;
        }
        // The task is located by index to set the TaskDetail navigation object alongside
        // TaskDetailId.
        var indexOfTask = 0;
        foreach (var task in EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances[indexOfProvenance].TaskDetails)
        {
            if (task.Id == TaskID) break;
            indexOfTask++;
        }

        var metadataCdp = new MetadataCDP
        {
            TaskDetailId = TaskID,
            Id = Guid.NewGuid(),
            InputTableUpdated = DateTime.Now,
            OriginalInputTableName = inputTableName,
            PrioritizationName = prioritizationName,
            IsDeleted = false,
            IsCurrent = true,
            VersionID = 1,
            Misc = misc,
            TaskDetail = EMDSProject.SpatialReferences[indexOfSpatialReference].Provenances[indexOfProvenance].TaskDetails[indexOfTask],
            DisplayField = displayFieldName
        };
        // Saving before RetrieveProject makes the new row part of the reloaded project.
        Context.MetadataCdps.Add(metadataCdp);
        Context.SaveChanges();

        RetrieveProject(EMDSProject.Id);
        try
        {
            Context.Database.CloseConnection();
            Context = null;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns a completed task with a case-insensitive dictionary that holds "ErrorMsg" only if
    /// the try block throws.
    /// </summary>
    public static Task<Dictionary<string, object>> AddNewLookupTableItem(string databaseName, string longTableName, string fullPathName)
    {
        var retVal = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
        }
        catch (Exception e)
        {
            retVal.Add("ErrorMsg", e.Message);
        }

        return Task.FromResult(retVal);
    }

    /// <summary>
    /// Passes the arguments to AddLPAMetadata2 in a different order: TaskDetailId first, projectId
    /// after misc, then assessmentId and provenanceId. Any exception is reported under "ErrorMsg".
    /// </summary>
    public Task<Dictionary<string, object>> AddLpaMetadata(Guid projectId, Guid TaskDetailId, string prologFileName, string kslFileName, string comments, string misc, Guid assessmentId, Guid provenanceId)
    {
        var retVal = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            AddLPAMetadata2(TaskDetailId, prologFileName, kslFileName, comments, misc, projectId, assessmentId, provenanceId);
            retVal.Add("Status", "success");
        }
        catch (Exception e)
        {
            retVal.Add("ErrorMsg", e.Message);
        }

        return Task.FromResult(retVal);
    }

    /// <summary>
    /// Updates the isDeleted state of a spatial reference together with all of its provenances and tasks, and 'renames' the output
    /// table of each task, if setToDelete==true, adding "deleted{milliseconds}____" to the beginning of the table name, or removes it,
    /// if setToDelete==false
    /// </summary>
    /// <param name="ProjectID">Id of the project in the db</param>
    /// <param name="SpatialReferenceID">Id of a provided spatialReference, contained in the project, whose tasks will be updated.</param>
    /// <param name="setToDelete">new value of isDeleted field of entity in db</param>
    /// <param name="progress">reference to progress object which will be called periodically to update the progress bars in the UI</param>
    public async Task<string> UpdateAssessmentStateAsync(Guid ProjectID, Guid SpatialReferenceID, bool setToDelete, IProgress<string> progress )
    {
        // Passing null for provenance and task selects the branch of UpdateTasksStatusAsync that
        // updates the spatial reference and all of its provenances and tasks.
        return await UpdateTasksStatusAsync(ProjectID, SpatialReferenceID, null, null, setToDelete, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// The provenanceOffset and workflowDetailOffset arguments are passed straight through as the
    /// provenance and task ids.
    /// </summary>
    public Task<Dictionary<string, object>> UpdateTaskStatusAsync(Guid projectId, Guid? spatialReferenceId, Guid? provenanceOffset, Guid? workflowDetailOffset, bool isDeleted, IProgress<string> progress)
    {
        var retVal = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // UpdateTasksStatusAsync is not an async method and returns Task.FromResult, so
            // .Result does not wait. An exception is thrown directly by the call, and its own
            // message is stored.
            _ = UpdateTasksStatusAsync(projectId, spatialReferenceId, provenanceOffset, workflowDetailOffset, isDeleted, progress).Result;
            retVal.Add("Status", "success");
        }
        catch (Exception e)
        {
            retVal.Add("ErrorMsg", e.Message);
        }

        return Task.FromResult(retVal);
    }

    /// <summary>
    /// Updates the isDeleted state of a single task, or of all tasks of a spatial reference when no task is given, and then 'renames'
    /// the outputTable named by each task, if SetToDelete==true, adding "deleted{milliseconds}____" to beginning of the table name,
    /// or removes it from the stored name, if SetToDelete==false
    /// </summary>
    /// <param name="ProjectID">Id of the project in the db</param>
    /// <param name="SpatialReferenceID">Id of a provided spatialReference, contained in the project, whose tasks will be updated.</param>
    /// <param name="ProvenanceID">Id of the provenance containing the Task.</param>
    /// <param name="TaskID">Id of the Task to set to IsDeleted; when null, all tasks of the spatial reference are updated</param>
    /// <param name="SetToDelete">true to set the IsDeleted flag to true and tag the Task output table name as deleted, false to set IsDeleted to 
    /// false and [attempt to] untag the output table name as deleted.</param>
    /// <param name="progress">Reference to in progress object which will be called periodically to update the progress bars in the UI</param>
    public Task<string> UpdateTasksStatusAsync(Guid ProjectID, Guid? SpatialReferenceID, Guid? ProvenanceID, Guid? TaskID, bool SetToDelete, IProgress<string> progress)
    {
        // The progress argument only decides whether UpdateInformation is called. The messages use
        // a "text --- percent" form, here 10, then 60, 80 and 100.
        if (progress != null)
            UpdateInformation("Getting project info --- 10");
        CheckContext(ProjectID, false);
        string answer = string.Empty;
        if (progress != null)
            UpdateInformation("Changing Task Status --- 60");

        // A null TaskID marks the spatial reference, every provenance under it and every task
        // under those. Otherwise only the one task matched by all three ids changes.
        if (TaskID == null)
        {
            for (var i = 0; i < EMDSProject.SpatialReferences.Count; i++)
            {
                if (EMDSProject.SpatialReferences[i].Id == SpatialReferenceID)
                {
                    answer += EMDSProject.SpatialReferences[i].Layers;

                    // Marks the spatial reference and its provenances as well as the tasks, so the
                    // whole assessment switches state together.
                    EMDSProject.SpatialReferences[i].IsDeleted = SetToDelete;
                    for (var p = 0; p < EMDSProject.SpatialReferences[i].Provenances.Count; p++)
                    {
                        EMDSProject.SpatialReferences[i].Provenances[p].IsDeleted = SetToDelete;
                        for (var t = 0; t < EMDSProject.SpatialReferences[i].Provenances[p].TaskDetails.Count; t++)
                        {
                            var task = EMDSProject.SpatialReferences[i].Provenances[p].TaskDetails[t];
                            task.IsDeleted = SetToDelete;
                            try
                            {
                                // In this branch every task is tagged on delete, including tasks
                                // whose results table is also their input table.
                                if (SetToDelete)
                                {
                                    // Tag the appropriate results tables with the delete tag
                                    var oldTableName = task.ResultsTables;
                                    // The tag uses the current millisecond, 0 to 999. Example:
                                    // "Results_A" at millisecond 437 becomes
                                    // "deleted437____Results_A".
                                    var newTableName = $"deleted{DateTime.Now.Millisecond}____{task.ResultsTables}";
                                    RenameTable(oldTableName, newTableName);
                                    // RenameTable sends its own failures only to debug output, so
                                    // this assignment runs whether or not the table was actually
                                    // renamed.
                                    task.ResultsTables = newTableName;
                                }
                                else
                                {
                                    // De-Tag the results table name
                                    int i1 = task.ResultsTables.IndexOf("____", StringComparison.OrdinalIgnoreCase);
                                    // Everything up to and including the first "____" is removed.
                                    // For example, "deleted437____Results_A" gives "Results_A",
                                    // and a name without "____" is left unchanged.
                                    if (i1 > -1)
                                    {
                                        var taggedTableName = task.ResultsTables;
                                        var restoredTableName = taggedTableName.Remove(0, i1 + 4);
                                        RenameTable(taggedTableName, restoredTableName);
                                        task.ResultsTables = restoredTableName;
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // A failure for one task, e.g. a null ResultsTables in IndexOf, is
                                // logged, and the loop goes on to the next task. The IsDeleted
                                // change set just before stays in place.
                                Debug.WriteLine(ex.Message);
                            }
                        }
                    }
                }
            }
        }
        else
        {
            // Single-task branch: only the IsDeleted of the matched task changes. Its spatial
            // reference and provenance keep their flags.
            for (var i = 0; i < EMDSProject.SpatialReferences.Count; i++)
            {
                if (EMDSProject.SpatialReferences[i].Id == SpatialReferenceID)
                {
                    for (var j = 0; j < EMDSProject.SpatialReferences[i].Provenances.Count; j++)
                    {
                        if (EMDSProject.SpatialReferences[i].Provenances[j].Id == ProvenanceID)
                        {
                            for (var k = 0; k < EMDSProject.SpatialReferences[i].Provenances[j].TaskDetails.Count; k++)
                            {
                                if (EMDSProject.SpatialReferences[i].Provenances[j].TaskDetails[k].Id == TaskID)
                                {
                                    var task = EMDSProject.SpatialReferences[i].Provenances[j].TaskDetails[k];
                                    task.IsDeleted = SetToDelete;
                                    try
                                    {
                                        // A task path's own task has the assessment's overlay as its input and results: the overlay stays.
                                        if (SetToDelete && task.ResultsTables != task.InputTables)
                                        {
                                            // Tag the appropriate results tables with the delete tag
                                            var oldTableName = task.ResultsTables;
                                            // Same tagging rule as above, e.g. "Out" at
                                            // millisecond 5 becomes "deleted5____Out".
                                            var newTableName = $"deleted{DateTime.Now.Millisecond}____{task.ResultsTables}";
                                            RenameTable(oldTableName, newTableName);
                                            task.ResultsTables = newTableName;
                                        }
                                        else if (!SetToDelete)
                                        {
                                            // De-Tag the results table name
                                            int i1 = task.ResultsTables.IndexOf("____", StringComparison.OrdinalIgnoreCase);
                                            // Untagging happens whenever "____" is found, whether
                                            // or not the table was tagged by this code.
                                            if (i1 > -1)
                                            {
                                                var taggedTableName = task.ResultsTables;
                                                var restoredTableName = taggedTableName.Remove(0, i1 + 4);
                                                RenameTable(taggedTableName, restoredTableName);
                                                task.ResultsTables = restoredTableName;
                                            }
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        Debug.WriteLine(ex.Message);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        if (progress != null)
            UpdateInformation("Updating Project --- 80");
        // One SaveChanges call after all loops writes the flag and table name changes together.
        Context.SaveChanges();
        // The answer is "true" whenever the method gets this far, whatever was gathered in it
        // before and whatever individual renames did.
        answer = "true";
        try
        {
            Context.Database.CloseConnection();
            Context = null;
        }
        catch (Exception)
        {
        }
        if (progress != null)
            UpdateInformation("Done --- 100");

        return Task.FromResult(answer);
    }

    // Renames a results table in the project's geodatabase; a table that is not there is left as it is.
    private void RenameTable(string oldTableName, string newTableName)
    {
        try
        {
            // Both names are quoted as SQLite identifiers, so names with spaces or quotes form a
            // valid ALTER TABLE statement.
            var str = $"Alter table {QuoteTableIdentifier(oldTableName)} RENAME TO {QuoteTableIdentifier(newTableName)}";
            // Uses its own SQLite connection to the project's geodatabase, separate from Context,
            // so the rename takes effect apart from the SaveChanges of the entity edits.
            var con = new SqliteConnection("Data Source = " + EMDSProject.GeoDatabaseConnectionString);
            con.Open();
            var cmd = new SqliteCommand(str, con);
            cmd.ExecuteNonQuery();
            con.Close();
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any embedded double quote, as SQLite identifier
    /// quoting requires. Example: my"tab becomes "my""tab"; null becomes an empty quoted
    /// identifier.
    /// </summary>
    private static string QuoteTableIdentifier(string tableName)
    {
        return "\"" + (tableName ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }
}
