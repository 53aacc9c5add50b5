using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalveLia.TranslatedText;
using NWEng_dotNET_core.JalveLia.Stream;

namespace NetWeaver2.Engine
{
    /// <summary>
    /// A goal: the root of a dependency network; its truth value is its network's.
    /// </summary>
    public class DGoalNode : DBossNode
    {
        public DGoalNode(DKnowledgeBase kb, string aName) : base(kb, aName)
        {
        }

        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__GOAL;
        }
    }

    /// <summary>
    /// A group of goals; its truth value is the (weighted) mean of the goals that are not ignored, like UNION.
    /// </summary>
    public class DGoalGroupNode : DBossNode
    {
        public DGoalGroupNode(DKnowledgeBase kb, string aName) : base(kb, aName)
        {
        }

        public DGoalGroupNode(DKnowledgeBase kb, string aName, DBossNodeList someGoals, bool aDiscreteness) : base(kb, aName)
        {
            if (someGoals != null)
                foreach (DBossNode goal in someGoals)
                    AddChild(goal);
        }

        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__GROUP;
        }

        protected override double ComputeValue()
        {
            return DUnionNode.WeightedMean(TruthArgs());
        }
    }

    /// <summary>
    /// A note of a NetWeaver 1 script; the knowledge base keeps it as a document.
    /// </summary>
    public class DNoteNode : DBossNode
    {
        public DNoteNode(DKnowledgeBase kb, string aName) : base(kb, aName)
        {
        }

        public string itsNote = "";

        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__NOTE;
        }
    }

    /**
     *  class DVarNode
     *
     *  A variable: a topic that holds data (a DChoiceItem) and its list of possible choices.
     *  Its value is numeric: the data's number, Invalid when there is no data.
     */
    public class DVarNode : DBossNode
    {
        protected DChoiceItem fData;
        protected List<DChoiceItem> fChoices = new List<DChoiceItem>();

        public DVarNode(DKnowledgeBase kb, string aName) : base(kb, aName)
        {
        }

        public TranslatedInformation Units { get; private set; } = new TranslatedInformation();

        public DChoiceItem GetValue()
        {
            return fData;
        }

        public void SetValue(DChoiceItem aValue)
        {
            fData = aValue;
            Changed(NW_ChangeType.changed_data);
        }

        public override void ClearValue()
        {
            fData = null;
            base.ClearValue();
        }

        public override bool HasData()
        {
            return fData != null;
        }

        public override bool HasRawData()
        {
            return fData != null;
        }

        public int ChoicesCount()
        {
            return fChoices.Count;
        }

        public DChoiceItem GetChoice(int index)
        {
            return fChoices[index];
        }

        public void AddChoice(DChoiceItem aChoice)
        {
            fChoices.Add(aChoice);
            Changed(NW_ChangeType.changed_struct);
        }

        /// <summary>
        /// What answering this input can still add to the topic: the topic's missing data share when the input
        /// is one of its antecedents, MaxValue when it bears no relation to the topic.
        /// </summary>
        public double GetImpact(DBossNode topic)
        {
            DBossNodeList antecedents = new DBossNodeList();
            topic.CollectAntecedents(antecedents);
            return antecedents.Includes(this) ? System.Math.Max(topic.DataDissatisfaction(), 0) : double.MaxValue;
        }

        /// <summary>
        /// Drops repeated choices.
        /// </summary>
        public void ReconcileArgs()
        {
            fChoices = fChoices.GroupBy(c => c.AsString()).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Orders the choices: numbers ascending, then texts.
        /// </summary>
        public void SortArgs()
        {
            fChoices = fChoices.OrderBy(c => c.Use == NW_UseFlags.use_numeric ? 0 : 1).ThenBy(c => c.AsFloat()).ThenBy(c => c.AsString()).ToList();
        }

        protected override double ComputeValue()
        {
            return fData != null ? fData.AsFloat() : ComputeNetworkValue();
        }

        protected virtual double ComputeNetworkValue()
        {
            return Invalid;
        }

        internal override void CollectDataNeeds(List<DVarNode> needs, HashSet<DBossNode> seen)
        {
            if (fData != null && seen.Add(this))
                needs.Add(this);
            else
                base.CollectDataNeeds(needs, seen);
        }

        protected override void ReadTopicData(Stream stream)
        {
            Units = TranslatedInformation.LoadFromStream(stream);
            fChoices.Clear();
            int n = stream.ReadInt();
            for (int i = 0; i < n; i++)
                fChoices.Add(DChoiceItem.ReadFromStream(stream));
            fData = stream.ReadInt() != 0 ? DChoiceItem.ReadFromStream(stream) : null;
        }

        protected override void WriteTopicData(Stream stream)
        {
            TranslatedInformation.SaveToStream(Units, stream);
            stream.WriteInt(fChoices.Count);
            foreach (DChoiceItem c in fChoices)
                c.SaveToStream(stream);
            stream.WriteInt(fData != null ? 1 : 0);
            fData?.SaveToStream(stream);
        }
    }

    /// <summary>
    /// A simple (data) variable: its value comes from the data entered; without data it is missing.
    /// </summary>
    public class DSimpleVarNode : DVarNode
    {
        public DSimpleVarNode(DKnowledgeBase kb, string aName) : base(kb, aName)
        {
        }

        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__SVAR;
        }

        internal override void CollectDataNeeds(List<DVarNode> needs, HashSet<DBossNode> seen)
        {
            if (!Forced(out _) && seen.Add(this))
                needs.Add(this);
        }
    }

    /// <summary>
    /// A calculated variable: its value is computed by its (numeric) network, unless data is entered for it.
    /// </summary>
    public class DCalcedVarNode : DVarNode
    {
        public DCalcedVarNode(DKnowledgeBase kb, string aName) : base(kb, aName)
        {
        }

        public override NW_NodeCodes ClassID()
        {
            return NW_NodeCodes.__CVAR;
        }

        protected override double ComputeNetworkValue()
        {
            return fChildren.Count == 0 ? Invalid : fChildren[0].Evaluate();
        }
    }
}
