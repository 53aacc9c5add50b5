/*
 * Tests for TNwRuntimeModule, the runtime that presents a NetWeaver knowledge base as sections of
 * pages, scripts and template tags. BuildModule wraps the KB from KnowledgeBaseTests.BuildKb in a
 * module and adds a summary section on Habitat. The tests then save and load the module and its
 * sessions, post interview forms, run script commands, and expand page tags. Text and image tags
 * are loaded from hand-built streams, and one test posts a finished session to a local HTTP
 * listener. Some state is shared by the process: the running session file under
 * LocalApplicationData, CultureInfo.CurrentCulture, and NWEng_ActionController.ActiveController.
 * Tests therefore delete the session file or restore these values themselves.
 */
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using JalveLia.RuntimeDatabase;
using NetWeaver2.Engine;
using NWEng_dotNET_core.JalveLia.Stream;
using Xunit;

namespace JalveLiaTests;

public class RuntimeModuleTests
{
    // A module over the habitat KB: a summary of Habitat, and the data section the module puts before it.
    private static (TNwRuntimeModule, TNwRuntimeSummarySection) BuildModule()
    {
        // Each call builds a new KB and a new module, so tests share no module state.
        var module = new TNwRuntimeModule(KnowledgeBaseTests.BuildKb());
        var summary = new TNwRuntimeSummarySection(module);
        summary.propTitle.AsWideString = "Results";
        summary.NewItem().propTopic.AsTopic = module.itsKB.GetNamedObject("Habitat");
        // After the summary is set at index 0, the data section is found at index 0 and the
        // summary at index 1. Later tests rely on that order.
        module.SetSection(0, summary);
        return (module, summary);
    }

    // The module keeps its running session in the user's local app data, under its project guid.
    private static void DeleteRunningSession(TNwRuntimeModule module) =>
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetWeaverRuntime", module.propProjectGuid.AsWideString));

    /// <summary>
    /// The names are sorted so the assertions do not depend on the order of the section's items.
    /// </summary>
    private static string[] TopicNames(TNwRuntimeSection section) =>
        section.Items.Select(i => i.propTopic.AsTopic.GetName()).OrderBy(n => n).ToArray();

    // Text tags as a module file holds them: their count, each one's name, hint and text; then no language overrides.
    private static void LoadTextTags(TLannenoTagDatabase tags, params (string Name, string Text)[] entries)
    {
        // WriteInt and WriteString come from the JalveLia.Stream extensions and write in the
        // format LoadFromStream reads.
        var ms = new MemoryStream();
        ms.WriteInt(entries.Length);
        foreach (var (name, text) in entries)
        {
            ms.WriteString(name);
            // Each hint is written as an empty string.
            ms.WriteString("");
            ms.WriteString(text);
        }
        // The closing 0 is the count of language overrides.
        ms.WriteInt(0);
        // The stream is rewound so LoadFromStream reads from its first byte.
        ms.Position = 0;
        tags.LoadFromStream(ms);
    }

    [Fact]
    public void SaveToFileAndLoadFromFileKeepTheKbPropertiesAndSections()
    {
        var (module, _) = BuildModule();
        // This is checked before the welcome section is inserted, when section 0 is still the data
        // section.
        Assert.Equal(new[] { "Canopy", "Slope" }, TopicNames(module.GetSection(0)));
        module.propAuthor.AsWideString = "A. Author";
        module.propIntermediatesDisplayLevel.AsInteger = 2;
        module.propShowPrivateDocs.AsBoolean = true;
        var welcome = new TNwRuntimeMsgSection(module);
        welcome.propTitle.AsWideString = "Welcome";
        ((TNwRuntimeMessageItem)welcome.NewItem()).propContent.AsWideString = "WELCOME_TEXT";
        // Setting the welcome section at index 0 moves the data and summary sections up one place.
        module.SetSection(0, welcome);

        var fn = Path.GetTempFileName();
        module.SaveToFile(fn);
        // This constructor reads the module back from the file written by SaveToFile.
        var loaded = new TNwRuntimeModule(fn);
        File.Delete(fn);

        // A module just read from its file is not marked dirty.
        Assert.False(loaded.dirty);
        Assert.Equal("Habitat model", loaded.itsKB.GetName());
        Assert.Equal(3, loaded.itsKB.VarCount());
        Assert.Equal(("A. Author", 2, true), (loaded.propAuthor.AsWideString, loaded.propIntermediatesDisplayLevel.AsInteger, loaded.propShowPrivateDocs.AsBoolean));
        Assert.Equal(module.propProjectGuid.AsWideString, loaded.propProjectGuid.AsWideString);
        // The loaded module has three sections: the welcome section, the data section and the
        // summary.
        Assert.Equal(3, loaded.SectionCount());
        var message = Assert.IsType<TNwRuntimeMessageItem>(Assert.IsType<TNwRuntimeMsgSection>(loaded.GetSection(0)).Items.Single());
        Assert.Equal(("Welcome", "WELCOME_TEXT"), (loaded.GetSection(0).propTitle.AsWideString, message.propContent.AsWideString));
        Assert.Equal(new[] { "Canopy", "Slope" }, TopicNames(Assert.IsType<TNwRuntimeDataSection>(loaded.GetSection(1))));
        // GetSection also accepts a section title and finds the summary by "Results".
        var summary = Assert.IsType<TNwRuntimeSummarySection>(loaded.GetSection("Results"));
        // Assert.Same shows that the summary's topic was resolved to the loaded KB's own Habitat
        // object, not to a copy.
        Assert.Same(loaded.itsKB.GetNamedObject("Habitat"), summary.Items[0].propTopic.AsTopic);
    }

