using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalveLia.Lists;
using NWEng_dotNET_core.JalveLia.Stream;

namespace NetWeaver2.Engine
{
    /**
     *  class DBossNode
     *
     *  A topic of the knowledge base (goal, group, calculated or simple variable, note).  Its value is
     *  its network's value (the first child), unless forced.  Values are cached until anything changes
     *  (DSession.ChangeCount).  A topic can be ignored: for this session (Ignore), always (PersistentIgnore)
     *  or whenever it has no data at all (ConditionalIgnore); an ignored topic drops out of the
     *  evaluation of the nodes that use it.
     */
    public class DBossNode : DDocumentObject
    {
        protected DKnowledgeBase fKB;
        protected List<DNode> fParents = new List<DNode>();
        private bool fForced;
        private double fForcedValue;
        private long fEvalStamp;
        private bool fPersistentIgnore;
        private bool fConditionalIgnore;

        public DBossNode(DKnowledgeBase kb, string aName)
        {
            fKB = kb;
            fDocName = aName ?? "";
            ID = kb == null ? 0 : kb.GetNextNodeID();
            DbLink = new TDbLinkInfo(this);
        }

        public int ID { get; set; }

        public TDbLinkInfo DbLink { get; }

        public bool DisplayAsNull { get; set; }

        public bool Skipped { get; set; }

        public bool Required { get; set; }

        public bool PersistentIgnore
        {
            get { return fPersistentIgnore; }
            set { fPersistentIgnore = value; Changed(NW_ChangeType.changed_data); }
        }

        public bool ConditionalIgnore
        {
            get { return fConditionalIgnore; }
            set { fConditionalIgnore = value; Changed(NW_ChangeType.changed_data); }
        }

        public override bool Ignore
        {
            get { return base.Ignore || fPersistentIgnore; }
            set { base.Ignore = value; Changed(NW_ChangeType.changed_data); }
        }

        protected override DKnowledgeBase GetItsKnowledgeBase()
        {
            return fKB;
        }

        public override void Changed(NW_ChangeType typeChange)
        {
            DSession.MarkDirty();
            fKB?.ObjectChanged(this, typeChange);
        }

        protected override void BondTo(DNode parent)
        {
            if (!fParents.Contains(parent))
                fParents.Add(parent);
        }

        public override void UnBond(DNode parent)
        {
            base.UnBond(parent);
            fParents.Remove(parent);
        }

        public bool GetDirty()
        {
            return fEvalStamp != DSession.ChangeCount;
        }

        protected override double CurrentValue()
        {
            return Evaluate();
        }

        public override double Evaluate()
        {
            if (fForced)
                return fValue = fForcedValue;
            if (!GetDirty())
                return fValue;

            fEvalStamp = DSession.ChangeCount;
            fValue = ComputeValue();
            return fValue;
        }

        /// <summary>
        /// The value of the topic's network.
        /// </summary>
        protected virtual double ComputeValue()
        {
            return fChildren.Count == 0 ? 0 : Truth(fChildren[0].Evaluate());
        }

        public void ForceValue(double x)
        {
            fForced = true;
            fForcedValue = x;
            Changed(NW_ChangeType.changed_data);
        }

        public bool Forced(out double x)
        {
            x = fForcedValue;
            return fForced;
        }

        /// <summary>
        /// Clears a forced value (and a variable's data).
        /// </summary>
        public virtual void ClearValue()
        {
            fForced = false;
            Changed(NW_ChangeType.changed_data);
        }

        /// <summary>
        /// Drops the cached value so the topic is evaluated afresh.
        /// </summary>
        public void Reset()
        {
            fEvalStamp = 0;
            fValue = 0;
            DisplayAsNull = true;
        }

        public virtual bool HasData()
        {
            return fForced;
        }

        public virtual bool HasRawData()
        {
            return false;
        }

        public override bool Excluded()
        {
            return Ignore || (fConditionalIgnore && DataDissatisfaction() >= 1);
        }

        /// <summary>
        /// Share (0..1) of the data this topic needs that is missing; 0 when forced or when it needs none.
        /// </summary>
        public double DataDissatisfaction()
        {
            List<DVarNode> needs = new List<DVarNode>();
            CollectDataNeeds(needs, new HashSet<DBossNode>());
            if (needs.Count == 0)
                return 0;
            return needs.Count(v => !v.HasData()) / (double)needs.Count;
        }

