using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using EMDS.API;
using WDObjNet;

namespace NetWeaver2.Engine
{
    /// <summary>
    /// The caller-side face of the NetWeaver engine: one knowledge base, the EMDS parameters
    /// that describe its topics, and the binding of data table columns to topics for row by row evaluation.
    /// </summary>
    public class NetWeaverEngine
    {
        private const int ParamInputs = 1001;
        private const int ParamGoals = 1003;
        private const int ParamAntecedents = 1007;
        private const int ParamConsequents = 1008;

        private const int RowInput = 1101;
        private const int RowInputDataQuality = 1102;
        private const int RowOutput = 1105;
        private const int RowOutputDataDissatisfaction = 1106;
        private const int RowOutputDataQuality = 1107;

        private class TopicBinding
        {
            public DBossNode Topic;
            public string ColumnName;
            public List<TopicBinding> Inputs;
        }

        private List<TopicBinding> fInputs = new List<TopicBinding>();
        private List<TopicBinding> fOutputs = new List<TopicBinding>();

        public DKnowledgeBase KB { get; private set; }

        public NetWeaverEngine()
        {
            KB = new DKnowledgeBase();
        }

        /// <summary>
        /// Open a .nw2 knowledge base file (zlib-compressed).
        /// </summary>
        public NetWeaverEngine(string modelFileName) : this()
        {
            using (Stream stream = new ZLibStream(File.OpenRead(modelFileName), CompressionMode.Decompress))
                KB.LoadKbFromStream(stream, modelFileName);
        }

        /// <summary>
        /// Find a topic by name; a name taken from a column may have '_' where the topic has ' '.
        /// </summary>
        public static DBossNode FindTopic(DKnowledgeBase kb, string topicName)
        {
            DBossNode topic = kb.GetNamedObject(topicName) ?? kb.GetNamedObject(topicName.Replace('_', ' '));
            if (topic == null)
                throw new ArgumentException("Unknown NetWeaver topic: " + topicName, nameof(topicName));
            return topic;
        }

