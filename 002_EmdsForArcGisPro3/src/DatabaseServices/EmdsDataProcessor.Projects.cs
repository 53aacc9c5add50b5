/*
 * Project-level database operations for the EMDS data processor: looking up projects by name or
 * Id, flagging them deleted, and saving the project tree, comments and new analysis records.
 * Project details come back as dictionaries or as ';;;'-delimited strings. Many methods create an
 * EMDSDataContext when the shared Context field is null, then close its connection and set Context
 * back to null so the next call starts with a new context. Several methods call CheckContext and
 * then read the shared EMDSProject field, so that field carries state between calls. Apart from
 * UpdateProjectTree, the Task-returning methods do their work synchronously and return completed
 * tasks, and the wrappers among them turn exceptions into an "ErrorMsg" entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace EmdsForArcGisPro3.DatabaseServices;

public partial class EmdsDataProcessor
{
    /// <summary>
    /// Finds the project whose name matches ProjectName after both sides are lowercased with the
    /// current culture and spaces become underscores, so "Forest Plan" matches "forest_plan", and
    /// stores it in EMDSProject. First throws InvalidOperationException when nothing matches. The
    /// returned flag is never set, so the result is always false.
    /// </summary>
    public bool RetrieveProject(string ProjectName)
    {
        if (Context == null)
        {
            Context = new EMDSDataContext();
        }

        var isDeleted = false;

        // ToList pulls every project into memory, so the culture-specific name match below runs
        // over the loaded list.
        var projects = Context.Projects.ToList();

        var projectsFound =
            (from c1 in projects
                where c1.ProjectName.ToLower(CultureInfo.CurrentCulture).Replace(" ", "_", StringComparison.OrdinalIgnoreCase) ==
                      ProjectName.ToLower(CultureInfo.CurrentCulture).Replace(" ", "_", StringComparison.OrdinalIgnoreCase)
                select c1);

        EMDSProject = projectsFound.First();

        // Closing and dropping the context after the lookup means the next call builds a new
        // EMDSDataContext; any exception while closing is swallowed.
        try
        {
            Context.Database.CloseConnection();
            Context = null;
        }
        catch (Exception)
        {
        }

        return isDeleted;
    }

    /// <summary>
    /// Returns the Id of the first project whose name matches under the same lowercase and
    /// underscore rule as RetrieveProject(string); throws InvalidOperationException when none
    /// matches.
    /// </summary>
    public Guid RetrieveProjectID(string ProjectName)
    {
        if (Context == null)
        {
            Context = new EMDSDataContext();
        }

        var projects = Context.Projects.ToList();


        var projectsFound =
            (from c1 in projects
                where c1.ProjectName.ToLower(CultureInfo.CurrentCulture).Replace(" ", "_", StringComparison.OrdinalIgnoreCase) ==
                      ProjectName.ToLower(CultureInfo.CurrentCulture).Replace(" ", "_", StringComparison.OrdinalIgnoreCase)
                select c1);

        // The query is only enumerated at the return below, after the connection is closed, which
        // works because it runs over the already-loaded projects list.
        try
        {
            Context.Database.CloseConnection();
            Context = null;
        }
        catch (Exception)
        {
        }

        return projectsFound.First().Id;
    }

    /// <summary>
    /// Delegates to CheckContext with true and always reports true; SaveNewAnalysis calls it
    /// between its saves.
    /// </summary>
    public bool RetrieveProject(Guid Id)
    {
        CheckContext(Id, true);

        return true;
    }

    /// <summary>
    /// Wraps UpdateProjectState for callers that expect a dictionary: success yields "Status" =
    /// "success", while an exception yields only "ErrorMsg" with its message.
    /// </summary>
    public Task<Dictionary<string, object>> UpdateProjectStatus(Guid projectId, bool isDeleted)
    {
        var UpdateResponse = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            UpdateProjectState(projectId, isDeleted);

            // The dictionary was just created and is not null, so this test passes whenever
            // UpdateProjectState returns, and Status is added.
            if (UpdateResponse != null || !UpdateResponse.ContainsKey("Status"))
            {
                UpdateResponse.Add("Status", "success");
            }
        }
        catch (Exception ex)
        {
            UpdateResponse.Add("ErrorMsg", ex.Message);
        }

        return Task.FromResult(UpdateResponse);
    }

    /// <summary>
    /// Sets IsDeleted on the project with the given Id and saves. Throws InvalidOperationException
    /// if no project has that Id. The return value is the untouched local flag, always false.
    /// </summary>
    public bool UpdateProjectState(Guid Id, bool IsDeleted)
    {
        var isDeleted = false;

        if (Context == null)
        {
            Context = new EMDSDataContext();
        }

        var projects = Context.Projects.ToList();

        var projectsFound =
            (from c1 in projects
                where c1.Id == Id
                select c1);

        var Project = projectsFound.First();

        Project.IsDeleted = IsDeleted;

        // SaveChanges persists the tracked IsDeleted change before the connection is closed.
        Context.SaveChanges();

        try
        {
            Context.Database.CloseConnection();
            Context = null;
        }
        catch (Exception)
        {
        }

        return isDeleted;
    }

    /// <summary>
    /// Writes the tree string into the first AppSettings row and saves it asynchronously. A
    /// successful call returns an empty dictionary; a missing settings row makes mysettings null,
    /// and the resulting exception becomes an "ErrorMsg" entry.
    /// </summary>
    public async Task<Dictionary<string, object>> UpdateProjectTree(string tree)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            if (Context == null)
            {
                Context = new EMDSDataContext();
            }

            var mysettings = Context.AppSettings.FirstOrDefault();

            mysettings.EmdsProjectTree = tree;

            var r = await Context.SaveChangesAsync();

            // The count of written rows is only logged to debug output and does not change the
            // response.
            if (r > 0)
            {
                Debug.WriteLine("Success");
            }


            // Nested so that a failure while closing cannot turn a successful save into an
            // ErrorMsg. When the outer block throws earlier, this step is skipped and Context
            // stays set for the next call.
            try
            {
                Context.Database.CloseConnection();
                Context = null;
            }
            catch (Exception)
            {
                //ignored
            }
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
        }

        return response;
    }

    /// <summary>
    /// Blocks on OpenProjectsAsync through .Result and merges its entries after a leading "Status"
    /// = "success". If the inner dictionary holds ErrorMsg, the response carries both keys, so
    /// callers must test for ErrorMsg rather than rely on Status.
    /// </summary>
    public Task<Dictionary<string, string>> OpenProjectAsync(Guid projectId, IProgress<string> progress)
    {
        var OpenResponse = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var ProjDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            ProjDict = OpenProjectsAsync(projectId, progress).Result;

            if (OpenResponse != null || !OpenResponse.ContainsKey("Status"))
            {
                OpenResponse.Add("Status", "success");
            }

            // Add throws ArgumentException on a key already present (compared ignoring case); the
            // catch then adds ErrorMsg and keeps the entries copied so far.
            foreach (var x in ProjDict)
            {
                OpenResponse.Add(x.Key, x.Value);
            }
        }
        catch (Exception ex)
        {
            OpenResponse.Add("ErrorMsg", ex.Message);
        }

        return Task.FromResult(OpenResponse);
    }

    /// <summary>
    /// Builds key;;;value pairs joined by ";;;;", for example
    /// "ProjectName;;;Forest;;;;ProjectID;;;&lt;guid&gt;", for the project whose normalized name
    /// matches. Returns "ErrorMsg;;;no projects" when no name matches, and an empty string when the
    /// context cannot be created.
    /// </summary>
    public string OpenProjects(string ProjectName)
    {
        string ParamValue;
        bool isDeleted;

        // isDeleted here serves as the found flag, and the new Guid is only a placeholder that is
        // replaced by the matching project's Id.
        isDeleted = false;
        var projectId = Guid.NewGuid();


        // A construction failure is only logged, which leaves Context null and sends the method to
        // the empty-string branch.
        if (Context == null)
        {
            try
            {
                Context = new EMDSDataContext();
            }
            catch (Exception Ex)
            {
                Debug.WriteLine(Ex.Message);
            }
        }

        if (Context != null)
        {
            var projects = Context.Projects.ToList();

            foreach (var pro in projects)
            {
                if (pro.ProjectName.ToLower(CultureInfo.CurrentCulture).Replace(" ", "_", StringComparison.OrdinalIgnoreCase) ==
                    ProjectName.ToLower(CultureInfo.CurrentCulture).Replace(" ", "_", StringComparison.OrdinalIgnoreCase))
                {
                    projectId = pro.Id;
                    isDeleted = true;
                    break;
                }
            }

            if (!isDeleted)
                return "ErrorMsg;;;no projects";

            // The fields below are read from EMDSProject after this call.
            CheckContext(projectId, false);

            // SpatialReferences[0] throws when the project has no spatial references. The catch
            // turns that case into a reduced string with ProjectTree "nothing" and no
            // OverlayLayerName; any other failure becomes "ErrorMsg;;;" plus the message.
            try
            {
                ParamValue = $"ProjectTree;;;{EMDSProject.XMLProjectTree};;;;" +
                             $"MapDocumentName;;;{EMDSProject.MapDocumentName};;;;" +
                             $"EMDSDatabaseName;;;{EMDSProject.EMDSDatabaseName};;;;" +
                             $"OverlayLayerName;;;{EMDSProject.SpatialReferences[0].OverlayLayerName};;;;" +
                             $"ProjectName;;;{EMDSProject.ProjectName};;;;" +
                             $"ProjectID;;;{Convert.ToString(EMDSProject.Id, CultureInfo.CurrentCulture)}";
            }
            catch (Exception ex)
            {
                if (EMDSProject.SpatialReferences.Count == 0)
                {
                    ParamValue = $"ProjectTree;;;nothing;;;;MapDocumentName;;;{EMDSProject.MapDocumentName};;;;" +
                                 $"EMDSDatabaseName;;;{EMDSProject.EMDSDatabaseName};;;;ProjectName;;;{EMDSProject.ProjectName};;;;" +
                                 $"ProjectID;;;{Convert.ToString(EMDSProject.Id, CultureInfo.CurrentCulture)}";
                }
                else
                {
                    ParamValue = "ErrorMsg;;;" + ex.Message;
                }
            }

            try
            {
                Context.Database.CloseConnection();
                Context = null;
            }
            catch (Exception)
            {
                //ignored
            }
        }
        else
        {
            ParamValue = string.Empty;
        }


        return ParamValue;
    }

    /// <summary>
    /// Returns the project's tree, map document, database, overlay layer, name and Id as dictionary
    /// entries. The progress argument is only tested for null; the three messages with their 20, 80
    /// and 100 markers go through UpdateInformation.
    /// </summary>
    public Task<Dictionary<string, string>> OpenProjectsAsync(Guid Id, IProgress<string> progress)
    {
        if (Context == null)
            try
            {
                Context = new EMDSDataContext();
            }
            catch (Exception Ex)
            {
                Debug.WriteLine(Ex.Message);
            }

        if (progress != null)
        {
            UpdateInformation("Getting project info --- 20");
        }

        // The entries below read EMDSProject after this call.
        CheckContext(Id, false);

        var openResponse = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            openResponse.Add("ProjectTree", EMDSProject.XMLProjectTree);
            openResponse.Add("MapDocumentName", EMDSProject.MapDocumentName);
            // In this path EMDSDatabaseName carries the geodatabase connection string.
            openResponse.Add("EMDSDatabaseName", EMDSProject.GeoDatabaseConnectionString);
            openResponse.Add("OverlayLayerName", EMDSProject.SpatialReferences[0].OverlayLayerName);
            openResponse.Add("ProjectName", EMDSProject.ProjectName);
            openResponse.Add("ProjectID", Convert.ToString(EMDSProject.Id));
        }
        catch (Exception ex)
        {
            // By the time SpatialReferences[0] throws, three entries have already been added, so
            // the dictionary is cleared before the reduced set is rebuilt; otherwise Add would
            // throw on duplicate keys.
            if (EMDSProject.SpatialReferences.Count == 0)
            {
                openResponse.Clear();
                openResponse.Add("ProjectTree", string.Empty);
                openResponse.Add("MapDocumentName", EMDSProject.MapDocumentName);
                // The fallback prefers the stored database name and uses the connection string
                // only when that name is null or empty.
                if (!string.IsNullOrEmpty(EMDSProject.EMDSDatabaseName))
                    openResponse.Add("EMDSDatabaseName", EMDSProject.EMDSDatabaseName);
                else
                    openResponse.Add("EMDSDatabaseName", EMDSProject.GeoDatabaseConnectionString);
                openResponse.Add("ProjectName", EMDSProject.ProjectName);
                openResponse.Add("ProjectID", Convert.ToString(EMDSProject.Id, CultureInfo.CurrentCulture));
            }
            else
            {
                openResponse.Clear();
                openResponse.Add("ErrorMsg", ex.Message);
            }
        }

        if (progress != null)
        {
            UpdateInformation("Returning project data --- 80");
        }

        // Context is set to null whether or not it existed, so the next call always opens a new
        // context.
        try
        {
            if (Context == null)
            {
            }
            else
            {
                Context.Database.CloseConnection();
            }

            Context = null;
        }
        catch (Exception)
        {
            //ignored
        }

        if (progress != null)
        {
            UpdateInformation("Done --- 100");
        }

        return Task.FromResult(openResponse);
    }
    
    /// <summary>
    /// Wraps SaveEMDSProjectComments and stores its returned text as the "Status" value as is, so
    /// Status may hold "error---" plus a message instead of "Status;;;success". Only exceptions
    /// that escape that method, such as from CheckContext, produce "ErrorMsg".
    /// </summary>
    public Task<Dictionary<string, object>> SaveEmdsProjectComments(Guid projectId, string comments)
    {
        var saveResponse = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var mySaveResponse = SaveEMDSProjectComments(projectId, comments);

            if (saveResponse != null || !saveResponse.ContainsKey("Status"))
            {
                saveResponse.Add("Status", mySaveResponse);
            }
        }
        catch (Exception ex)
        {
            saveResponse.Add("ErrorMsg", ex.Message);
        }

        return Task.FromResult(saveResponse);
    }

    /// <summary>
    /// Stores Comments on EMDSProject after CheckContext and saves. A save failure returns
    /// "error---" with the message and skips the close step, which leaves Context set. Success
    /// returns "Status;;;success".
    /// </summary>
    public string SaveEMDSProjectComments(Guid ProjectID, string Comments)
    {
        CheckContext(ProjectID, false);

        try
        {
            EMDSProject.Comments = Comments;
            Context.SaveChanges();
        }
        catch (Exception exMain)
        {
            return "error---" + exMain.Message;
        }

        try
        {
            Context.Database.CloseConnection();
            Context = null;
        }
        catch (Exception)
        {
            //ignored
        }

        return "Status;;;success";
    }

    /// <summary>
    /// Eager-loads every project with its spatial references, provenances, task details and
    /// aliases, then keeps the one with the given Id in EMDSProjectInfo. ShowAllInfo selects seven
    /// entries, otherwise only Comments is returned, and progress is not used. First throws when
    /// the Id is unknown.
    /// </summary>
    public Task<Dictionary<string, object>> OpenProjectForInfoAsync(Guid Id, bool ShowAllInfo, IProgress<string> progress)
    {
        if (Context == null)
            Context = new EMDSDataContext();

        var proj = Context.Projects.Include(s => s.SpatialReferences).ThenInclude(sn => sn.Provenances)
            .ThenInclude(wf => wf.TaskDetails).ThenInclude(al => al.Aliases).ToList();

        var projectsFound =
            (from c1 in proj
                where c1.Id == Id
                select c1);

        EMDSProjectInfo = projectsFound.First();

        // Unlike the other responses, this dictionary uses the default case-sensitive key
        // comparison.
        var openResponse = new Dictionary<string, object>();

        if (ShowAllInfo)
        {
            openResponse.Add("ProjectName", EMDSProjectInfo.ProjectName);
            openResponse.Add("CreationUserName", EMDSProjectInfo.CreationUserNames);
            openResponse.Add("CreationUserDate", EMDSProjectInfo.CreationDateTime.ToString(CultureInfo.CurrentCulture));
            openResponse.Add("ModificationDate", EMDSProjectInfo.ModificationDate.ToString(CultureInfo.CurrentCulture));
            // DatabaseName and GeoDatabaseName are both filled from GeoDatabaseName.
            openResponse.Add("DatabaseName", EMDSProjectInfo.GeoDatabaseName);
            openResponse.Add("Comments", EMDSProjectInfo.Comments);
            openResponse.Add("GeoDatabaseName", EMDSProjectInfo.GeoDatabaseName);
        }
        else
        {
            openResponse.Add("Comments", EMDSProjectInfo.Comments);
        }

        try
        {
            Context.Database.CloseConnection();
            Context = null;
        }
        catch (Exception)
        {
            //ignored
        }

        return Task.FromResult(openResponse);
    }

    /// <summary>
    /// Collects the shape column name, shape type and SRID for a table. Each key is added as soon
    /// as its value is known, so if GetSrid throws, the caller still gets ShapeName and ShapeType
    /// without SRID. Errors go only to debug output.
    /// </summary>
    public static Dictionary<string, object> RetrieveSpatialInfo(string database, string tableName)
    {
        var returnProjectInfo = new Dictionary<string, object>();

        try
        {
            var shape = ShapeName(database, tableName);
            var type = ShapeType(database, tableName);

            returnProjectInfo.Add("ShapeName", shape);
            returnProjectInfo.Add("ShapeType", type);

            // GetSrid takes the table name first and the database last, the reverse of the two
            // calls above.
            var Srid = GetSrid(tableName, shape, database);

            returnProjectInfo.Add("SRID", Convert.ToString(Srid));
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }

        return returnProjectInfo;
    }

    /// <summary>
    /// Adds a Provenance and then a TaskDetails record under the given project and spatial
    /// reference, reloads the project between steps, and returns Ids and names for the new nodes.
    /// The provenance connection strings come from the project's EMDSDatabaseName, not from
    /// DatabaseConnectionString.
    /// </summary>
    public Task<Dictionary<string, object>> SaveNewAnalysis(Guid ProjectID, Guid SpatialReferenceID, string TaskName, string CreationUserName,
        DateTime CreationDateTime, string ModificationUserName, DateTime ModificationDateTime,
        string ModelFileName, string finalOutputTableNames, string finalOutputRasterTableNames,
        string finalOutputRasterFileNames, string finalOutputWebServices, string originalOutputTableNames,
        string originalInputRasterTableNames, string originalInputRasterFileNames, string OriginalInputTableNames, string originalInputWebService,
        string Model,
        DateTime StartDateTime, DateTime EndDateTime, string DatabaseConnectionString,
        string InputTable, string ResultsTable,
        string Misc,
        string Comments,
        string taskStepsPerfomed, string EngineType)
    {
        CheckContext(ProjectID, false);

        var saveResponse = new Dictionary<string, object>();

        // i becomes the index of the spatial reference with SpatialReferenceID. When none matches,
        // it equals the count and the indexer below throws ArgumentOutOfRangeException.
        var i = 0;

        foreach (var spat in EMDSProject.SpatialReferences)
        {
            if (spat.Id == SpatialReferenceID)
            {
                break;
            }

            i++;
        }

        //update our Provenance details
        var provenanceDetails = new Provenance
        {
            Id = Guid.NewGuid(),
            ProvenanceName = TaskName,
            CreationDateTime = CreationDateTime,
            CreationUserNames = CreationUserName,
            ModificationDate = ModificationDateTime,
            ModificationUserName = ModificationUserName,
            FinalOutputTablesDBConnectionStrings = EMDSProject.EMDSDatabaseName,
            FinalOutputTablesNames = finalOutputTableNames,
            FinalOutputRasterFileNames = finalOutputRasterFileNames,
            FinalOutputRasterTablesNames = finalOutputRasterTableNames,
            FinalOutputWebServices = finalOutputWebServices,
            OriginalInputTablesNames = OriginalInputTableNames,
            OriginalInputRasterFileNames = originalInputRasterFileNames,
            OriginalInputRasterTablesNames = originalInputRasterTableNames,
            OriginalInputWebServices = originalInputWebService,
            OriginalInputTablesDBConnectionStrings = EMDSProject.EMDSDatabaseName,
            Comments = Comments,
            ProjectId = EMDSProject.Id,
            Misc = Misc,
            VersionID = 1,
            IsDeleted = false,
            IsCurrent = true,
            SpatialReferenceId = SpatialReferenceID,
            SpatialReference = EMDSProject.SpatialReferences[i],
            Project = EMDSProject
        };


        // The first SaveChanges stores the provenance; the second stamps the project's
        // modification user and the current time, not ModificationDateTime.
        Context.Provenances.Add(provenanceDetails);

        Context.SaveChanges();

        EMDSProject.ModificationUserName = ModificationUserName;
        EMDSProject.ModificationDate = DateTime.Now;
        Context.SaveChanges();

        //need first line to refresh
        RetrieveProject(EMDSProject.Id);
        // After the reload, i and j are used as positions in the refreshed collections, so they
        // assume the spatial references keep the order seen above.
        CheckContext(ProjectID, false);

        // j locates the new provenance by its Id in the reloaded collection.
        var j = 0;

        foreach (var items in EMDSProject.SpatialReferences[i].Provenances)
        {
            if (items.Id == provenanceDetails.Id)
            {
                break;
            }

            j++;
        }

        // The model file is stored as bytes through FileToByteArray alongside its file name, and
        // ResultsAliasTables holds the shortened names from FixNames.
        var project = new TaskDetails
        {
            Id = Guid.NewGuid(),
            Comments = Comments,
            TaskDetailName = TaskName,
            CreationDateTime = CreationDateTime,
            CreationUserNames = CreationUserName,
            ModificationDate = ModificationDateTime,
            ModificationUserName = ModificationUserName,
            DatabaseConnectionString = DatabaseConnectionString,
            DatabaseNames = DatabaseConnectionString,
            DatabaseType = "Sqlite",
            InputTables = InputTable,
            EndDateTime = EndDateTime,
            StartDateTime = StartDateTime,
            ResultsTables = ResultsTable,
            ResultsAliasTables = FixNames(ResultsTable),
            Misc = Misc,
            Model = FileToByteArray(ModelFileName),
            ModelFilename = ModelFileName,
            ModelUpdateDate = DateTime.Now,
            EngineType = EngineType,
            ParentTaskID = Guid.Parse("{00000000-0000-0000-0000-000000000000}"),
            IsScenario = false,
            VersionID = 1,
            IsDeleted = false,
            IsCurrent = true,
            TaskStepsPerformed = taskStepsPerfomed,
            ProvenanceId = EMDSProject.SpatialReferences[i].Provenances[j].Id,
            Provenance = EMDSProject.SpatialReferences[i].Provenances[j]
        };

        // The task is saved before the second reload so that the response below reads the
        // provenance from the refreshed project.
        Context.TaskDetails.Add(project);
        Context.SaveChanges();

        //need second line to refresh
        RetrieveProject(EMDSProject.Id);

        saveResponse.Add("ProvenanceID", Convert.ToString(EMDSProject.SpatialReferences[i].Provenances[j].Id, CultureInfo.CurrentCulture));
        saveResponse.Add("ProvenanceName", EMDSProject.SpatialReferences[i].Provenances[j].ProvenanceName);
        saveResponse.Add("WorkflowTaskID", Convert.ToString(project.Id, CultureInfo.CurrentCulture));
        saveResponse.Add("WorkflowName", project.TaskDetailName);
        // The response always reports ParentID "-1" for a new task.
        saveResponse.Add("ParentID", "-1");
        saveResponse.Add("AliasName", project.ResultsAliasTables);
        saveResponse.Add("TableName", ResultsTable);


        try
        {
            Context.Database.CloseConnection();
            Context = null;
        }
        catch (Exception)
        {
            //ignored
        }


        return Task.FromResult(saveResponse);
    }
        
    /// <summary>
    /// Shortens table names for use as aliases. A comma list is handled part by part and rejoined,
    /// and parts shorter than 31 characters pass unchanged.
    /// </summary>
    private static String FixNames(String resultsTable)
        {
            if (resultsTable.Contains(','))
            {
                string[] allNames = resultsTable.Split(',');
                string allnamesBack = string.Empty;

                foreach(string name in allNames)
                    if (name.Length < 31)
                    {
                        allnamesBack = allnamesBack + name + ",";
                    }
                    else
                    {
                        char[] myVowels =
                        {
                            'a', 'e', 'i', 'o', 'u', 'A', 'E', 'I', 'O', 'U'
                        };

                        string[] separator = new string[] { "___" };
                        // Only the text before the first "___" is kept; the tag pattern and
                        // "&nbsp;_" are then stripped and the result trimmed.
                        string resultsTableRemoveProvenance = name.Split(separator, StringSplitOptions.RemoveEmptyEntries)[0];

                        String ResultsTable = System.Text.RegularExpressions.Regex.Replace
                        (resultsTableRemoveProvenance, "<[^>]+>|&nbsp;_", string.Empty).Trim();

                        // Removes every character outside the U+0020 to U+007F range.
                        ResultsTable = System.Text.RegularExpressions.Regex.Replace
                        (ResultsTable, @"[^\u0020-\u007F]", string.Empty);

                        List<char> vowels = myVowels.OfType<char>().ToList();

                        // Only this branch collapses double underscores; the single-name branch
                        // below does not.
                        ResultsTable = ResultsTable.Replace("__", "_");

                        StringBuilder sb = new StringBuilder(ResultsTable);

                        // StringBuilder.Replace removes every copy of that vowel in the whole
                        // builder, and i-- rechecks the same position, which now holds the next
                        // character.
                        for (int i = 0; i < sb.Length; i++)
                        {
                            if (vowels.Contains(sb[i]))
                            {
                                sb.Replace(sb[i].ToString(), string.Empty);
                                i--;
                            }
                        }

                        ResultsTable = sb.ToString();

                        // If the name is still over 31 characters, the first 27 are kept and the
                        // current millisecond (0 to 999) is appended, giving 28 to 30 characters;
                        // the suffix differs between calls.
                        if (ResultsTable.Length > 31)
                            ResultsTable = ResultsTable.Remove(27) + DateTime.Now.Millisecond;

                        allnamesBack = allnamesBack + ResultsTable + ",";
                    }

                // Drops the trailing comma added after the last part.
                return allnamesBack.Remove(allnamesBack.Length -1);
            }
            else
            {
                // Names of exactly 31 characters are also shortened.
                if (resultsTable.Length < 31)
                    return resultsTable;

                char[] myVowels =
                {
                    'a', 'e', 'i', 'o', 'u', 'A', 'E', 'I', 'O', 'U'
                };

                string[] separator = new string[] { "___" };
                // Same steps as the list branch apart from the double-underscore collapse. For
                // example, "Watershed_Condition_Evaluation_Results" (38 characters) loses its
                // vowels to become "Wtrshd_Cndtn_vltn_Rslts" (23), which is short enough to return
                // as is.
                string resultsTableRemoveProvenance = resultsTable.Split(separator, StringSplitOptions.RemoveEmptyEntries)[0];

                String ResultsTable = System.Text.RegularExpressions.Regex.Replace
                (resultsTableRemoveProvenance, "<[^>]+>|&nbsp;_", string.Empty).Trim();

                ResultsTable = System.Text.RegularExpressions.Regex.Replace
                (ResultsTable, @"[^\u0020-\u007F]", string.Empty);

                List<char> vowels = myVowels.OfType<char>().ToList();

                StringBuilder sb = new StringBuilder(ResultsTable);

                for (int i = 0; i < sb.Length; i++)
                {
                    if (vowels.Contains(sb[i]))
                    {
                        sb.Replace(sb[i].ToString(), string.Empty);
                        i--;
                    }
                }

                ResultsTable = sb.ToString();

                if (ResultsTable.Length > 31)
                    ResultsTable = ResultsTable.Remove(27) + DateTime.Now.Millisecond;

                return ResultsTable;
            }
        }
}
