using NetWeaver2.Engine;
using Xunit;

namespace JalveLiaTests;

public class RuntimeModuleTests
{
    // A module over the habitat KB: a summary of Habitat, and the data section the module puts before it.
    private static (TNwRuntimeModule, TNwRuntimeSummarySection) BuildModule()
    {
        var module = new TNwRuntimeModule(KnowledgeBaseTests.BuildKb());
        var summary = new TNwRuntimeSummarySection(module);
        summary.propTitle.AsWideString = "Results";
        summary.NewItem().propTopic.AsTopic = module.itsKB.GetNamedObject("Habitat");
        module.SetSection(0, summary);
        return (module, summary);
    }

    // The module keeps its running session in the user's local app data, under its project guid.
    private static void DeleteRunningSession(TNwRuntimeModule module) =>
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetWeaverRuntime", module.propProjectGuid.AsWideString));

    private static string[] TopicNames(TNwRuntimeSection section) =>
        section.Items.Select(i => i.propTopic.AsTopic.GetName()).OrderBy(n => n).ToArray();

    [Fact]
    public void SaveToFileAndLoadFromFileKeepTheKbPropertiesAndSections()
    {
        var (module, _) = BuildModule();
        Assert.Equal(new[] { "Canopy", "Slope" }, TopicNames(module.GetSection(0)));
        module.propAuthor.AsWideString = "A. Author";
        module.propIntermediatesDisplayLevel.AsInteger = 2;
        module.propShowPrivateDocs.AsBoolean = true;
        var welcome = new TNwRuntimeMsgSection(module);
        welcome.propTitle.AsWideString = "Welcome";
        ((TNwRuntimeMessageItem)welcome.NewItem()).propContent.AsWideString = "WELCOME_TEXT";
        module.SetSection(0, welcome);

        var fn = Path.GetTempFileName();
        module.SaveToFile(fn);
        var loaded = new TNwRuntimeModule(fn);
        File.Delete(fn);

        Assert.False(loaded.dirty);
        Assert.Equal("Habitat model", loaded.itsKB.GetName());
        Assert.Equal(3, loaded.itsKB.VarCount());
        Assert.Equal(("A. Author", 2, true), (loaded.propAuthor.AsWideString, loaded.propIntermediatesDisplayLevel.AsInteger, loaded.propShowPrivateDocs.AsBoolean));
        Assert.Equal(module.propProjectGuid.AsWideString, loaded.propProjectGuid.AsWideString);
        Assert.Equal(3, loaded.SectionCount());
        var message = Assert.IsType<TNwRuntimeMessageItem>(Assert.IsType<TNwRuntimeMsgSection>(loaded.GetSection(0)).Items.Single());
        Assert.Equal(("Welcome", "WELCOME_TEXT"), (loaded.GetSection(0).propTitle.AsWideString, message.propContent.AsWideString));
        Assert.Equal(new[] { "Canopy", "Slope" }, TopicNames(Assert.IsType<TNwRuntimeDataSection>(loaded.GetSection(1))));
        var summary = Assert.IsType<TNwRuntimeSummarySection>(loaded.GetSection("Results"));
        Assert.Same(loaded.itsKB.GetNamedObject("Habitat"), summary.Items[0].propTopic.AsTopic);
    }

