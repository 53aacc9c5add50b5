/*
 * Checks the evaluation rules of the NetWeaver node types one at a time. Each test builds a small
 * node tree, evaluates it and compares the result. Truth runs from -1 (false) through 0
 * (undetermined) to +1 (true), and DNode.Invalid marks a numeric result that cannot be computed.
 * The last test reuses the habitat model from KnowledgeBaseTests to check the two ignore flags.
 */
using NetWeaver2.Engine;
using Xunit;

namespace JalveLiaTests;

public class EvaluationRuleTests
{
    /// <summary>
    /// Adds one constant leaf per argument, in order, so for order-sensitive nodes (Sub, Div, If,
    /// comparisons) the first argument is the first child; with no arguments the node is evaluated
    /// with no children.
    /// </summary>
    private static double Eval(DNode node, params double[] args)
    {
        foreach (double x in args)
            node.AddChild(new DKNode(null, "", x));
        return node.Evaluate();
    }

    [Fact]
    public void LogicNodesCombineTruthValuesAsTheirNamesSay()
    {
        Assert.Equal(-1, Eval(new DAndNode(), 1, 0.5, -1));
        // 0.6875 = min 0.5 + (mean 0.75 - 0.5) * (0.5 + 1) / 2; the OR's 0.3125 mirrors this from
        // the maximum: 0.5 - (0.5 - mean -0.25) * (1 - 0.5) / 2.
        Assert.Equal(0.6875, Eval(new DAndNode(), 0.5, 1), 10);
        Assert.Equal(1, Eval(new DOrNode(), -1, 0.2, 1));
        Assert.Equal(0.3125, Eval(new DOrNode(), 0.5, -1), 10);
        Assert.Equal(0.1, Eval(new DUnionNode(), 1, -0.8), 10);
        Assert.Equal(-0.4, Eval(new DSorNode(), 0, -0.4, 1));
        Assert.Equal(-0.3, Eval(new DNotNode(), 0.3));
        Assert.Equal(1, Eval(new DXorNode(), 1, -1));
        Assert.Equal(-1, Eval(new DXorNode(), 1, 1));
        // An AND with no children gives undetermined, not true.
        Assert.Equal(0, Eval(new DAndNode()));

        var union = new DUnionNode();
        // A weight of 3 on the true child pulls the union to (3 * 1 + 1 * -1) / 4 = 0.5.
        union.AddChild(new DKNode(null, "", 1)).Weight = 3;
        Assert.Equal(0.5, Eval(union, -1), 10);
    }

    [Fact]
    public void NumericNodesComputeAndTurnInvalidOnMissingData()
    {
        Assert.Equal(6, Eval(new DAddNode(), 1, 2, 3));
        // Later children are subtracted from the first: 10 - 3 - 2.
        Assert.Equal(5, Eval(new DSubNode(), 10, 3, 2));
        Assert.Equal(24, Eval(new DMultNode(), 2, 3, 4));
        Assert.Equal(2.5, Eval(new DDivNode(), 5, 2));
        Assert.Equal(DNode.Invalid, Eval(new DDivNode(), 5, 0));
        Assert.Equal(DNode.Invalid, Eval(new DAddNode(), 1, DNode.Invalid));
        Assert.Equal(7, Eval(new DFuncNode(NW_NodeCodes.__MAX), 1, 7, 3));
        Assert.Equal(8, Eval(new DFuncNode(NW_NodeCodes.__POW), 2, 3));
        // AVENZ leaves out the zero: (2 + 4) / 2 = 3.
        Assert.Equal(3, Eval(new DFuncNode(NW_NodeCodes.__AVENZ), 2, 0, 4));
        Assert.Equal(3, Eval(new DFuncNode(NW_NodeCodes.__ROUND), 2.5));
        // The first child is the condition: positive picks the second child, negative the third,
        // and 0 gives Invalid.
        Assert.Equal(10, Eval(new DIfNode(), 1, 10, 20));
        Assert.Equal(20, Eval(new DIfNode(), -0.5, 10, 20));
        Assert.Equal(DNode.Invalid, Eval(new DIfNode(), 0, 10, 20));

        Assert.Equal(1, Eval(new DGTNode(), 2, 1));
        Assert.Equal(-1, Eval(new DLENode(), 2, 1));
        Assert.Equal(1, Eval(new DEqualsNode(), 3, 3));
        Assert.Equal(0, Eval(new DLTNode(), DNode.Invalid, 1));

        var kb = new DKnowledgeBase();
        kb.SetConstant("rate", 0.25);
        // The constant is found whatever the case of its name; an unknown name gives Invalid.
        Assert.Equal(0.25, new DKNode(kb, "RATE", 0).Evaluate());
        Assert.Equal(DNode.Invalid, new DKNode(kb, "unknown", 0).Evaluate());
    }

