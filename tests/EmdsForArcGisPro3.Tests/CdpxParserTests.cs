/*
 * Checks that CdpxParser reads a small model file and links each hierarchy block to its children
 * and its parents by block id. The file is written to a unique temporary path and deleted right
 * after parsing.
 */
using EmdsForArcGisPro3.Controls.Services;
using Xunit;

namespace EmdsForArcGisPro3.Tests;

public class CdpxParserTests
{
    [Fact]
    public void JoinsBlocksToTheirChildrenAndParents()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cdpx");
        File.WriteAllText(file, """
            <CDP>
              <HLevels><HLevelsCount>2</HLevelsCount>
                <StoreHLevel><HLevelsCounter>0</HLevelsCounter><Name>Goal</Name></StoreHLevel>
                <StoreHLevel><HLevelsCounter>1</HLevelsCounter><Name>Criteria</Name></StoreHLevel>
              </HLevels>
              <HBlocks><HBlockCount>3</HBlockCount>
                <HBlock><Name>Best site</Name><HBlockID>0</HBlockID><Cell><Level>0</Level><VerticalPos>0</VerticalPos></Cell>
                  <Descendants><Descendant><ChildHBIndex>7</ChildHBIndex></Descendant><Descendant><ChildHBIndex>3</ChildHBIndex></Descendant></Descendants></HBlock>
                <HBlock><Name>Cost</Name><HBlockID>3</HBlockID><Parents><Parent><ParentHBIndex>0</ParentHBIndex></Parent></Parents></HBlock>
                <HBlock><Name>Access</Name><HBlockID>7</HBlockID><Parents><Parent><ParentHBIndex>0</ParentHBIndex></Parent></Parents></HBlock>
              </HBlocks>
            </CDP>
            """);

        var document = CdpxParser.LoadFromFile(file);
        File.Delete(file);

        Assert.Equal(new[] { "Goal", "Criteria" }, document.Levels.LevelList.Select(l => l.Name));
        var goal = document.Blocks.BlockList[0];
        // Children follow the order of the goal's Descendant entries, 7 then 3, not the order of
        // the blocks in the file, and ChildHBIndex is matched to HBlockID: id 7 is Access, listed
        // third.
        Assert.Equal(new[] { "Access", "Cost" }, goal.ChildBlocks.Select(b => b.Name));
        // BlockList[1] is Cost, and its single parent must be the very goal object, not an equal
        // copy.
        Assert.Same(goal, document.Blocks.BlockList[1].ParentBlocks.Single());
    }
}