    [Fact]
    public void SessionAnswersAreEvaluatedSavedAndRestored()
    {
        var (module, _) = BuildModule();
        var moduleFn = Path.GetTempFileName();
        module.SaveToFile(moduleFn);

        var data = module.GetSection(0);
        module.MakeCurrent(data);
        var form = new SortedDictionary<string, object> { ["action"] = "", ["action_all"] = "ok", ["_cmd"] = "" };
        foreach (var item in data.Items)
        {
            var topic = item.propTopic.AsTopic;
            form["topic_choice_" + topic.ID] = topic.GetName() == "Canopy" ? "50" : "10";
            form["topic_ignore_" + topic.ID] = "0";
        }
        Assert.True(module.ProcessFormPost(form));
        Assert.Equal(0.6875, module.itsKB.GetNamedObject("Habitat").Evaluate(), 10);

        var sessionFn = Path.GetTempFileName();
        module.SaveSessionToFile(sessionFn);
        var restored = new TNwRuntimeModule(moduleFn);
        Assert.False(restored.itsKB.GetNamedObject("Canopy").HasData());
        restored.LoadSessionFromFile(sessionFn);
        File.Delete(moduleFn);
        File.Delete(sessionFn);
        DeleteRunningSession(module);

        Assert.Equal(50, ((DVarNode)restored.itsKB.GetNamedObject("Canopy")).GetValue().AsFloat());
        Assert.Equal(0.6875, restored.itsKB.GetNamedObject("Habitat").Evaluate(), 10);
    }

    [Fact]
    public void AnswersOutsideTheChoicesAndSessionsOfAnotherModuleAreRefused()
    {
        var (module, _) = BuildModule();
        var cover = (DVarNode)module.itsKB.GetNamedObject("Cover");
        cover.AddChoice(new DChoiceItem("conifer", "", "", false, NW_ArgumentOperators.EQ, false));
        var item = module.TopicToDataItem(cover);
        Assert.False(item.TryValue("desert"));
        Assert.True(item.TryValue("Conifer") && item.Accepted);

        var sessionFn = Path.GetTempFileName();
        module.SaveSessionToFile(sessionFn);
        var (other, _) = BuildModule();
        other.LoadSessionFromFile(sessionFn);
        File.Delete(sessionFn);
        DeleteRunningSession(module);
        Assert.False(other.itsKB.GetNamedObject("Cover").HasData());
    }

    [Fact]
    public void TheInterviewAsksForTheMissingDataThenShowsTheSummaryAndStepsBack()
    {
        var (module, summary) = BuildModule();
        module.MoveHome();
        for (int i = 0; i < 2; i++)
        {
            var topic = Assert.IsType<TNwRuntimeDataItem>(module.cItem).propTopic.AsTopic;
            var form = new SortedDictionary<string, object> { ["action"] = "ok", ["action_all"] = "", ["ok_cmd"] = "" };
            form["topic_choice"] = topic.GetName() == "Canopy" ? "60" : "10";
            Assert.True(module.ProcessFormPost(form));
            module.MoveNext();
        }

        Assert.Same(summary, module.cSection);
        Assert.Equal(1, module.itsKB.GetNamedObject("Habitat").Evaluate());
        Assert.True(module.MovePrev());
        Assert.Equal("Slope", module.cItem.propTopic.AsTopic.GetName());
    }

    [Fact]
    public void ScriptActionsTakeTheirParametersAndAssignTheirResult()
    {
        var (module, summary) = BuildModule();
        KnowledgeBaseTests.SetData(module.itsKB, "50", "10", "\"conifer\"");

        module.RunScript("score = TopicValue(Habitat)" + Environment.NewLine + "GotoPage(Results)");

        Assert.Equal(0.6875, module.GetSessionVariableAsFloat("score"), 10);
        Assert.Same(summary, module.cSection);
    }

    [Fact]
    public void SummaryAndReportTextShowTheTopicValuesAndTheirData()
    {
        var (module, summary) = BuildModule();
        var report = new TNwRuntimeReportBuilderSection(module, null);
        report.NewItem().propTopic.AsTopic = module.itsKB.GetNamedObject("Habitat");
        module.SetSection(2, report);
        KnowledgeBaseTests.SetData(module.itsKB, "60", "null", "null");

        Assert.Contains("<tr><td>Habitat</td><td>0.25</td><td>50%</td></tr>", summary.BuildContent());
        var text = report.BuildContent();
        Assert.Contains("<h2>Habitat: 0.25 (50% data)</h2>", text);
        Assert.Contains("<li>Canopy: 60</li>", text);
        Assert.Contains("<li>Slope: </li>", text);
    }
}