    [Fact]
    public void DataReachesTruthThroughCurvesAndSwitches()
    {
        var kb = new DKnowledgeBase();
        var depth = new DSimpleVarNode(kb, "Depth");
        kb.AddTopic(depth);
        var curve = new DFuzzyCurveNode();
        curve.AddChild(new DVarHolderNode(depth));
        // The curve is linear between points and flat outside them, so 2.5 maps to -1 + 2 * 0.25 =
        // -0.5, 15 to 0.5, -5 to -1 and 99 to 0.
        curve.AddChild(new DCoordinatePairNode(0, -1));
        curve.AddChild(new DCoordinatePairNode(10, 1));
        curve.AddChild(new DCoordinatePairNode(20, 0));

        Assert.Equal(0, curve.Evaluate());                  // no data: undetermined
        foreach (var (x, truth) in new[] { (-5.0, -1.0), (2.5, -0.5), (15, 0.5), (99, 0) })
        {
            depth.SetValue(new DChoiceItem(x, "", "", NW_ArgumentOperators.EQ));
            Assert.Equal(truth, curve.Evaluate(), 10);
        }

        var sw = new DSwitchNode();
        sw.AddChild(new DVarHolderNode(depth));
        // Cases are tried in order, and 5 passes both LT 10 and LT 50, so the first (TRUE) case
        // wins.
        sw.AddChild(new DCaseArgNode(new DChoiceItem(10, "", "", NW_ArgumentOperators.LT))).AddChild(new DTrueNode());
        sw.AddChild(new DCaseArgNode(new DChoiceItem(50, "", "", NW_ArgumentOperators.LT))).AddChild(new DFalseNode());
        depth.SetValue(new DChoiceItem(5, "", "", NW_ArgumentOperators.EQ));
        Assert.Equal(1, Eval(sw));
        Assert.Equal("LT 10", sw.GetArg(0).GetName());
        depth.SetValue(new DChoiceItem(40, "", "", NW_ArgumentOperators.EQ));
        Assert.Equal(-1, sw.Evaluate());
        depth.SetValue(new DChoiceItem(60, "", "", NW_ArgumentOperators.EQ));
        Assert.Equal(0, sw.Evaluate());                     // no case matches
    }

    [Fact]
    public void ConditionalIgnoreDropsATopicOnlyWhileItHasNoData()
    {
        var kb = KnowledgeBaseTests.BuildKb();
        var slope = kb.GetNamedObject("Slope");
        slope.ConditionalIgnore = true;

        // With no Slope data, the AND rests on the canopy curve alone and reports no missing data.
        KnowledgeBaseTests.SetData(kb, "60", "null", "null");
        Assert.Equal(1, kb.GetNamedObject("Habitat").Evaluate());
        Assert.Equal(0, kb.GetNamedObject("Habitat").DataDissatisfaction());

        KnowledgeBaseTests.SetData(kb, "60", "40", "null");
        // Once Slope has data (40, which gives -1), it counts again.
        Assert.Equal(-1, kb.GetNamedObject("Habitat").Evaluate());

        slope.ConditionalIgnore = false;
        slope.PersistentIgnore = true;
        // PersistentIgnore alone makes Ignore true, so Slope is dropped even while it has data.
        Assert.True(slope.Ignore);
        Assert.Equal(1, kb.GetNamedObject("Habitat").Evaluate());
    }
}