    [Fact]
    public void SessionAnswersAreEvaluatedSavedAndRestored()
    {
        var (module, _) = BuildModule();
        var moduleFn = Path.GetTempFileName();
        module.SaveToFile(moduleFn);

        var data = module.GetSection(0);
        // The data section is made current so that the form post below applies to its items.
        module.MakeCurrent(data);
        // action_all "ok" submits every topic at once. Each topic's answer and ignore flag are
        // keyed by its ID, unlike the single-topic posts later that use a bare topic_choice.
        var form = new SortedDictionary<string, object> { ["action"] = "", ["action_all"] = "ok", ["_cmd"] = "" };
        foreach (var item in data.Items)
        {
            var topic = item.propTopic.AsTopic;
            // Canopy gets 50 and Slope gets 10. With these answers Habitat evaluates to 0.6875.
            form["topic_choice_" + topic.ID] = topic.GetName() == "Canopy" ? "50" : "10";
            form["topic_ignore_" + topic.ID] = "0";
        }
        Assert.True(module.ProcessFormPost(form));
        Assert.Equal(0.6875, module.itsKB.GetNamedObject("Habitat").Evaluate(), 10);

        var sessionFn = Path.GetTempFileName();
        module.SaveSessionToFile(sessionFn);
        var restored = new TNwRuntimeModule(moduleFn);
        // Before the session is loaded, the rebuilt module has no answer for Canopy.
        Assert.False(restored.itsKB.GetNamedObject("Canopy").HasData());
        restored.LoadSessionFromFile(sessionFn);
        File.Delete(moduleFn);
        File.Delete(sessionFn);
        DeleteRunningSession(module);

        // The restored answer reads back as the float 50.
        Assert.Equal(50, ((DVarNode)restored.itsKB.GetNamedObject("Canopy")).GetValue().AsFloat());
        Assert.Equal(0.6875, restored.itsKB.GetNamedObject("Habitat").Evaluate(), 10);
    }

    [Fact]
    public void ASavedSessionKeepsTheScriptsVariables()
    {
        var (module, _) = BuildModule();
        // The script math(+,3) assigns 3 to the session variable score.
        module.RunScript("score = math(+,3)");
        var sessionFn = Path.GetTempFileName();
        module.SaveSessionToFile(sessionFn);
        // The variables are cleared, so the assertion can only pass if the saved session restores
        // score.
        module.ClearSessionVariables();
        module.LoadSessionFromFile(sessionFn);
        File.Delete(sessionFn);
        DeleteRunningSession(module);

        Assert.Equal(3, module.GetSessionVariableAsFloat("score"));
    }

