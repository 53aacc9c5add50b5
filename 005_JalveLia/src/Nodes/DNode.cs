using System;
using System.Collections.Generic;
using System.IO;
using NWEng_dotNET_core.JalveLia.Stream;

namespace NetWeaver2.Engine
{
    /**
     *  class DNode
     *
     *  Base of every node of a knowledge base: topics (goals, groups, variables) and the logic
     *  nodes of their networks.  Truth values run from -1 (false) through 0 (undetermined) to +1 (true);
     *  numeric nodes yield numbers, Double.MaxValue when they cannot be computed (missing data).
     */
    public class DNode
    {
        /// <summary>
        /// Value of a numeric node that cannot be computed.
        /// </summary>
        public const double Invalid = Double.MaxValue;

        protected List<DNode> fChildren = new List<DNode>();
        protected DNode fParent;
        protected double fValue;
        private bool fIgnore;

        /// <summary>
        /// Weight of this node as an argument of its parent (AND, OR, UNION).
        /// </summary>
        public double Weight { get; set; } = 1.0;

        /// <summary>
        /// Last value computed (topics evaluate on demand).
        /// </summary>
        public double Value
        {
            get { return CurrentValue(); }
        }

        public virtual bool Ignore
        {
            get { return fIgnore; }
            set { fIgnore = value; }
        }

        public virtual NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__NODE;
        }

        public virtual string GetName()
        {
            return ClassID().ToString().TrimStart('_');
        }

        public virtual string GetHint()
        {
            return "";
        }

        public int ChildrenCount()
        {
            return fChildren.Count;
        }

        public DNode GetChild(int index)
        {
            return fChildren[index];
        }

        /// <summary>
        /// Adds a child (argument) to this node and returns it.
        /// </summary>
        public DNode AddChild(DNode child)
        {
            fChildren.Add(child);
            child.BondTo(this);
            DSession.MarkDirty();
            return child;
        }

        protected virtual void BondTo(DNode parent)
        {
            fParent = parent;
        }

        /// <summary>
        /// Detaches this node from the given parent.
        /// </summary>
        public virtual void UnBond(DNode parent)
        {
            parent.fChildren.Remove(this);
            if (fParent == parent)
                fParent = null;
            DSession.MarkDirty();
        }

        protected virtual double CurrentValue()
        {
            return fValue;
        }

        public virtual double Evaluate()
        {
            fValue = 0;
            return fValue;
        }

        /// <summary>
        /// A numeric value seen as a truth value: invalid is undetermined, the rest is clipped to -1..1.
        /// </summary>
        public static double Truth(double x)
        {
            if (x == Invalid || Double.IsNaN(x))
                return 0;
            return Math.Max(-1, Math.Min(1, x));
        }

        /// <summary>
        /// True when this argument is ignored by its parent's evaluation.
        /// </summary>
        public virtual bool Excluded()
        {
            return false;
        }

        /// <summary>
        /// The arguments that take part in evaluation, with their truth values.
        /// </summary>
        protected List<KeyValuePair<double, double>> TruthArgs()
        {
            List<KeyValuePair<double, double>> args = new List<KeyValuePair<double, double>>();
            foreach (DNode child in fChildren)
                if (!child.Excluded())
                    args.Add(new KeyValuePair<double, double>(Truth(child.Evaluate()), child.Weight));
            return args;
        }

        internal virtual void CollectDataNeeds(List<DVarNode> needs, HashSet<DBossNode> seen)
        {
            foreach (DNode child in fChildren)
                if (!child.Excluded())
                    child.CollectDataNeeds(needs, seen);
        }

        internal virtual void AddAntecedents(DBossNodeList list, int depth)
        {
            foreach (DNode child in fChildren)
                child.AddAntecedents(list, depth);
        }

        public virtual void ReadBin(Stream stream)
        {
        }

        public virtual void WriteBin(ref Stream stream)
        {
        }

        protected virtual void WriteBody(Stream stream)
        {
        }

        protected virtual void ReadBody(Stream stream, DKnowledgeBase kb)
        {
        }

