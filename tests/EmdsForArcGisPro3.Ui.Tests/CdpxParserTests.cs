using EmdsForArcGisPro3.Controls.Services;
using Xunit;

namespace EmdsForArcGisPro3.Ui.Tests;

public class CdpxParserTests
{
    private static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "Models", "sample-model.xml");

    [Fact]
    public void LoadFromFile_ReadsLevelsAndLinksBlocksToTheirChildrenAndParents()
    {
        var document = CdpxParser.LoadFromFile(SamplePath);

        Assert.Equal(new[] { "Goal", "Criteria", "Alternatives" }, document.Levels.LevelList.Select(l => l.Name));
        var goal = document.Blocks.BlockList.Single(b => b.BlockID == 0);
        Assert.Equal(new[] { "Habitat", "Access", "Cost" }, goal.ChildBlocks.Select(b => b.Name));
        Assert.All(goal.ChildBlocks, criterion => Assert.Same(goal, Assert.Single(criterion.ParentBlocks)));
    }
}
