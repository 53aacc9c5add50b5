/*
 * Builds a small habitat knowledge base in code and checks the engine's main jobs against it:
 * binary save and zlib load, topic lookup, JSON and constants-file input, goal evaluation, export
 * in several formats, antecedent collection and refusal of bad streams. BuildKb, SetData and
 * SaveZipped are also called from LegacyScriptTests and NetWeaverEngineTests, so a change to the
 * model shifts the numbers expected there too. Each test builds its own knowledge base, and every
 * SetData call asks to clear all earlier values before setting the three inputs.
 */
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using NetWeaver2.Engine;
using Xunit;

namespace JalveLiaTests;

public class KnowledgeBaseTests
{
    // Habitat = AND(curve(Canopy: 20 -> -1, 60 -> +1), curve(Slope: 10 -> +1, 40 -> -1));
    // Forage = SWITCH(Cover: "conifer" -> TRUE, "meadow" -> FALSE); Overall = group of both;
    // CanopyShare = Canopy / 100.
    internal static DKnowledgeBase BuildKb()
    {
        var kb = new DKnowledgeBase();
        kb.SetName("Habitat model");
        var canopy = new DSimpleVarNode(kb, "Canopy");
        var slope = new DSimpleVarNode(kb, "Slope");
        var cover = new DSimpleVarNode(kb, "Cover");
        var share = new DCalcedVarNode(kb, "CanopyShare");
        var habitat = new DGoalNode(kb, "Habitat");
        var forage = new DGoalNode(kb, "Forage");
        foreach (DBossNode t in new DBossNode[] { canopy, slope, cover, share, habitat, forage })
            kb.AddTopic(t);

        // CanopyShare divides the Canopy value by a leaf holding 100; with an empty name the leaf
        // acts as a plain number (Canopy 50 gives 0.5 in Job1).
        var div = share.AddChild(new DDivNode());
        div.AddChild(new DVarHolderNode(canopy));
        div.AddChild(new DKNode(kb, "", 100));

        var and = habitat.AddChild(new DAndNode());
        and.AddChild(Curve(canopy, 20, -1, 60, 1));
        and.AddChild(Curve(slope, 10, 1, 40, -1));

        var sw = forage.AddChild(new DSwitchNode());
        sw.AddChild(new DVarHolderNode(cover));
        sw.AddChild(new DCaseArgNode(new DChoiceItem("conifer", "", "", false, NW_ArgumentOperators.EQ, false))).AddChild(new DTrueNode());
        sw.AddChild(new DCaseArgNode(new DChoiceItem("meadow", "", "", false, NW_ArgumentOperators.EQ, false))).AddChild(new DFalseNode());

        // The group's value combines both goals by weight; Job4 gets 0 from -1 and 1.
        kb.CreateGroup("Overall", new DBossNodeList { habitat, forage });
        return kb;
    }

    /// <summary>
    /// Input topic first, then the points in x order; the truth changes linearly between them, so
    /// Canopy 50 on (20, -1) to (60, 1) gives -1 + 2 * 30 / 40 = 0.5.
    /// </summary>
    private static DFuzzyCurveNode Curve(DBossNode input, double x1, double y1, double x2, double y2)
    {
        var curve = new DFuzzyCurveNode();
        curve.AddChild(new DVarHolderNode(input));
        curve.AddChild(new DCoordinatePairNode(x1, y1));
        curve.AddChild(new DCoordinatePairNode(x2, y2));
        return curve;
    }

    internal static void SetData(DKnowledgeBase kb, string canopy, string slope, string cover)
    {
        // Values are pasted in as given, so callers pass numbers bare, strings with their quotes,
        // and null for no data. The lower-case "cover" still reaches the Cover topic, because
        // names match in any case.
        kb.CurrentDataAsJSON = "{\"options\": {\"clearall\": true}, \"data\": [" +
            "{\"name\": \"Canopy\", \"value\": " + canopy + "}, {\"name\": \"Slope\", \"value\": " + slope + "}, " +
            "{\"name\": \"cover\", \"value\": " + cover + "}]}";
    }

