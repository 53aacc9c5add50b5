using System;
using System.Collections.Generic;
using System.Linq;

namespace NetWeaver2.Engine
{
    /// <summary>
    /// AND: dominated by its least true argument: min + (mean - min) * (min + 1) / 2.
    /// Completely false if any argument is completely false; undetermined without arguments.
    /// </summary>
    public class DAndNode : DNode
    {
        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__AND;
        }

        public override double Evaluate()
        {
            List<KeyValuePair<double, double>> args = TruthArgs();
            if (args.Count == 0)
                return fValue = 0;
            double min = args.Min(a => a.Key);
            double mean = DUnionNode.WeightedMean(args);
            return fValue = min + (mean - min) * (min + 1) / 2;
        }
    }

    /// <summary>
    /// OR: dominated by its most true argument: max - (max - mean) * (1 - max) / 2.
    /// Completely true if any argument is completely true; undetermined without arguments.
    /// </summary>
    public class DOrNode : DNode
    {
        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__OR;
        }

        public override double Evaluate()
        {
            List<KeyValuePair<double, double>> args = TruthArgs();
            if (args.Count == 0)
                return fValue = 0;
            double max = args.Max(a => a.Key);
            double mean = DUnionNode.WeightedMean(args);
            return fValue = max - (max - mean) * (1 - max) / 2;
        }
    }

    /// <summary>
    /// UNION: the weighted mean of its arguments; partial evidence accumulates.
    /// </summary>
    public class DUnionNode : DNode
    {
        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__UNION;
        }

        public override double Evaluate()
        {
            return fValue = WeightedMean(TruthArgs());
        }

        public static double WeightedMean(List<KeyValuePair<double, double>> args)
        {
            double sumW = args.Sum(a => a.Value);
            return sumW == 0 ? 0 : args.Sum(a => a.Key * a.Value) / sumW;
        }
    }

    /// <summary>
    /// SOR (selective OR): the value of the first argument, in order, that is not undetermined.
    /// </summary>
    public class DSorNode : DNode
    {
        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__SOR;
        }

        public override double Evaluate()
        {
            foreach (DNode child in fChildren)
            {
                if (child.Excluded())
                    continue;
                double x = Truth(child.Evaluate());
                if (x != 0)
                    return fValue = x;
            }
            return fValue = 0;
        }
    }

    /// <summary>
    /// NOT: the negation of its argument.
    /// </summary>
    public class DNotNode : DNode
    {
        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__NOT;
        }

        public override double Evaluate()
        {
            List<KeyValuePair<double, double>> args = TruthArgs();
            return fValue = args.Count == 0 ? 0 : -args[0].Key;
        }
    }

    /// <summary>
    /// XOR: true as far as exactly one argument is true: max over i of min(a[i], -a[j] for j != i).
    /// </summary>
    public class DXorNode : DNode
    {
        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__XOR;
        }

        public override double Evaluate()
        {
            List<double> args = TruthArgs().Select(a => a.Key).ToList();
            if (args.Count == 0)
                return fValue = 0;
            double best = -1;
            for (int i = 0; i < args.Count; i++)
            {
                double v = args[i];
                for (int j = 0; j < args.Count; j++)
                    if (j != i)
                        v = Math.Min(v, -args[j]);
                best = Math.Max(best, v);
            }
            return fValue = best;
        }
    }

    /// <summary>
    /// Base of the comparisons: true (+1) or false (-1) as its two numeric arguments compare;
    /// undetermined when either is missing.
    /// </summary>
    public abstract class DCompareNode : DNode
    {
        protected abstract bool Holds(int comparison);

        public override double Evaluate()
        {
            if (fChildren.Count < 2)
                return fValue = 0;
            double a = fChildren[0].Evaluate();
            double b = fChildren[1].Evaluate();
            if (a == Invalid || b == Invalid)
                return fValue = 0;
            return fValue = Holds(a.CompareTo(b)) ? 1 : -1;
        }
    }

    public class DLTNode : DCompareNode
    {
        public override NW_NodeCodes ClassID() { return NW_NodeCodes.__LT; }
        protected override bool Holds(int comparison) { return comparison < 0; }
    }

    public class DLENode : DCompareNode
    {
        public override NW_NodeCodes ClassID() { return NW_NodeCodes.__LE; }
        protected override bool Holds(int comparison) { return comparison <= 0; }
    }

    public class DEqualsNode : DCompareNode
    {
        public override NW_NodeCodes ClassID() { return NW_NodeCodes.__EQUALS; }
        protected override bool Holds(int comparison) { return comparison == 0; }
    }

    public class DNotEqualsNode : DCompareNode
    {
        public override NW_NodeCodes ClassID() { return NW_NodeCodes.__NOTEQUALS; }
        protected override bool Holds(int comparison) { return comparison != 0; }
    }

    public class DGENode : DCompareNode
    {
        public override NW_NodeCodes ClassID() { return NW_NodeCodes.__GE; }
        protected override bool Holds(int comparison) { return comparison >= 0; }
    }

    public class DGTNode : DCompareNode
    {
        public override NW_NodeCodes ClassID() { return NW_NodeCodes.__GT; }
        protected override bool Holds(int comparison) { return comparison > 0; }
    }
}
