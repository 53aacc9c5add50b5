/*
 * Checks the text script (.nw) form of a knowledge base. DLegacyStream wraps a StringWriter for
 * Write and a string for Read. The tests compare a script-loaded base with the code-built one, run
 * write-read-write round trips, convert scripts on to the zlib .nw2 form, and check the line
 * numbers reported for malformed scripts.
 */
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using NetWeaver2.Engine;
using Xunit;

namespace JalveLiaTests;

public class LegacyScriptTests
{
    private static string WriteNw(DKnowledgeBase kb)
    {
        var text = new StringWriter();
        kb.Write(new DLegacyStream(text));
        return text.ToString();
    }

    private static DKnowledgeBase ReadNw(string text)
    {
        var kb = new DKnowledgeBase();
        kb.Read(new DLegacyStream(text));
        return kb;
    }

    /// <summary>
    /// Header lines are dropped before two scripts are compared, so only the model text has to
    /// match.
    /// </summary>
    private static string WithoutHeader(string nw) => string.Join("\n", nw.Split('\n').Where(l => !l.StartsWith("(header")));

    [Fact]
    public void Job1_ANwScriptLoadsEveryTopicAndEvaluatesLikeTheKbBuiltInCode()
    {
        var kb = KnowledgeBaseTests.BuildKb();
        ((DBossNode)kb.GetNamedObject("Canopy")).SetDoc("definition", "Definition", "Share of sky hidden by crowns", "", null);
        // A note added after the written script becomes the first document of the knowledge base
        // itself.
        var loaded = ReadNw(WriteNw(kb) + "(note \"About\" \"A small habitat model\")\n");

        Assert.Equal("Habitat model", loaded.GetName());
        Assert.Equal((1, 2, 1, 3), (loaded.GroupCount(), loaded.GoalCount(), loaded.CalcCount(), loaded.VarCount()));
        Assert.Equal("Share of sky hidden by crowns", ((DBossNode)loaded.GetNamedObject("Canopy")).GetDoc(0).Translated.Text);
        Assert.Equal("A small habitat model", loaded.GetDoc(0).Translated.Text);
        // Three data sets: all inputs true, meadow for a FALSE Forage, and Slope and Cover
        // missing.
        foreach (var data in new[] { ("60", "10", "\"conifer\""), ("50", "10", "\"meadow\""), ("30", "null", "null") })
        {
            KnowledgeBaseTests.SetData(kb, data.Item1, data.Item2, data.Item3);
            KnowledgeBaseTests.SetData(loaded, data.Item1, data.Item2, data.Item3);
            foreach (var name in new[] { "Habitat", "Forage", "Overall", "CanopyShare" })
                Assert.Equal(kb.GetNamedObject(name).Evaluate(), loaded.GetNamedObject(name).Evaluate());
        }
    }

    [Fact]
    public void Job2_ASavedNwScriptReadsBackUnchanged()
    {
        var kb = KnowledgeBaseTests.BuildKb();
        // The ignore flag, weight and choice list make the round trip cover more than the bare
        // networks.
        kb.GetNamedObject("Slope").ConditionalIgnore = true;
        kb.GetNamedObject("Forage").Weight = 3;
        ((DVarNode)kb.GetNamedObject("Cover")).AddChoice(new DChoiceItem("conifer", "", "", false, NW_ArgumentOperators.EQ, false));
        var nw = WriteNw(kb);

        Assert.Equal(WithoutHeader(nw), WithoutHeader(WriteNw(ReadNw(nw))));
    }

    [Fact]
    public void Job3_ANwScriptConvertsToNw2AsTheAddInDoes()
    {
        // Script to knowledge base, then to zlib .nw2 through SaveZipped, then loaded through an
        // inflater as the add-in does.
        var fromNw = ReadNw(WriteNw(KnowledgeBaseTests.BuildKb()));

        var kb = new DKnowledgeBase();
        kb.LoadKbFromStream(new InflaterInputStream(KnowledgeBaseTests.SaveZipped(fromNw)), "converted.nw2");
        KnowledgeBaseTests.SetData(kb, "50", "10", "\"conifer\"");

        Assert.Equal(0.6875, kb.GetNamedObject("Habitat").Evaluate(), 10);
        Assert.Equal(1, kb.GetNamedObject("Forage").Evaluate());
    }

    [Theory]
    [InlineData("(header 5 0 \"x\" \"y\" 2020 1 1 0 0)\n(goal \"G\"\n  (and (const 1))", "line 3")]
    [InlineData("(header 5 0 \"x\" \"y\" 2020 1 1 0 0)\n(goal \"G\"))", "line 2")]
    [InlineData("(header 5 0 \"x\" \"y\" 2020 1 1 0 0)\n\n(goal \"G\" (frobnicate 1))", "line 3")]
    public void AMalformedScriptFailsWithItsLineNumber(string script, string where)
    {
        var e = Assert.Throws<FormatException>(() => ReadNw(script));
        Assert.Contains(where, e.Message);
    }
}