    // .nw2 as the add-in reads it: the WriteBin bytes, zlib-compressed
    internal static Stream SaveZipped(DKnowledgeBase kb)
    {
        // WriteBin takes the stream by ref, so raw is declared as Stream and cast back to
        // MemoryStream to copy its bytes.
        Stream raw = new MemoryStream();
        kb.WriteBin(ref raw);
        var zipped = new MemoryStream();
        // With IsStreamOwner false, zipped stays open when the deflater is disposed. That dispose
        // finishes the compressed data, so it must come before the rewind.
        using (var deflater = new DeflaterOutputStream(zipped) { IsStreamOwner = false })
            ((MemoryStream)raw).WriteTo(deflater);
        zipped.Position = 0;
        return zipped;
    }

    private static double Goal(DKnowledgeBase kb, string name) => kb.GetNamedObject(name).Evaluate();

    [Fact]
    public void Job1_SavedAndZlibLoadedKbKeepsTopicsNetworksAndValues()
    {
        var kb = BuildKb();
        SetData(kb, "50", "10", "\"conifer\"");
        kb.GetNamedObject("Slope").PersistentIgnore = true;
        // The Forage weight feeds into Overall, so the equal Overall values after loading also
        // check that the weight was kept.
        kb.GetNamedObject("Forage").Weight = 3;

        var loaded = new DKnowledgeBase();
        loaded.LoadKbFromStream(new InflaterInputStream(SaveZipped(kb)), "habitat.nw2");

        Assert.Equal("Habitat model", loaded.GetName());
        // Counts of groups, goals, calculated topics and variables.
        Assert.Equal((1, 2, 1, 3), (loaded.GroupCount(), loaded.GoalCount(), loaded.CalcCount(), loaded.VarCount()));
        Assert.Equal(kb.GetGoal(0).GetName(), loaded.GetGoal(0).GetName());
        Assert.IsType<DAndNode>(loaded.GetNamedObject("Habitat").GetChild(0));
        Assert.IsType<DSwitchNode>(loaded.GetNamedObject("Forage").GetChild(0));
        Assert.True(loaded.GetNamedObject("Slope").PersistentIgnore);
        foreach (var name in new[] { "Habitat", "Forage", "Overall", "CanopyShare" })
            Assert.Equal(Goal(kb, name), Goal(loaded, name));
        Assert.Equal(0.5, Goal(loaded, "CanopyShare"));
    }

    [Fact]
    public void Job2_TopicsAreFoundByKindAndByAnyCaseOfTheirName()
    {
        var kb = BuildKb();

        Assert.Equal("Overall", kb.GetGroup(0).GetName());
        // Goals come back sorted by name, not in the order they were added.
        Assert.Equal(new[] { "Forage", "Habitat" }, new[] { kb.GetGoal(0).GetName(), kb.GetGoal(1).GetName() });
        Assert.Equal("CanopyShare", kb.GetCalc(0).GetName());
        Assert.Equal(new[] { "Canopy", "Cover", "Slope" }, Enumerable.Range(0, kb.VarCount()).Select(i => kb.GetVar(i).GetName()));
        Assert.Same(kb.GetGoal(1), kb.GetNamedObject("HABITAT"));
        // A missing name gives null, not an exception.
        Assert.Null(kb.GetNamedObject("No such topic"));
    }