        /// <summary>
        /// Describe topics of the knowledge base as EMDS parameters.
        /// 1001: the input variables; 1003: the goals;
        /// 1007: the network of the topic named in param (all its antecedents, the topic itself last);
        /// 1008: the topics whose networks hold the topic named in param, the topic itself first and the topmost last.
        /// </summary>
        public EMDSParameters RetrieveParameters(int code, XElement param)
        {
            EMDSParameters result = new EMDSParameters();
            switch (code)
            {
                case ParamInputs:
                    for (int i = 0; i < KB.VarCount(); i++)
                        result.Add(new EMDSParameter_NWTopic(KB.GetVar(i)) { IsInput = true });
                    break;
                case ParamGoals:
                    for (int i = 0; i < KB.GoalCount(); i++)
                        result.Add(new EMDSParameter_NWTopic(KB.GetGoal(i)) { IsOutput = true });
                    break;
                case ParamAntecedents:
                {
                    DBossNode topic = FindTopic(KB, param.Element("modelTopicName").Value);
                    DBossNodeList antecedents = Antecedents(topic);
                    antecedents.Remove(topic);
                    antecedents.Add(topic);
                    foreach (DBossNode node in antecedents)
                        result.Add(new EMDSParameter_NWTopic(node));
                    break;
                }
                case ParamConsequents:
                {
                    DBossNode topic = FindTopic(KB, param.Element("modelTopicName").Value);
                    DBossNodeList topics = new DBossNodeList();
                    KB.CollectTopics(topics);
                    var holders = new List<KeyValuePair<DBossNode, int>>();
                    foreach (DBossNode node in topics)
                    {
                        DBossNodeList antecedents = Antecedents(node);
                        if (node == topic || antecedents.Contains(topic))
                            holders.Add(new KeyValuePair<DBossNode, int>(node, antecedents.Count));
                    }
                    foreach (var holder in holders.OrderBy(h => h.Key == topic ? -1 : h.Value))
                        result.Add(new EMDSParameter_NWTopic(holder.Key));
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException(nameof(code), code, "Unknown NetWeaver parameter code");
            }
            return result;
        }

        /// <summary>
        /// Fill in each parameter's topic ID and type from the knowledge base; an input that carries a Value gets that value.
        /// </summary>
        public void UpdateEMDSParameters(EMDSParameters parameters)
        {
            foreach (EMDSParameter p in parameters)
            {
                DBossNode topic = FindTopic(KB, p.modelTopicName);
                p.modelTopicID = topic.ID;
                p.modelTopicType = topic.GetType().Name;
                if (p.IsInput && p.Value != null)
                    TDbLinkInfo.SetNodeValue(topic, p.Value);
            }
        }

        /// <summary>
        /// Bind each input parameter's column to its topic and each output topic to its column.
        /// </summary>
        public void InitDataBindings(EMDSParameters parameters)
        {
            fInputs = new List<TopicBinding>();
            fOutputs = new List<TopicBinding>();
            foreach (EMDSParameter p in parameters)
            {
                TopicBinding binding = new TopicBinding
                {
                    Topic = FindTopic(KB, p.modelTopicName),
                    ColumnName = string.IsNullOrEmpty(p.ColumnName) ? p.modelTopicName : p.ColumnName
                };
                if (p.IsInput)
                    fInputs.Add(binding);
                if (p.IsOutput)
                    fOutputs.Add(binding);
            }
            foreach (TopicBinding output in fOutputs)
            {
                DBossNodeList antecedents = Antecedents(output.Topic);
                output.Inputs = fInputs.Where(b => antecedents.Contains(b.Topic)).ToList();
            }
        }

        /// <summary>
        /// Evaluate one row: set the bound inputs from the 1101 row (missing data clears them), evaluate each bound output
        /// and write its value (1105), data dissatisfaction (1106) and data quality (1107: the mean of its inputs' data
        /// quality, taken from the 1102 row or else dataQuality).
        /// </summary>
        public void ProcessRow(DataRowDictionary rows, double dataQuality)
        {
            rows.TryGetValue(RowInput, out DataRow inRow);
            rows.TryGetValue(RowInputDataQuality, out DataRow dqRow);
            rows.TryGetValue(RowOutput, out DataRow outRow);
            rows.TryGetValue(RowOutputDataDissatisfaction, out DataRow ddRow);
            rows.TryGetValue(RowOutputDataQuality, out DataRow outDqRow);

            Dictionary<TopicBinding, double> quality = new Dictionary<TopicBinding, double>();
            foreach (TopicBinding input in fInputs)
            {
                TDbLinkInfo.SetNodeValue(input.Topic, GetCell(inRow, input.ColumnName));

                object dq = GetCell(dqRow, input.ColumnName);
                quality[input] = dq == null ? dataQuality : Convert.ToDouble(dq, CultureInfo.InvariantCulture);
            }

            foreach (TopicBinding output in fOutputs)
            {
                SetCell(outRow, output.ColumnName, output.Topic.Evaluate());
                SetCell(ddRow, output.ColumnName, output.Topic.DataDissatisfaction());
                SetCell(outDqRow, output.ColumnName, output.Inputs.Count == 0 ? dataQuality : output.Inputs.Average(b => quality[b]));
            }
        }

        private static DBossNodeList Antecedents(DBossNode topic)
        {
            DBossNodeList antecedents = new DBossNodeList();
            topic.CollectAntecedents(antecedents);
            return antecedents;
        }

        private static DataColumn FindColumn(DataRow row, string columnName)
        {
            if (row == null)
                return null;
            DataColumnCollection columns = row.Table.Columns;
            if (columns.Contains(columnName))
                return columns[columnName];
            return columns.Contains(columnName.Replace(' ', '_')) ? columns[columnName.Replace(' ', '_')] : null;
        }

        private static object GetCell(DataRow row, string columnName)
        {
            DataColumn column = FindColumn(row, columnName);
            if (column == null || row.IsNull(column))
                return null;
            return row[column];
        }

        private static void SetCell(DataRow row, string columnName, double value)
        {
            DataColumn column = FindColumn(row, columnName);
            if (column != null)
                row[column] = value;
        }
    }
}
