/*
 * Holds an EMDS data processor's state and offers project-level operations on it. The state is an
 * Entity Framework context, the loaded project and the app settings. The operations import a
 * zipped project, create the database, list projects, read and save comments, the table of
 * contents and knowledge-base data, and clone tasks. Most of them follow one sequence: get a
 * context, find an entity in the EMDSProject graph through FindAssessment or FindTask, read or
 * change it, save, then CloseContext. CloseContext clears Context, so the next operation has to
 * obtain a context again. Results come back as dictionaries with case-insensitive keys, with
 * "Status" = "success" for writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace EmdsForArcGisPro3.DatabaseServices;

public partial class EmdsDataProcessor
{
    /// <summary>
    /// Backs GetExistingNames and SetExistingNames and starts empty. SetExistingNames stores the
    /// caller's own list object, not a copy, so later changes the caller makes to it show through
    /// GetExistingNames.
    /// </summary>
    private List<string> _existingNames = new List<string>();

    public EMDSDataContext Context { get; set; }

    public Project EMDSProject { get; set; }

    public Project EMDSProjectInfo { get; set; }

    public AppSetting MyAppSetting { get; set; }

    public static bool DebugDump { get; set; }

    public string OgrDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\Emds9_Projects\logs\";

    public List<string> GetExistingNames() => _existingNames;

    public void SetExistingNames(List<string> names)
    {
        _existingNames = names;
    }

    /// <summary>
    /// Closes the context's database connection and drops the context. If closing throws, the
    /// exception is swallowed and Context stays set.
    /// </summary>
    private void CloseContext()
    {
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

    /// <summary>
    /// Works without Context: it opens its own SQLite connection, with databaseName put into the
    /// connection-string template in place of %INFORMATION%. It then lists the primary-key columns
    /// of tableName.
    /// </summary>
    public static async Task<List<string>> RetrieveTablePrimaryKeyAsync(string databaseName, string tableName, IProgress<string> progress)
    {
        var keys = new List<string>();
        await using var connection = new SqliteConnection(SqliteSupportServices.ProtoConnectionString.Replace("%INFORMATION%", databaseName));
        await connection.OpenAsync().ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(" + QuoteSqliteIdentifier(tableName) + ")";
        await using var reader = await command.ExecuteReaderAsync().ConfigureAwait(false);
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            // Any positive position counts, so a composite key (OrderId, LineNo) returns both
            // names in the table's column order. A table without a declared key returns an empty
            // list.
            if (reader.GetInt32(5) > 0)
                keys.Add(reader.GetString(1));
        }
        return keys;
    }

    /// <summary>
    /// Imports a zipped project in order: checks that its id is new, extracts the archive into a
    /// folder named after the zip, points the geodatabase path into that folder, then adds the
    /// project to the database and makes it EMDSProject. Returns the new geodatabase path. Progress
    /// text is only sent when a progress object is given.
    /// </summary>
    public async Task<string> ImportPrjAsync(string inputFile, string projectRootDirectory, IProgress<string> progress)
    {
        if (progress != null) UpdateInformation("Extracting project --- 20");
        // For inputFile "C:\in\Forest Plan.zip" and root "D:\Projects", the project folder is
        // "D:\Projects\Forest Plan".
        var projectDirectory = Path.Combine(projectRootDirectory, Path.GetFileNameWithoutExtension(inputFile));
        Context ??= new EMDSDataContext();
        // The first entry whose name ends in metadata.txt (in any case) is read before anything is
        // extracted, so a project already in the database is rejected without writing files. First
        // throws when the archive has no such entry.
        using (var archive = ZipFile.OpenRead(inputFile))
        using (var reader = new StreamReader(archive.Entries.First(e => e.Name.EndsWith("metadata.txt", StringComparison.OrdinalIgnoreCase)).Open()))
        {
            var archived = JsonConvert.DeserializeObject<Project>(await reader.ReadToEndAsync().ConfigureAwait(false));
            if (Context.Projects.Any(p => p.Id == archived.Id))
                throw new InvalidOperationException("The project " + archived.ProjectName + " is already in the EMDS database.");
        }
        // Overwriting is allowed, so files left by an earlier extraction into the same folder are
        // replaced.
        ZipFile.ExtractToDirectory(inputFile, projectDirectory, true);

        var metadataFile = Directory.GetFiles(projectDirectory, "*metadata.txt", SearchOption.AllDirectories).First();
        var project = JsonConvert.DeserializeObject<Project>(await File.ReadAllTextAsync(metadataFile).ConfigureAwait(false));
        // Backslashes become forward slashes so GetFileName keeps only the last segment, whichever
        // separator the stored path used. For example, "D:\old\emds.geodatabase" becomes
        // "D:\Projects\Forest Plan\emds.geodatabase".
        project.GeoDatabaseName = Path.Combine(projectDirectory, Path.GetFileName(project.GeoDatabaseName.Replace('\\', '/')));
        // metadata.txt holds each provenance under its spatial reference and again under the project: one instance of each for EF Core
        project.Provenances = project.SpatialReferences.SelectMany(sr => sr.Provenances).ToList();

        if (progress != null) UpdateInformation("Registering project --- 60");
        Context ??= new EMDSDataContext();
        if (Context.Projects.Any(p => p.Id == project.Id))
            throw new InvalidOperationException("The project " + project.ProjectName + " is already in the EMDS database.");
        Context.Projects.Add(project);
        // Adding the project adds the object graph attached to it. After the save, EMDSProject
        // keeps the saved instance even though the context is then closed.
        await Context.SaveChangesAsync().ConfigureAwait(false);
        EMDSProject = project;
        CloseContext();

        if (progress != null) UpdateInformation("Done --- 100");
        return project.GeoDatabaseName;
    }

    /// <summary>
    /// Ensures the admin directory and the EMDS database exist and that the database holds at least
    /// one AppSetting row, then closes the context. The returned dictionary has only a "Status"
    /// entry.
    /// </summary>
    public async Task<Dictionary<string, string>> InitDb(string connectionString, string status, string emdsAdminDirectory)
    {
        var response = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(emdsAdminDirectory))
            Directory.CreateDirectory(emdsAdminDirectory);

        Context = string.IsNullOrEmpty(connectionString) ? new EMDSDataContext() : new EMDSDataContext(connectionString);
        // EnsureCreatedAsync returns true only when it had to create the database; an existing
        // database is left as it is.
        var created = await Context.Database.EnsureCreatedAsync().ConfigureAwait(false);
        if (!Context.AppSettings.Any())
        {
            // The first settings row gets a new id and the admin directory as its default project
            // directory. An existing row is never changed here.
            Context.AppSettings.Add(new AppSetting { Id = Guid.NewGuid(), DefaultDataProjectDirectory = emdsAdminDirectory });
            await Context.SaveChangesAsync().ConfigureAwait(false);
        }
        CloseContext();

        // Returns "created" when the database was just made; otherwise the caller's status is
        // passed back unchanged, e.g. status "exists" gives Status = "exists".
        response.Add("Status", created ? "created" : status);
        return response;
    }

    /// <summary>
    /// Copies seven settings into a string dictionary, with the booleans as "True" or "False". A
    /// null result from RetrieveAppsetting gives an empty dictionary. The work is synchronous and
    /// returned as a completed task.
    /// </summary>
    public Task<Dictionary<string, string>> RetrieveAppSettingsAsync(IProgress<string> progress)
    {
        var response = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var settings = RetrieveAppsetting();
        if (settings != null)
        {
            response.Add("CurrentVersionNumber", settings.CurrentVersionNumber);
            response.Add("DownloadDevEditions", settings.DownloadDevEditions.ToString());
            response.Add("DownloadMajorEditionsOnly", settings.DownloadMajorEditionsOnly.ToString());
            response.Add("DefaultDataProjectDirectory", settings.DefaultDataProjectDirectory);
            response.Add("GeneralSymbology", settings.GeneralSymbology);
            response.Add("Misc", settings.Misc);
            response.Add("EmdsProjectTree", settings.EmdsProjectTree);
        }
        return Task.FromResult(response);
    }

    /// <summary>
    /// Lists projects not marked deleted, read in name order, keyed by id text with the name as
    /// value. Because the key is the id, two projects with the same name both appear.
    /// </summary>
    public async Task<Dictionary<string, string>> RetrieveProjectList()
    {
        var response = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Context ??= new EMDSDataContext();
        foreach (var project in await Context.Projects.Where(p => !p.IsDeleted).OrderBy(p => p.ProjectName).ToListAsync().ConfigureAwait(false))
            response.Add(project.Id.ToString(), project.ProjectName);
        CloseContext();
        return response;
    }

    /// <summary>
    /// Both finders search the already loaded EMDSProject, so it must hold the project before they
    /// are called. First throws InvalidOperationException when no element has the id.
    /// </summary>
    private SpatialReference FindAssessment(Guid spatialReferenceId) =>
        EMDSProject.SpatialReferences.First(s => s.Id == spatialReferenceId);

    private TaskDetails FindTask(Guid spatialReferenceId, Guid provenanceId, Guid taskId) =>
        FindAssessment(spatialReferenceId).Provenances.First(p => p.Id == provenanceId).TaskDetails.First(t => t.Id == taskId);

    public string RetrieveAssessmentNameFromID(Guid projectId, string spatialReferenceId)
    {
        CheckContext(projectId, false);
        var assessment = FindAssessment(Guid.Parse(spatialReferenceId));
        CloseContext();
        // Joins three values with "*". Name "Assessment 1", layers "roads,soils" and a null Misc
        // give "Assessment 1*roads,soils*", because a null concatenates as empty text.
        return assessment.SpatialReferenceName + "*" + assessment.Layers + "*" + assessment.Misc;
    }

    public Task<Dictionary<string, object>> RetrieveAssessmentComments(Guid projectId, Guid spatialReferenceId, bool showAllInformation)
    {
        CheckContext(projectId, false);
        var assessment = FindAssessment(spatialReferenceId);
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // With showAllInformation false, only "Comments" is returned. The dates are formatted in
        // the current culture, so their text follows the user's regional settings.
        if (showAllInformation)
        {
            response.Add("AssessmentName", assessment.SpatialReferenceName);
            response.Add("CreationUserName", assessment.CreationUserNames);
            response.Add("CreationUserDate", assessment.CreationDateTime.ToString(CultureInfo.CurrentCulture));
            response.Add("ModificationDate", assessment.ModificationDate.ToString(CultureInfo.CurrentCulture));
            response.Add("OverlayName", assessment.OverlayLayerName);
            response.Add("Layers", assessment.Layers);
        }
        response.Add("Comments", assessment.Comments);
        CloseContext();
        return Task.FromResult(response);
    }

    public async Task<Dictionary<string, object>> SaveAssessmentCommentsAsync(Guid projectId, Guid spatialReferenceId, string comments, IProgress<string> progress)
    {
        CheckContext(projectId, false);
        FindAssessment(spatialReferenceId).Comments = comments;
        // The comments reach the database only through the entity found in EMDSProject, so that
        // entity must be tracked by Context when SaveChangesAsync runs.
        await Context.SaveChangesAsync().ConfigureAwait(false);
        CloseContext();
        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "Status", "success" } };
    }

    /// <summary>
    /// Works like RetrieveAssessmentComments, but for a task reached through its assessment and
    /// provenance. The full view adds the engine, the model file, and the input and results tables.
    /// </summary>
    public Task<Dictionary<string, object>> RetrieveTaskCommentsAsync(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid taskId, bool showAllInformation, IProgress<string> progress)
    {
        CheckContext(projectId, false);
        var task = FindTask(spatialReferenceId, provenanceId, taskId);
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (showAllInformation)
        {
            response.Add("TaskName", task.TaskDetailName);
            response.Add("EngineType", task.EngineType);
            response.Add("ModelFileName", task.ModelFilename);
            response.Add("CreationUserName", task.CreationUserNames);
            response.Add("CreationUserDate", task.CreationDateTime.ToString(CultureInfo.CurrentCulture));
            response.Add("ModificationDate", task.ModificationDate.ToString(CultureInfo.CurrentCulture));
            response.Add("InputTables", task.InputTables);
            response.Add("ResultsTables", task.ResultsTables);
        }
        response.Add("Comments", task.Comments);
        CloseContext();
        return Task.FromResult(response);
    }

    public async Task<Dictionary<string, object>> SaveTaskComments(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid taskId, string comments)
    {
        CheckContext(projectId, false);
        FindTask(spatialReferenceId, provenanceId, taskId).Comments = comments;
        await Context.SaveChangesAsync().ConfigureAwait(false);
        CloseContext();
        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "Status", "success" } };
    }

    /// <summary>
    /// Removes the assessment entity itself from the SpatialReferences set instead of setting a
    /// deleted flag.
    /// </summary>
    public async Task<Dictionary<string, object>> DeleteProjectAssessments(Guid projectId, Guid assessmentId)
    {
        CheckContext(projectId, false);
        Context.SpatialReferences.Remove(FindAssessment(assessmentId));
        await Context.SaveChangesAsync().ConfigureAwait(false);
        CloseContext();
        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "Status", "success" } };
    }

    /// <summary>
    /// Stores the map's table of contents and base-layer names on the project and stamps
    /// ModificationDate with local time.
    /// </summary>
    public async Task<Dictionary<string, object>> UpdateEmdsProjectTocAsync(Guid projectId, string toc, string layerInformation, IProgress<string> progress)
    {
        CheckContext(projectId, false);
        EMDSProject.MapTableOfContent = toc;
        EMDSProject.BaseLayerNames = layerInformation;
        EMDSProject.ModificationDate = DateTime.Now;
        await Context.SaveChangesAsync().ConfigureAwait(false);
        CloseContext();
        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "Status", "success" } };
    }

    public Task<Dictionary<string, object>> SynchronizeToArcMap(Guid projectId)
    {
        CheckContext(projectId, false);
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "MapTableOfContent", EMDSProject.MapTableOfContent },
            { "BaseLayerNames", EMDSProject.BaseLayerNames },
            { "GeoDatabaseName", EMDSProject.GeoDatabaseName }
        };
        CloseContext();
        return Task.FromResult(response);
    }

    public Task<Dictionary<string, object>> RetrieveKnowledgeBase(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? taskId)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        CheckContext(projectId, false);
        // A missing id becomes Guid.Empty, which FindTask can match only against an entity whose
        // id is empty; otherwise it throws.
        var task = FindTask(spatialReferenceId.GetValueOrDefault(), provenanceId.GetValueOrDefault(), taskId.GetValueOrDefault());
        response.Add("ModelFileName", task.ModelFilename);
        response.Add("Model", task.Model);
        response.Add("EngineType", task.EngineType);
        CloseContext();
        return Task.FromResult(response);
    }

    /// <summary>
    /// Queries the Layers set directly instead of EMDSProject, filtered by project and, when taskId
    /// has a value, by task. Names are joined with ";", e.g. "roads;soils", or give an empty string
    /// when none match.
    /// </summary>
    public Task<Dictionary<string, object>> RetrieveLayers(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? taskId)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        Context ??= new EMDSDataContext();
        var layers = Context.Layers.Where(l => l.ProjectId == projectId);
        if (taskId.HasValue)
            layers = layers.Where(l => l.TaskDetailId == taskId.Value);
        response.Add("Layers", string.Join(";", layers.Select(l => l.LayerName).ToList()));
        CloseContext();
        return Task.FromResult(response);
    }

    public Task<Dictionary<string, object>> RetrieveListOfCDPPrioritizations(Guid projectId)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        CheckContext(projectId, false);
        // Collects every non-deleted task whose EngineType is exactly "CDP" (case-sensitive)
        // across all assessments and provenances, keyed by task id.
        foreach (var assessment in EMDSProject.SpatialReferences)
            foreach (var provenance in assessment.Provenances)
                foreach (var task in provenance.TaskDetails.Where(t => t.EngineType == "CDP" && !t.IsDeleted))
                    response.Add(task.Id.ToString(), task.TaskDetailName);
        CloseContext();
        return Task.FromResult(response);
    }

    /// <summary>
    /// Copies a task within its provenance. A JSON round trip produces the copy, then its identity
    /// and dates are reset and its child collections start empty. With deepCopy, the aliases are
    /// also copied as new rows. The new task is saved, and its id and name are returned.
    /// </summary>
    public async Task<Dictionary<string, object>> CloneTaskAsync(Guid projectId, Guid assessmentId, Guid provenanceId, Guid taskId, string newTaskName,
        bool deepCopy, string tablePrefix, IProgress<string> progress)
    {
        CheckContext(projectId, true);
        var provenance = FindAssessment(assessmentId).Provenances.First(p => p.Id == provenanceId);
        var source = provenance.TaskDetails.First(t => t.Id == taskId);
        // Ignoring reference loops lets the task serialize even though it points back to its
        // provenance and its children point back to it; the looping references are left out of the
        // copy.
        var settings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
        var clone = JsonConvert.DeserializeObject<TaskDetails>(JsonConvert.SerializeObject(source, settings), settings);
        // The copy would otherwise keep the source's id. It becomes a new task whose ParentTaskID
        // points at the source.
        clone.Id = Guid.NewGuid();
        clone.TaskDetailName = newTaskName;
        clone.ParentTaskID = source.Id;
        clone.CreationDateTime = DateTime.Now;
        clone.ModificationDate = DateTime.Now;
        clone.Provenance = provenance;
        clone.ProvenanceId = provenance.Id;
        // The round trip also copied the child collections with the source rows' ids, so they are
        // replaced by empty lists before the clone is added.
        clone.Aliases = new List<Alias>();
        clone.OutputAliases = new List<OutputAlias>();
        clone.Layers = new List<Layer>();
        clone.MetadataCdps = new List<MetadataCDP>();
        clone.MetadataLpas = new List<MetadataLPA>();
        clone.MetadataNws = new List<MetadataNW>();
        clone.MetadataBayesFusions = new List<MetadataBayesFusion>();
        clone.MetadataGenerics = new List<MetadataGeneric>();
        clone.MetadataScripts = new List<MetadataScript>();
        clone.MetadataWorkFlows = new List<MetadataWorkflow>();
        if (deepCopy)
        {
            foreach (var alias in source.Aliases)
            {
                var copy = JsonConvert.DeserializeObject<Alias>(JsonConvert.SerializeObject(alias, settings), settings);
                copy.Id = Guid.NewGuid();
                copy.TaskDetail = clone;
                copy.TaskDetailId = clone.Id;
                clone.Aliases.Add(copy);
            }
            // The prefix is applied only in a deep copy and only when both strings are non-empty:
            // prefix "v2_" and "CdpResults" give "v2_CdpResults".
            if (!string.IsNullOrEmpty(tablePrefix) && !string.IsNullOrEmpty(clone.ResultsTables))
                clone.ResultsTables = tablePrefix + clone.ResultsTables;
        }
        Context.TaskDetails.Add(clone);
        await Context.SaveChangesAsync().ConfigureAwait(false);
        CloseContext();
        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "Status", "success" },
            { "TaskID", clone.Id.ToString() },
            { "TaskName", clone.TaskDetailName }
        };
    }
}