        internal override void CollectDataNeeds(List<DVarNode> needs, HashSet<DBossNode> seen)
        {
            if (!seen.Add(this) || fForced)
                return;
            base.CollectDataNeeds(needs, seen);
        }

        /// <summary>
        /// Collects every topic this one rests on, all the way down to the data.
        /// </summary>
        public void CollectAntecedents(DBossNodeList list)
        {
            CollectAntecedents(list, int.MaxValue, false);
        }

        /// <summary>
        /// The topics whose data bear on this one.
        /// </summary>
        public void CollectAntecedentImpact(DBossNodeList list)
        {
            CollectAntecedents(list);
        }

        /// <summary>
        /// Collects the topics this one rests on, down to maxDepth levels when limited.
        /// </summary>
        public void CollectAntecedents(DBossNodeList list, int maxDepth, bool limited)
        {
            foreach (DNode child in fChildren)
                child.AddAntecedents(list, limited ? maxDepth - 1 : int.MaxValue);
        }

        internal override void AddAntecedents(DBossNodeList list, int depth)
        {
            if (depth < 0 || list.Contains(this))
                return;
            list.Add(this);
            foreach (DNode child in fChildren)
                child.AddAntecedents(list, depth == int.MaxValue ? depth : depth - 1);
        }

        public override void ReadBin(Stream stream)
        {
            base.ReadBin(stream);
            int version = stream.ReadVersion(2, "DBossNode.ReadBin");
            int flags = stream.ReadInt();
            base.Ignore = (flags & 1) != 0;
            fPersistentIgnore = (flags & 2) != 0;
            fConditionalIgnore = (flags & 4) != 0;
            Required = (flags & 8) != 0;
            fForced = (flags & 16) != 0;
            fForcedValue = stream.ReadDouble();
            if (version > 1)
                Weight = stream.ReadDouble();
            DbLink.alias = stream.ReadString();
            ReadTopicData(stream);

            int n = stream.ReadInt();
            for (int i = 0; i < n; i++)
                AddChild(ReadNetwork(stream, fKB));
        }

        public override void WriteBin(ref Stream stream)
        {
            base.WriteBin(ref stream);
            stream.WriteInt(2);
            stream.WriteInt((base.Ignore ? 1 : 0) | (fPersistentIgnore ? 2 : 0) | (fConditionalIgnore ? 4 : 0) | (Required ? 8 : 0) | (fForced ? 16 : 0));
            stream.WriteDouble(fForcedValue);
            stream.WriteDouble(Weight);
            stream.WriteString(DbLink.alias);
            WriteTopicData(stream);

            stream.WriteInt(fChildren.Count);
            foreach (DNode child in fChildren)
                WriteNetwork(stream, child);
        }

        protected virtual void ReadTopicData(Stream stream)
        {
        }

        protected virtual void WriteTopicData(Stream stream)
        {
        }

        /// <summary>
        /// Writes the topic's kind, name and ID (the first pass of a .nw2 file).
        /// </summary>
        public void WriteIdBin(Stream stream)
        {
            stream.WriteInt((int)ClassID());
            stream.WriteString(GetName());
            stream.WriteInt(ID);
        }

        public void ReadIdBin(Stream stream)
        {
            ID = stream.ReadInt();
        }
    }

    /// <summary>
    /// A list of topics of one kind, sortable on their names.
    /// </summary>
    public class DTopicList<T> : TLannenoObjectList<T> where T : DBossNode
    {
        public void SortOnNameAscending()
        {
            Sort((a, b) => string.Compare(a.GetName(), b.GetName(), System.StringComparison.CurrentCultureIgnoreCase));
        }
    }

    public class DBossNodeList : DTopicList<DBossNode>
    {
        public void SortOnValueAscending()
        {
            Sort((a, b) => a.Evaluate().CompareTo(b.Evaluate()));
        }
    }

    public class DGoalNodeList : DTopicList<DGoalNode>
    {
    }

    public class DGoalGroupNodeList : DTopicList<DGoalGroupNode>
    {
    }

    public class DCalcedVarNodeList : DTopicList<DCalcedVarNode>
    {
    }

    public class DSimpleVarNodeList : DTopicList<DSimpleVarNode>
    {
    }
}
