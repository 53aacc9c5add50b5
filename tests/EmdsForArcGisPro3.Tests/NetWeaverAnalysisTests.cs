/*
 * Each test gets its own temporary SQLite file holding a three-site overlay, and runs the EMDS
 * processors against it the way the wizard windows do. The tests cover listing topics, the full
 * and subset NetWeaver calculations, the error path for an unknown topic, and classic CDP scoring.
 * Results are read back through SqliteSupportServices and compared with rounded expected values.
 */
using System.Data;
using System.Xml.Linq;
using ArcGIS.Core.Data;
using EmdsForArcGisPro3.DatabaseServices;
using EmdsForArcGisPro3.Engines;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Microsoft.Data.Sqlite;
using NetWeaver2.Engine;
using Newtonsoft.Json;
using Xunit;

namespace EmdsForArcGisPro3.Tests;

// The NetWeaver analysis and classic MCDA wizards over an assessment's overlay (stream-habitat.nw2's three inputs), through the processors as the windows call them.
public class NetWeaverAnalysisTests : IDisposable
{
    /// <summary>
    /// Climbs five folders up from the test assembly's output folder to reach the examples, so it
    /// depends on that build layout.
    /// </summary>
    private static readonly string Examples = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../examples"));
    private static readonly string NwModel = Path.Combine(Examples, "NetWeaverExample", "stream-habitat.nw2");
    private const string Overlay = "Assessment_1__Overlay";
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh directory and
    /// database.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "nwa" + Guid.NewGuid().ToString("N"));
    private readonly string _gdb;

    public NetWeaverAnalysisTests()
    {
        Directory.CreateDirectory(_directory);
        _gdb = Path.Combine(_directory, "emds.geodatabase");
        // The column names are the model's variable names with spaces turned into underscores.
        // This is what lets the alias mapping in the tests find them.
        Execute($"CREATE TABLE {Overlay} (OBJECTID INTEGER PRIMARY KEY, SHAPE TEXT, site TEXT, Water_temperature REAL, Canopy_shade REAL, Stream_bed TEXT);" +
                $"INSERT INTO {Overlay} VALUES (1, 'POLYGON ((0 0, 1 0, 1 1, 0 0))', 'North meadow', 15, 60, 'gravel'), " +
                "(2, 'POLYGON ((1 0, 2 0, 2 1, 1 0))', 'River bend', 20, 30, 'silt'), (3, 'POLYGON ((2 0, 3 0, 3 1, 2 0))', 'Old quarry', 12, 70, 'gravel');");
    }

