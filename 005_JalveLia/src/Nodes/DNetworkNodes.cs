using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NWEng_dotNET_core.JalveLia.Stream;

namespace NetWeaver2.Engine
{
    /// <summary>
    /// A place in a network that stands for a topic (ItsBoss); its value is the topic's value,
    /// and it drops out of its parent's evaluation when the topic is ignored.
    /// </summary>
    public abstract class DProxyNode : DNode
    {
        private DBossNode fBoss;

        protected DProxyNode(DBossNode aBoss)
        {
            fBoss = aBoss;
        }

        public DBossNode ItsBoss()
        {
            return fBoss;
        }

        public override string GetName()
        {
            return fBoss?.GetName() ?? "";
        }

        public override string GetHint()
        {
            return fBoss?.GetHint() ?? "";
        }

        public override bool Ignore
        {
            get { return fBoss?.Ignore ?? false; }
            set { if (fBoss != null) fBoss.Ignore = value; }
        }

        public override double Evaluate()
        {
            return fValue = fBoss?.Evaluate() ?? Invalid;
        }

        public override bool Excluded()
        {
            return fBoss == null || fBoss.Excluded();
        }

        internal override void CollectDataNeeds(List<DVarNode> needs, HashSet<DBossNode> seen)
        {
            fBoss?.CollectDataNeeds(needs, seen);
        }

        internal override void AddAntecedents(DBossNodeList list, int depth)
        {
            fBoss?.AddAntecedents(list, depth);
        }

        protected override void WriteBody(Stream stream)
        {
            stream.WriteInt(fBoss?.ID ?? 0);
        }

        protected override void ReadBody(Stream stream, DKnowledgeBase kb)
        {
            int id = stream.ReadInt();
            fBoss = kb.GetNodeFromID(id) ?? throw new NetWeaverStreamReadException("Unknown topic id " + id);
        }

        /// <summary>
        /// Name of the topic a NetWeaver 1 script names before the topic exists.
        /// </summary>
        public string PendingName { get; set; }

        /// <summary>
        /// Points the proxy at the topic it named, once the whole script is read.
        /// </summary>
        public void Reconcile(DLegacyStream stream, DKnowledgeBase kb)
        {
            fBoss = kb.GetNamedObject(PendingName ?? "") ?? throw new FormatException("Unknown topic '" + PendingName + "' in the script");
        }
    }

    /// <summary>
    /// Stands for a goal in another goal's network.
    /// </summary>
    public class DGoalHolderNode : DProxyNode
    {
        public DGoalHolderNode(DBossNode aGoal) : base(aGoal)
        {
        }

        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__GOALH;
        }
    }

    /// <summary>
    /// Stands for a goal group in a network.
    /// </summary>
    public class DGroupHolderNode : DProxyNode
    {
        public DGroupHolderNode(DBossNode aGroup) : base(aGroup)
        {
        }

        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__GROUPH;
        }
    }

    /// <summary>
    /// Stands for a (simple or calculated) variable: its value is the variable's number.
    /// </summary>
    public class DVarHolderNode : DProxyNode
    {
        public DVarHolderNode(DBossNode aVar) : base(aVar)
        {
        }

        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__VARH;
        }
    }

    /// <summary>
    /// A point (x, y) of a fuzzy curve.
    /// </summary>
    public class DCoordinatePairNode : DNode
    {
        public DCoordinatePairNode(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__COORPAIR;
        }

        public override double Evaluate()
        {
            return fValue = Y;
        }

        protected override void WriteBody(Stream stream)
        {
            stream.WriteDouble(X);
            stream.WriteDouble(Y);
        }

        protected override void ReadBody(Stream stream, DKnowledgeBase kb)
        {
            X = stream.ReadDouble();
            Y = stream.ReadDouble();
        }
    }

    /**
     *  class DFuzzyCurveNode
     *
     *  Maps a number (its first argument, usually a variable) to a truth value through the curve drawn
     *  by its coordinate pairs: linear between the points, flat beyond the first and the last.
     *  Missing data gives undetermined.
     */
    public class DFuzzyCurveNode : DNode
    {
        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__FCURVE;
        }

        public override string GetName()
        {
            return fChildren.Count > 0 && !(fChildren[0] is DCoordinatePairNode) ? fChildren[0].GetName() : base.GetName();
        }

        /// <summary>
        /// The curve drops out when its input topic is ignored.
        /// </summary>
        public override bool Excluded()
        {
            return fChildren.Count > 0 && fChildren[0].Excluded();
        }

        public override double Evaluate()
        {
            DNode input = fChildren.FirstOrDefault(c => !(c is DCoordinatePairNode));
            List<DCoordinatePairNode> points = fChildren.OfType<DCoordinatePairNode>().OrderBy(p => p.X).ToList();
            double x = input == null ? Invalid : input.Evaluate();
            if (x == Invalid || points.Count == 0)
                return fValue = 0;

            if (x <= points[0].X)
                return fValue = Truth(points[0].Y);
            for (int i = 1; i < points.Count; i++)
                if (x <= points[i].X)
                {
                    DCoordinatePairNode a = points[i - 1];
                    DCoordinatePairNode b = points[i];
                    return fValue = Truth(a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X));
                }
            return fValue = Truth(points[points.Count - 1].Y);
        }
    }

    /// <summary>
    /// A case of a SWITCH: the choice the switched datum must match, and the network (its argument) that then gives the value.
    /// </summary>
    public class DCaseArgNode : DNode
    {
        public DCaseArgNode(DChoiceItem aCase)
        {
            Case = aCase;
        }

        public DChoiceItem Case { get; private set; }

        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__CARG;
        }

        public override string GetName()
        {
            return Case == null ? "" : Case.Operator + " " + Case.AsString();
        }

        public override double Evaluate()
        {
            return fValue = fChildren.Count == 0 ? 0 : Truth(fChildren[0].Evaluate());
        }

        protected override void WriteBody(Stream stream)
        {
            Case.SaveToStream(stream);
        }

        protected override void ReadBody(Stream stream, DKnowledgeBase kb)
        {
            Case = DChoiceItem.ReadFromStream(stream);
        }
    }

    /**
     *  class DSwitchNode
     *
     *  Its first argument is the switched topic (a variable holder); the other arguments are cases.
     *  The value is that of the first case the topic's datum matches; undetermined when the datum
     *  is missing or no case matches.
     */
    public class DSwitchNode : DNode
    {
        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__SWITCH;
        }

        public override string GetName()
        {
            return fChildren.Count > 0 ? fChildren[0].GetName() : base.GetName();
        }

        public override bool Excluded()
        {
            return fChildren.Count > 0 && fChildren[0].Excluded();
        }

        public int ArgCount()
        {
            return Math.Max(0, fChildren.Count - 1);
        }

        public DNode GetArg(int index)
        {
            return fChildren[index + 1];
        }

        public override double Evaluate()
        {
            fValue = 0;
            if (fChildren.Count == 0)
                return fValue;

            DChoiceItem datum;
            if (fChildren[0] is DProxyNode proxy && proxy.ItsBoss() is DVarNode v && v.GetValue() != null)
                datum = v.GetValue();
            else
            {
                double x = fChildren[0].Evaluate();
                if (x == Invalid)
                    return fValue;
                datum = new DChoiceItem(x, "", "", NW_ArgumentOperators.EQ);
            }

            for (int i = 0; i < ArgCount(); i++)
                if (GetArg(i) is DCaseArgNode arg && arg.Case.Matches(datum))
                    return fValue = arg.Evaluate();
            return fValue;
        }
    }
}
