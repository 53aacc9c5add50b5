using System.Data;
using System.Runtime.CompilerServices;
using ArcGIS.Core.Data;
using EmdsForArcGisPro3.Engines;
using EmdsForArcGisPro3.Services.Lpa;
using Microsoft.Data.Sqlite;
using Xunit;

namespace EmdsForArcGisPro3.Tests;

public class CdpPrioritizationTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, so tests never share a geodatabase file.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "cdp" + Guid.NewGuid().ToString("N"));

    public CdpPrioritizationTests() => Directory.CreateDirectory(_directory);

    public void Dispose()
    {
        // Pooled SQLite connections keep the file open. Clearing the pools first lets the
        // directory be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    /// <summary>
    /// The path is resolved from this source file's location, not from the build output directory.
    /// </summary>
    private static string Model([CallerFilePath] string here = "") => Path.Combine(Path.GetDirectoryName(here), "../../examples/CdpExample/sample-model.xml");

    // Runs the SQL on the test's emds.geodatabase and opens it as the add-in does.
    private Geodatabase Overlay(string sql)
    {
        string file = Path.Combine(_directory, "emds.geodatabase");
        // The connection is closed before the geodatabase is opened on the same file.
        using (var connection = new SqliteConnection("Data Source=" + file))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
        return new Geodatabase(new MobileGeodatabaseConnectionPath(new Uri(file)));
    }

    // CalculateCdp with the wizard's mapping string for the sample model's three criteria.
    private static Task<Dictionary<string, object>> Prioritize(Geodatabase geodatabase, DataTable input) =>
        new EmdsCdpProcessor().CalculateCdpAsync(geodatabase, Guid.NewGuid(), "Best sites", Model(), "overlay", input, 1,
            "Habitat---Habitat---points---1---input----Access---Access---points---2---input----Cost---Cost---kUSD---3---input----site----OBJECTID",
            Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), false, false, null);

    // New Task -> CDP prioritization: the overlay's rows as NewPrioritization hands them to the wizard, then CalculateCdp with the wizard's mapping string.
    [Fact]
    public async Task PrioritizationWritesTheEnginesScoresToItsResultsTable()
    {
        var geodatabase = Overlay("CREATE TABLE overlay (OBJECTID INTEGER PRIMARY KEY, SHAPE TEXT, site TEXT, Habitat REAL, Access REAL, Cost REAL);" +
                                  "INSERT INTO overlay VALUES (1, 'POINT (0 0)', 'North meadow', 40, 90, 70), (2, 'POINT (1 0)', 'River bend', 80, 30, 50), (3, 'POINT (2 0)', 'Old quarry', 20, 60, 10);");
        // The rows are read back through the add-in's own converter, as the wizard receives them.
        DataTable input = await EmdsLpaProcessor.ConvertTableToDataTable(geodatabase.OpenDataset<FeatureClass>("main.overlay"));

        var response = await Prioritize(geodatabase, input);

        Assert.Equal(3, input.Rows.Count);
        Assert.Equal("Best_sites__results", response["tableNames"]);
        var engine = ((DataTable)response["outputDataTable"]).Rows.Cast<DataRow>().Select(r => Convert.ToDouble(r["PriorityScores"])).ToArray();
        // North meadow scores 0.53, River bend 0.59 and Old quarry 0.1 + 0.18 + 0.18 = 0.46.
        Assert.Equal(new[] { 0.53, 0.59, 0.46 }, engine);
        // Rows are ordered by OBJECTID so the stored scores line up with the engine's rows.
        using var results = geodatabase.OpenDataset<FeatureClass>("main.Best_sites__results").Search(new QueryFilter { WhereClause = "1=1 ORDER BY OBJECTID" }, false);
        var stored = new List<double>();
        while (results.MoveNext())
            stored.Add(Convert.ToDouble(results.Current["PriorityScores"]));
        Assert.Equal(engine, stored);
    }

    // An overlay from an editor-tracked layer carries a GlobalID field: its rows reach the engine (the GlobalID was read into an int column and threw).
    [Fact]
    public async Task OverlayWithGlobalIdsIsPrioritized()
    {
        var geodatabase = Overlay("CREATE TABLE overlay (OBJECTID INTEGER PRIMARY KEY, SHAPE TEXT, GlobalID GUID, site TEXT, Habitat REAL, Access REAL, Cost REAL);" +
                                  "INSERT INTO overlay VALUES (1, 'POINT (0 0)', '{8C6F3D6E-1A0B-4C83-9E51-2B7F0A4D9C11}', 'North meadow', 40, 90, 70), " +
                                  "(2, 'POINT (1 0)', '{0D2E9B47-5F3C-4E8A-B1D6-7C4A2E9F3B20}', 'River bend', 80, 30, 50), (3, 'POINT (2 0)', '{5A1C7E3B-9D2F-4B6A-8E0C-3F7D1B5A9E42}', 'Old quarry', 20, 60, 10);");
        DataTable input = await EmdsLpaProcessor.ConvertTableToDataTable(geodatabase.OpenDataset<FeatureClass>("main.overlay"));

        var response = await Prioritize(geodatabase, input);

        // The GlobalID column must not stop the rows reaching the engine. The scores are the same
        // as without it.
        Assert.Equal(new[] { 0.53, 0.59, 0.46 }, ((DataTable)response["outputDataTable"]).Rows.Cast<DataRow>().Select(r => Convert.ToDouble(r["PriorityScores"])));
    }

    // The overlay is gone from the geodatabase when the results are written (deleted after the wizard read it): no results table is named,
    // so the view saves no task for a table that does not exist.
    [Fact]
    public async Task PrioritizationWhoseTableCannotBeWrittenNamesNoTable()
    {
        var geodatabase = Overlay("CREATE TABLE overlay (OBJECTID INTEGER PRIMARY KEY, SHAPE TEXT, site TEXT, Habitat REAL, Access REAL, Cost REAL);" +
                                  "INSERT INTO overlay VALUES (1, 'POINT (0 0)', 'North meadow', 40, 90, 70), (2, 'POINT (1 0)', 'River bend', 80, 30, 50);");
        DataTable input = await EmdsLpaProcessor.ConvertTableToDataTable(geodatabase.OpenDataset<FeatureClass>("main.overlay"));
        // The table is dropped after its rows were read, so writing the results has nowhere to go.
        Overlay("DROP TABLE overlay;");

        var response = await Prioritize(geodatabase, input);

        // An empty table name tells the caller there is no results table to save a task for.
        Assert.Equal("", response["tableNames"]);
        Assert.Equal("false", response["Success"]);
    }
}
