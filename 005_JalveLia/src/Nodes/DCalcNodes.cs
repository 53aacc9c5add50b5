/*
 * Numeric, function, conditional and constant nodes of a network, each computing its value from
 * its children or its own data and storing it in fValue as it returns it. Arithmetic and function
 * nodes share one Evaluate that gathers every child's value, rejects empty or Invalid input and
 * maps NaN or infinite results to Invalid, so subclasses give only the formula. Truth values run 1
 * true, -1 false, 0 undetermined, as the constant nodes give them. DFuncNode and DKNode also save
 * their own fields through WriteBody and ReadBody.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NWEng_dotNET_core.JalveLia.Stream;

namespace NetWeaver2.Engine
{
    /// <summary>
    /// Base of the numeric nodes: the value is computed from the arguments' numbers, and is Invalid
    /// as soon as one of them is.
    /// </summary>
    public abstract class DArithmeticNode : DNode
    {
        protected abstract double Compute(List<double> args);

        public override double Evaluate()
        {
            // Every child is evaluated before any check, so each child's fValue is refreshed even
            // when this node ends up Invalid.
            List<double> args = fChildren.Select(c => c.Evaluate()).ToList();
            // This guard lets Compute read args[0] without a bounds check; with no children Sum
            // would give 0 and Aggregate 1, but the node is Invalid instead. Example: children 2
            // and Invalid give Invalid.
            if (args.Count == 0 || args.Contains(Invalid))
                return fValue = Invalid;
            double x = Compute(args);
            // Examples: 5 / 0 is +Infinity, 0 / 0 and Math.Acos(2) are NaN, Math.Log(0) is
            // -Infinity; all of them become Invalid, so callers never get a non-finite number.
            return fValue = Double.IsNaN(x) || Double.IsInfinity(x) ? Invalid : x;
        }
    }

    public class DAddNode : DArithmeticNode
    {
        public override NW_NodeCodes ClassID() { return NW_NodeCodes.__ADD; }
        protected override double Compute(List<double> args) { return args.Sum(); }
    }

    /// <summary>
    /// The first argument less all the others.
    /// </summary>
    public class DSubNode : DArithmeticNode
    {
        public override NW_NodeCodes ClassID() { return NW_NodeCodes.__SUB; }
        /// <summary>
        /// Example: arguments 10, 3, 2 give 10 - 5 = 5; a single argument gives itself.
        /// </summary>
        protected override double Compute(List<double> args) { return args[0] - args.Skip(1).Sum(); }
    }

    public class DMultNode : DArithmeticNode
    {
        public override NW_NodeCodes ClassID() { return NW_NodeCodes.__MULT; }
        /// <summary>
        /// Seeded with 1.0: arguments 2, 3, 4 give 24.
        /// </summary>
        protected override double Compute(List<double> args) { return args.Aggregate(1.0, (p, x) => p * x); }
    }

    /// <summary>
    /// The first argument divided by all the others; division by zero is invalid.
    /// </summary>
    public class DDivNode : DArithmeticNode
    {
        public override NW_NodeCodes ClassID() { return NW_NodeCodes.__DIV; }
        /// <summary>
        /// Left to right: 24, 2, 3 give 24 / 2 / 3 = 4; 5, 0 gives +Infinity, which Evaluate turns
        /// into Invalid.
        /// </summary>
        protected override double Compute(List<double> args) { return args.Skip(1).Aggregate(args[0], (q, x) => q / x); }
    }

    /// <summary>
    /// A function of its arguments; fFuncCode tells which (NW_NodeCodes.__ABS .. __ROUND).
    /// </summary>
    public class DFuncNode : DArithmeticNode
    {
        /// <summary>
        /// Written and read as an int by WriteBody and ReadBody; it selects the formula in Compute.
        /// </summary>
        public NW_NodeCodes fFuncCode;

        public DFuncNode(NW_NodeCodes funcCode)
        {
            fFuncCode = funcCode;
        }

        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__FUNC;
        }

        public override string GetName()
        {
            // Example: __SQRT becomes SQRT.
            return fFuncCode.ToString().TrimStart('_');
        }

        protected override double Compute(List<double> args)
        {
            double x = args[0];
            // Only MOD and POW use y; with one argument MOD gives x % 0 = NaN, hence Invalid, and
            // POW gives x to the power 0 = 1. The single-argument functions ignore any further
            // arguments.
            double y = args.Count > 1 ? args[1] : 0;
            switch (fFuncCode)
            {
                case NW_NodeCodes.__MIN: return args.Min();
                case NW_NodeCodes.__MAX: return args.Max();
                case NW_NodeCodes.__AVE: return args.Average();
                // Averages the non-zero arguments only: 0, 4, 2 give 3; all zeros give 0 instead
                // of an average over nothing.
                case NW_NodeCodes.__AVENZ: return args.Any(a => a != 0) ? args.Where(a => a != 0).Average() : 0;
                case NW_NodeCodes.__ABS: return Math.Abs(x);
                case NW_NodeCodes.__ACOS: return Math.Acos(x);
                case NW_NodeCodes.__ASIN: return Math.Asin(x);
                case NW_NodeCodes.__ATAN: return Math.Atan(x);
                case NW_NodeCodes.__CEIL: return Math.Ceiling(x);
                case NW_NodeCodes.__COS: return Math.Cos(x);
                case NW_NodeCodes.__COSH: return Math.Cosh(x);
                case NW_NodeCodes.__D2R: return x * Math.PI / 180;
                case NW_NodeCodes.__EXP: return Math.Exp(x);
                case NW_NodeCodes.__FLOOR: return Math.Floor(x);
                case NW_NodeCodes.__LN: return Math.Log(x);
                case NW_NodeCodes.__LOG: return Math.Log10(x);
                case NW_NodeCodes.__MOD: return x % y;
                case NW_NodeCodes.__POW: return Math.Pow(x, y);
                case NW_NodeCodes.__R2D: return x * 180 / Math.PI;
                // AwayFromZero rounds 2.5 to 3 and -2.5 to -3, where the default banker's rounding
                // would give 2 and -2.
                case NW_NodeCodes.__ROUND: return Math.Round(x, MidpointRounding.AwayFromZero);
                case NW_NodeCodes.__SIN: return Math.Sin(x);
                case NW_NodeCodes.__SINH: return Math.Sinh(x);
                case NW_NodeCodes.__SQRT: return Math.Sqrt(x);
                case NW_NodeCodes.__TAN: return Math.Tan(x);
                case NW_NodeCodes.__TANH: return Math.Tanh(x);
                // A code with no case here, such as one read from a stream, makes the node
                // Invalid.
                default: return Invalid;
            }
        }

        protected override void WriteBody(Stream stream)
        {
            stream.WriteInt((int)fFuncCode);
        }

        protected override void ReadBody(Stream stream, DKnowledgeBase kb)
        {
            fFuncCode = (NW_NodeCodes)stream.ReadInt();
        }
    }

    /// <summary>
    /// IF: the second argument when the first (a truth value) is true, the third when it is false;
    /// invalid when the condition is undetermined.
    /// </summary>
    public class DIfNode : DNode
    {
        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__IF;
        }

        public override double Evaluate()
        {
            // Fewer than three children make it Invalid; children past the third are never
            // evaluated.
            if (fChildren.Count < 3)
                return fValue = Invalid;
            double condition = Truth(fChildren[0].Evaluate());
            // An undetermined condition picks neither branch; otherwise only the chosen branch is
            // evaluated, by sign: positive takes the second child, negative the third.
            if (condition == 0)
                return fValue = Invalid;
            return fValue = fChildren[condition > 0 ? 1 : 2].Evaluate();
        }
    }

    /// <summary>
    /// A constant: a named constant of the knowledge base (DConstantList) or, without a name, a number.
    /// </summary>
    public class DKNode : DNode
    {
        /// <summary>
        /// Used only to look up a named constant at evaluation time.
        /// </summary>
        private DKnowledgeBase fKB;
        private string fName;
        private double fK;

        public DKNode(DKnowledgeBase kb, string aName, double k)
        {
            fKB = kb;
            fName = aName ?? "";
            fK = k;
        }

        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__K;
        }

        public string ConstantName
        {
            get { return fName; }
        }

        public override string GetName()
        {
            return fName.Length > 0 ? fName : JalveLia.DotNetHelpers.SysUtils.FloatToStr(fK);
        }

        public override double Evaluate()
        {
            if (fName.Length == 0)
                return fValue = fK;
            // The named constant is looked up on each evaluation, so a change to the constant list
            // shows at once; the out value is used whatever GetConstant returns.
            fKB.GetConstant(fName, out double x);
            return fValue = x;
        }

        protected override void WriteBody(Stream stream)
        {
            stream.WriteString(fName);
            stream.WriteDouble(fK);
        }

        protected override void ReadBody(Stream stream, DKnowledgeBase kb)
        {
            // Rebinds the node to the knowledge base being loaded, then reads the fields in the
            // order WriteBody writes them.
            fKB = kb;
            fName = stream.ReadString();
            fK = stream.ReadDouble();
        }
    }

    /// <summary>
    /// Base of the fixed constants.
    /// </summary>
    public abstract class DConstantNode : DNode
    {
        protected abstract double Constant();

        public override double Evaluate()
        {
            return fValue = Constant();
        }
    }

    public class DPINode : DConstantNode
    {
        public override NW_NodeCodes ClassID() { return NW_NodeCodes.__PI; }
        protected override double Constant() { return Math.PI; }
    }

    public class DENode : DConstantNode
    {
        public override NW_NodeCodes ClassID() { return NW_NodeCodes.__E; }
        protected override double Constant() { return Math.E; }
    }

    public class DTrueNode : DConstantNode
    {
        public override NW_NodeCodes ClassID() { return NW_NodeCodes.__TRUE; }
        /// <summary>
        /// True, false and undetermined are 1, -1 and 0; DIfNode branches on the sign of its
        /// condition's Truth value.
        /// </summary>
        protected override double Constant() { return 1; }
    }

    public class DFalseNode : DConstantNode
    {
        public override NW_NodeCodes ClassID() { return NW_NodeCodes.__FALSE; }
        protected override double Constant() { return -1; }
    }

    public class DUndeterminedNode : DConstantNode
    {
        public override NW_NodeCodes ClassID() { return NW_NodeCodes.__UNDETERMINED; }
        protected override double Constant() { return 0; }
    }
}