    [Fact]
    public void Job3_JsonDataAndConstantsFileSetTheInputs()
    {
        var kb = BuildKb();
        // Besides plain data, this sets a constant with a null value, an ignore flag on Slope, and
        // a value for the goal Habitat, which forces that goal.
        kb.CurrentDataAsJSON = "{\"constants\": [{\"name\": \"k\", \"value\": 2.5}, {\"name\": \"gone\", \"value\": null}]," +
            " \"data\": [{\"name\": \"Canopy\", \"value\": 42}, {\"name\": \"Cover\", \"value\": \"meadow\"}," +
            " {\"name\": \"Slope\", \"value\": true, \"ignore\": true}, {\"name\": \"Habitat\", \"value\": -0.5}]}";

        Assert.Equal(42, ((DVarNode)kb.GetNamedObject("Canopy")).GetValue().AsFloat());
        Assert.Equal("meadow", ((DVarNode)kb.GetNamedObject("Cover")).GetValue().AsString());
        Assert.True(((DVarNode)kb.GetNamedObject("Slope")).GetValue().AsBoolean());
        Assert.True(kb.GetNamedObject("Slope").Ignore);
        Assert.True(kb.GetNamedObject("Habitat").Forced(out double forced) && forced == -0.5);
        Assert.True(kb.GetConstant("k", out double k) && k == 2.5);
        // A null constant is stored as double.MaxValue.
        Assert.True(kb.GetConstant("gone", out double gone) && gone == double.MaxValue);

        var fn = Path.GetTempFileName();
        // One name=value pair per line. The file's 7 replaces the JSON's 2.5, and "x" is not a
        // number, so q is stored as double.MaxValue.
        File.WriteAllLines(fn, new[] { "k=7", "q=x" });
        kb.ImportConstants(fn);
        File.Delete(fn);
        Assert.True(kb.GetConstant("k", out k) && k == 7);
        Assert.True(kb.GetConstant("q", out double q) && q == double.MaxValue);
    }

    [Fact]
    public void JsonDataWithSpacesBeforeColonsAnEndingBackslashAndANullFlagIsRead()
    {
        var kb = BuildKb();
        // The JSON string is D:\\plots\\, which ends in an escaped backslash right before its
        // closing quote; the null ignore flag must not set Ignore.
        kb.CurrentDataAsJSON = "{\"data\" : [{\"name\" : \"Cover\", \"value\" : \"D:\\\\plots\\\\\", \"ignore\" : null}]}";

        Assert.Equal("D:\\plots\\", ((DVarNode)kb.GetNamedObject("Cover")).GetValue().AsString());
        Assert.False(kb.GetNamedObject("Cover").Ignore);
    }

    [Fact]
    public void Job4_GoalsEvaluateTrueFalsePartlyMissingForcedAndIgnored()
    {
        var kb = BuildKb();
        var habitat = kb.GetNamedObject("Habitat");

        // Canopy 60 and Slope 10 sit at the true ends of their curves, and conifer matches the
        // TRUE case.
        SetData(kb, "60", "10", "\"conifer\"");
        kb.EvaluateAll();
        Assert.Equal((1.0, 1.0, 1.0), (habitat.Value, Goal(kb, "Forage"), Goal(kb, "Overall")));

        // Canopy 10 lies below the first curve point, Slope 40 is at the false end, and meadow
        // picks FALSE.
        SetData(kb, "10", "40", "\"meadow\"");
        Assert.Equal((-1.0, -1.0), (Goal(kb, "Habitat"), Goal(kb, "Forage")));

        SetData(kb, "50", "10", "\"conifer\"");
        Assert.Equal(0.6875, Goal(kb, "Habitat"), 10);      // min .5 + (mean .75 - .5) * (.5 + 1) / 2
        Assert.Equal(0, habitat.DataDissatisfaction());

        // This is an AND of 1 and 0: min 0 + (mean 0.5 - 0) * (0 + 1) / 2 = 0.25. One of the two
        // curves lacks data, so dissatisfaction is 0.5.
        SetData(kb, "60", "null", "null");
        Assert.Equal(0.25, Goal(kb, "Habitat"), 10);        // the slope curve is undetermined
        Assert.Equal(0.5, habitat.DataDissatisfaction());
        // With no Cover, no case matches: Forage is 0 and all of its data is missing.
        Assert.Equal(0, Goal(kb, "Forage"));
        Assert.Equal(1, kb.GetNamedObject("Forage").DataDissatisfaction());

        SetData(kb, "50", "40", "\"conifer\"");
        kb.GetNamedObject("Slope").Ignore = true;            // the slope curve drops out of the AND
        // Only the canopy curve's 0.5 is left.
        Assert.Equal(0.5, Goal(kb, "Habitat"), 10);
        habitat.ForceValue(-1);
        Assert.Equal(0, Goal(kb, "Overall"));                // mean of -1 and 1
        // An ignored goal leaves the group, so Overall is Forage's 1 alone.
        habitat.Ignore = true;
        Assert.Equal(1, Goal(kb, "Overall"));
        // ClearValue drops the forced -1. Habitat itself still evaluates to 0.5 while it is
        // ignored.
        habitat.ClearValue();
        Assert.False(habitat.Forced(out _));
        Assert.Equal(0.5, Goal(kb, "Habitat"), 10);
    }

