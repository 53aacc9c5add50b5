/*
 * Points HOME at a fresh temporary folder and builds a SpatiaLite database with two polygon
 * layers. Each test then registers a project through InitDb and NewEmdsProject. The tests check
 * that GenerateAssessmentAsync overlays the layers by intersection: which rows and fields survive,
 * how the result is registered as a spatial table, and how a name that is already taken fails. The
 * last test checks that deleting a task path renames the task's results table but keeps the
 * overlay.
 */
using EmdsForArcGisPro3.DatabaseServices;
using Microsoft.Data.Sqlite;
using Xunit;

namespace EmdsForArcGisPro3.Tests;

// A project whose geodatabase holds a base layer, as the view saves it (GeoDatabaseConnectionString: the geodatabase), under a HOME of its own.
[Collection("HOME")]
public class ProjectLifecycleTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "emds" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Saved so that Dispose can put it back.
    /// </summary>
    private readonly string _oldHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string _geodatabase;

    public ProjectLifecycleTests()
    {
        Directory.CreateDirectory(Path.Combine(_home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", _home);
        _geodatabase = Path.Combine(_home, "emds.geodatabase");
        // SpatiaLite polygons: the overlay of two or more layers is their intersection.
        Sql("SELECT InitSpatialMetadata(1)");
        // streams holds two 2×2 squares, upper over x 0..2 and lower over x 2..4. The road strip
        // covers x 3..5, y 0..1, so it overlaps only the lower reach.
        Sql("CREATE TABLE streams (OBJECTID INTEGER PRIMARY KEY, reach TEXT, Habitat REAL); SELECT AddGeometryColumn('streams', 'SHAPE', 4326, 'POLYGON', 'XY');" +
            "CREATE TABLE roads (OBJECTID INTEGER PRIMARY KEY, kind TEXT); SELECT AddGeometryColumn('roads', 'SHAPE', 4326, 'POLYGON', 'XY');" +
            "INSERT INTO streams VALUES (1, 'upper', 40, GeomFromText('POLYGON ((0 0, 2 0, 2 2, 0 2, 0 0))', 4326)), (2, 'lower', 80, GeomFromText('POLYGON ((2 0, 4 0, 4 2, 2 2, 2 0))', 4326));" +
            "INSERT INTO roads VALUES (1, 'highway', GeomFromText('POLYGON ((3 0, 5 0, 5 1, 3 1, 3 0))', 4326));");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        SqliteConnection.ClearAllPools();
        Directory.Delete(_home, true);
    }

    // A connection of its own: the data layer's pooled ones carry SpatiaLite.
    private object Sql(string sql)
    {
        // Pooling is off, so every call opens a new connection and must load mod_spatialite again.
        using var connection = new SqliteConnection("Data Source=" + _geodatabase + ";Pooling=False");
        connection.Open();
        connection.EnableExtensions(true);
        connection.LoadExtension("mod_spatialite");
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // SQLite integers come back as long, which is why the counts are compared with 0L, 1L and
        // 2L.
        return command.ExecuteScalar();
    }

    private async Task<Guid> NewProjectAsync()
    {
        await new EmdsDataProcessor().InitDb(string.Empty, "existing", Path.Combine(_home, "emds9_projects"));
        var now = DateTime.Now;
        var created = await new EmdsDataProcessor().NewEmdsProject("Trout Creek", "tester", now, "tester", now, _home, "streams,roads", _geodatabase.Replace("geodatabase", "gdb"),
            _geodatabase, "Sqlite", string.Empty, "emds.geodatabase", string.Empty, string.Empty, string.Empty, string.Empty, "9.0", string.Empty, string.Empty, string.Empty,
            string.Empty, null);
        return Guid.Parse((string)created["ProjectID"]);
    }

    // CreateNewAssessmentButton_Click: the base layers, the first as target, joined with each layer's fields; an overlay that cannot be made (its name taken) is an error, not "Success",
    // so the name skips a number whose overlay Services.TableExists finds.
    [Fact]
    public async Task NewAssessmentMakesItsOverlay()
    {
        var projectId = await NewProjectAsync();
        string[] layers = { "streams", "roads" }, operations = { "include layer as target", "include layer" };

        var made = await new EmdsDataProcessor().GenerateAssessmentAsync(projectId, _geodatabase, layers, operations, "Assessment_1__Overlay", new Progress<string>());
        // Only the lower reach meets the road, so the overlay has a single row.
        var joined = Sql("SELECT group_concat(reach || '|' || kind) FROM Assessment_1__Overlay");
        // The overlay table already exists, so this second call is expected to fail.
        var again = await new EmdsDataProcessor().GenerateAssessmentAsync(projectId, _geodatabase, layers, operations, "Assessment_1__Overlay", new Progress<string>());

        Assert.True(made.ContainsKey("Success"));
        Assert.Equal("lower|highway", joined);
        Assert.True(again.ContainsKey("ErrorMsg"));
        // TableExists reports the first overlay's table and not a second one.
        Assert.True(new EmdsDataProcessor().TableExists(_geodatabase, "Assessment_1__Overlay"));
        Assert.False(new EmdsDataProcessor().TableExists(_geodatabase, "Assessment_2__Overlay"));
    }

    // A layer included as a spatial marker only: the overlay is made of the other layers, without its fields.
    [Fact]
    public async Task SpatialMarkerLayerStaysOutOfTheOverlay()
    {
        var projectId = await NewProjectAsync();

        var made = await new EmdsDataProcessor().GenerateAssessmentAsync(projectId, _geodatabase, new[] { "streams", "roads" },
            new[] { "include layer as target", "include layer as spatial marker" }, "Assessment_1__Overlay", new Progress<string>());

        // On failure the assertion message shows the processor's ErrorMsg.
        Assert.True(made.ContainsKey("Success"), made.GetValueOrDefault("ErrorMsg") as string);
        // Neither stream is dropped even though the road meets only the lower one. The road's kind
        // field is absent.
        Assert.Equal("upper,lower", Sql("SELECT group_concat(reach) FROM Assessment_1__Overlay"));
        Assert.Equal(0L, Sql("SELECT count(*) FROM pragma_table_info('Assessment_1__Overlay') WHERE name = 'kind'"));
    }

    // The overlay's intersections are multipolygons in its SHAPE column, registered as its geometry: of two layers, and of three overlaid in steps.
    [Fact]
    public async Task OverlayIsASpatialTable()
    {
        var projectId = await NewProjectAsync();
        // This parcel covers both reaches and the road, so the three-layer overlay keeps the same
        // single intersection.
        Sql("CREATE TABLE parcels (OBJECTID INTEGER PRIMARY KEY, owner TEXT); SELECT AddGeometryColumn('parcels', 'SHAPE', 4326, 'POLYGON', 'XY');" +
            "INSERT INTO parcels VALUES (1, 'forest service', GeomFromText('POLYGON ((0 0, 5 0, 5 5, 0 5, 0 0))', 4326));");

        foreach (var (overlay, layers) in new[] { ("Assessment_1__Overlay", new[] { "streams", "roads" }), ("Assessment_2__Overlay", new[] { "streams", "roads", "parcels" }) })
            Assert.True((await new EmdsDataProcessor().GenerateAssessmentAsync(projectId, _geodatabase, layers,
                layers.Select((_, i) => i == 0 ? "include layer as target" : "include layer").ToArray(), overlay, new Progress<string>())).ContainsKey("Success"));

        Assert.Equal("lower|highway|forest service", Sql("SELECT group_concat(reach || '|' || kind || '|' || owner) FROM Assessment_2__Overlay"));
        // One row for each overlay, matched by the lowercased table and column names, with
        // geometry type 6, multipolygon in the OGC codes.
        Assert.Equal(2L, Sql("SELECT count(*) FROM geometry_columns WHERE f_table_name IN ('assessment_1__overlay', 'assessment_2__overlay') AND f_geometry_column = 'shape' AND geometry_type = 6"));
    }

    // A layer keyed on fid that keeps an OBJECTID field (the overlay's key, taken from the last layer): the field gets a column of its own.
    [Fact]
    public async Task FieldNamedLikeTheKeyGetsAColumnOfItsOwn()
    {
        var projectId = await NewProjectAsync();
        // The parcel is keyed on fid while also carrying an OBJECTID of 17.
        Sql("CREATE TABLE parcels (fid INTEGER PRIMARY KEY, OBJECTID INTEGER, owner TEXT); SELECT AddGeometryColumn('parcels', 'SHAPE', 4326, 'POLYGON', 'XY');" +
            "INSERT INTO parcels VALUES (1, 17, 'forest service', GeomFromText('POLYGON ((0 0, 5 0, 5 5, 0 5, 0 0))', 4326));");

        var made = await new EmdsDataProcessor().GenerateAssessmentAsync(projectId, _geodatabase, new[] { "parcels", "streams" },
            new[] { "include layer as target", "include layer" }, "Assessment_1__Overlay", new Progress<string>());

        Assert.True(made.ContainsKey("Success"), made.GetValueOrDefault("ErrorMsg") as string);
        // The parcel covers both reaches, so the overlay has one row for each reach.
        Assert.Equal("forest service|upper,forest service|lower", Sql("SELECT group_concat(owner || '|' || reach) FROM Assessment_1__Overlay"));
    }

    // btnDeleteTaskWorkflow_ItemClick marks the task path's own task (input and results: the overlay) and each of its tasks.
    [Fact]
    public async Task DeleteTaskPathKeepsTheOverlay()
    {
        var projectId = await NewProjectAsync();
        var processor = new EmdsDataProcessor();
        var now = DateTime.Now;
        const string overlay = "Assessment_1__Overlay";
        Sql($"CREATE TABLE {overlay} AS SELECT * FROM streams; CREATE TABLE Task_1_results (OBJECTID INTEGER PRIMARY KEY, PriorityScores REAL);");
        // The value returned under SpatialReferenceID is used as the assessment's id.
        var assessmentId = Guid.Parse((string)(await processor.SaveNewAssessment(projectId, "Assessment 1", "tester", now, "tester", now, overlay, "streams,roads", "streams,roads",
            _geodatabase, "SQLite", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty))["SpatialReferenceID"]);
        var path = await processor.SaveNewAnalysis(projectId, assessmentId, "Task Path 1", "tester", now, "tester", now, string.Empty, overlay, string.Empty, string.Empty,
            string.Empty, overlay, string.Empty, string.Empty, overlay, string.Empty, string.Empty, now, now, _geodatabase, overlay, overlay, string.Empty, string.Empty,
            "created task path", "TaskPath");
        Guid analysisId = Guid.Parse(Convert.ToString(path["ProvenanceID"])), pathTaskId = Guid.Parse(Convert.ToString(path["WorkflowTaskID"]));
        // The task is created under the task path's own workflow task, with Task_1_results as its
        // output.
        var task = await processor.SaveNewTask(projectId, assessmentId, analysisId, "Task 1", "tester", now, "tester", now, string.Empty, "Task_1_results", "Task_1_results",
            string.Empty, now, now, _geodatabase, overlay, string.Empty, string.Empty, "Task_1_results", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
            "CDP", pathTaskId);

        // Marks the task path's task first, then its child. Each call must report "success".
        foreach (var taskId in new[] { pathTaskId, Guid.Parse(Convert.ToString(task["WorkflowTaskID"])) })
            Assert.Equal("success", (await new EmdsDataProcessor().UpdateTaskStatusAsync(projectId, assessmentId, analysisId, taskId, true, new Progress<string>()))["Status"]);

        // The overlay is the task path's input and results, yet it survives.
        Assert.Equal(1L, Sql($"SELECT count(*) FROM sqlite_master WHERE name = '{overlay}'"));
        Assert.Equal(0L, Sql("SELECT count(*) FROM sqlite_master WHERE name = 'Task_1_results'"));
        // The escaped underscores make this match "deleted", then anything, then four literal
        // underscores before the table name. This shows the results table was renamed rather than
        // dropped.
        Assert.Equal(1L, Sql("SELECT count(*) FROM sqlite_master WHERE name LIKE 'deleted%\\_\\_\\_\\_Task_1_results' ESCAPE '\\'"));
    }
}