    [Fact]
    public void ATickedIgnoreBoxIgnoresItsTopic()
    {
        var (module, _) = BuildModule();
        var slope = module.itsKB.GetNamedObject("Slope");
        module.MoveToTopic(slope);
        // The value that a ticked ignore box posts is read from the rendered input's value
        // attribute, rather than being assumed.
        var ticked = System.Text.RegularExpressions.Regex.Match(module.ParsePage("<$current_topic_input_ignore$>"), "value=\"([^\"]*)\"").Groups[1].Value;

        var data = module.GetSection(0);
        module.MakeCurrent(data);
        var form = new SortedDictionary<string, object> { ["action"] = "", ["action_all"] = "ok", ["_cmd"] = "" };
        foreach (var item in data.Items)
        {
            var topic = item.propTopic.AsTopic;
            form["topic_choice_" + topic.ID] = "50";
            // Only Slope gets the ticked value; every other topic posts "0".
            form["topic_ignore_" + topic.ID] = topic == slope ? ticked : "0";
        }
        module.ProcessFormPost(form);

        Assert.True(slope.Ignore);
    }

    [Fact]
    public void ACommaDecimalAnswerKeepsItsFraction()
    {
        var (module, _) = BuildModule();
        var culture = CultureInfo.CurrentCulture;
        // In en-US the comma is a group separator, so this checks that the comma is still read as
        // a decimal mark.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        module.TopicToDataItem(module.itsKB.GetNamedObject("Canopy")).TryValue("52,5");
        // The culture is restored before the assertion, so a failed assertion cannot leave en-US
        // behind.
        CultureInfo.CurrentCulture = culture;

        // The answer "52,5" is stored as 52.5, keeping its fraction.
        Assert.Equal(52.5, ((DVarNode)module.itsKB.GetNamedObject("Canopy")).GetValue().AsFloat());
    }

    [Fact]
    public void AnswersOutsideTheChoicesAndSessionsOfAnotherModuleAreRefused()
    {
        var (module, _) = BuildModule();
        var cover = (DVarNode)module.itsKB.GetNamedObject("Cover");
        // The answer is limited to the one choice "conifer".
        cover.AddChoice(new DChoiceItem("conifer", "", "", false, NW_ArgumentOperators.EQ, false));
        var item = module.TopicToDataItem(cover);
        // "desert" is not among the choices, so TryValue returns false.
        Assert.False(item.TryValue("desert"));
        // "Conifer" is accepted even though it differs in case from the stored choice "conifer".
        Assert.True(item.TryValue("Conifer") && item.Accepted);

        var sessionFn = Path.GetTempFileName();
        module.SaveSessionToFile(sessionFn);
        // The second BuildModule call creates a separate module, and it refuses the session saved
        // by the first.
        var (other, _) = BuildModule();
        other.LoadSessionFromFile(sessionFn);
        File.Delete(sessionFn);
        DeleteRunningSession(module);
        // The refused session leaves Cover with no data.
        Assert.False(other.itsKB.GetNamedObject("Cover").HasData());
    }

    [Fact]
    public void TheInterviewAsksForTheMissingDataThenShowsTheSummaryAndStepsBack()
    {
        var (module, summary) = BuildModule();
        // MoveHome makes the first data item current. Each loop pass answers that item and moves
        // on.
        module.MoveHome();
        for (int i = 0; i < 2; i++)
        {
            var topic = Assert.IsType<TNwRuntimeDataItem>(module.cItem).propTopic.AsTopic;
            // action "ok" with a bare topic_choice answers only the current item.
            var form = new SortedDictionary<string, object> { ["action"] = "ok", ["action_all"] = "", ["ok_cmd"] = "" };
            // Canopy gets 60 and Slope gets 10, which makes Habitat evaluate to 1 below.
            form["topic_choice"] = topic.GetName() == "Canopy" ? "60" : "10";
            Assert.True(module.ProcessFormPost(form));
            Assert.True(module.CanMoveNext());
            module.MoveNext();
        }

        // After the two data items, the summary is current and there is no page after it.
        Assert.Same(summary, module.cSection);
        Assert.False(module.CanMoveNext());
        Assert.Equal(1, module.itsKB.GetNamedObject("Habitat").Evaluate());
        // Stepping back from the summary lands on the last data item, Slope.
        Assert.True(module.MovePrev());
        Assert.Equal("Slope", module.cItem.propTopic.AsTopic.GetName());
    }