        /// <summary>
        /// Writes a network node and its arguments; a topic met in a network is written as a reference (its ID).
        /// </summary>
        public static void WriteNetwork(Stream stream, DNode node)
        {
            stream.WriteInt((int)node.ClassID());
            if (node is DBossNode boss)
            {
                stream.WriteInt(boss.ID);
                return;
            }

            stream.WriteDouble(node.Weight);
            node.WriteBody(stream);
            stream.WriteInt(node.ChildrenCount());
            foreach (DNode child in node.fChildren)
                WriteNetwork(stream, child);
        }

        public static DNode ReadNetwork(Stream stream, DKnowledgeBase kb)
        {
            NW_NodeCodes code = (NW_NodeCodes)stream.ReadInt();
            if (code == NW_NodeCodes.__GOAL || code == NW_NodeCodes.__GROUP || code == NW_NodeCodes.__CVAR || code == NW_NodeCodes.__SVAR)
            {
                int id = stream.ReadInt();
                return kb.GetNodeFromID(id) ?? throw new NetWeaverStreamReadException("Unknown topic id " + id);
            }

            DNode node = Create(code, kb);
            node.Weight = stream.ReadDouble();
            node.ReadBody(stream, kb);
            int n = stream.ReadInt();
            for (int i = 0; i < n; i++)
                node.AddChild(ReadNetwork(stream, kb));
            return node;
        }

        /// <summary>
        /// Makes an empty network node of the given code.
        /// </summary>
        public static DNode Create(NW_NodeCodes code, DKnowledgeBase kb)
        {
            switch (code)
            {
                case NW_NodeCodes.__AND: return new DAndNode();
                case NW_NodeCodes.__OR: return new DOrNode();
                case NW_NodeCodes.__NOT: return new DNotNode();
                case NW_NodeCodes.__XOR: return new DXorNode();
                case NW_NodeCodes.__UNION: return new DUnionNode();
                case NW_NodeCodes.__SOR: return new DSorNode();
                case NW_NodeCodes.__LT: return new DLTNode();
                case NW_NodeCodes.__LE: return new DLENode();
                case NW_NodeCodes.__EQUALS: return new DEqualsNode();
                case NW_NodeCodes.__GE: return new DGENode();
                case NW_NodeCodes.__GT: return new DGTNode();
                case NW_NodeCodes.__NOTEQUALS: return new DNotEqualsNode();
                case NW_NodeCodes.__ADD: return new DAddNode();
                case NW_NodeCodes.__SUB: return new DSubNode();
                case NW_NodeCodes.__MULT: return new DMultNode();
                case NW_NodeCodes.__DIV: return new DDivNode();
                case NW_NodeCodes.__IF: return new DIfNode();
                case NW_NodeCodes.__FUNC: return new DFuncNode(NW_NodeCodes.__MIN);
                case NW_NodeCodes.__SWITCH: return new DSwitchNode();
                case NW_NodeCodes.__CARG: return new DCaseArgNode(null);
                case NW_NodeCodes.__FCURVE: return new DFuzzyCurveNode();
                case NW_NodeCodes.__COORPAIR: return new DCoordinatePairNode(0, 0);
                case NW_NodeCodes.__K: return new DKNode(kb, "", 0);
                case NW_NodeCodes.__PI: return new DPINode();
                case NW_NodeCodes.__E: return new DENode();
                case NW_NodeCodes.__TRUE: return new DTrueNode();
                case NW_NodeCodes.__FALSE: return new DFalseNode();
                case NW_NodeCodes.__UNDETERMINED: return new DUndeterminedNode();
                case NW_NodeCodes.__GOALH: return new DGoalHolderNode(null);
                case NW_NodeCodes.__GROUPH: return new DGroupHolderNode(null);
                case NW_NodeCodes.__VARH: return new DVarHolderNode(null);
                default: throw new NetWeaverStreamReadException("Unknown node code " + (int)code);
            }
        }

        /// <summary>
        /// Reads this node from a NetWeaver 1 text script.
        /// </summary>
        public virtual void Read(DLegacyStream stream)
        {
            DLegacyIO.ReadNode(this, stream);
        }

        /// <summary>
        /// Writes this node to a NetWeaver 1 text script.
        /// </summary>
        public virtual void Write(DLegacyStream stream)
        {
            DLegacyIO.WriteNode(this, stream);
        }
    }
}