    [Fact]
    public void Job5_ResultsAreExportedAsJsonXmlCsvTsvAndTabText()
    {
        var kb = BuildKb();
        SetData(kb, "60", "10", "\"conifer\"");
        var options = new List<NW_JsonOutputOptions> { NW_JsonOutputOptions.joIncludeData, NW_JsonOutputOptions.joIncludeGoals };

        var compact = kb.ExportValuesToJSON(options);
        Assert.DoesNotContain("\n", compact);
        var results = JsonDocument.Parse(compact).RootElement.GetProperty("results");
        Assert.Contains(results.EnumerateArray(), r => r.GetProperty("name").GetString() == "Habitat" && r.GetProperty("value").GetDouble() == 1);
        var data = JsonDocument.Parse(compact).RootElement.GetProperty("data");
        Assert.Contains(data.EnumerateArray(), r => r.GetProperty("name").GetString() == "Cover" && r.GetProperty("value").GetString() == "conifer");
        options.Add(NW_JsonOutputOptions.joPrettyOutput);
        Assert.Contains("\n", kb.ExportValuesToJSON(options));

        Assert.Contains("<name>Habitat</name>", kb.CurrentDataAsXml(""));

        var csv = kb.CurrentDataAsCSV("").Split(Environment.NewLine);
        // Columns of each topic row: name, hint, type, value, then 0 or 1 for forced and for
        // ignored.
        Assert.Equal("name,hint,type,value,forced,ignored", csv[0]);
        Assert.Contains("Habitat,,dependency network,1,0,0", csv);
        Assert.Equal(7, csv.Length);
        Assert.Contains("Cover\t\tdata\tconifer\t0\t0", kb.CurrentDataAsTSV("").Split(Environment.NewLine));

        var fn = Path.GetTempFileName();
        kb.ExportValuesToTabText(fn);
        var lines = File.ReadAllLines(fn);
        File.Delete(fn);
        Assert.StartsWith("Name\tHint\tValue\tData Needs%", lines[0]);
        // Forage is the first row after the header.
        Assert.Equal("Forage\t\t1\t100", lines[1]);
        Assert.Contains("Canopy\t\t60", lines);
    }

    [Fact]
    public void Job6_AntecedentsReachDownToTheData()
    {
        var kb = BuildKb();
        // Collection runs from the group through both goals down to the variables; CanopyShare is
        // left out because no goal uses it.
        var list = new DBossNodeList();
        ((DBossNode)kb.GetNamedObject("Overall")).CollectAntecedents(list);

        Assert.Equal(new[] { "Canopy", "Cover", "Forage", "Habitat", "Slope" }, list.Select(t => t.GetName()).OrderBy(n => n));
    }

    [Fact]
    public void LoadFailsCleanlyOnABadHeaderOrANewerVersion()
    {
        // 100 zero bytes give no valid header.
        var bad = new MemoryStream(new byte[100]);
        Assert.Throws<NetWeaverStreamReadException>(() => new DKnowledgeBase().LoadKbFromStream(bad, "x.nw2"));

        // A real saved stream with one byte changed, so the header passes and only the version is
        // wrong.
        Stream raw = new MemoryStream();
        BuildKb().WriteBin(ref raw);
        var bytes = ((MemoryStream)raw).ToArray();
        bytes[66] = 9;                                        // format version after the 66-byte header
        Assert.Throws<NetWeaverStreamReadException>(() => new DKnowledgeBase().LoadKbFromStream(new MemoryStream(bytes), "x.nw2"));
    }
}