    [Fact]
    public void ScriptActionsTakeTheirParametersAndAssignTheirResult()
    {
        var (module, summary) = BuildModule();
        // SetData fills the KB's inputs in order; the third input is set to the quoted string
        // "conifer".
        KnowledgeBaseTests.SetData(module.itsKB, "50", "10", "\"conifer\"");
        // The text tag "leave" holds a script. It is attached as the summary's close script on the
        // next line.
        LoadTextTags(module.textTags, ("leave", "left = math(+,1)"));
        summary.propOnCloseScript.AsWideString = "leave";
        // Canopy is made current so that GotoPrevPage returns to it and OpenTopicDoc then acts on
        // it.
        module.MoveToTopic(module.itsKB.GetNamedObject("Canopy"));

        // TopicValue(Habitat) is assigned to score, and then GotoPage(Results) moves to the
        // summary by its title.
        module.RunScript("score = TopicValue(Habitat)" + Environment.NewLine + "GotoPage(Results)");

        Assert.Equal(0.6875, module.GetSessionVariableAsFloat("score"), 10);
        Assert.Same(summary, module.cSection);
        Assert.Equal(0, module.GetSessionVariableAsFloat("left")); // the close script runs on leaving only
        // ActiveController is static, so the test sets its host here and resets it to null right
        // after the script.
        var host = new DocsHost();
        NWEng_ActionController.ActiveController = host;
        module.RunScript("GotoPrevPage" + Environment.NewLine + "OpenTopicDoc");
        NWEng_ActionController.ActiveController = null;
        Assert.Same(module.GetSection(0), module.cSection);
        Assert.Same(module.itsKB.GetNamedObject("Canopy"), host.Owner);
        // Leaving the summary ran the close script "leave", which set left to 1.
        Assert.Equal(1, module.GetSessionVariableAsFloat("left"));
    }

    /// <summary>
    /// The host records the topic passed to OpenDocs and does nothing when a table monitor is
    /// closed.
    /// </summary>
    private class DocsHost : NWEng_ActionController
    {
        public DDocumentObject Owner;
        public override void CloseDbTableMonitor(TDbTableInfo aTable) { }
        public override void OpenDocs(DDocumentObject owner, string docKey, string anchor, int flags) => Owner = owner;
    }

    [Fact]
    public void SummaryAndReportTextShowTheTopicValuesAndTheirData()
    {
        var (module, summary) = BuildModule();
        // The report section is placed at index 2, after the data section and the summary.
        var report = new TNwRuntimeReportBuilderSection(module, null);
        report.NewItem().propTopic.AsTopic = module.itsKB.GetNamedObject("Habitat");
        module.SetSection(2, report);
        // Only Canopy gets a value (60); the other two inputs are null.
        KnowledgeBaseTests.SetData(module.itsKB, "60", "null", "null");

        // With one of its two inputs answered, Habitat shows 0.25 and 50% data.
        Assert.Contains("<tr><td>Habitat</td><td>0.25</td><td>50%</td></tr>", summary.BuildContent());
        var text = report.BuildContent();
        Assert.Contains("<h2>Habitat: 0.25 (50% data)</h2>", text);
        Assert.Contains("<li>Canopy: 60</li>", text);
        // Slope has no data, so it shows an empty value after its name.
        Assert.Contains("<li>Slope: </li>", text);
    }

    [Fact]
    public void ATopicRemovedFromTheKbLeavesTheSectionsThatShowedIt()
    {
        var (module, summary) = BuildModule();
        // The summary now shows both Habitat and Forage.
        summary.NewItem().propTopic.AsTopic = module.itsKB.GetNamedObject("Forage");
        module.itsKB.RemoveTopic(module.itsKB.GetNamedObject("Habitat"));

        // HandleKbChanges(true) returns true once the removed topic is found in the sections.
        Assert.True(module.HandleKbChanges(true));
        Assert.Equal("Forage", summary.Items.Single().propTopic.AsTopic.GetName());
        // The data section is rebuilt from the remaining summary topic and now lists only Cover.
        Assert.Equal(new[] { "Cover" }, TopicNames(module.GetSection(0)));
    }