    private void Execute(string sql)
    {
        using var connection = new SqliteConnection("Data Source=" + _gdb);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        // Releases pooled connections so the database file is no longer held open when the
        // directory is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    // CreateNewNetWeaverAnalysis: Browse lists the model's topics; Finish maps each input variable to the overlay field of its name and writes the output table.
    [Fact]
    public async Task NetWeaverAnalysisWritesEachRowsTopicValues()
    {
        // The topics come back as a single string joined with "---".
        var topics = Convert.ToString((await EmdsNwProcessor.RetrieveTopicsAsync(NwModel, true, null))["topics"]).Split("---").ToList();
        var overlay = await SqliteSupportServices.RetrieveSqliteDataTableAsync(_gdb, Overlay, null, false);
        // Builds "variable---column----" for each variable. A variable with no matching
        // underscored overlay column is paired with "********" instead.
        var aliases = string.Concat((await EmdsNwProcessor.RetrieveVarsAsync(NwModel, topics, null)).Select(v => $"{v}---{overlay.Columns[v.Replace(' ', '_')]?.ColumnName ?? "********"}----"));

        var response = await new EmdsNwProcessor().CalculateNetweaverAsync(aliases, NwModel, NwModel, Guid.Empty, "NW 1", "Assessment 1", overlay, Overlay, _gdb,
            string.Join("---", topics), 1, string.Empty, null, "Assessment_1_NW_1__results", false, null);

        // Order() is used because only the set of topics is checked, not the order they arrive in.
        Assert.Equal(new[] { "Cool water", "Fish habitat", "Shaded banks", "Spawning gravel" }, topics.Order());
        Assert.False(response.ContainsKey("ErrorMsg"));
        var results = await SqliteSupportServices.RetrieveSqliteDataTableAsync(_gdb, "Assessment_1_NW_1__results", null, false);
        double[] Values(string column) => results.Rows.Cast<DataRow>().Select(r => Math.Round(Convert.ToDouble(r[column]), 3)).ToArray();
        // One value per overlay row, in OBJECTID order: North meadow, River bend, Old quarry.
        Assert.Equal(new[] { 0.587, -1, 1 }, Values("nw1__fish_habitat"));
        Assert.Equal(new[] { 0.4, -0.6, 1 }, Values("nw1__cool_water"));
        Assert.Equal(new[] { 0.6, -0.6, 1 }, Values("nw1__shaded_banks"));
        Assert.Equal(new[] { 1.0, -1, 1 }, Values("nw1__spawning_gravel"));
    }

    // Browse on a model without goal groups that has a single goal lists that goal (the second goal was read and threw).
    [Fact]
    public async Task SingleGoalModelListsItsGoal()
    {
        // Builds a one-goal model from legacy text. Its curve pairs 12 with 1 and 22 with -1.
        var kb = new DKnowledgeBase();
        kb.Read(new DLegacyStream("(var \"Water temperature\")\n(goal \"Cool water\" (curve (arg \"Water temperature\") (pair 12 1) (pair 22 -1)))\n"));
        string model = Path.Combine(_directory, "cool-water.nw2");
        Stream raw = new MemoryStream();
        // WriteBin takes the stream by ref. The cast below holds because raw was created as a
        // MemoryStream.
        kb.WriteBin(ref raw);
        // The using block closes the deflater and the file, so the compressed model is complete
        // before RetrieveTopicsAsync opens it.
        using (var deflater = new DeflaterOutputStream(File.Create(model)))
            ((MemoryStream)raw).WriteTo(deflater);

        var response = await EmdsNwProcessor.RetrieveTopicsAsync(model, true, null);

        // A single topic comes back without any "---" separator.
        Assert.Equal("Cool water", response["topics"]);
    }

    // The subset calculation of a topic whose name has a space writes its values under the underscored column.
    [Fact]
    public async Task SubsetCalculationWritesEachRowsTopicValues()
    {
        var overlay = await SqliteSupportServices.RetrieveSqliteDataTableAsync(_gdb, Overlay, null, false);
        // The variables are mapped straight to their underscored names without checking the
        // overlay's columns.
        var aliases = string.Concat((await EmdsNwProcessor.RetrieveVarsAsync(NwModel, ["Fish habitat"], null)).Select(v => $"{v}---{v.Replace(' ', '_')}----"));

        var response = await new EmdsNwProcessor().CalculateSubsetNetweaverAsync(aliases, NwModel, NwModel, Guid.Empty, "NW 1", "Assessment 1",
            JsonConvert.SerializeObject(overlay), "Fish habitat", 1, "Scenario 1", null, string.Empty, null, null);

        // The subset path returns its results as JSON under "Results" and writes no table. The
        // column is the underscored topic name without the nw1__ prefix.
        var results = JsonConvert.DeserializeObject<DataTable>((string)response["Results"]);
        Assert.Equal(new[] { 0.587, -1, 1 }, results.Rows.Cast<DataRow>().Select(r => Math.Round(Convert.ToDouble(r["fish_habitat"]), 3)));
    }

    // A topic the model lacks (the first topic list held the XML declaration) reaches the window as ErrorMsg, not as an empty success.
    [Fact]
    public async Task UnknownTopicIsReported()
    {
        var overlay = await SqliteSupportServices.RetrieveSqliteDataTableAsync(_gdb, Overlay, null, false);

        // The aliases are empty and the topic list is an XML declaration, so no topic can match.
        var response = await new EmdsNwProcessor().CalculateNetweaverAsync(string.Empty, NwModel, NwModel, Guid.Empty, "NW 1", "Assessment 1", overlay, Overlay, _gdb,
            "<?xml version=\"1.0\"?>", 1, string.Empty, null, "Assessment_1_NW_1__results", false, null);

        Assert.Contains("<?xml", (string)response["ErrorMsg"]);
        Assert.False(response.ContainsKey("Status"));
    }

    // CreateClassicMCDA: the topic tree (a model without goal groups shows its goals), then Finish has the CDP model score the NetWeaver
    // results (classic__results) over the overlay; the criteria are mapped to the nw1__ columns by their XIDs.
    [Fact]
    public async Task ClassicMcdaScoresTheNetWeaverResults()
    {
        var tree = XDocument.Parse(Convert.ToString((await new EmdsNwProcessor().RetrieveXmlTreeAsync(NwModel, null))["Topics"]));
        var cdpModel = Path.Combine(_directory, "classic.xml");
        // Renames the sample model's criteria C1 to C3 after the NetWeaver result columns. It also
        // sets every worst value to -1 and every best value to 1, matching the -1..1 range of
        // those columns.
        File.WriteAllText(cdpModel, File.ReadAllText(Path.Combine(Examples, "CdpExample", "sample-model.xml"))
            .Replace("<XID>C1</XID>", "<XID>nw1__cool_water</XID>").Replace("<XID>C2</XID>", "<XID>nw1__shaded_banks</XID>").Replace("<XID>C3</XID>", "<XID>nw1__spawning_gravel</XID>")
            .Replace("<WorstValue>0<", "<WorstValue>-1<").Replace("<WorstValue>100<", "<WorstValue>-1<").Replace("<BestValue>0<", "<BestValue>1<").Replace("<BestValue>100<", "<BestValue>1<"));
        // Holds the rounded values that the first test asserts, so this test does not depend on
        // running NetWeaver.
        Execute("CREATE TABLE classic__results (OBJECTID INTEGER PRIMARY KEY, site TEXT, nw1__cool_water double, nw1__shaded_banks double, nw1__spawning_gravel double);" +
                "INSERT INTO classic__results VALUES (1, 'North meadow', 0.4, 0.6, 1), (2, 'River bend', -0.6, -0.6, -1), (3, 'Old quarry', 1, 1, 1);");
        var impact = await SqliteSupportServices.RetrieveSqliteDataTableAsync(_gdb, "classic__results", null, false);

        // Each criterion segment in the mapping string ends with "----". The last two segments are
        // the site label field and OBJECTID.
        var response = await new EmdsCdpProcessor().CalculateClassicCdpAsync(new Geodatabase(new MobileGeodatabaseConnectionPath(new Uri(_gdb))), Guid.Empty,
            "cdpClassic 1", cdpModel, Overlay, impact, 1, "nw1__cool_water---Habitat---points---1---input----nw1__shaded_banks---Access---points---2---input----" +
            "nw1__spawning_gravel---Cost---kUSD---3---input----site----OBJECTID", string.Empty, string.Empty, "nothing", Guid.NewGuid(), null, null, true, null);

        var fishHabitat = tree.Root.Elements().Single(e => (string)e.Attribute("Name") == "Fish habitat");
        Assert.Equal(new[] { "Cool water", "Shaded banks", "Spawning gravel" }, fishHabitat.Elements().Select(e => (string)e.Attribute("Name")));
        // The calculation name "cdpClassic 1" becomes the table name cdpClassic_1__results.
        Assert.Equal("cdpClassic_1__results", response["tableNames"]);
        // 0.5, 0.3 and 0.2 of each criterion's place between -1 and 1
        var written = await SqliteSupportServices.RetrieveSqliteDataTableAsync(_gdb, "cdpClassic_1__results", null, false);
        // Each value v is placed at (v+1)/2. Row 1: 0.5·0.7 + 0.3·0.8 + 0.2·1 = 0.79. Row 2:
        // 0.5·0.2 + 0.3·0.2 + 0.2·0 = 0.16. Row 3 is 1 on every criterion.
        Assert.Equal(new[] { 0.79, 0.16, 1 }, written.Rows.Cast<DataRow>().Select(r => Math.Round(Convert.ToDouble(r["PriorityScores"]), 3)));
    }
}
