/*
 * Integration tests that drive EmdsDataProcessor against real files and SQLite databases under a
 * temporary HOME. Most tests build a project with NewProjectAsync, save records through the
 * processor, and then read them back with a new EmdsDataProcessor. That proves the values came
 * from what was stored on disk and not from the first instance's memory. The tests cover projects,
 * assessments, task paths and tasks, the project tree, zip export and import, results tables,
 * conditional updates, difference tables, layers read without shape, and normalization. The
 * constructor must set HOME before any processor is created, and Dispose must release pooled
 * connections before it deletes the folder.
 */
using System.Data;
using ArcGIS.Core.Data;
using EmdsForArcGisPro3.DatabaseServices;
using Microsoft.Data.Sqlite;
using Xunit;

namespace EmdsForArcGisPro3.Tests;

// The EMDS database sits under My Documents (HOME/Documents here): each test gets a HOME of its own (one class of the collection at a time, as HOME is the process's).
[Collection("HOME")]
public class DataLayerTests : IDisposable
{
    /// <summary>
    /// The folder is unique for each test instance because the Guid's "N" form has 32 hex digits
    /// and no dashes. Repeated or overlapping runs therefore never share an EMDS database.
    /// </summary>
    private readonly string _home = Path.Combine(Path.GetTempPath(), "emds" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A field initializer runs before the constructor body, so this captures HOME before it is
    /// replaced. If HOME was unset, the value is null, and restoring null in Dispose removes the
    /// variable again.
    /// </summary>
    private readonly string _oldHome = Environment.GetEnvironmentVariable("HOME");

    public DataLayerTests()
    {
        // Documents must exist before any processor looks for its database under HOME.
        Directory.CreateDirectory(Path.Combine(_home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", _home);
    }

    /// <summary>
    /// Dispose restores HOME first, so later test classes in the collection see the original value.
    /// The cleanup steps below follow it in a fixed order.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        // Pooled SQLite connections can keep database files open. They are cleared here so that
        // the recursive delete on the next line can remove them.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_home, true);
    }

    /// <summary>
    /// Each call builds a project whose database file is emds.sqlite inside its own trout_creek
    /// folder. It returns the processor that created the project, so callers can keep adding
    /// records through the same instance.
    /// </summary>
    private async Task<(EmdsDataProcessor Processor, Guid ProjectId, string ProjectDirectory)> NewProjectAsync()
    {
        var processor = new EmdsDataProcessor();
        // InitDb must run on this processor before NewEmdsProject is called. The projects folder
        // is placed under the test HOME, so it is deleted with it.
        await processor.InitDb(string.Empty, "existing", Path.Combine(_home, "emds9_projects"));
        var projectDirectory = Path.Combine(_home, "trout_creek");
        Directory.CreateDirectory(projectDirectory);
        // An empty file is enough here. It gives the project's database path an existing file;
        // tests that check contents overwrite it later.
        File.WriteAllText(Path.Combine(projectDirectory, "emds.sqlite"), string.Empty);
        var now = DateTime.Now;
        // The arguments are positional. The tests later check three of them: "Trout Creek" as the
        // name, "first comments" as the comments, and "emds.sqlite" as the database name.
        var created = await processor.NewEmdsProject("Trout Creek", "tester", now, "tester", now, projectDirectory, "streams", Path.Combine(projectDirectory, "emds.sqlite"),
            string.Empty, "Sqlite", string.Empty, "emds.sqlite", string.Empty, "first comments", string.Empty, string.Empty, "9.0", string.Empty, string.Empty, string.Empty,
            string.Empty, null);
        // The result is a dictionary whose ProjectID entry holds the guid as a string, so it is
        // parsed here.
        return (processor, Guid.Parse((string)created["ProjectID"]), projectDirectory);
    }

    [Fact]
    public async Task CreateProjectDatabase()
    {
        var (processor, projectId, _) = await NewProjectAsync();

        var info = await processor.OpenProjectForInfoAsync(projectId, true, null);

        Assert.Equal("Trout Creek", info["ProjectName"]);
        Assert.Equal("first comments", info["Comments"]);
        // The lookup uses the lower-case "trout creek" and still finds the project stored as
        // "Trout Creek". This shows the name lookup ignores case.
        Assert.Equal(projectId, processor.RetrieveProjectID("trout creek"));
        var stored = new EmdsDataProcessor();
        stored.RetrieveProject(projectId);
        Assert.Equal("emds.sqlite", stored.EMDSProject.EMDSDatabaseName);
        // The raster file names were passed as string.Empty, and they come back as the empty
        // string, not null.
        Assert.Equal(string.Empty, stored.EMDSProject.EMDSRasterFileNames);
    }

    [Fact]
    public async Task AddAssessmentAndTask()
    {
        var (processor, projectId, _) = await NewProjectAsync();
        var now = DateTime.Now;

        // The assessment's list of layers is given as one semicolon-separated string.
        var assessment = await processor.SaveNewAssessment(projectId, "Watershed", "tester", now, "tester", now, "watersheds", "streams;roads",
            "streams", string.Empty, "Sqlite", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        // The new assessment's id comes back under the SpatialReferenceID key. The same id is used
        // as the assessment argument in every later call.
        var assessmentId = Guid.Parse((string)assessment["SpatialReferenceID"]);
        var taskPath = await processor.SaveNewAnalysis(projectId, assessmentId, "Condition", "tester", now, "tester", now, string.Empty, string.Empty, string.Empty,
            string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "watersheds", string.Empty, string.Empty, now, now, string.Empty, "watersheds",
            string.Empty, string.Empty, string.Empty, string.Empty, "Netweaver");
        // The analysis saved above is the only provenance under the only spatial reference. Its Id
        // is the provenance the new task is attached to.
        var provenanceId = processor.EMDSProject.SpatialReferences.Single().Provenances.Single().Id;
        var task = await processor.SaveNewTask(projectId, assessmentId, provenanceId, "Stream condition", "tester", now, "tester", now, string.Empty, string.Empty,
            string.Empty, string.Empty, now, now, string.Empty, "watersheds", string.Empty, string.Empty, "watersheds_results", string.Empty, string.Empty, string.Empty,
            "task comments", string.Empty, "Netweaver", Guid.Empty);

        // Failures are reported as an ErrorMsg entry in the returned dictionary rather than as an
        // exception. The test therefore checks that the key is absent.
        Assert.False(taskPath.ContainsKey("ErrorMsg"));
        Assert.False(task.ContainsKey("ErrorMsg"));
        var fresh = new EmdsDataProcessor();
        fresh.RetrieveProject(projectId);
        // The task is found by its WorkflowTaskID because the provenance can also hold the task
        // path's own task. Single would fail if the two were not told apart.
        var storedTask = fresh.EMDSProject.SpatialReferences.Single().Provenances.Single().TaskDetails.Single(t => t.Id == Guid.Parse((string)task["WorkflowTaskID"]));
        Assert.Equal("Stream condition", storedTask.TaskDetailName);
        Assert.Equal("watersheds_results", storedTask.ResultsTables);
        // This registers the results table as a layer of the stored task, using the ids of its
        // project, assessment and provenance.
        await processor.AddLayerInformation("watersheds_results", projectId, assessmentId, provenanceId, storedTask.Id);
        var layers = await new EmdsDataProcessor().RetrieveLayerInformationForEmdsItem(projectId, storedTask.Id);
        // The count comes back as the string "1", not as a number.
        Assert.Equal("1", layers["ItemCount"]);
    }

    // The view keeps its tree as JSON in the app settings (UpdateProjectTree) and reads it back on start (RetrieveAppSettings); opening a project reads its overlay.
    [Fact]
    public async Task ReadProjectTreeBack()
    {
        var (processor, projectId, _) = await NewProjectAsync();
        var now = DateTime.Now;
        await processor.SaveNewAssessment(projectId, "Watershed", "tester", now, "tester", now, "watersheds", "streams",
            "streams", string.Empty, "Sqlite", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
        // The tree holds two nodes: a root with ID 1, and a project node whose ParentID of 1
        // points to that root.
        var tree = "[{\"ID\":1,\"ParentID\":0,\"Name\":\"EMDS Projects\"},{\"ID\":7,\"ParentID\":1,\"Name\":\"Trout Creek\"}]";

        // Each step uses its own processor, so the tree and the overlay can only come through the
        // stored settings and project.
        var saved = await new EmdsDataProcessor().UpdateProjectTree(tree);
        var settings = await new EmdsDataProcessor().RetrieveAppSettingsAsync(null);
        var opened = await new EmdsDataProcessor().OpenProjectAsync(projectId, null);

        Assert.False(saved.ContainsKey("ErrorMsg"));
        // The stored tree is compared to the input as a plain string, so it must come back
        // unchanged.
        Assert.Equal(tree, settings["EmdsProjectTree"]);
        Assert.Equal("Trout Creek", opened["ProjectName"]);
        // The overlay name is the "watersheds" value that was given to SaveNewAssessment.
        Assert.Equal("watersheds", opened["OverlayLayerName"]);
    }

    [Fact]
    public async Task ExportProjectToZipAndImportIt()
    {
        var (processor, projectId, projectDirectory) = await NewProjectAsync();
        // Overwriting the database with known text lets the test check, after import, that this
        // exact file was carried through the zip.
        File.WriteAllText(Path.Combine(projectDirectory, "emds.sqlite"), "project data");
        var exportDirectory = Path.Combine(_home, "export");
        // a task path, as CreateNewTaskPathButton_Click saves it (its own task has no model)
        var now = DateTime.Now;
        var assessmentId = Guid.Parse((string)(await processor.SaveNewAssessment(projectId, "Watershed", "tester", now, "tester", now, "watersheds", "streams",
            "streams", string.Empty, "Sqlite", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty))["SpatialReferenceID"]);
        // This saves a task path. The result's ProvenanceID and WorkflowTaskID entries become the
        // provenance and the parent task of the task saved next.
        var path = await processor.SaveNewAnalysis(projectId, assessmentId, "Condition", "tester", now, "tester", now, string.Empty, "watersheds", string.Empty, string.Empty, string.Empty,
            "watersheds", string.Empty, string.Empty, "watersheds", string.Empty, string.Empty, now, now, string.Empty, "watersheds", "watersheds", string.Empty, string.Empty,
            "created task path", "TaskPath");
        // and a task under it, as SaveNewTaskMetadata saves it (its parent: the task path's own task)
        await processor.SaveNewTask(projectId, assessmentId, Guid.Parse(Convert.ToString(path["ProvenanceID"])), "Best sites", "tester", now, "tester", now, string.Empty,
            "Best_sites__results", "Best_sites__results", "cdpModel", now, now, string.Empty, "watersheds", string.Empty, string.Empty, "Best_sites__results", string.Empty,
            string.Empty, string.Empty, string.Empty, "ran cdp", "CDP", Guid.Parse(Convert.ToString(path["WorkflowTaskID"])));

        // btnExportProjects_ItemClick exports templates and models
        var exported = await processor.ExportProjectAsync(projectId, exportDirectory, "trout", true, true, null);
        // OutputFile holds the path of the written zip.
        var zip = (string)exported["OutputFile"];

        // import on another machine: another HOME with an EMDS database of its own
        Environment.SetEnvironmentVariable("HOME", Path.Combine(_home, "other"));
        // Documents is created under the second HOME so that this importer gets an EMDS database
        // of its own.
        Directory.CreateDirectory(Path.Combine(_home, "other", "Documents"));
        var importer = new EmdsDataProcessor();
        await importer.InitDb(string.Empty, "existing", Path.Combine(_home, "other", "emds9_projects"));
        // The project files are unpacked under a projects folder of the second HOME.
        var imported = await importer.ImportProjectAsync(zip, Path.Combine(_home, "other", "projects"), null);

        // The ErrorMsg text is passed as the assertion message, so a failed import shows why it
        // failed.
        Assert.False(imported.ContainsKey("ErrorMsg"), imported.GetValueOrDefault("ErrorMsg") as string);
        var database = (string)imported["OutputFile"];
        // OutputFile now names the imported database, and its content is the text written before
        // the export.
        Assert.Equal("project data", File.ReadAllText(database));
        // Opening by the original projectId works in the second HOME, which shows the import keeps
        // the project's id.
        var info = await new EmdsDataProcessor().OpenProjectForInfoAsync(projectId, true, null);
        Assert.Equal("Trout Creek", info["ProjectName"]);
        // GeoDatabaseName now points at the imported copy, not at the exported project's folder.
        Assert.Equal(database, info["GeoDatabaseName"]);
        // btnImportProjects_ItemClick's nodes: the assessment, its task path (the task without a parent task) and the task under it
        var reopened = new EmdsDataProcessor();
        reopened.RetrieveProject(projectId);
        // Filtering on IsDeleted keeps only live records, since the stored project may also hold
        // deleted ones.
        var taskPath = reopened.EMDSProject.SpatialReferences.Single(x => !x.IsDeleted).Provenances.Single(x => !x.IsDeleted);
        Assert.Equal("Condition", taskPath.ProvenanceName);
        // The task path's own task is the one whose ParentTaskID is Guid.Empty. The task saved
        // under it points to that task through ParentTaskID.
        var pathTask = taskPath.TaskDetails.Single(x => x.ParentTaskID == Guid.Empty);
        var task = taskPath.TaskDetails.Single(x => x.ParentTaskID == pathTask.Id);
        Assert.Equal(("Best sites", "CDP", "Best_sites__results", "watersheds"), (task.TaskDetailName, task.EngineType, task.ResultsTables, task.InputTables));
    }

    // btnExportProjects_ItemClick names the zip after the project: a second export to the same folder fails on the zip; one after the zip is gone works.
    [Fact]
    public async Task ExportAgainAfterTheZipIsRemoved()
    {
        var (processor, projectId, _) = await NewProjectAsync();
        var exportDirectory = Path.Combine(_home, "export");

        // The first export names its zip after "Trout_Creek". That path is kept so the test can
        // delete the zip and check it again.
        var zip = (string)(await processor.ExportProjectAsync(projectId, exportDirectory, "Trout_Creek", true, true, null))["OutputFile"];
        // The result of the second export into the same folder is not checked; only the export
        // after the zip is removed is asserted.
        await processor.ExportProjectAsync(projectId, exportDirectory, "Trout_Creek", true, true, null);
        File.Delete(zip);
        // This third export runs once the zip is gone, and it must succeed and write the zip
        // again.
        var third = await processor.ExportProjectAsync(projectId, exportDirectory, "Trout_Creek", true, true, null);

        Assert.False(third.ContainsKey("ErrorMsg"), third.GetValueOrDefault("ErrorMsg") as string);
        Assert.True(File.Exists(zip));
    }

    // Importing the zip of a project that is registered already is refused before the project's files are touched.
    [Fact]
    public async Task ImportOfARegisteredProjectLeavesItsFiles()
    {
        var (processor, projectId, projectDirectory) = await NewProjectAsync();
        var zip = Path.Combine(_home, "trout_creek.zip");
        // The zip is moved out of the export folder, so it exists only at _home/trout_creek.zip.
        File.Move((string)(await processor.ExportProjectAsync(projectId, Path.Combine(_home, "export"), "trout_creek", true, true, null))["OutputFile"], zip);
        // The project database is changed after the export, so an import that overwrote it would
        // be visible.
        File.WriteAllText(Path.Combine(projectDirectory, "emds.sqlite"), "changed since the export");

        // The project's id is still registered in this HOME's database, so the import must return
        // ErrorMsg.
        var imported = await new EmdsDataProcessor().ImportProjectAsync(zip, _home, null);

        Assert.True(imported.ContainsKey("ErrorMsg"));
        // The file still holds its post-export text, which shows the refused import wrote nothing.
        Assert.Equal("changed since the export", File.ReadAllText(Path.Combine(projectDirectory, "emds.sqlite")));
    }

    // A task's results as SMILE hands them on (a table serialized to JSON, its key named apart).
    [Fact]
    public async Task SaveResultsTableFromJson()
    {
        var database = Path.Combine(_home, "project.sqlite");
        var table = new DataTable("results");
        table.Columns.Add("OBJECTID", typeof(int));
        table.Columns.Add("Habitat__Good", typeof(double));
        table.Rows.Add(1, 0.25);
        table.Rows.Add(2, 0.75);

        // The table is passed as JSON text produced by Newtonsoft, with OBJECTID named as the key
        // column. It is written to tmpHabitat in a new SQLite file.
        var saved = await new EmdsDataProcessor().SaveDataSetAsync(database, "tmpHabitat", Newtonsoft.Json.JsonConvert.SerializeObject(table), false, false, false, null, "OBJECTID", true);

        Assert.False(saved.ContainsKey("ErrorMsg"), saved.GetValueOrDefault("ErrorMsg") as string);
        using var connection = new SqliteConnection("Data Source=" + database);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT group_concat(OBJECTID || ':' || Habitat__Good) FROM tmpHabitat";
        // group_concat joins the rows in the order SQLite returns them. Two rows of id:value give
        // "1:0.25,2:0.75".
        Assert.Equal("1:0.25,2:0.75", command.ExecuteScalar());
    }

    // A NetWeaver model's AlterUpdatedInputTableByCondition: the column named with spaces, the rows whose value is greater than the compare value.
    [Fact]
    public async Task UpdateRowsGreaterThanAValue()
    {
        var database = Path.Combine(_home, "project.sqlite");
        using var connection = new SqliteConnection("Data Source=" + database);
        connection.Open();
        using var command = connection.CreateCommand();
        // Row 1 holds 40 and row 2 holds 80, so only row 2 is above the compare value of 50.
        command.CommandText = "CREATE TABLE overlay (OBJECTID INTEGER PRIMARY KEY, Habitat_Score REAL); INSERT INTO overlay VALUES (1, 40), (2, 80);";
        command.ExecuteNonQuery();

        // The column is named "Habitat Score" with a space, and it matches the Habitat_Score
        // column. The new value is "100" and the compare value is "50".
        var updated = await new EmdsDataProcessor().AlterUpdatedInputTableByConditionAsync(database, "overlay", "Habitat Score", "100", "greater than", "50", null);

        Assert.True(updated);
        command.CommandText = "SELECT group_concat(Habitat_Score) FROM (SELECT Habitat_Score FROM overlay ORDER BY OBJECTID)";
        // Row 2 (80 > 50) becomes 100 and row 1 keeps 40. The REAL values are rendered by SQLite
        // as "40.0,100.0".
        Assert.Equal("40.0,100.0", command.ExecuteScalar());
    }

    // SaveNewAnalysis shortens a long results table name for its alias; the alias it answers is the one it stored.
    [Fact]
    public async Task LongResultsTableAliasIsTheStoredOne()
    {
        var (processor, projectId, _) = await NewProjectAsync();
        var now = DateTime.Now;
        var assessmentId = Guid.Parse((string)(await processor.SaveNewAssessment(projectId, "Watershed", "tester", now, "tester", now, "watersheds", "streams",
            "streams", string.Empty, "Sqlite", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty))["SpatialReferenceID"]);

        // The long results table name given here is the one that SaveNewAnalysis shortens for the
        // alias.
        var path = await processor.SaveNewAnalysis(projectId, assessmentId, "Condition", "tester", now, "tester", now, string.Empty, string.Empty, string.Empty,
            string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "watersheds", string.Empty, string.Empty, now, now, string.Empty, "watersheds",
            "Stream_condition_of_the_upper_watershed_results", string.Empty, string.Empty, string.Empty, "Netweaver");

        var stored = new EmdsDataProcessor();
        stored.RetrieveProject(projectId);
        // The AliasName returned by the call must equal ResultsAliasTables on the stored task.
        Assert.Equal(stored.EMDSProject.SpatialReferences.Single().Provenances.Single().TaskDetails.Single().ResultsAliasTables, path["AliasName"]);
    }

    [Fact]
    public void DifferenceTableOfTwoResults()
    {
        // A plain SQLite file is created here and then opened through the ArcGIS Geodatabase API
        // on the next lines.
        var database = Path.Combine(_home, "project.geodatabase");
        using (var connection = new SqliteConnection("Data Source=" + database))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE run1 (OBJECTID INTEGER PRIMARY KEY, score REAL); CREATE TABLE run2 (OBJECTID INTEGER PRIMARY KEY, score REAL);" +
                                  "INSERT INTO run1 VALUES (1, 0.75), (2, 0.5), (3, 0.25); INSERT INTO run2 VALUES (1, 0.5), (2, 0.5), (4, 1.0);";
            command.ExecuteNonQuery();
        }
        var geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(database)));

        // With the last argument false, no shape column is expected in the result. Rows are
        // produced only for ids present in both tables.
        var differences = EmdsDataProcessor.ReturnDifferenceTable(geodatabase, "run1", "score", "run2", "score", false);

        // Ids 3 and 4 appear in only one table, so two rows remain.
        Assert.Equal(2, differences.Rows.Count);
        var first = differences.Rows.Cast<DataRow>().Single(r => (string)r["OBJECTID"] == "1");
        // For id 1, run1 minus run2 is 0.75 − 0.5 = 0.25. The OBJECTID column holds strings.
        Assert.Equal(0.25, (double)first["difference"], 10);
        // For id 2, both runs score 0.5, so the difference is 0.0.
        Assert.Equal(0.0, (double)differences.Rows.Cast<DataRow>().Single(r => (string)r["OBJECTID"] == "2")["difference"], 10);

        using (var connection = new SqliteConnection("Data Source=" + database))
        {
            connection.Open();
            connection.EnableExtensions(true);
            // The mod_spatialite extension provides MakePoint, which the update on the next line
            // needs.
            connection.LoadExtension("mod_spatialite");
            using var command = connection.CreateCommand();
            // Each run1 row gets a point at (OBJECTID, 2), so id 1 is at (1, 2).
            command.CommandText = "ALTER TABLE run1 ADD COLUMN shape BLOB; UPDATE run1 SET shape = MakePoint(OBJECTID, 2);";
            command.ExecuteNonQuery();
        }
        var withShapes = EmdsDataProcessor.ReturnDifferenceTable(geodatabase, "run1", "score", "run2", "score", true);
        // With shapes requested, the shape column comes back as WKT text.
        Assert.Equal("POINT(1 2)", withShapes.Rows.Cast<DataRow>().Single(r => (string)r["OBJECTID"] == "1")["shape"]);
    }

    // A layer read for a grid without its geometry (returnShape false), its shape column not the last one.
    [Fact]
    public async Task ReadALayerWithoutItsShape()
    {
        var database = Path.Combine(_home, "project.sqlite");
        using (var connection = new SqliteConnection("Data Source=" + database))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The shape column sits second, so the reach and Habitat columns follow it.
            command.CommandText = "CREATE TABLE streams (OBJECTID INTEGER PRIMARY KEY, shape POLYGON, reach TEXT, Habitat REAL); INSERT INTO streams VALUES (1, NULL, 'upper', 40);";
            command.ExecuteNonQuery();
        }

        // returnShape is passed by name as false, so the geometry is not read.
        var table = await new EmdsDataProcessor().RetrieveDataTableAdvAsync(database, "streams", false, false, true, false, null, returnShape: false);

        // Habitat is converted with the invariant culture so the 40.0 comparison does not depend
        // on the machine's locale.
        Assert.Equal(("upper", 40.0), ((string)table.Rows[0]["reach"], Convert.ToDouble(table.Rows[0]["Habitat"], System.Globalization.CultureInfo.InvariantCulture)));
    }

    // AlterUpdatedInputTableByNormalizationAsync rescales a column to -1..1.
    [Fact]
    public async Task NormalizeAColumnOfEqualValues()
    {
        // Both inputs are equal, so the span of values is zero. Rescaling them to −1..1 must still
        // not produce NaN.
        var normalized = await EmdsDataProcessor.NormalizeDataAsync(new[] { 3.0, 3.0 }, -1, 1, null);

        Assert.DoesNotContain(normalized, double.IsNaN);
    }
}