    [Fact]
    public void ThePageTemplateTagsExpandToTheCurrentTopicAndTheKb()
    {
        var (module, _) = BuildModule();
        KnowledgeBaseTests.SetData(module.itsKB, "60", "null", "null");
        // The "page" tag holds the page template. current_topic_input_list_item is the template
        // used for each item in a section's input list.
        LoadTextTags(module.textTags, ("page", "<$current_topic_name$>=<$current_topic_value format=%.0f factor=2 style=plain$> in <$kb_name$>"),
            ("current_topic_input_list_item", "<$current_topic_name$>"));
        // The data section's pages are rendered through the text tag "page".
        module.GetSection(0).propPageTemplate.AsWideString = "page";
        module.MoveToTopic(module.itsKB.GetNamedObject("Slope"));
        module.RunScript("OpenTopicHyperlink"); // the next page's tags show that page's topic
        module.MoveToTopic(module.itsKB.GetNamedObject("Canopy"));

        // Canopy's value of 60 is multiplied by factor 2 and printed with %.0f, giving 120. The
        // newline comes from how that tag expands.
        Assert.Equal("Canopy=120" + Environment.NewLine + " in Habitat model", module.CurrentPage());
        var nl = Environment.NewLine; // attributes left out read as empty
        // Canopy's 60 matches no case, so the else text "other" is used. The input list prints
        // each item's name followed by a newline.
        Assert.Equal("60" + nl + "|other|Canopy" + nl + "Slope" + nl,
            module.ParsePage("<$current_topic_value$>|<$topic_value_case topic_name=Canopy case1=70 result1=seventy else=other$>|<$current_section_input_list$>"));
        Assert.Contains("goalbar|fuzzystoplight|0.25|", module.ParsePage("<$topic_bar topic_name=Habitat$>"));
        // Parsing tags does not change the current item.
        Assert.Equal("Canopy", module.cItem.propTopic.AsTopic.GetName());
        module.IncFontSize();
        module.DecFontSize();
        // One increase and one decrease bring the font size back, and it reads as 80 percent.
        Assert.Equal("80", module.ParsePage("<$session_font_size_percent$>"));
    }

    [Fact]
    public void ACustomTopicBarIsFilledWithItsColour()
    {
        var (module, _) = BuildModule();
        // Canopy is 50 and Slope is 10. The third input stays null.
        KnowledgeBaseTests.SetData(module.itsKB, "50", "10", "null");

        Assert.Contains("background: #FEFEFF;", module.ParsePage("<$topic_bar topic_name=CanopyShare style=custom$>")); // 0.5 on white..blue over 0..100
        // A color_foreground attribute replaces the computed fill colour.
        Assert.Contains("background: #00FF00;", module.ParsePage("<$topic_bar topic_name=CanopyShare style=custom color_foreground=#00FF00$>"));
        // The same override applies to Habitat as well.
        Assert.Contains("background: #00FF00;", module.ParsePage("<$topic_bar topic_name=Habitat style=custom color_foreground=#00FF00$>"));
    }

    [Fact]
    public void AnImageTagKeepsItsImageBytes()
    {
        var (module, _) = BuildModule();
        // These four bytes are stored as the image's content. The assertion only checks that they
        // come back unchanged.
        var png = new byte[] { 137, 80, 78, 71 };
        var ms = new MemoryStream();
        ms.WriteInt(1);
        // The entry starts with the tag's name "logo", followed by an empty hint and the text
        // "meta".
        ms.WriteString("logo");
        ms.WriteString("");
        ms.WriteString("meta");
        foreach (var n in new[] { -1, 0, 0, png.Length }) ms.WriteInt(n); // version 1 stream: version 0, format 0, size
        ms.Write(png);
        // The closing 0 is the count of language overrides.
        ms.WriteInt(0);
        ms.Position = 0;
        module.imageTags.LoadFromStream(ms);

        // GetImageTag returns the stored bytes as a base64 data URL with an image/png type.
        Assert.Equal("data:image/png;base64," + Convert.ToBase64String(png), module.GetImageTag("logo").AsBase64String);
    }

    [Fact]
    public void PageStatusShowsAnsweredSkippedAndCurrentPagesUntilTheSkipsAreReset()
    {
        var (module, _) = BuildModule();
        KnowledgeBaseTests.SetData(module.itsKB, "60", "null", "null");
        module.MoveToTopic(module.itsKB.GetNamedObject("Slope"));
        // A skip post on Slope marks that page as skipped.
        Assert.True(module.ProcessFormPost(new SortedDictionary<string, object> { ["action"] = "skip", ["action_all"] = "", ["skip_cmd"] = "" }));

        var data = module.GetSection(0);
        // A topic's status is read at the index of its item in the data section.
        int StatusOf(string name) => module.status[data.Items.FindIndex(i => i.propTopic.AsTopic.GetName() == name)];
        Assert.True(module.HasSkips());
        // UpdateStatus returns 2 here. It also refills module.status, which the next line reads.
        Assert.Equal(2, module.UpdateStatus());
        Assert.Equal((5, 107), (StatusOf("Canopy"), StatusOf("Slope")));
        // After ResetSkips, UpdateStatus must run again before the status array shows the change.
        module.ResetSkips();
        module.UpdateStatus();
        Assert.False(module.HasSkips());
        // Once the skip is reset, Slope's status changes from 107 to 104.
        Assert.Equal(104, StatusOf("Slope"));
    }

