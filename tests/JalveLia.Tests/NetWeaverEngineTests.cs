/*
 * Drives NetWeaverEngine over the habitat model. The knowledge base is loaded from an uncompressed
 * WriteBin stream, RetrieveParameters lists topics by a numeric request code, and DataTable rows
 * are bound to topics by column name. Job7 follows this order: retrieve the inputs, set their
 * column names, call UpdateEMDSParameters, call InitDataBindings with inputs and outputs together,
 * then call ProcessRow once per row.
 */
using System.Data;
using EMDS.API;
using NetWeaver2.Engine;
using WDObjNet;
using Xunit;

namespace JalveLiaTests;

public class NetWeaverEngineTests
{
    private static NetWeaverEngine Engine()
    {
        Stream kb = new MemoryStream();
        KnowledgeBaseTests.BuildKb().WriteBin(ref kb);
        // Rewound so the load reads from the start; unlike SaveZipped's stream, this one is not
        // compressed.
        kb.Position = 0;
        var engine = new NetWeaverEngine();
        engine.KB.LoadKbFromStream(kb, "habitat.nw2");
        return engine;
    }

    private static string[] Names(EMDSParameters ps) => ps.Select(p => p.modelTopicName).ToArray();

    [Fact]
    public void Job7_RowsOfADataTableAreEvaluatedAsEmdsNwProcessorRunsThem()
    {
        var engine = Engine();
        var input = new DataTable();
        input.Columns.Add("canopy_pct", typeof(double));
        input.Columns.Add("slope_deg", typeof(double));
        input.Columns.Add("cover_type", typeof(string));
        input.Rows.Add(60.0, 10.0, "conifer");
        input.Rows.Add(20.0, 40.0, "meadow");
        input.Rows.Add(40.0, DBNull.Value, "conifer");
        var quality = new DataTable();
        quality.Columns.Add("canopy_pct", typeof(double));

        var columns = new Dictionary<string, string> { ["Canopy"] = "canopy_pct", ["Slope"] = "slope_deg", ["Cover"] = "cover_type" };
        var inputs = new EMDSParameters();
        // Code 1001 returns the input variables, and each one is given the column that feeds it.
        foreach (EMDSParameter p in engine.RetrieveParameters(1001, null))
        {
            p.ColumnName = columns[p.modelTopicName];
            inputs.Add(p);
        }
        engine.UpdateEMDSParameters(inputs);
        // A copy of the inputs, to which both goals are added as outputs.
        EMDSParameters paramList = [.. inputs];
        foreach (var goal in new[] { "Habitat", "Forage" })
            paramList.Add(new EMDSParameter_NWTopic(engine.KB, goal) { ColumnName = goal.ToLower(), IsInput = false, IsOutput = true });
        engine.InitDataBindings(paramList);

        var output = new DataTable();
        output.Columns.Add("habitat", typeof(double));
        output.Columns.Add("forage", typeof(double));
        var dd = output.Clone();
        var dq = output.Clone();
        var results = new List<double[]>();
        for (int i = 0; i < input.Rows.Count; i++)
        {
            // Rows are keyed by code: 1101 is the input row, 1102 the quality row added next, 1105
            // the output row, and 1106 and 1107 new rows of the dd and dq clones.
            var rows = new DataRowDictionary { [1101] = input.Rows[i], [1105] = output.NewRow(), [1106] = dd.NewRow(), [1107] = dq.NewRow() };
            // Only the first row gets a quality value (0.5 for canopy_pct); the others get DBNull.
            quality.Rows.Add(i == 0 ? 0.5 : DBNull.Value);
            rows.Add(1102, quality.Rows[i]);
            engine.ProcessRow(rows, 1.0);
            // Per row: habitat and forage from the output row, habitat from dd, and habitat and
            // forage from dq.
            results.Add(new[] { (double)rows[1105]["habitat"], (double)rows[1105]["forage"], (double)rows[1106]["habitat"], (double)rows[1107]["habitat"], (double)rows[1107]["forage"] });
        }

        Assert.Equal(new double[] { 1, 1, 0, 0.75, 1 }, results[0]);
        Assert.Equal(new double[] { -1, -1, 0, 1, 1 }, results[1]);
        // Row 2 has no slope. Habitat is 0, and dd gives 0.5 for habitat, the same one-of-two
        // missing share as DataDissatisfaction in Job4.
        Assert.Equal(new double[] { 0, 1, 0.5, 1, 1 }, results[2]);
    }

    [Fact]
    public void RetrieveParametersListsInputsGoalsAntecedentsAndConsequents()
    {
        var engine = Engine();
        var habitat = new EMDSParameter_NWTopic(engine.KB.GetNamedObject("Habitat"));
        var canopy = new EMDSParameter_NWTopic(engine.KB.GetNamedObject("Canopy"));

        Assert.Equal(new[] { "Canopy", "Cover", "Slope" }, Names(engine.RetrieveParameters(1001, null)));
        Assert.True(engine.RetrieveParameters(1001, null).All(p => p.IsInput && p.modelTopicType == "DSimpleVarNode"));
        Assert.Equal(new[] { "Forage", "Habitat" }, Names(engine.RetrieveParameters(1003, null)));
        // 1007 lists the topics Habitat is built from, then Habitat itself. 1008 lists Canopy and
        // the topics that use it, up to Overall; Forage does not use Canopy, so it is absent.
        Assert.Equal(new[] { "Canopy", "Slope", "Habitat" }, Names(engine.RetrieveParameters(1007, habitat.AsXElement)));
        Assert.Equal(new[] { "Canopy", "CanopyShare", "Habitat", "Overall" }, Names(engine.RetrieveParameters(1008, canopy.AsXElement)));
    }

    [Fact]
    public void UnknownTopicNameIsRefused()
    {
        var engine = Engine();
        var unknown = new EMDSParameter { modelTopicName = "No such topic", IsOutput = true };

        Assert.Contains("No such topic", Assert.Throws<ArgumentException>(() => engine.InitDataBindings([unknown])).Message);
        // The same unknown name, passed as an XML element to code 1007, is refused as well.
        Assert.Throws<ArgumentException>(() => engine.RetrieveParameters(1007, unknown.AsXElement));
    }
}