    [Fact]
    public void ScriptCommandsPickEachOfTheirParameters()
    {
        var (module, _) = BuildModule();
        // The two tags are the scripts that if(1,yes,no) chooses between.
        LoadTextTags(module.textTags, ("yes", "picked = math(+,1)"), ("no", "picked = math(+,2)"));
        var plots = new DataTable();
        plots.Columns.Add("cover");
        plots.Rows.Add("conifer");
        plots.Rows.Add("west");
        // This registers the plots table with the KB, so the Db script commands can find it by
        // name.
        module.itsKB.AddDbTable(null, "plots", plots);
        // A unique file name keeps runs apart. The file is written under LocalApplicationData.
        var file = "rt_vars_" + Guid.NewGuid().ToString("N") + ".ini";

        module.RunScript(string.Join(Environment.NewLine, "sum = math(+,1,2,3)", "product = math(*,2,3,4)", "difference = math(-,10,4)",
            "quotient = math(/,9,3)", "if(1,yes,no)", "text = Format(%.2f,2.5)", "MoveToDbRecord(plots,0)", "DbSetFieldValue(plots,cover,meadow)",
            "SaveSessionVariable(" + file + ",sum,product)"));
        double[] Values(params string[] names) => names.Select(module.GetSessionVariableAsFloat).ToArray();

        // The results are 1+2+3 = 6, 2·3·4 = 24, 10−4 = 6 and 9/3 = 3. if(1,...) ran the "yes"
        // tag, which set picked to 1.
        Assert.Equal(new[] { 6.0, 24, 6, 3, 1 }, Values("sum", "product", "difference", "quotient", "picked"));
        Assert.Equal("2.50", module.GetSessionVariableAsString("text"));
        // DbSetFieldValue wrote into the same DataTable object that was registered, on record 0.
        Assert.Equal("meadow", plots.Rows[0]["cover"]);
        // Pick-list values take the form recordno_value, and the current record is marked
        // SELECTED.
        Assert.Contains("<option SELECTED value=\"0_meadow\">", module.ParsePage("<$db_pickrecord table=plots field=cover$>"));
        // The $table_recordno_choice placeholder in ok_cmd takes the posted "1_west", which moves
        // the table to record 1.
        module.ProcessFormPost(new SortedDictionary<string, object>
            { ["action"] = "ok", ["action_all"] = "", ["ok_cmd"] = "MoveToDbRecord(plots,$table_recordno_choice)", ["table_recordno_choice"] = "1_west" });
        module.RunScript("got = DbGetFieldValue(plots,cover)");
        Assert.Equal("west", module.GetSessionVariableAsString("got"));
        module.ClearSessionVariables();
        // Only the named variables sum and product are loaded back.
        module.RunScript("LoadSessionVariable(" + file + ",sum,product)");
        Assert.Equal(new[] { 6.0, 24 }, Values("sum", "product"));
        module.RunScript("_pin = math(+,7)" + Environment.NewLine + "SaveSessionVariable(" + file + ")"); // all but the private ones
        var saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), file);
        var text = File.ReadAllText(saved);
        module.ClearSessionVariables();
        module.RunScript("LoadSessionVariable(" + file + ")"); // every variable of the file
        File.Delete(saved);
        Assert.Equal(new[] { 6.0, 24 }, Values("sum", "product"));
        // The file stores variables as name=value lines.
        Assert.Contains("sum=6", text);
        Assert.DoesNotContain("_pin", text);
        // GotoPage counts as a navigation action; CopyDbTable does not.
        Assert.True(module.IsScriptActionNavigationAction("GotoPage(Results)"));
        Assert.False(module.IsScriptActionNavigationAction("CopyDbTable(a,b)"));

        // ShellExecute starts a file found beside the module file; one that is nowhere is not handed on (Process.Start would throw)
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Pointing filename into the temp folder makes ShellExecute look there for relative names.
        module.filename = Path.Combine(dir, "habitat.nwr");
        File.WriteAllText(module.filename, "");
        var script = Path.Combine(dir, "started.sh");
        File.WriteAllText(script, "#!/bin/sh\necho started > \"$(dirname \"$0\")/started.txt\"\n");
        // Without the execute bit, the shell script could not be started on Unix.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        module.RunScript("ShellExecute(open,started.sh,,,1)" + Environment.NewLine + "ShellExecute(open,missing.sh,,,1)");
        var started = Path.Combine(dir, "started.txt");
        // The script runs in the background, so the test polls up to 100 × 50 ms, about 5 seconds,
        // for its output.
        for (var i = 0; i < 100 && !File.Exists(started); i++) Thread.Sleep(50);
        Assert.True(File.Exists(started));
        // and one named by its full path, in a folder of its own
        var elsewhere = Directory.CreateTempSubdirectory().FullName;
        // The script is moved out of the module's folder, so only its full path can find it.
        File.Move(script, Path.Combine(elsewhere, "started.sh"));
        module.RunScript("ShellExecute(open," + Path.Combine(elsewhere, "started.sh") + ",,,1)");
        started = Path.Combine(elsewhere, "started.txt");
        for (var i = 0; i < 100 && !File.Exists(started); i++) Thread.Sleep(50);
        Assert.True(File.Exists(started));
        Directory.Delete(dir, true);
        Directory.Delete(elsewhere, true);
    }

    [Fact]
    public void AFinishedInterviewIsPhonedHomeToTheModulesUrlAndReopensOnItsLastPage()
    {
        var (module, _) = BuildModule();
        module.propPhoneHomeAction.AsInteger = 2; // always
        var moduleFn = Path.GetTempFileName();
        module.SaveToFile(moduleFn);
        var loaded = new TNwRuntimeModule(moduleFn); // a module read from its file keeps a running session
        // Binding port 0 gets a free port from the OS. The probe is stopped so the HTTP listener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The background task waits for one request, replies "success", and parses the posted body
        // as form fields.
        var posted = Task.Run(() =>
        {
            var context = listener.GetContext();
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            context.Response.OutputStream.Write("success"u8);
            context.Response.Close();
            return System.Web.HttpUtility.ParseQueryString(body);
        });
        loaded.propPhoneHomeUrl.AsWideString = $"http://127.0.0.1:{port}";
        loaded.MoveHome();
        for (int i = 0; i < 2; i++)
        {
            var answer = loaded.cItem.propTopic.AsTopic.GetName() == "Canopy" ? "60" : "10";
            loaded.ProcessFormPost(new SortedDictionary<string, object> { ["action"] = "ok", ["action_all"] = "", ["ok_cmd"] = "", ["topic_choice"] = answer });
            loaded.MoveNext();
        }

        // By this point both data pages are answered and the summary is current, so the interview
        // counts as finished.
        loaded.MaybePhoneHome();
        // The test waits up to 10 seconds for the post to arrive.
        Assert.True(posted.Wait(TimeSpan.FromSeconds(10)));
        var sessionFn = Path.GetTempFileName();
        loaded.SaveSessionToFile(sessionFn);
        var reopened = new TNwRuntimeModule(moduleFn);
        // The reopened module is rebuilt from the saved module file and the saved session.
        reopened.LoadSessionFromFile(sessionFn);
        File.Delete(moduleFn);
        File.Delete(sessionFn);
        DeleteRunningSession(loaded);
        // The posted SESSION field holds the session text, including the project guid and a
        // section for each answered topic.
        var session = posted.Result["SESSION"];
        Assert.Equal(loaded.propProjectGuid.AsWideString, posted.Result["PROJECT_GUID"]);
        Assert.Contains("project_guid=" + loaded.propProjectGuid.AsWideString, session);
        Assert.Contains("[Canopy]", session);
        // Cover was never answered, so it has no section in the posted session.
        Assert.DoesNotContain("[Cover]", session);
        Assert.Contains("value , 60", loaded.GetDebugData());
        // The restored session puts the reopened module back on the summary page.
        Assert.IsType<TNwRuntimeSummarySection>(reopened.cSection);
        reopened.RunScript("GotoPrevPage"); // its history walks back through the data pages
        Assert.Equal("Slope", reopened.cItem.propTopic.AsTopic.GetName());
    }
}
