using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using JalveLia.Security;
using JalveLia.Lists;
using JalveLia.Types;
using JalveLia.Time;
using JalveLia.XML;
using JalveLia.TranslatedText;
using JalveLia.DbUtils;
using JalveLia.Dialog;
using static JalveLia.Math.TLannenoMathUtils;
using static JalveLia.DotNetHelpers.SysUtils;
using static JalveLia.DotNetHelpers.DateUtils;
using System.Data;
using NWEng_dotNET_core.JalveLia.Stream;
using System.Diagnostics;

namespace NetWeaver2.Engine
{
    /**
     *  class DKnowledgeBase
     *
     *  TKnowledgeBase is the file format wrapper for project knowledge bases.
     *  It incorporates a list of needs topic nodes (including groups, goals,
     *  vars, and calcs), except its knowledge of goals and groups is further
     *  differentuated into "real" goals and groups and "temp" goals and groups.
     *  Temp goals are the parents of a selection of variables or their children.
     *  Likewise, temp groups are multi-parents of other temp goals.  Real goals
     *  and groups reside on the project's Project Needs list, while temp goals
     *  and groups reside on the "evaluated items" list of the currently running
     *  search (Analysis?).
     */
    public class DKnowledgeBase : DDocumentObject
    {
        private string cLicense;
        private DCalcedVarNodeList fCalcs;
        private DConstantList fConstants;
        private string fContainerFilename;              // This is a non-nw file that wraps (contains) the current NW file. (i.e., the .nw is in a .nwp, or a .weave file).
        protected bool fDbCfgDirty;
        protected string fDbCfgFilename;
        private TLannenoObjectList<TDbInfo> fDBs;
        private TDbTableJoinInfoList fDbTableJoins;
        private TLannenoObjectList<TDbTableInfo> fDbTables;
        private bool fDirty;
        private bool fDirtyData;
        private TranslatedInformation fDisplayName;
        protected string fFilename;
        private DGoalNodeList fGoals;
        private DGoalGroupNodeList fGroups;
        private bool fHush;
        // Find vars are the current location of the Knowledge Base text Find routines.  Same deal...
        protected TLannenoTranslatedRtfDocItem find_Doc;
        protected int find_DocIndex;            // When the document is accessed, which one was used
        public string find_string;              // The string searched for
        protected int find_StringOccurrence;    // What occurrence of that string has been found
        protected int find_StringPos;           // Position in the text of the document last found...
        protected DBossNode find_Topic;         // Topic object of the found item
        protected int find_TopicIndex;          // The index of the found goal doc, needed to get docs
        protected DNode find_TopicNode;         // The node or link which is the root node found...
        protected int find_TopicNodeIndex;      // The node of the topic last searched...
        protected int find_TopicType;           // Type of object found: goal, calc (both members of the hierarchy), or variable
        protected int find_WhereType;           // Location of found text: fld_Title, fld_Body, etc...
        protected double fLastMod;              // Last time project data/KB structure was modified
        private DDocumentObject fMeta;  //  data about the KB itself (name, author etc)
        private string fName;                   // The name of the .NW file, or rather, the KB.
        private int fNextNodeID;                // The next node ID that should be used.
        private DBossNode fOrphanBoss;
        private bool fSecured;                  // Flag indicating whether the knowledge base is secured or not.
        private uint fSecurityFlags;            // Bit-encoded set of allow-able "options" for developers
        private string fSecurityLock;
        private DGoalGroupNodeList fTempGroups;
        private Dictionary<int, DBossNode> fTopicsByID;              // maps ID to topic
        private SortedDictionary<string, DBossNode> fTopicsByName;   // maps name to topic
        private bool fTrackChanges;
        private DSimpleVarNodeList fVars;
        private string oLicense;
        public bool showDevDocs;
        public bool showPrivateDocs;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public DKnowledgeBase()
        {
            Init();
            NW_JsonOutputOptionsSet = new List<NW_JsonOutputOptions>();
        }

        public List<NW_JsonOutputOptions> NW_JsonOutputOptionsSet { get; set; }
        /// <summary>
        /// Facilitates direct getting and loading (into the engine) of JSON data.
        /// </summary>
        public string CurrentDataAsJSON
        {
            get { return GetDataAsJSON(); }
            set { SetDataAsJSON(value); }
        }

        /// <summary>
        /// A guid that uniquely identifies this model. Is intended to not change during it's lifetime! Check out the Guid Class for 
        /// more info. Hope the props are fine.
        /// </summary>
        public DGuid Guid { get; private set; }

        /// <summary>
        /// When the outside programs asks, they see's these. These constants, unlike others, aren't based around the knowing of other evidence or
        /// other values.
        /// </summary>
        public DConstantList ItsConstants
        {
            get {
                if (fConstants == null) fConstants = new DConstantList();
                return fConstants;
            }
        }

        /// <summary>
        /// Turns on change tracking.
        /// </summary>
        public bool TrackChanges
        {
            set { fTrackChanges = value; }
        }

        /// <summary>
        /// Adding new constants, used for already "learned" or "known" results.
        /// </summary>
        /// <param name="key">String key used to label the constant.</param>
        public void AddConstant(string key)
        {
            fConstants.AddConstant(key);

        }// end of AddConstant

        /// <summary>
        /// Add a new database with the given filename.
        /// </summary>
        /// <param name="aFileName">Filename/connection string.</param>
        /// <param name="suppressLogin">Whether to suppress the login screen by trying to login with no password.</param>
        /// <returns>The db added.</returns>
        public TDbInfo AddDb(string aFileName, bool suppressLogin = false)
        {
            return AddDb_(aFileName, suppressLogin);
        }

        /// <summary>
        /// Add a new database with the given filename.
        /// </summary>
        /// <param name="aFileName">Filename/connection string.</param>
        /// <param name="suppressLogin">Whether to suppress the login screen by trying to login with no password.</param>
        /// <returns>The db added.</returns>
        private TDbInfo AddDb_(string aFileName, bool suppressLogin)
        {
            TDbInfo result = null;

            // See if it already exists...
            if (fDBs != null)
            {
                foreach (TDbInfo di in fDBs)
                {
                    // A database already in the list is returned as it is and not added again.
                    if (!(di.IsSameDB(aFileName)))
                        continue;

                    result = di;
                    return result;
                }
            }

            // Nope, so add a new one...
            TDbInfo temp = new TDbInfo(aFileName, suppressLogin);
            // An invalid database yields null, but a db-link change is still tracked.
            if (temp.IsValid())
            {
                fDBs.Add(temp);
                result = temp;
            }

            DSession.TrackChange(NW_ChangeType.changed_dblink, this);

            return result;
        }

        /// <summary>
        /// Add a new database table in the given DB.
        /// </summary>
        /// <param name="aDb">The parent DB.</param>
        /// <param name="aTableName">The name of the table in question.</param>
        /// <param name="aDataTable">The data table for the db table in question.</param>
        /// <returns>The table added.</returns>
        public TDbTableInfo AddDbTable(TDbInfo aDb, string aTableName, DataTable aDataTable)
        {
            TDbTableInfo result = null;
            TDbTableInfo temp = new TDbTableInfo(aDb, aTableName, aDataTable);
            if (temp.IsValid())
            {
                fDbTables.Add(temp);
                result = temp;
            }

            DSession.TrackChange(NW_ChangeType.changed_dblink, this);

            return result;
        }

        /// <summary>
        /// Add another dependency with where to join two tables to connect data.
        /// </summary>
        /// <param name="aJoin">Name of the link related to... probably a master?</param>
        public bool AddDbTableJoin(TDbTableJoinInfo aJoin)
        {
            bool result = false;
            aJoin.Init(this);
            // A join must link two distinct, non-null tables. It is added to the slave first and
            // removed again if the master refuses it, so either both tables hold the join or
            // neither does.
            if (aJoin.masterTable != aJoin.slaveTable &&
                aJoin.masterTable != null &&
                aJoin.slaveTable != null &&
                aJoin.slaveTable.AddJoin(aJoin) == true)
            {
                if (aJoin.masterTable.AddJoin(aJoin) == false)
                    aJoin.slaveTable.RemoveJoin(aJoin);
                else
                {
                    fDbTableJoins.Add(aJoin);
                    result = true;
                }
            }

            // The change is tracked even when the join is refused.
            DSession.TrackChange(NW_ChangeType.changed_dblink, this);

            return result;
        }

        /// <summary>
        /// Add a topic to the project KB list of needs.
        /// </summary>
        /// <param name="aNode">Node to add.</param>
        /// <returns>True if added.</returns>
        public virtual bool AddTopic(DBossNode aNode)
        {
            bool result = false;
            // Names must be non-empty and unique across all topic types, compared without case. A
            // refused node is not indexed and gets no create notice.
            if (IsUsedName(aNode.GetName()) == false)
            {
                switch (aNode.ClassID())
                {
                    // Each typed list is re-sorted after every add, so index-based getters always
                    // walk topics in name order.
                    case NW_NodeCodes.__GROUP:
                        fGroups.Add(aNode as DGoalGroupNode);
                        fGroups.SortOnNameAscending();
                        break;
                    case NW_NodeCodes.__GOAL:
                        fGoals.Add(aNode as DGoalNode);
                        fGoals.SortOnNameAscending();
                        break;
                    case NW_NodeCodes.__CVAR:
                        fCalcs.Add(aNode as DCalcedVarNode);
                        fCalcs.SortOnNameAscending();
                        break;
                    case NW_NodeCodes.__SVAR:
                        fVars.Add(aNode as DSimpleVarNode);
                        fVars.SortOnNameAscending();
                        break;
                }
                // Dictionary.Add throws on a repeated ID, so every added node must carry an ID not
                // yet in use.
                fTopicsByID.Add(aNode.ID, aNode);
                fTopicsByName.Add(aNode.GetName().ToLower(), aNode);
                aNode.Changed(NW_ChangeType.changed_create);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// If the model knowledge base is "dirty", builds the last modification date. Janky but here ya go!
        /// </summary>
        public void BuildLastModification()
        {
            if (fDirty)
                fLastMod = TLannenoTime.LannenoNowUTC();
        }

        /// <summary>
        /// Count of all calcs in the model.
        /// </summary>
        /// <returns>Integer count of all calcs.</returns>
        public int CalcCount()
        {
            return fCalcs.Count;
        }

        /// <summary>
        /// Mark the model knowledge base as changed for save purposes.
        /// </summary>
        /// <param name="typeChange">Change type made, determines if anything is done with the change type (such as tracking).</param>
        public override void Changed(NW_ChangeType typeChange)
        {
            // Changes are ignored while hushed or while a file is being read.
            if (fHush || DSession.GReading)
                return;

            fDirty = true;
            if (fTrackChanges)
                DSession.TrackChange(typeChange, this);

        }// end of Changed

        /// <summary>
        /// Mandatory override to get the id of this particular node type.
        /// </summary>
        /// <returns>Node code to id learning results knowledge base.</returns>
        public override NW_NodeCodes ClassID()
        {

            return NW_NodeCodes.__PROJ;

        }// end of ClassID

        /// <summary>
        /// Clear out all results on the model and nodes.
        /// </summary>
        public void ClearAll()
        {
            Dictionary<int, DBossNode>.ValueCollection topics = fTopicsByID.Values;
            if (topics != null)
                foreach (DBossNode node in topics)
                    node.ClearValue();

            // Temp groups are not in the ID map, so they are cleared separately. Reset and
            // UnskipAll do the same.
            if (fTempGroups != null)
                foreach (DGoalGroupNode obj in fTempGroups)
                    obj.ClearValue();

        }// end of ClearAll

        /// <summary>
        /// Closes the Db config databases, tables and joins/connections.
        /// </summary>
        public void CloseDbCfg()
        {
            fDbCfgFilename = "";

            // The loop runs from the end because RemoveDb shrinks the list being indexed.
            for (int i = DbCount() - 1; i >= 0; i--)
                RemoveDb(GetDb(i));

            // Make sure no var or calc is still using the db stuff...
            Dictionary<int, DBossNode>.ValueCollection topics = fTopicsByID.Values;
            if (topics != null)
                foreach (DBossNode node in topics)
                {
                    TDbLinkInfo info = node.DbLink;
                    if (info != null)
                        info.Clear();
                }

            fDbCfgDirty = false;

        }// end of CloseDbCfg

        /// <summary>
        /// Collect stored document names.
        /// </summary>
        /// <param name="aList"> Sorted list of names of documents stored.</param>
        public override void CollectDocNames(SortedDictionary<string, object> aList)
        {
            base.CollectDocNames(aList);

            Dictionary<int, DBossNode>.ValueCollection topics = fTopicsByID.Values;
            if (topics != null)
                foreach (DBossNode node in topics)
                    node.CollectDocNames(aList);

        }// end of CollectDocNames

        /// <summary>
        /// Collects all of the model topics into a sorted list.
        /// </summary>
        /// <param name="topics">The sorted list of topics.</param>
        public void CollectTopics(SortedDictionary<string, object> topics)
        {
            Dictionary<int, DBossNode>.KeyCollection nodeIds = fTopicsByID.Keys;
            if (nodeIds != null)
                foreach (int id in nodeIds)
                {
                    DBossNode node = fTopicsByID[id];
                    topics.Add(node.GetName(), node);
                }

        }// end of CollectTopics

        /// <summary>
        /// Collects all of the model topics into a list.
        /// </summary>
        /// <param name="topics">The list of topics.</param>
        public void CollectTopics(DBossNodeList topics)
        {
            SortedDictionary<string, DBossNode>.ValueCollection nodes = fTopicsByName.Values;
            if (nodes != null)
                foreach (DBossNode node in nodes)
                    topics.Add(node);

        }// end of CollectTopics

        /// <summary>
        /// Count of all data-collection constants.
        /// </summary>
        /// <returns>Number of constants.</returns>
        public int ConstantCount()
        {
            return fConstants.ConstantCount();
        }

        /// <summary>
        /// Create a new goal group.
        /// </summary>
        /// <param name="aName">Name of the group.</param>
        /// <param name="someGoals">The goals to add to the group.</param>
        /// <param name="aDiscreteness">Discreteness flag.</param>
        /// <param name="temp">True to keep the group on the temporary group list.</param>
        /// <returns>The created goal group.</returns>
        public DGoalGroupNode CreateGroup(string aName, DBossNodeList someGoals, bool aDiscreteness = false, bool temp = false)
        {
            // Temp groups stay out of the topic maps and go only on the temp list.
            DGoalGroupNode n = new DGoalGroupNode(this, aName, someGoals, aDiscreteness);
            if (!temp)
                AddTopic(n);
            else
            {
                fTempGroups.Add(n);
                n.Changed(NW_ChangeType.changed_create);
            }

            return n;
        }

        /// <summary>
        /// Add quotes if a comma is detected in the in the source.
        /// </summary>
        /// <param name="src">Source text to quote or not.</param>
        /// <returns>Qouted, or not, source material.</returns>
        public static string AddQuotes(string src)
        {
            string retVal = String.Empty;
            if (src.Contains(','))
                retVal = "\"" + src + "\"";
            else
                retVal = src;

            return retVal;
        }// end of AddQuotes()

        /// <summary>
        /// Get incoming results from the defined CSV data source to format the return data as a CSV.
        /// </summary>
        /// <param name="title">The title provided to search for.</param>
        /// <returns>CSV file in text format.</returns>
        public string CurrentDataAsCSV(string title)
        {
            DBossNode node;
            double lastResult;
            string tempString;
            string retVal = "";
            string delimiter = ",";

            var rows = new System.Collections.Specialized.OrderedDictionary();

            try
            {
                rows.Add("name" + delimiter + "hint" + delimiter + "type" + delimiter + "value" + delimiter + "forced" + delimiter + "ignored", "name" + delimiter + "hint" + delimiter + "type" + delimiter + "value" + delimiter + "forced" + delimiter + "ignored");

                for (int i2 = 0; i2 < VarCount(); i2++)
                {
                    node = GetVar(i2);
                    var varNode = node as DVarNode;
                    DChoiceItem dcItem = varNode.GetValue();
                    // AddQuotes wraps a field only when it contains a comma.
                    tempString = dcItem == null ? "" : AddQuotes(dcItem.AsString());
                    // Keys are the full row text. Topic names are unique across all types, so no
                    // two rows collide in the OrderedDictionary.
                    rows.Add(AddQuotes(node.GetName()) + delimiter + AddQuotes(node.GetHint()) + delimiter + "data" + delimiter + tempString + delimiter + Convert.ToString(Convert.ToInt32(node.Forced(out lastResult))) + delimiter + Convert.ToString(Convert.ToInt32(node.Ignore)), AddQuotes(node.GetName()) + delimiter + AddQuotes(node.GetHint()) + delimiter + "data" + delimiter + tempString + delimiter + Convert.ToString(Convert.ToInt32(node.Forced(out lastResult))) + delimiter + Convert.ToString(Convert.ToInt32(node.Ignore)));
                }

                for (int i2 = 0; i2 < CalcCount(); i2++)
                {
                    node = GetCalc(i2);
                    lastResult = node.Evaluate();
                    // Double.MaxValue marks a calc with no valid result, and it is written as
                    // "invalid". Goal values are written without this check.
                    tempString = lastResult != Double.MaxValue ? AddQuotes(FloatToStr(lastResult)) : "invalid";
                    rows.Add(AddQuotes(node.GetName()) + delimiter + AddQuotes(node.GetHint()) + delimiter + ("calculation") + delimiter + tempString + delimiter + Convert.ToString(Convert.ToInt32(node.Forced(out lastResult))) + delimiter + Convert.ToString(Convert.ToInt32(node.Ignore)), AddQuotes(node.GetName()) + delimiter + AddQuotes(node.GetHint()) + delimiter + ("calculation") + delimiter + tempString + delimiter + Convert.ToString(Convert.ToInt32(node.Forced(out lastResult))) + delimiter + Convert.ToString(Convert.ToInt32(node.Ignore)));
                }

                for (int i2 = 0; i2 < GoalCount(); i2++)
                {
                    node = GetGoal(i2);
                    lastResult = node.Evaluate();
                    tempString = AddQuotes(FloatToStr(lastResult));
                    rows.Add(AddQuotes(node.GetName()) + delimiter + AddQuotes(node.GetHint()) + delimiter + ("dependency network") + delimiter + tempString + delimiter + Convert.ToString(Convert.ToInt32(node.Forced(out lastResult))) + delimiter + Convert.ToString(Convert.ToInt32(node.Ignore)), AddQuotes(node.GetName()) + delimiter + AddQuotes(node.GetHint()) + delimiter + ("dependency network") + delimiter + tempString + delimiter + Convert.ToString(Convert.ToInt32(node.Forced(out lastResult))) + delimiter + Convert.ToString(Convert.ToInt32(node.Ignore)));
                }

                retVal = string.Join(Environment.NewLine, rows.Values.Cast<object>());
            }
            finally
            {
                rows.Clear();
            }

            return retVal;
        }

        /// <summary>
        /// Strip any and all tabs.
        /// </summary>
        /// <param name="src">Source text.</param>
        /// <returns>Text without tabs.</returns>
        public static string StripTabs(string src)
        {
            // Each tab becomes two spaces, so field text cannot break the tab-separated columns.
            return StringReplace(src, Convert.ToString((char)(9)), "  ", Convert.ToInt32(TReplaceFlags.rfReplaceAll));
        }// end of StripTabs()

        /// <summary>
        /// Wharf for getting the CSV file data (data as a TSV).
        /// </summary>
        /// <param name="title">The title provided to search for.</param>
        /// <returns>TSV file in text format.</returns>
        public string CurrentDataAsTSV(string title)
        {
            DBossNode node;
            double lastResult;
            string tempString;
            string retVal = "";
            string delimiter = "\t";

            var rows = new System.Collections.Specialized.OrderedDictionary();

            try
            {
                rows.Add("name" + delimiter + "hint" + delimiter + "type" + delimiter + "value" + delimiter + "forced" + delimiter + "ignored", "name" + delimiter + "hint" + delimiter + "type" + delimiter + "value" + delimiter + "forced" + delimiter + "ignored");

                for (int i2 = 0; i2 < VarCount(); i2++)
                {
                    node = GetVar(i2);
                    var varNode = node as DVarNode;
                    DChoiceItem dcItem = varNode.GetValue();
                    tempString = dcItem == null ? "" : StripTabs(dcItem.AsString());
                    rows.Add(StripTabs(node.GetName()) + delimiter + StripTabs(node.GetHint()) + delimiter + "data" + delimiter + tempString + delimiter + Convert.ToString(Convert.ToInt32(node.Forced(out lastResult))) + delimiter + Convert.ToString(Convert.ToInt32(node.Ignore)), StripTabs(node.GetName()) + delimiter + StripTabs(node.GetHint()) + delimiter + "data" + delimiter + tempString + delimiter + Convert.ToString(Convert.ToInt32(node.Forced(out lastResult))) + delimiter + Convert.ToString(Convert.ToInt32(node.Ignore)));
                }

                for (int i2 = 0; i2 < CalcCount(); i2++)
                {
                    node = GetCalc(i2);
                    lastResult = node.Evaluate();
                    tempString = lastResult != Double.MaxValue ? FloatToStr(lastResult) : "invalid";
                    rows.Add(StripTabs(node.GetName()) + delimiter + StripTabs(node.GetHint()) + delimiter + ("calculation") + delimiter + tempString + delimiter + Convert.ToString(Convert.ToInt32(node.Forced(out lastResult))) + delimiter + Convert.ToString(Convert.ToInt32(node.Ignore)), StripTabs(node.GetName()) + delimiter + StripTabs(node.GetHint()) + delimiter + ("calculation") + delimiter + tempString + delimiter + Convert.ToString(Convert.ToInt32(node.Forced(out lastResult))) + delimiter + Convert.ToString(Convert.ToInt32(node.Ignore)));
                }

                for (int i2 = 0; i2 < GoalCount(); i2++)
                {
                    node = GetGoal(i2);
                    lastResult = node.Evaluate();
                    tempString = FloatToStr(lastResult);
                    rows.Add(StripTabs(node.GetName()) + delimiter + StripTabs(node.GetHint()) + delimiter + ("dependency network") + delimiter + tempString + delimiter + Convert.ToString(Convert.ToInt32(node.Forced(out lastResult))) + delimiter + Convert.ToString(Convert.ToInt32(node.Ignore)), StripTabs(node.GetName()) + delimiter + StripTabs(node.GetHint()) + delimiter + ("dependency network") + delimiter + tempString + delimiter + Convert.ToString(Convert.ToInt32(node.Forced(out lastResult))) + delimiter + Convert.ToString(Convert.ToInt32(node.Ignore)));

                }

                retVal = string.Join(Environment.NewLine, rows.Values.Cast<object>());
            }
            finally
            {
                rows.Clear();
            }

            return retVal;
        }

        /// <summary>
        /// Converts the KB current data to a XML Document.
        /// </summary>
        /// <param name="title">The title of the node to search for in the data set.</param>
        /// <returns>The XML formatted string.</returns>
        public string CurrentDataAsXml(string title)
        {
            TLannenoXmlNode tempNode;
            DBossNode node;
            double lastResult;
            string tempString;
            string retVal = "";
            var xmlDoc = new TLannenoXmlNode(null);
            try
            {
                xmlDoc.Indent = 2;
                // The output comes from AsWideString, so the declaration states utf-16 to match.
                xmlDoc.AddHeader("<?xml version='1.0' encoding='utf-16'?>");
                xmlDoc.AddHeader("<!DOCTYPE NetWeaver_State[");
                xmlDoc.AddHeader("<!ELEMENT NetWeaver_State (meta,topics)>");
                xmlDoc.AddHeader("<!ELEMENT meta (knowledgebase,user)>");
                xmlDoc.AddHeader("<!ELEMENT topics (topic+)>");
                xmlDoc.AddHeader("<!ATTLIST knowledgebase name CDATA #IMPLIED>");
                xmlDoc.AddHeader("<!ATTLIST user name CDATA #IMPLIED>");
                xmlDoc.AddHeader("<!ATTLIST user organization CDATA #IMPLIED>");
                xmlDoc.AddHeader("<!ATTLIST user email CDATA #IMPLIED>");
                xmlDoc.AddHeader("<!ATTLIST topic name CDATA #REQUIRED>");
                xmlDoc.AddHeader("<!ATTLIST topic hint CDATA #IMPLIED>");
                xmlDoc.AddHeader("<!ATTLIST topic type CDATA #REQUIRED>");
                xmlDoc.AddHeader("<!ATTLIST topic value CDATA #IMPLIED>");
                xmlDoc.AddHeader("<!ATTLIST topic forced ( 0 | 1 ) \"0\">");
                xmlDoc.AddHeader("<!ATTLIST topic ignored ( 0 | 1 ) \"0\">");
                xmlDoc.AddHeader("]>");

                xmlDoc.Name = "NetWeaver_State";
                xmlDoc.AddComment("");
                TLannenoXmlNode metaElt = xmlDoc.AddElement("meta", "");
                metaElt.AddElement("source", "NetWeaver auto-generated");
                TLannenoXmlNode kbElt = metaElt.AddElement("knowledgebase", "");
                kbElt.AddElement("name", GetName());
                TLannenoXmlNode userElt = metaElt.AddElement("user", "");
                userElt.AddElement("name", DSession.UserName);
                userElt.AddElement("organization", DSession.UserOrganization);
                userElt.AddElement("email", DSession.UserEmailAddress);
                xmlDoc.AddComment("");
                TLannenoXmlNode dataElt = xmlDoc.AddElement("topics", "");
                for (int i2 = 0; i2 < VarCount(); i2++)
                {
                    node = GetVar(i2);
                    tempNode = dataElt.AddElement("topic", "");
                    tempNode.AddElement("name", node.GetName());
                    tempNode.AddElement("hint", node.GetHint());
                    tempNode.AddElement("type", "data");
                    var varNode = node as DVarNode;
                    DChoiceItem dcItem = varNode.GetValue();
                    tempString = dcItem == null ? "" : dcItem.AsString();
                    tempNode.AddElement("value", tempString);
                    tempNode.AddElement("forced", Convert.ToString(Convert.ToInt32(node.Forced(out lastResult))));
                    tempNode.AddElement("ignored", Convert.ToString(Convert.ToInt32(node.Ignore)));
                }

                for (int i2 = 0; i2 < CalcCount(); i2++)
                {
                    node = GetCalc(i2);
                    tempNode = dataElt.AddElement("topic", "");
                    tempNode.AddElement("name", node.GetName());
                    tempNode.AddElement("hint", node.GetHint());
                    tempNode.AddElement("type", "calculation");
                    lastResult = node.Evaluate();
                    tempString = lastResult != Double.MaxValue ? FloatToStr(lastResult) : "invalid";
                    tempNode.AddElement("value", tempString);
                    tempNode.AddElement("forced", Convert.ToString(Convert.ToInt32(node.Forced(out lastResult))));
                    tempNode.AddElement("ignored", Convert.ToString(Convert.ToInt32(node.Ignore)));
                }

                for (int i2 = 0; i2 < GoalCount(); i2++)
                {
                    node = GetGoal(i2);
                    tempNode = dataElt.AddElement("topic", "");
                    tempNode.AddElement("name", node.GetName());
                    tempNode.AddElement("hint", node.GetHint());
                    tempNode.AddElement("type", "dependency network");
                    tempNode.AddElement("value", FloatToStr(node.Evaluate()));
                    tempNode.AddElement("forced", Convert.ToString(Convert.ToInt32(node.Forced(out lastResult))));
                    tempNode.AddElement("ignored", Convert.ToString(Convert.ToInt32(node.Ignore)));
                }

                retVal = xmlDoc.AsWideString;
            }
            finally
            {
                xmlDoc = null;
            }

            return retVal;
        }

        /// <summary>
        /// Are there any changes to cached data on the model?
        /// </summary>
        /// <returns>True if cached model data has changed, false otherwise.</returns>
        public bool DbCfgIsDirty()
        {
            // Any dirty database, table, join or topic link makes the whole configuration dirty.
            if (fDbCfgDirty)
                return true;

            if (fDBs != null)
            {
                foreach (TDbInfo di in fDBs)
                {
                    if (!(di.Dirty))
                        continue;
                    return true;
                }
            }

            if (fDbTables != null)
            {
                foreach (TDbTableInfo dti in fDbTables)
                {
                    if (!(dti.Dirty))
                        continue;
                    return true;
                }
            }

            if (fDbTableJoins != null)
            {
                foreach (TDbTableJoinInfo dtji in fDbTableJoins)
                {
                    if (!(dtji.Dirty))
                        continue;
                    return true;
                }
            }

            Dictionary<int, DBossNode>.ValueCollection topics = fTopicsByID.Values;
            if (topics != null)
            {
                foreach (DBossNode node in topics)
                {
                    TDbLinkInfo info = node.DbLink;
                    if (info == null || !info.Dirty)
                        continue;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Count the number of databases in the model.
        /// </summary>
        /// <returns>Number of databases as an int.</returns>
        public int DbCount()
        {
            return fDBs.Count;
        }// end of DbCount

        /// <summary>
        /// Count the number of database tables in the model.
        /// </summary>
        /// <returns>Count as an int.</returns>
        public int DbTableCount()
        {
            return fDbTables.Count;
        }// end of DbTableCount

        /// <summary>
        /// Count the number of database table joins in the model.
        /// </summary>
        /// <returns>Count as an int.</returns>
        public int DbTableJoinCount()
        {
            return fDbTableJoins.Count;
        }

        /// <summary>
        /// Set the dirty flag for the data items in the model.
        /// </summary>
        /// <param name="aDirtiness">True if dirty.</param>
        public void DirtyData(bool aDirtiness)
        {
            fDirtyData = aDirtiness;
        }

        /// <summary>
        /// Clear out all hierarchy structures on the model. Is called when new nwp or file is loaded, more than file close, plus some.
        /// </summary>
        protected void EmptyProject()
        {
            // The database configuration is closed before the topic maps are cleared, so the
            // topics' db links can still be reached and cleared.
            CloseDbCfg();

            fFilename = "";
            fContainerFilename = "";
            fDbCfgFilename = "";
            find_string = "";
            find_TopicType = 0;
            find_TopicIndex = 0;
            find_TopicNodeIndex = 0;

            // <-- reset these variables so you start over with a new file...

            find_WhereType = 0;
            find_DocIndex = 0;
            find_StringPos = 0;
            find_StringOccurrence = 0;
            find_Topic = null;
            find_TopicNode = null;
            find_Doc = null;
            fDbCfgDirty = false;
            showDevDocs = true;
            showPrivateDocs = true;

            fTopicsByID.Clear();
            fTopicsByName.Clear();
            fVars.Clear();
            fCalcs.Clear();
            fGoals.Clear();
            fGroups.Clear();
            // Temp groups are not in the topic maps, so they are cleared separately.
            fTempGroups.Clear();
            fDirtyData = false;

        }// end EmptyProject

        /// <summary>
        /// Get the evaluation of the current result node list.
        /// </summary>
        /// <param name="resultNodes">The nodes to evaluate.</param>
        /// <param name="values">Their values.</param>
        public static void Evaluate(DBossNodeList resultNodes, ref double[] values)
        {
            // values must have at least as many entries as resultNodes.
            for (int i = 0; i < resultNodes.Count; i++)
                values[i] = resultNodes[i].Evaluate();

        }

        /// <summary>
        /// Evaluate all elements in the results node list.
        /// </summary>
        /// <param name="resultNodes">Hopefully the results.</param>
        public static void Evaluate(DBossNodeList resultNodes)
        {
            for (int i = 0; i < resultNodes.Count; i++)
                resultNodes[i].Evaluate();

        }// end of Evaluate()

        /// <summary>
        /// Loops through each topic/node in the kb to see if it is "dirty" (is data recent, needs evaluation, etc.). Then evaluates if it is.
        /// </summary>
        public void EvaluateAll()
        {
            Dictionary<int, DBossNode>.ValueCollection topics = fTopicsByID.Values;
            if (topics == null)
                return;

            // Only topics flagged dirty are evaluated again.
            foreach (DBossNode node in topics)
                if (node.GetDirty())
                {
                    node.DisplayAsNull = false;
                    node.Evaluate();
                }
        }

        /// <summary>
        /// Write a topic's info to JSON object.
        /// </summary>
        public static void WriteTopicInfo(DBossNode topic, ref TJsonValue jValue, List<NW_JsonOutputOptions> options, ref double x)
        {
            // The name is also written whenever the ID is not, so every entry can still be
            // identified.
            if (options.Contains(NW_JsonOutputOptions.joIncludeName) || !options.Contains(NW_JsonOutputOptions.joIncludeID))
                jValue["name"].AsString = topic.GetName();

            if (options.Contains(NW_JsonOutputOptions.joIncludeID))
                jValue["id"].AsInteger = topic.ID;

            if (options.Contains(NW_JsonOutputOptions.joIncludeHint))
                jValue["hint"].AsString = topic.GetHint();

            if (options.Contains(NW_JsonOutputOptions.joIncludeTopicType))
                jValue["type"].AsString = topic.GetType().ToString();
            // The ignore and forced fields are written only when they are true.
            if (topic.Ignore)
                jValue["ignore"].AsBoolean = true;

            // Forced overwrites x. Callers assign x again after this call.
            if (topic.Forced(out x))
                jValue["forced"].AsBoolean = true;
        }

        public string ExportValuesToJSON(List<NW_JsonOutputOptions> options)
        {
            double dd, x = 0;
            TJsonValue jValue;
            List<TJsonValue> jArrayRef;
            string retVal;

            TJsonValue jBase = new TJsonValue();

            if (options.Contains(NW_JsonOutputOptions.joIncludeData))
            {
                List<TJsonValue> jDataRef = jBase["data"].AsArray;

                if (fVars != null)
                    foreach (DSimpleVarNode v in fVars)
                    {
                        jValue = null;
                        // Vars without data appear only when joIncludeNulls is set, and then with
                        // a null value.
                        if (v.HasData())
                        {
                            jValue = new TJsonValue();
                            WriteTopicInfo(v, ref jValue, options, ref x);
                            DChoiceItem cNode = v.GetValue();
                            switch (cNode.Use)
                            {
                                case NW_UseFlags.use_numeric:
                                    jValue["value"].AsFloat = cNode.AsFloat();
                                    break;
                                case NW_UseFlags.use_boolean:
                                case NW_UseFlags.use_numeric_boolean:
                                    jValue["value"].AsBoolean = cNode.AsBoolean();
                                    break;
                                default:
                                    // An empty string value is emitted as JSON null.
                                    if (string.IsNullOrEmpty(cNode.AsString()))
                                        jValue["value"].SetNull();
                                    else
                                        jValue["value"].AsString = cNode.AsString();
                                    break;
                            }
                        }
                        else
                        if (options.Contains(NW_JsonOutputOptions.joIncludeNulls))
                        {
                            jValue = new TJsonValue();
                            WriteTopicInfo(v, ref jValue, options, ref x);
                            jValue["value"].SetNull();
                        }

                        if (jValue != null)
                            jDataRef.Add(jValue);

                    }
            }

            if (options.Contains(NW_JsonOutputOptions.joIncludeConstants))
            {
                List<TJsonValue> jConstantsRef = jBase["constants"].AsArray;

                if (ConstantCount() > 0)
                {
                    List<string> lstOfKeys = new List<string>();
                    lstOfKeys = GetConstantsList();
                    foreach (string s in lstOfKeys)
                    {
                        TJsonValue jConstNameAndValueObject = new TJsonValue { };
                        jConstNameAndValueObject["name"].AsString = s;
                        jValue = jConstNameAndValueObject;
                        GetConstant(s, out x);
                        // A constant holding Double.MaxValue has no value and is emitted as null.
                        if (x != Double.MaxValue)
                            jValue["value"].AsFloat = x;
                        else
                            jValue["value"].SetNull();
                        jConstantsRef.Add(jValue);
                    }
                }
            }

            if (options.Contains(NW_JsonOutputOptions.joIncludeCalcs))
            {
                // Calcs, goals and groups all go into the same "results" array.
                jArrayRef = jBase["results"].AsArray;

                if (fCalcs != null)
                    foreach (DCalcedVarNode c in fCalcs)
                    {
                        jValue = new TJsonValue();
                        WriteTopicInfo(c, ref jValue, options, ref x);
                        x = c.Evaluate();

                        dd = c.DataDissatisfaction();

                        if (x != Double.MaxValue)
                            jValue["value"].AsFloat = x;
                        else
                            jValue["value"].SetNull();

                        jValue["dd"].AsFloat = dd;
                        jArrayRef.Add(jValue);
                    }
            }

            if (options.Contains(NW_JsonOutputOptions.joIncludeGoals))
            {
                jArrayRef = jBase["results"].AsArray;

                if (fGoals != null)
                    foreach (DGoalNode g in fGoals)
                    {
                        jValue = new TJsonValue();
                        WriteTopicInfo(g, ref jValue, options, ref x);
                        x = g.Evaluate();
                        dd = g.DataDissatisfaction();
                        jValue["value"].AsFloat = x;
                        jValue["dd"].AsFloat = dd;
                        jArrayRef.Add(jValue);
                    }
            }

            if (options.Contains(NW_JsonOutputOptions.joIncludeGroups))
            {
                jArrayRef = jBase["results"].AsArray;

                if (fGroups != null)
                    foreach (DGoalGroupNode gg in fGroups)
                    {
                        jValue = new TJsonValue();
                        WriteTopicInfo(gg, ref jValue, options, ref x);
                        x = gg.Evaluate();
                        dd = gg.DataDissatisfaction();
                        jValue["value"].AsFloat = x;
                        jValue["dd"].AsFloat = dd;
                        jArrayRef.Add(jValue);
                    }
            }

            if (!options.Contains(NW_JsonOutputOptions.joPrettyOutput))
                retVal = jBase.EmitJSON();
            else
                retVal = jBase.EmitPrettyJSON();


            return retVal;
        }

        /// <summary>
        /// Clean carriage returns and new lines.
        /// </summary>
        /// <param name="hint">Hints from topics in the model.</param>
        /// <returns>Stripped of used chars, is a new string.</returns>
        public static string CleanHint(string hint)
        {
            // The order matters: CR LF pairs are replaced first, so each pair becomes one space
            // instead of two.
            List<TReplaceFlags> flags = new List<TReplaceFlags>() { TReplaceFlags.rfReplaceAll };

            int flag = Convert.ToInt32(flags[0]);

            string retVal2 = string.Empty;

            // Clean the tabs...
            retVal2 = StringReplace(hint, Convert.ToString(Convert.ToChar(9)), " ", flag);
            // Clean the <CR>'s...
            retVal2 = StringReplace(retVal2, Convert.ToString(Convert.ToChar(13)) + Convert.ToString(Convert.ToChar(10)), " ", flag);
            // Clean the <LF>'s...
            retVal2 = StringReplace(retVal2, Convert.ToString(Convert.ToChar(10)), " ", flag);
            // Clean the <CR>'s...
            retVal2 = StringReplace(retVal2, Convert.ToString(Convert.ToChar(13)), " ", flag);

            return retVal2;
        }// end of CleanHint

        /// <summary>
        /// Render the current knowledge base to a tab delimited text file.
        /// </summary>
        /// <param name="fn">The full path file name to write to.</param>
        public void ExportValuesToTabText(string fn)
        {
            int i;
            double x, dd;
            DBossNode node;

            string delimiter = "\t";

            var sl = new System.Collections.Specialized.OrderedDictionary();
            try
            {
                if (GoalCount() > 0)
                {
                    sl.Add("Dependency Networks", "Name" + delimiter + "Hint" + delimiter + "Value" + delimiter + "Data Needs% (0=has no data, 100=has all data needs met)");
                    for (i = 0; i < GoalCount(); i++)
                    {
                        node = GetGoal(i);
                        x = node.Evaluate();
                        dd = node.DataDissatisfaction();

                        // A negative dissatisfaction is clamped to 0, so the percentage never
                        // exceeds 100. For example, dd 0.25 gives 75.
                        if (dd < 0)
                            dd = 0;

                        // Goal rows are keyed by their index, while section headings are keyed by
                        // their titles.
                        sl.Add(i.ToString(), node.GetName() + delimiter + CleanHint(node.GetHint()) + delimiter + FloatToStr(x) + delimiter + FloatToStr((1 - dd) * 100));
                    }
                }

                if (CalcCount() > 0)
                {
                    sl.Add("Equations", "Name" + delimiter + "Hint" + delimiter + "Value" + delimiter + "Data Needs% (0=has no data, 100=has all data needs met)");
                    for (i = 0; i < CalcCount(); i++)
                    {
                        node = GetCalc(i);
                        x = node.Evaluate();
                        dd = node.DataDissatisfaction();

                        if (dd < 0)
                            dd = 0;

                        // An invalid calc gets an empty value column.
                        if (x == Double.MaxValue)
                            sl.Add(node.GetName() + delimiter + CleanHint(node.GetHint()) + delimiter + delimiter + FloatToStr((1 - dd) * 100), node.GetName() + delimiter + CleanHint(node.GetHint()) + delimiter + delimiter + FloatToStr((1 - dd) * 100));
                        else
                            sl.Add(node.GetName() + delimiter + CleanHint(node.GetHint()) + delimiter + FloatToStr(x) + delimiter + FloatToStr((1 - dd) * 100), node.GetName() + delimiter + CleanHint(node.GetHint()) + delimiter + FloatToStr(x) + delimiter + FloatToStr((1 - dd) * 100));
                    }
                }

                if (VarCount() > 0)
                {
                    sl.Add("Data", "Name" + delimiter + "Hint" + delimiter + "Value");
                    for (i = 0; i < VarCount(); i++)
                    {
                        node = (GetVar(i));
                        var varNode = node as DSimpleVarNode;
                        DChoiceItem dci = varNode.GetValue();
                        if (dci == null)
                            sl.Add(node.GetName() + delimiter + CleanHint(node.GetHint()) + delimiter, node.GetName() + delimiter + CleanHint(node.GetHint()) + delimiter);
                        else
                            sl.Add(node.GetName() + delimiter + CleanHint(node.GetHint()) + delimiter + dci.AsString(), node.GetName() + delimiter + CleanHint(node.GetHint()) + delimiter + dci.AsString());

                    }
                }

                if (ConstantCount() > 0)
                {
                    sl.Add("Constants", "Name" + delimiter + "Value");

                    List<string> lstOfKeys = new List<string>();
                    lstOfKeys = GetConstantsList();
                    foreach (string key in lstOfKeys)
                    {
                        string tempKey = key;
                        GetConstant(tempKey, out x);
                        // A constant with no value gets an empty value column.
                        if (x == Double.MaxValue)
                            sl.Add(tempKey, tempKey + delimiter);
                        else
                            sl.Add(tempKey, tempKey + delimiter + FloatToStr(x));
                    }
                }

                File.WriteAllLines(fn, sl.Values.Cast<object>().Select(v => v.ToString()));
            }
            finally
            {
                sl.Clear();
            }

        }// end of ExportValuesToTabText

        /// <summary>
        /// Return the model filename. Resolves to container filename if not set.
        /// </summary>
        /// <returns>The model file name.</returns>
        public string Filename()
        {
            string result = fFilename;
            // Falls back to the container file when the knowledge base has no file of its own.
            if (result == "")
                result = fContainerFilename;

            return result;
        }


        public void FillDocList(DDocumentObject anObj, SortedDictionary<string, object> sl, bool sorted)
        {
            sl.Clear();

            bool isUserDoc, showDoc;

            // Bit 256 gates documents flagged 1 and bit 512 gates documents flagged 2. Each is
            // also gated by its show switch. TestPolicy grants both while the knowledge base is
            // unlocked.
            bool miscDocsAllowed = showDevDocs && TestPolicy(256u);
            bool privateDocsAllowed = showPrivateDocs && TestPolicy(512u);

            for (int i2 = 0; i2 < anObj.DocCount(); i2++)
            {
                TLannenoTranslatedRtfDocItem dTemp = anObj.GetDoc(i2);
                // Flag 0 is always shown. Flag 1 is shown only when misc documents are allowed,
                // flag 2 only when private documents are allowed. Any other flag is never shown.
                if (dTemp.Flags != 0)
                    isUserDoc = (dTemp.Flags == 1) & miscDocsAllowed;
                else
                    isUserDoc = true;

                if (!isUserDoc)
                    showDoc = (dTemp.Flags == 2) & privateDocsAllowed;
                else
                    showDoc = true;

                if (showDoc)
                    sl.Add(dTemp.Key, dTemp);
            }

        }// end of FillDocList

        /// <summary>
        /// Get the calc by index.
        /// </summary>
        /// <param name="index">Index of the calc.</param>
        /// <returns>The calc with the specified index.</returns>
        public DCalcedVarNode GetCalc(int index)
        {
            return fCalcs[index];
        }

        /// <summary>
        /// Retrieve the constant by name.
        /// </summary>
        /// <param name="key">The constant name.</param>
        /// <param name="x">Its value.</param>
        /// <returns>False if constant not found. (in which case 'x' becomes double.maxvalue).</returns>
        public bool GetConstant(string key, out double x)
        {
            return fConstants.GetConstant(key, out x);
        }

        /// <summary>
        /// Get the list of constant keys.
        /// </summary>
        /// <returns>The constant keys.</returns>
        public List<string> GetConstantsList()
        {
            return fConstants.RetrieveConstantKeys();
        }

        /// <summary>
        /// Marshall date to JSON and return string.
        /// </summary>
        /// <returns>The string of the JSON formatted model data.</returns>
        private string GetDataAsJSON()
        {
            // This option set produces data, nulls and constants, which is the same shape
            // SetDataAsJSON reads.
            List<NW_JsonOutputOptions> options = new List<NW_JsonOutputOptions> {
                            NW_JsonOutputOptions.joIncludeData,
                            NW_JsonOutputOptions.joIncludeNulls,
                            NW_JsonOutputOptions.joIncludeConstants
                            };

            return ExportValuesToJSON(options);
        }

        /// <summary>
        /// Get the selected database.
        /// </summary>
        /// <param name="i">Selector for db.</param>
        /// <returns>The selected db.</returns>
        public TDbInfo GetDb(int i)
        {
            return fDBs[i];
        }// end of GetDb

        /// <summary>
        /// Get the selected database table.
        /// </summary>
        /// <param name="i">Selector for db table.</param>
        /// <returns>The selected db table.</returns>
        public TDbTableInfo GetDbTable(int i)
        {
            return fDbTables[i];
        }// end of GetDbTable

        /// <summary>
        /// Get the selected database table.
        /// </summary>
        /// <param name="s">String selector for db table.</param>
        /// <returns>The selected db table or null if none is found.</returns>
        public TDbTableInfo GetDbTable(string s)
        {
            TDbTableInfo retVal = null;
            if (fDbTables != null)
                foreach (TDbTableInfo di in fDbTables)
                {
                    if (!(SameText(di.tableName, s)))
                        continue;

                    retVal = di;
                    break;
                }

            return retVal;
        }// end of GetDbTable

        /// <summary>
        /// Get the selected database table join.
        /// </summary>
        /// <param name="i">Selector of table join.</param>
        /// <returns>The selected table join.</returns>
        public TDbTableJoinInfo GetDbTableJoin(int i)
        {
            return fDbTableJoins[i];
        }// end GetDbTableJoin

        /// <summary>
        /// Get the display name of the model, which is the translated name or the filename, whichever is available.
        /// </summary>
        /// <returns>Attempts to resolve both name and file name, but returns file name.</returns>
        public override string GetDisplayName()
        {
            string retVal = fDisplayName.GetTranslated();
            // Falls back to the plain name when no translated name exists.
            if (retVal == null || retVal.Length == 0)
                retVal = fName;

            return retVal;
        }// end of GetDisplayName

        /// <summary>
        /// Get the found goal.
        /// </summary>
        /// <param name="index">Index of the found node.</param>
        /// <returns>The found node.</returns>
        public DGoalNode GetGoal(int index)
        {
            return fGoals[index];
        }

        /// <summary>
        /// Get the found goal grp.
        /// </summary>
        /// <param name="index">Index of the found node.</param>
        /// <returns>The found node.</returns>
        public DGoalGroupNode GetGroup(int index)
        {
            return fGroups[index];
        }

        /// <summary>
        /// "Who am I?" and "Where have I come from?"
        /// </summary>
        /// <returns>Return the knowledge base...</returns>
        protected override DKnowledgeBase GetItsKnowledgeBase()
        {
            return this;
        }// end of GetItsKnowledgeBase

        /// <summary>
        /// Get the .nw filename of the Knowledge Base.
        /// </summary>
        /// <returns>The filename string.</returns>
        public override string GetName()
        {
            return fName;
        }// end of GetName

        /// <summary>
        /// Retrieve an object by it's name from the topics collection.
        /// </summary>
        /// <param name="aName">Name of the object.</param>
        /// <returns>The name found or nil.</returns>
        public DBossNode GetNamedObject(string aName)
        {
            DBossNode node;
            // Keys are stored lowercased in a case-insensitive dictionary, so lookups match
            // regardless of case.
            fTopicsByName.TryGetValue(aName.ToLower(), out node);
            return node;
        }

        /// <summary>
        /// Increment the running node ID count.
        /// </summary>
        /// <returns>The ID desired.</returns>
        public int GetNextNodeID()
        {
            int result = fNextNodeID;
            // Returns the current value and then advances it. ReadBin restores the counter from
            // the file.
            fNextNodeID++;
            return result;
        }// end of GetNextNodeID

        /// <summary>
        /// Gets a node by ID from the topics list.
        /// </summary>
        /// <param name="anID">Id of the node to find.</param>
        /// <returns>The node found, nil if not found.</returns>
        public DBossNode GetNodeFromID(int anID)
        {
            DBossNode result;
            fTopicsByID.TryGetValue(anID, out result);

            return result;

        }// end of GetNodeFromID

        /// <summary>
        /// Get the avatar of the orphan, nothing sticks to him.
        /// </summary>
        /// <returns>A goal node that acts as a place for disconnected nodes.</returns>
        public DBossNode GetOrphanBoss()
        {
            // The orphan node is created and indexed on first use only.
            if (fOrphanBoss == null)
            {
                fOrphanBoss = new DGoalNode(this, " orphan");
                AddTopic(fOrphanBoss);
            }

            return fOrphanBoss;
        }

        /// <summary>
        /// Is the policy ?
        /// </summary>
        /// <param name="kbPolicyNeeded"> Flags which operations are not allowed by a secured KB</param>
        /// <returns> Returns true if policy is set</returns>
        public bool GetPolicy(uint kbPolicyNeeded)
        {
            // Unlike TestPolicy, this ignores the lock state. A zero request always returns false.
            return ((kbPolicyNeeded & fSecurityFlags) != 0);

        }

        /// <summary>
        /// "Gets" the security.
        /// </summary>
        /// <returns>0 if not secure.</returns>
        public int GetSecurityEnforced()
        {
            // The flags are cast to int without a range check, so flags above int.MaxValue come
            // back negative. For example, UInt32.MaxValue comes back as -1.
            return (int)(!fSecured ? 0 : fSecurityFlags);
        }

        /// <summary>
        /// Get the Security flags.
        /// </summary>
        /// <returns>Flags in a uint.</returns>
        public uint GetSecurityFlags()
        {
            return fSecurityFlags;
        }

        /// <summary>
        /// Get a temporary goal group.
        /// </summary>
        /// <param name="index">Index of the group.</param>
        /// <returns>The group at the index.</returns>
        public DGoalGroupNode GetTempGroup(int index)
        {
            return fTempGroups[index];
        }

        /// <summary>
        /// Get the Var by index.
        /// </summary>
        /// <param name="index">Index of the Var.</param>
        /// <returns>The Var with the specified index.</returns>
        public DSimpleVarNode GetVar(int index)
        {
            return fVars[index];
        }

        /// <summary>
        /// How many joy goals does the KB have, anyway?
        /// </summary>
        /// <returns>The count of joy goals in the mode.</returns>
        public int GoalCount()
        {
            return fGoals.Count;
        }

        /// <summary>
        /// Count of goal groups in the model.
        /// </summary>
        /// <returns>The number of groups.</returns>
        public int GroupCount()
        {
            return fGroups.Count;
        }

        /// <summary>
        /// Does the model hold any data?
        /// </summary>
        /// <returns>True if there are db tables or any topic has raw data.</returns>
        public bool HasData()
        {

            // Any db table counts as data, even if no topic holds a value.
            if (DbTableCount() > 0)
                return true;
            else
            {
                Dictionary<int, DBossNode>.ValueCollection topics = fTopicsByID.Values;
                if (topics != null)
                {
                    foreach (DBossNode node in topics)
                    {
                        if (!(node.HasRawData()))
                            continue;
                        return true;
                    }
                }
            }

            return false;
        }// end HasData

        /// <summary>
        /// Get the model data dirty flag.
        /// </summary>
        /// <returns>True if dirty.</returns>
        public bool HasDirtyData()
        {
            return fDirtyData;
        }

        /// <summary>
        /// Learning to report what data is missing.
        /// </summary>
        /// <returns>True if any var has no value.</returns>
        public bool HasMissingData()
        {
            // An empty var list counts as nothing missing.
            if (fVars != null)
            {
                foreach (DSimpleVarNode v in fVars)
                {
                    if (v.GetValue() != null)
                        continue;

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Dig up the saved constants in the database to fill this model's Constant List. Fly through the saved hash table values stored in the saved
        /// state model db to load what the model knows before running it again.
        /// </summary>
        /// <param name="fn">Filename of the saved state.</param>
        public void ImportConstants(string fn)
        {
            double constVal = 0;

            SortedDictionary<string, object> lst = new SortedDictionary<string, object>();

            try
            {
                // Lines are keyed by their full text. Repeated lines therefore collapse, and the
                // constants are applied in sorted order.
                foreach (string line in File.ReadAllLines(fn)) lst[line] = line;
                if (lst.Count > 0)
                {
                    foreach (KeyValuePair<string,object> item in lst)
                    {
                        string aKey;
                        aKey = item.Key;

                        int i = aKey.IndexOf('=');
                        // Only lines of the form name=value with a non-empty name are used. For
                        // example, "rate=0.5" sets rate to 0.5, while "=3" and lines without '='
                        // are skipped.
                        if (i > 0)
                        {
                            string name = aKey.Substring(0, i);
                            string sTemp = aKey;
                            int index = i + 1;
                            // A value that does not parse is stored as Double.MaxValue, which
                            // readers of constants treat as having no value.
                            if (!(LannenoVal(sTemp.Substring(index, sTemp.Length - index), ref constVal)))
                                SetConstant(name, Double.MaxValue);
                            else
                                SetConstant(name, constVal);
                        }
                    }
                }
            }
            finally
            {
                lst.Clear();
            }

        }// end of ImportConstants

        /// <summary>
        /// does the model contain a certain node?
        /// </summary>
        /// <param name="aNode">The node in question.</param>
        /// <returns>Node contained by model?</returns>
        public virtual bool Includes(DBossNode aNode)
        {
            return fTopicsByID.ContainsValue(aNode);
        }

        /// <summary>
        /// Initialize the knowledge base.
        /// </summary>
        public void Init()
        {

            fName = "";
            fOrphanBoss = null;

            fHush = false;
            DSession.gLastDirt = 1;
            // A fresh knowledge base starts out dirty, so it is treated as unsaved.
            fDirty = true;
            fLastMod = TLannenoTime.LannenoNowUTC();
            fDirtyData = false;
            fTrackChanges = false;
            fSecured = false;
            // All bits set means every policy is granted until a file or SetSecurity supplies real
            // flags.
            fSecurityFlags = UInt32.MaxValue;
            fSecurityLock = "";

            fDisplayName = new TranslatedInformation();
            fConstants = new DConstantList();
            fMeta = new DDocumentObject();
            Guid = new DGuid();
            oLicense = "";

            fVars = new DSimpleVarNodeList();
            fCalcs = new DCalcedVarNodeList();
            fGoals = new DGoalNodeList();
            fGroups = new DGoalGroupNodeList();
            fTempGroups = new DGoalGroupNodeList();

            fTopicsByID = new Dictionary<int, DBossNode>();
            fTopicsByName = new SortedDictionary<string, DBossNode>(StringComparer.CurrentCultureIgnoreCase);
            fDBs = new TLannenoObjectList<TDbInfo>();
            fDbTables = new TLannenoObjectList<TDbTableInfo>();
            fDbTableJoins = new TDbTableJoinInfoList();
            // IDs start at 1, so 0 is never issued by GetNextNodeID.
            fNextNodeID = 1;
            cLicense = DSession.License;
            // The new knowledge base registers itself with the session during construction.
            DSession.AddKB(this);

        }// end of Init())

        /// <summary>
        /// Model dirty flag.
        /// </summary>
        /// <returns>True if dirty.</returns>
        public bool IsDirty()
        {
            return fDirty;
        }

        /// <summary>
        /// Check whether the knowledge base is locked.
        /// </summary>
        /// <returns>True if secured.</returns>
        public bool IsLocked()
        {
            return fSecured;
        }

        /// <summary>
        /// Check if a name already exists in the model.
        /// </summary>
        /// <param name="aName">name to check.</param>
        /// <returns>True if already exists.</returns>
        public bool IsUsedName(string aName)
        {
            // A null or empty name counts as used, so AddTopic refuses it.
            if (aName == null || aName.Length == 0)
                return true;

            return GetNamedObject(aName) != null;
        }

        /// <summary>
        /// Load the named db data into the vars.. etc...
        /// </summary>
        public void LoadDbData()
        {
            if (fVars != null)
            {
                foreach (DSimpleVarNode v in fVars)
                {
                    TDbLinkInfo info = v.DbLink;
                    // Only vars linked to both a table and a field receive values.
                    if (info == null || info.table == null || info.field == null)
                        continue;
                    info.ApplyValue();
                }
            }
        }// end of LoadDbData

        /// <summary>
        /// Load KB from stream.
        /// </summary>
        /// <param name="stream">Incoming stream.</param>
        /// <param name="containerFilename">Name of the file that contains the KB.</param>
        public void LoadKbFromStream(Stream stream, string containerFilename)
        {
            fContainerFilename = containerFilename;
            ReadBin(stream);
        }

        public NW_KbGuidMatchType LoadKbGuidFromStream(Stream stream)
        {
            int match;
            NW_KbGuidMatchType result;
            DGuid kbGuid = new DGuid();
            try
            {
                kbGuid.ReadFromStream(stream);
                stream.ReadString();
                stream.ReadString();
                // The guid is followed by the name and filename written by SaveKbGuidToStream.
                // Both must be read past, even though only the guid is compared.
                match = DGuid.Compare(Guid, kbGuid, out _, out _, out _);
            }
            finally
            {
                kbGuid = null;
            }

            // Compare returns 0 for a full match, a negative value for no relation, and a positive
            // value for a partial (branch) match.
            if (match == 0)
                result = NW_KbGuidMatchType.kbgm_Match;
            else
                result = (match < 0 ? NW_KbGuidMatchType.kbgm_None : NW_KbGuidMatchType.kbgm_Partial);

            return result;
        }// end of LoadKbGuidFromStream

        /// <summary>
        /// Creates aliases for the model.
        /// </summary>
        private void MakeAliases()
        {
            TDbLinkInfo info;
            int i, j;
            TDbTableInfo info2;
            TDbTableInfo dbi;
            bool test2;
            int length;

            DBossNodeList lst = new DBossNodeList();
            List<string> nameLst = new List<string>();
            try
            {
                CollectTopics(lst);

                // These reserved field names, plus any aliases already set, are kept out of the
                // generated node aliases.
                nameLst.Add("AREA");
                nameLst.Add("PERIMETER");
                nameLst.Add("FID");
                nameLst.Add("Shape");
                nameLst.Add("FeatureID");
                nameLst.Add("id");

                foreach (DBossNode node in lst)
                {
                    info = node.DbLink;
                    test2 = false;

                    if (info != null)
                    {
                        string sTemp = info.alias;
                        length = sTemp == null ? 0 : sTemp.Length;
                        test2 = length > 0;
                    }

                    if (!(test2))
                        continue;
                    nameLst.Add(info.alias);
                }

                // Aliases already set were collected first, so the generated ones cannot reuse
                // them.
                foreach (DBossNode node in lst)
                {
                    info = node.DbLink;
                    string sTemp = info.alias;
                    length = sTemp == null ? 0 : sTemp.Length;
                    if (length == 0)
                        info.alias = TDbUtils.ConvertToFieldname(TDbType.dbtDBase, node.GetName(), nameLst, false);

                    nameLst.Add(info.alias);
                }

                // The table alias list is built separately and leaves out "id".
                nameLst.Clear();
                nameLst.Add("AREA");
                nameLst.Add("PERIMETER");
                nameLst.Add("FID");
                nameLst.Add("Shape");
                nameLst.Add("FeatureID");
                for (j = 0; j < DbTableCount(); j++)
                {
                    info2 = GetDbTable(j);
                    string sTemp = info2.Alias;
                    length = sTemp == null ? 0 : sTemp.Length;
                    if (length > 0)
                        nameLst.Add(info2.Alias);
                }

                for (j = 0; j < DbTableCount(); j++)
                {
                    dbi = GetDbTable(j);
                    string sTemp = dbi.Alias;
                    length = sTemp == null ? 0 : sTemp.Length;
                    if (length == 0)
                        nameLst.Add(dbi.MakeAlias(nameLst));
                }
            }
            finally
            {
                lst.Free();
                nameLst.Clear();
            }

        }// end MakeAliases

        /// <summary>
        /// Rename method for node handling.
        /// </summary>
        /// <param name="aNode">Node involved in rename.</param>
        private void NameChanged(DBossNode aNode)
        {
            switch (aNode.ClassID())
            {
                case NW_NodeCodes.__GROUP:
                    fGroups.SortOnNameAscending();
                    break;
                case NW_NodeCodes.__GOAL:
                    fGoals.SortOnNameAscending();
                    break;
                case NW_NodeCodes.__CVAR:
                    fCalcs.SortOnNameAscending();
                    break;
                case NW_NodeCodes.__SVAR:
                    fVars.SortOnNameAscending();
                    break;
            }
            // The renamed node's old key is not known here, so the name index is rebuilt from all
            // topics rather than patched.
            fTopicsByName.Clear();
            Dictionary<int, DBossNode>.ValueCollection topics = fTopicsByID.Values;
            if (topics != null)
                foreach (DBossNode node in topics)
                    fTopicsByName.Add(node.GetName().ToLower(), node);
        }

        /// <summary>
        /// Gets the node from the DB alias.
        /// </summary>
        /// <param name="anAlias">alias name.</param>
        /// <returns>The node with the alias, or null.</returns>
        private DBossNode NodeFromAlias(string anAlias)
        {
            Dictionary<int, DBossNode>.ValueCollection topics = fTopicsByID.Values;
            if (topics != null)
                foreach (DBossNode node in topics)
                {
                    var dbNode = node.DbLink;
                    // The comparison is exact and case-sensitive.
                    if (!(dbNode.alias == anAlias))
                        continue;
    
                    return node;
                }

            return null;
        }// end of NodeFromAlias

        /// <summary>
        /// Model knowledge base change tracking.
        /// </summary>
        /// <param name="aNode">Node being changed in model.</param>
        /// <param name="typeChange">Change type.</param>
        public void ObjectChanged(DBossNode aNode, NW_ChangeType typeChange)
        {
            if (fHush || DSession.GReading)
                return;

            // A data change sets only fDirtyData. A structural change sets fDirty, which WriteBin
            // uses to decide whether to branch the GUID.
            if (typeChange == NW_ChangeType.changed_data)
                fDirtyData = true;
            else
                fDirty = true;

            // A rename changes the node's key in the name index and its position in its sorted
            // typed list, so both are rebuilt.
            if (typeChange == NW_ChangeType.changed_name)
                NameChanged(aNode);

            if (fTrackChanges)
                DSession.TrackChange(typeChange, aNode);

        }// end of ObjectChanged

        ///<summary>Generate a new temp name for use as topic name</summary>
        ///<param name="tempCnt">Temp number to generate..</param>
        public static string NextTempName(ref int tempCnt)
        {
            // For example, a counter of 1 gives "_T_1" and leaves the counter at 2.
            string retVal = ("_T_" + tempCnt.ToString());
            tempCnt++;

            return retVal;
        }// end NextTempName

        /// <summary>
        /// Reads the saved KB back into the engine.
        /// </summary>
        /// <param name="stream">The outside stream calling the function.</param>
        public void Read(DLegacyStream stream)
        {
            DBossNode aNode;
            int tempCnt = 1;

            // Check for dummy-file...
            int fileSize = (int)(stream.Size);

            // An empty stream is treated as a placeholder file, and nothing is read.
            if (fileSize <= 0)
                return;

            // GReading suppresses change tracking while the legacy script is read. The finally
            // block clears it even when a record throws.
            DSession.GReading = true;
            DLegacyStream.currKnowledgeBase = this;

            try
            {
                NW_LegacyCodes aCode = NW_LegacyCodes._TEXT;
                // The loop ends when FindKeyWord returns a negative code.
                while ((int)(aCode) > -1)
                {
                    TNW_Callbacks.UpdateStatus(stream.Position / fileSize);

                    aCode = stream.FindKeyWord();
                    switch (aCode)
                    {
                        case NW_LegacyCodes._END:
                            // Nodes are created under temporary names such as _T_1 and _T_2. Their
                            // real names come from Read, and AddTopic checks the real name.
                            aNode = new DSimpleVarNode(this, NextTempName(ref tempCnt));
                            aNode.Read(stream);
                            AddTopic(aNode);
                            break;

                        case NW_LegacyCodes._BOGUS:
                        case NW_LegacyCodes._TEXT:
                            break;

                        case NW_LegacyCodes._CVAR:
                            aNode = new DCalcedVarNode(this, NextTempName(ref tempCnt));
                            aNode.Read(stream);
                            AddTopic(aNode);
                            break;

                        case NW_LegacyCodes._GOAL:
                            aNode = new DGoalNode(this, NextTempName(ref tempCnt));
                            aNode.Read(stream);
                            AddTopic(aNode);
                            break;

                        case NW_LegacyCodes._GROUP:
                            aNode = new DGoalGroupNode(this, NextTempName(ref tempCnt));
                            aNode.Read(stream);
                            AddTopic(aNode);
                            break;

                        case NW_LegacyCodes._NOTE:
                            aNode = new DNoteNode(this, NextTempName(ref tempCnt));
                            aNode.Read(stream);
                            // A note record becomes a document on the knowledge base, not a topic.
                            SetDoc(aNode.GetName(), aNode.GetName(), ((DNoteNode)(aNode)).itsNote, "", null);
                            break;

                        case NW_LegacyCodes._HEADER:
                            SetHeader(stream, stream.ReadBuffer);
                            // Version 1 is refused, and so is anything above 5. Write always
                            // produces version 5.
                            if (stream.FileVersion == 1)
                                throw new Exception("File version 1 not supported.");
                            else if (stream.FileVersion > 5)
                                throw new Exception(string.Format("File version ({0}) too new for this engine.", stream.FileVersion));
                            break;

                        case NW_LegacyCodes._VAR:
                            aNode = new DSimpleVarNode(this, NextTempName(ref tempCnt));
                            aNode.Read(stream);
                            AddTopic(aNode);
                            break;

                        case NW_LegacyCodes._DEBUGNW:
                            TLannenoDialogs.Inform("Script debug: " + stream.ReadBuffer);
                            break;

                        default:
                            string s = "Out of order error reading knowledge base script near line " + stream.LineNumber + "!";
                            if (stream.ReadBuffer.Length != 0)
                                throw new Exception(s + " \rOffending chunk: " + stream.ReadBuffer);
                            else
                                throw new Exception(s);
                    }
                }

                // Topic references can only be resolved once every record has been read.
                ReconcileReadStuff(stream);
            }
            finally
            {
                DSession.GReading = false;
            }

        }// end of Read

        /// <summary>
        /// Reads a binary file from a stream.
        /// </summary>
        /// <param name="inputStream">Incoming stream.</param>
        public override void ReadBin(Stream inputStream)
        {
            // While GReading is set, Changed and ObjectChanged return early, so building nodes
            // during a load neither dirties nor tracks anything.
            DSession.GReading = true;

            DBossNode aNode;
            int length;
            MemoryStream stream = new MemoryStream();
            long startPos = inputStream.CanSeek ? inputStream.Position : -1;
            inputStream.CopyTo(stream);

            stream.Position = (0);

            try
            {
                int theHeadSize = 66;
                byte[] theReadHead = stream.ReadTBytes(theHeadSize);
                byte[] theCheckHead = Encoding.UTF8.GetBytes("(header 6 0 \"binary\" \"NetWeaver2 - Example Makers, inc\" 0 0 0 0 0)");

                // The stream must begin with the same fixed header bytes that WriteBin writes. A
                // single differing byte rejects the whole stream.
                for (int i = 0; i < theHeadSize; i++)
                    if (theReadHead[i] != theCheckHead[i])
                        throw new NetWeaverStreamReadException("Not a recognizable NetWeaver binary format");

                int theVersion = stream.ReadWord();
                // WriteBin always writes version 3, so only versions up to 3 can be read.
                if (theVersion > 3)
                    throw new NetWeaverStreamReadException(string.Format("File version ({0}) too new for this NetWeaver engine! Please upgrade your software.", theVersion));

                DSession.AddStream(stream, theVersion);
                Guid.ReadFromStream(stream);

                //OK - we've loaded the model and decided how to read this thing - 
                //    now we need to restore the license key
                oLicense = stream.ReadString();
                // The second license string (cLicense in WriteBin) is read and dropped, so
                // cLicense keeps the current session's value.
                stream.ReadString();

                // Security data...
                fSecurityFlags = stream.ReadUInt();
                fSecurityLock = stream.ReadString();

                var sLock = fSecurityLock;
                length = sLock == null ? 0 : sLock.Length;
                // The knowledge base counts as secured only when it has a non-empty lock and at
                // least one flag bit. Either one alone leaves it open.
                fSecured = length != 0 && fSecurityFlags != 0;

                // Date of creation...
                ushort ayear = stream.ReadWord();
                ushort month = stream.ReadWord();
                ushort day = stream.ReadWord();
                ushort hour = stream.ReadWord();
                ushort min = stream.ReadWord();
                // A year of 1899 is treated the same as no stored date.
                if (ayear == 1899)
                    ayear = 0;

                if (ayear == 0)
                    fLastMod = TLannenoTime.LannenoNowUTC();
                else
                {
                    // Years below 200 are read as offsets from 1900 with a zero-based month. For
                    // example, year 99 and month 11 become 1999 and 12. Minutes above 59 are reset
                    // to 0.
                    if (ayear < 200)
                    {
                        ayear = (ushort)(ayear + 1900);
                        month++;
                        if (min > 59)
                            min = 0;
                    }

                    try
                    {
                        // Seconds are never stored, so the time is rebuilt to the minute. If the
                        // parts are invalid, the current UTC time is used instead.
                        fLastMod = EncodeDateTime(ayear, month, day, hour, min, 0, 0);
                    }
                    catch (Exception ex)
                    {
                        fLastMod = TLannenoTime.LannenoNowUTC();
                        Debug.WriteLine(ex.Message);
                    }
                }

                fName = stream.ReadString();

                base.ReadBin(stream);

                fMeta.ReadBin(stream);

                length = stream.ReadVersion(1, "DKnowledgeBase.ReadBin (1)");
                // The display name is present only when the version word is positive. WriteBin
                // always writes 1 followed by the name.
                if (length > 0)
                    fDisplayName = TranslatedInformation.LoadFromStream(stream);

                // Make sure we don't have to resize the lists too much as we load items into them.
                fGroups.Capacity = stream.ReadInt();
                fGoals.Capacity = stream.ReadInt();
                fCalcs.Capacity = stream.ReadInt();
                fVars.Capacity = stream.ReadInt();

                DBossNodeList readBinList = new DBossNodeList();
                try
                {
                    int topicsCount = stream.ReadInt();
                    readBinList.Capacity = topicsCount;
                    for (int i = 0; i < topicsCount; i++)
                    {
                        // First, we read in the general knowledge base structure (hierarchy, locations, types of items, etc.).
                        NW_NodeCodes topicType = (NW_NodeCodes)stream.ReadInt();
                        string topicName = stream.ReadString();

                        aNode = null;
                        if (!string.IsNullOrEmpty(topicName))
                        {

                            switch (topicType)
                            {
                                case NW_NodeCodes.__GROUP:
                                    aNode = new DGoalGroupNode(this, topicName);
                                    fGroups.Add((DGoalGroupNode)aNode);
                                    break;
                                case NW_NodeCodes.__GOAL:
                                    aNode = new DGoalNode(this, topicName);
                                    fGoals.Add((DGoalNode)aNode);
                                    break;
                                case NW_NodeCodes.__CVAR:
                                    aNode = new DCalcedVarNode(this, topicName);
                                    fCalcs.Add((DCalcedVarNode)aNode);
                                    break;
                                case NW_NodeCodes.__SVAR:
                                    aNode = new DSimpleVarNode(this, topicName);
                                    fVars.Add((DSimpleVarNode)aNode);
                                    break;
                                default:
                                    aNode = null;
                                    break;
                            }
                        }

                        if (aNode != null)
                        {
                            aNode.ReadIdBin(stream);
                            readBinList.Add(aNode);
                            fTopicsByID.Add(aNode.ID, aNode);
                            fTopicsByName.Add(topicName.ToLower(), aNode);
                        }
                    }

                    fGroups.SortOnNameAscending();
                    fGoals.SortOnNameAscending();
                    fCalcs.SortOnNameAscending();
                    fVars.SortOnNameAscending();

                    fNextNodeID = stream.ReadInt();

                    stream.ReadVersion(0, "DKnowledgeBase.ReadBin (2)");


                    // The first pass creates only empty nodes with their IDs and names, so this
                    // second pass can resolve references to topics that appear later in the file.
                    // Node bodies must come in the same order that WriteBin wrote the ID records.
                    for (int i = 0; i < topicsCount; i++)
                    {
                        // Keep a long load from timing out.
                        if (i % 5 == 0)
                            TNW_Callbacks.Busy();

                        aNode = readBinList[i];

                        // WriteBin writes each node's ID before its body. Here the ID is read and
                        // dropped, and the node is taken by position instead.
                        int unused = stream.ReadInt();
                        
                        aNode.ReadBin(stream);

                        TNW_Callbacks.UpdateStatus((double)i / topicsCount);
                    }
                }
                finally
                {
                    readBinList.Free();
                }

                // WriteBin writes 1, then 0, the constants, and 0. This block reads that sequence
                // back in the same order.
                length = stream.ReadVersion(1, "DKnowledgeBase.ReadBin (3)");
                if (length > 0)
                {
                    stream.ReadVersion(0, "DKnowledgeBase.ReadBin (4)");
                    ItsConstants.ReadFromStream(stream);
                    stream.ReadVersion(0, "DKnowledgeBase.ReadBin (5)");
                }
            }
            finally
            {
                DSession.GReading = false;
                DSession.RemoveStream(stream);
                // The whole input was copied into memory first. On a seekable input this puts the
                // position just past the bytes the knowledge base used, so the caller can keep
                // reading what follows.
                if (startPos >= 0) inputStream.Position = startPos + stream.Position;

                // This sits in the finally block, so the knowledge base counts as unmodified after
                // a read even if the read throws.
                fDirty = false;
            }

        }// end of ReadBin

        /**
         *
         *  Fixup(); reconcile topic pointers with topic ids
         *
         **/
        protected void ReconcileReadStuff(DLegacyStream stream)
        {
            // Vars and calcs are counted twice because they are each walked twice: once to
            // reconcile arguments and once to sort them.
            int wrk = VarCount() + CalcCount() + stream.Hangers.Count + VarCount() + CalcCount();
            // Returning here leaves fDirty unchanged and keeps wrk from ever being a zero divisor
            // below.
            if (wrk == 0)
                return;

            int prog = 0;
            TNW_Callbacks.UpdateStatus(0);

            for (int i2 = 0; i2 < VarCount(); i2++)
            {
                if (i2 % 10 == 1)
                    TNW_Callbacks.Busy();

                TNW_Callbacks.UpdateStatus((i2 + prog) / wrk);
                GetVar(i2).ReconcileArgs();
            }

            prog = prog + VarCount();
            for (int i2 = 0; i2 < CalcCount(); i2++)
            {
                if (i2 % 10 == 1)
                    TNW_Callbacks.Busy();

                TNW_Callbacks.UpdateStatus((i2 + prog) / wrk);
                GetCalc(i2).ReconcileArgs();
            }

            prog = prog + CalcCount();

            // Proxy nodes are resolved after vars and calcs have reconciled their own arguments,
            // and before any arguments are sorted.
            for (int i2 = 0; i2 < stream.Hangers.Count; i2++)
            {
                if (i2 % 10 == 1)
                    TNW_Callbacks.Busy();

                TNW_Callbacks.UpdateStatus((i2 + prog) / wrk);
                (stream.Hangers[i2] as DProxyNode).Reconcile(stream, this);
            }

            prog = prog + stream.Hangers.Count;

            for (int i2 = 0; i2 < VarCount(); i2++)
            {
                if (i2 % 10 == 1)
                    TNW_Callbacks.Busy();

                TNW_Callbacks.UpdateStatus((i2 + prog) / wrk);
                GetVar(i2).SortArgs();
            }

            for (int i2 = 0; i2 < CalcCount(); i2++)
            {
                if (i2 % 10 == 1)
                    TNW_Callbacks.Busy();

                TNW_Callbacks.UpdateStatus((i2 + prog) / wrk);
                GetCalc(i2).SortArgs();
            }

            // Advancing gLastDirt and resetting all topics follows every legacy load.
            DSession.gLastDirt++;
            Reset();
            fDirty = false;
        }// end of ReconcileReadStuff

        /// <summary>
        /// Release the named db table.
        /// </summary>
        /// <param name="aTable">table being released.</param>
        public void ReleaseDbTable(TDbTableInfo aTable)
        {
            if (fVars != null)
            {
                foreach (DSimpleVarNode v in fVars)
                {
                    TDbLinkInfo info = v.DbLink;
                    // Only simple vars are detached here. Calcs keep whatever link they have.
                    if (info == null || info.table != aTable)
                        continue;
                    info.table = null;
                }
            }

            DSession.TrackChange(NW_ChangeType.changed_dblink, this);
        }

        /// <summary>
        /// Removes a database from the model.
        /// </summary>
        /// <param name="aDB">Database being removed.</param>
        public void RemoveDb(TDbInfo aDB)
        {
            // The loop runs backwards because RemoveDbTable removes entries from fDbTables.
            for (int i = DbTableCount() - 1; i >= 0; i--)
            {
                TDbTableInfo dbi = fDbTables[i];
                if (dbi.DB == aDB)
                    RemoveDbTable(dbi);
            }

            fDBs.Remove(aDB);
            DSession.TrackChange(NW_ChangeType.changed_dblink, this);
        }

        /// <summary>
        /// Removes the indicated DB table from the model.
        /// </summary>
        /// <param name="aTable">Table to remove.</param>
        public void RemoveDbTable(TDbTableInfo aTable)
        {
            // The order matters: close the monitor, detach the vars, drop every join that touches
            // the table, then remove the table itself.
            NWEng_ActionController.ActiveController?.CloseDbTableMonitor(aTable);
            ReleaseDbTable(aTable);

            for (int i = DbTableJoinCount() - 1; i >= 0; i--)
            {
                TDbTableJoinInfo join = GetDbTableJoin(i);
                if (aTable == join.masterTable || aTable == join.slaveTable)
                    RemoveDbTableJoin(join);
            }

            fDbTables.Remove(aTable);
            DSession.TrackChange(NW_ChangeType.changed_dblink, this);
        }

        /// <summary>
        /// Removes the indicated DB table join from the model.
        /// </summary>
        /// <param name="aJoin">Table join to remove.</param>
        public void RemoveDbTableJoin(TDbTableJoinInfo aJoin)
        {
            fDbTableJoins.Remove(aJoin);
            DSession.TrackChange(NW_ChangeType.changed_dblink, this);
        }

        /// <summary>
        /// Removes a topic from the project KB list of needs.
        /// </summary>
        /// <param name="aNode">Node to remove.</param>
        /// <returns>True if node had to be removed.</returns>
        public virtual bool RemoveTopic(DBossNode aNode)
        {
            bool result;
            bool result2 = false;
            bool wasDirty = fDirty;
            fTopicsByID.Remove(aNode.ID);
            fTopicsByName.Remove(aNode.GetName().ToLower());

            switch (aNode.ClassID())
            {
                case NW_NodeCodes.__GROUP:
                    // A group may be on the temp list, the real list, or both. Children are
                    // unbonded only when it was on one of them. The loop relies on UnBond removing
                    // the child from this node, otherwise it never ends.
                    result2 = fTempGroups.Remove(aNode as DGoalGroupNode);
                    result = fGroups.Remove(aNode as DGoalGroupNode) | result2;
                    if (result)
                        while (aNode.ChildrenCount() > 0)
                            aNode.GetChild(0).UnBond(aNode);
                    break;
                case NW_NodeCodes.__GOAL:
                    result = fGoals.Remove(aNode as DGoalNode);
                    break;
                case NW_NodeCodes.__CVAR:
                    result = fCalcs.Remove(aNode as DCalcedVarNode);
                    break;
                case NW_NodeCodes.__SVAR:
                    result = fVars.Remove(aNode as DSimpleVarNode);
                    break;
                default:
                    result = false;
                    break;
            }

            if (result)
                Changed(NW_ChangeType.changed_create);
            // Removing a temp group puts fDirty back to its earlier value, so temp groups never
            // make the knowledge base count as modified.
            if (result2)
                fDirty = wasDirty;

            return result;
        }

        /// <summary>
        /// Resets model.
        /// </summary>
        public void Reset()
        {
            Dictionary<int, DBossNode>.ValueCollection topics = fTopicsByID.Values;
            if (topics != null)
                foreach (DBossNode node in topics)
                    node.Reset();

            if (fTempGroups != null)
                foreach (DGoalGroupNode obj in fTempGroups)
                    obj.Reset();

        }// end Reset()

        /// <summary>
        /// Resets the databases and refreshes data.
        /// </summary>
        public void ResetDbs()
        {
            if (fDbTables != null)
            {
                foreach (TDbTableInfo dbi in fDbTables)
                    dbi.MoveTo(-1);
            }
        }

        /// <summary>
        /// Save the knowledge base guid to a stream.
        /// </summary>
        /// <param name="stream">A stream.</param>
        public void SaveKbGuidToStream(Stream stream)
        {
            Guid.SaveToStream(stream);
            stream.WriteString(GetName());
            stream.WriteString(fFilename);
        }// end of SaveKbGuidToStream

        /// <summary>
        /// Save the knowledge base to a stream.
        /// </summary>
        /// <param name="stream">A stream.</param>
        public void SaveKbToStream(ref Stream stream)
        {
            WriteBin(ref stream);
        }// end of SaveKbToStream

        /// <summary>
        /// Set the given constant equal to x; create if not 
        /// previously existing.
        /// </summary>
        /// <param name="key">Constant name.</param>
        /// <param name="x">Value.</param>
        /// <returns>False if no item needed to be created/changed.</returns>
        public bool SetConstant(string key, double x)
        {
            bool result = fConstants.SetConstant(key, x);
            // Changing a constant marks a structural change, not a data change.
            fDirty = true;
            return result;
        }// end of SetConstant

        /// <summary>
        /// Load existing data in from a mixture of data, a legacy remnant.. from EvaluateAll() and From other mixes, so data might not make smse or show the entire structure of data in a KB. 
        /// Also used to convert a text representation into an open, usable and real data source for use in Web Services or Unit Test runs against a model.
        /// </summary>
        /// <param name="json">Incoming data which is post engine-eval.</param>
        private void SetDataAsJSON(string json)
        {
            DBossNode dbn;

            TJsonValue j = TJsonValue.ParseJSON(json);

            // The order is clearall first, then constants, then data, so a clear cannot wipe
            // values set in the same call.
            if (j.HasField("options"))
            {
                TJsonValue jOptions = j["options"];

                if (jOptions != null)
                    if (jOptions.HasField("clearall") && jOptions["clearall"].AsBoolean)
                        ClearAll();
            }

            if (j.HasField("constants"))
            {
                List<TJsonValue> jCs = j["constants"].AsArray;

                if (jCs != null)
                    foreach (TJsonValue jC in jCs)
                        if (!jC["value"].IsNull())
                            SetConstant(jC["name"].AsString, jC["value"].AsFloat);
                        else
                            SetConstant(jC["name"].AsString, Double.MaxValue);
            }

            if (j.HasField("data"))
            {

                List<TJsonValue> jDs = j["data"].AsArray;

                if (jDs != null)
                    foreach (TJsonValue jD in jDs)
                    {
                        // An id, when present, takes precedence over the name. Entries that match
                        // no topic are skipped.
                        if (!jD.HasField("id"))
                            dbn = GetNamedObject(jD["name"].AsString);
                        else
                            dbn = GetNodeFromID(jD["id"].AsInteger);

                        if (dbn == null)
                            continue;

                        // Ignore is applied even when the entry carries no value.
                        if (jD.HasField("ignore"))
                            dbn.Ignore = jD["ignore"].AsBoolean;

                        if (!jD.HasField("value"))
                            continue;

                        TJsonValue jV = jD["value"];
                        // Null clears the value. Non-var topics are forced to a number. Vars get a
                        // string or numeric choice, depending on the JSON type.
                        if (jV.IsNull())
                            dbn.ClearValue();
                        else if (!(dbn is DVarNode))
                            dbn.ForceValue(jV.AsFloat);
                        else if (!jV.IsNumber())
                            (dbn as DVarNode).SetValue(new DChoiceItem(jV.AsString, "", "", false, NW_ArgumentOperators.EQ, false));
                        else
                            (dbn as DVarNode).SetValue(new DChoiceItem(jV.AsFloat, "", "", NW_ArgumentOperators.EQ));
                    }
            }
        }

        /// <summary>
        /// Get the tracked change dirty flag for the model.
        /// </summary>
        /// <returns>True if dirty.</returns>
        public bool GetDirty()
        {
            return fDirty;
        }

        /// <summary>
        /// Change tracking flag set for the KB model.
        /// </summary>
        /// <param name="aDirtiness">True if dirty.</param>
        public void SetDirty(bool aDirtiness)
        {
            fDirty = aDirtiness;
        }

        /// <summary>
        /// Set the header of the kb model.
        /// </summary>
        /// <param name="stream">Incoming stream.</param>
        /// <param name="aChunk">Text chunk to check against legacy codes.</param>
        public void SetHeader(DLegacyStream stream, string aChunk)
        {
            ushort ayear = 0;
            ushort month = 0;
            ushort day = 0;
            ushort hour = 0;
            ushort min = 0;
            ushort sec = 0;

            int fileVersion = 0;
            LannenoVal(aChunk, ref fileVersion);
            stream.FileVersion = fileVersion;

            stream.ReadMore();

            // The field after the version is the untitled counter written by Write. It is parsed
            // into sec and used no further.
            LannenoVal(stream.ReadBuffer, ref sec);
            stream.ReadMore();

            SetName(stream.ReadBuffer);

            stream.ReadMore();
            stream.ReadMore();

            LannenoVal(stream.ReadBuffer, ref ayear);
            stream.ReadMore();

            LannenoVal(stream.ReadBuffer, ref month);
            stream.ReadMore();

            LannenoVal(stream.ReadBuffer, ref day);
            stream.ReadMore();

            LannenoVal(stream.ReadBuffer, ref hour);
            stream.ReadMore();

            LannenoVal(stream.ReadBuffer, ref min);

            // All remaining header tokens up to the closing _END are skipped.
            while (stream.FindKeyWord() != NW_LegacyCodes._END)
            { }

            // Seconds are always written as 0 here.
            fLastMod = EncodeDateTime(ayear, month, day, hour, min, 0, 0);
        }// end of SetHeader

        /// <summary>
        /// Set the model KB name.
        /// </summary>
        /// <param name="aName">String name for the KB.</param>
        public override void SetName(string aName)
        {
            fName = aName;
            Changed(NW_ChangeType.changed_name);
            // fDirty is set even when Changed returned early because of a read or hush.
            fDirty = true;

        }// end of SetName

        /// <summary>
        /// Main method to read in and set up locks and keys for the engine..
        /// </summary>
        /// <param name="theKey">Security key.</param>
        /// <param name="securityFlags">flags to set.</param>
        public bool SetSecurity(string theKey, uint securityFlags)
        {
            // A secured knowledge base can be re-keyed only with a key that unlocks it. Otherwise
            // nothing changes and the call returns false.
            if (fSecured)
                Unlock(theKey);

            if (!fSecured)
            {
                fSecurityLock = "";
                int length = theKey == null ? 0 : theKey.Length;
                // An empty key removes the lock and clears every flag.
                if (length == 0)
                {
                    fSecurityLock = "";
                    fSecurityFlags = 0;
                }
                else
                {
                    // The new lock is stored but fSecured is not set here. The knowledge base
                    // becomes secured when the lock is read back by ReadBin.
                    fSecurityLock = TSecurityKey.DecodeSecurityKey(theKey);
                    fSecurityFlags = securityFlags;
                }

                Changed(NW_ChangeType.changed_create);
            }

            return !fSecured;
        }

        /// <summary>
        /// Count of the temporary goal groups.
        /// </summary>
        /// <returns>Number of temp goal groups.</returns>
        public int TempGroupCount()
        {
            return fTempGroups.Count;
        }

        /// <summary>
        /// Examine the knowledge base policy as set by the registered application.
        /// </summary>
        /// <param name="kbPolicyNeeded">Flags to set.</param>
        /// <returns>True if policy granted.</returns>
        public bool TestPolicy(uint kbPolicyNeeded)
        {
            // A request passes if it asks for nothing, if the knowledge base is unlocked, or if
            // any requested bit is set in the flags. With the default all-bits flags, every
            // request passes.
            return (kbPolicyNeeded == 0 || !IsLocked() == true || (kbPolicyNeeded & fSecurityFlags) != 0);
        }

        /// <summary>
        /// Pass in a key in hopes of unlocking knowledge base item(s) with "user" mode...
        /// </summary>
        /// <param name="aKey">The unlock key.</param>
        /// <returns>True if unlocked.</returns>
        public bool Unlock(string aKey)
        {
            // An unsecured knowledge base stays unsecured, and any key returns true.
            if (fSecured == true)
                fSecured = !(TSecurityKey.TrySecurityKey(fSecurityLock, aKey));

            return !fSecured;
        }

        /// <summary>
        /// Clears the skipped flag on all topics and temp groups.
        /// </summary>
        public void UnskipAll()
        {
            Dictionary<int, DBossNode>.ValueCollection topics = fTopicsByID.Values;
            if (topics != null)
                foreach (DBossNode node in topics)
                    node.Skipped = false;
            if (fTempGroups != null)
                foreach (DGoalGroupNode obj in fTempGroups)
                    obj.Skipped = false;
        }

        /// <summary>
        /// Gets amount of variables... 
        /// </summary>
        /// <returns>The amount of variables in the knowledge base.</returns>
        public int VarCount()
        {
            return fVars.Count;
        }// end of VarCount

        /// <summary>
        /// Manage untitled counters?
        /// </summary>
        /// <param name="aTopic">Incoming topic.</param>
        /// <param name="uc">Untitled counter.</param>
        /// <param name="maxUntitledCnt">Highest untitled counter found so far.</param>
        public void UpdateUntitledCnt(DBossNode aTopic, ref int uc, ref int maxUntitledCnt)
        {
            string aName = aTopic.GetName();

            if (aName.StartsWith("Untitled"))
            {
                string sTemp2 = aName;
                // "Untitled" is 8 characters long, so the remainder is the number. For example,
                // "Untitled12" raises the maximum to 12. Names with a non-numeric tail are
                // ignored.
                if (LannenoVal(sTemp2.Substring(8, sTemp2.Length - 8), ref uc))
                    if (uc > maxUntitledCnt)
                        maxUntitledCnt = uc;
            }

        }// end of UpdateUntitledCnt

        /// <summary>
        /// Write to the stream output with legacy stuff.
        /// </summary>
        /// <param name="stream">Incoming Stream.</param>
        public void Write(DLegacyStream stream)
        {
            int untitledMaxCnt = 0;
            int uc = 0;
            DBossNode member;

            // First, determine next available untitled number.  The weird thing is that the untitled counter only needs to be "local" to
            // the KB, not group or goal. (weird!!)

            for (int i2 = 0; i2 < VarCount(); i2++)
                UpdateUntitledCnt(GetVar(i2), ref uc, ref untitledMaxCnt);

            for (int i2 = 0; i2 < CalcCount(); i2++)
                UpdateUntitledCnt(GetCalc(i2), ref uc, ref untitledMaxCnt);

            for (int i2 = 0; i2 < GoalCount(); i2++)
                UpdateUntitledCnt(GetGoal(i2), ref uc, ref untitledMaxCnt);

            for (int i2 = 0; i2 < GroupCount(); i2++)
                UpdateUntitledCnt(GetGroup(i2), ref uc, ref untitledMaxCnt);

            // Formatting of the file header....
            stream.FileVersion = 5; // Always write the latest possible version that we support.

            DecodeDateTime(TLannenoTime.LannenoNowUTC(), out ushort ayear, out ushort month, out ushort day, out ushort hour, out ushort min, out ushort sec, out ushort msec);

            stream.WriteEOL();
            stream.WriteString("(header " + stream.FileVersion + " " + untitledMaxCnt + " \"" + fName + "\" ");

            stream.WriteString("\"--legacy write-- NetWeaver Engine2\" " + ayear + " " + month + " " + day +
                    " " + hour + " " + min + ")");

            DBossNodeList originalIndices = new DBossNodeList();
            try
            {
                int progWork = VarCount() + CalcCount() + GoalCount() + GroupCount() + originalIndices.Count * 3;
                int prog = 0;

                for (int i2 = 0; i2 < VarCount(); i2++)
                {
                    if (i2 % 5 == 0)
                        TNW_Callbacks.Busy();

                    GetVar(i2).Write(stream);
                    TNW_Callbacks.UpdateStatus((i2 + prog) / progWork);
                }

                prog = prog + VarCount();
                // Local variables don't bubble up to the state...
                for (int i2 = 0; i2 < originalIndices.Count; i2++)
                {
                    if (i2 % 5 == 0)
                        TNW_Callbacks.Busy();

                    member = originalIndices[i2];
                    if (member is DVarNode)
                        member.Write(stream);
                    TNW_Callbacks.UpdateStatus((i2 + prog) / progWork);
                }

                prog = prog + originalIndices.Count;
                for (int i2 = 0; i2 < CalcCount(); i2++)
                {
                    if (i2 % 5 == 0)
                        TNW_Callbacks.Busy();

                    GetCalc(i2).Write(stream);
                    TNW_Callbacks.UpdateStatus((i2 + prog) / progWork);
                }

                prog = prog + CalcCount();
                for (int i2 = 0; i2 < GoalCount(); i2++)
                {
                    if (i2 % 5 == 0)
                        TNW_Callbacks.Busy();

                    GetGoal(i2).Write(stream);
                    TNW_Callbacks.UpdateStatus((i2 + prog) / progWork);
                }

                prog = prog + GoalCount();
                // Local goals don't bubble up to the state...
                for (int i2 = 0; i2 < originalIndices.Count; i2++)
                {
                    if (i2 % 5 == 0)
                        TNW_Callbacks.Busy();

                    member = originalIndices[i2];
                    if (member is DGoalNode)
                        member.Write(stream);
                    TNW_Callbacks.UpdateStatus((i2 + prog) / progWork);
                }

                prog = prog + originalIndices.Count;
                for (int i2 = 0; i2 < GroupCount(); i2++)
                {
                    if (i2 % 5 == 0)
                        TNW_Callbacks.Busy();

                    GetGroup(i2).Write(stream);
                    TNW_Callbacks.UpdateStatus((i2 + prog) / progWork);
                }

                prog = prog + GroupCount();
                // Local groups don't bubble up to the state...
                for (int i2 = 0; i2 < originalIndices.Count; i2++)
                {
                    if (i2 % 5 == 0)
                        TNW_Callbacks.Busy();

                    member = originalIndices[i2];
                    if (member is DGoalGroupNode)
                        member.Write(stream);
                    TNW_Callbacks.UpdateStatus((i2 + prog) / progWork);
                }
            }
            finally
            {
                originalIndices.Free();
            }

            // Keep a long save from timing out.
            TNW_Callbacks.Busy();
        }// end of Write

        /// <summary>
        /// Save the model to the outside binary file.
        /// </summary>
        /// <param name="stream">Stream the binary data is written to.</param>
        public override void WriteBin(ref Stream stream)
        {
            int length, length2;

            DBossNodeList lst = new DBossNodeList();
            DBossNodeList tsLst = new DBossNodeList();
            DBossNodeList gLst = new DBossNodeList();
            DBossNodeList gRest = new DBossNodeList();
            DBossNodeList vLst = new DBossNodeList();
            DBossNodeList vRest = new DBossNodeList();

            try
            {
                byte[] theStartHead = Encoding.UTF8.GetBytes("(header 6 0 \"binary\" \"NetWeaver2 - Example Makers, inc\" 0 0 0 0 0)");

                stream.WriteTBytes(theStartHead, theStartHead.Length);
                stream.WriteWord(3);
                //OK - we're writing a current model - set stuff so the rest of the code doesn't keep reinventing the wheel
                if (Guid.IsNull())
                    Guid.MakeNew();
                else
                if (fDirty)
                    Guid.AddBranch();

                Guid.SaveToStream(stream);

                //set the license in the model so we don't make that silly mistake any more
                length = oLicense == null ? 0 : oLicense.Length;
                // The first license stored is kept for the life of the file. Only an empty value
                // is filled from the session.
                if (length == 0)
                    oLicense = DSession.License;
                stream.WriteString(oLicense);

                //figure out the license that needs to be used with this file and save it
                length = cLicense == null ? 0 : cLicense.Length;
                if (length == 0)
                    cLicense = DSession.License;
                stream.WriteString(cLicense);

                // Security data...
                stream.WriteUInt(fSecurityFlags);
                stream.WriteString(fSecurityLock);
                DecodeDateTime(fLastMod, out ushort ayear, out ushort month, out ushort day, out ushort hour, out ushort min, out ushort sec, out _);
                stream.WriteWord(ayear);
                stream.WriteWord(month);
                stream.WriteWord(day);
                stream.WriteWord(hour);
                // Seconds are dropped on save, so a round trip loses precision below one minute.
                stream.WriteWord(min);//only save units larger than seconds.. as of version 5

                stream.WriteString(fName);

                base.WriteBin(ref stream);

                fMeta.WriteBin(ref stream);

                // Version info/placeholder for more data...
                stream.WriteInt(1);
                TranslatedInformation temp = new TranslatedInformation();
                TranslatedInformation.SaveToStream(fDisplayName, stream);

                stream.WriteInt(GroupCount() + gLst.Count);
                stream.WriteInt(GoalCount() + gRest.Count);
                stream.WriteInt(CalcCount() + vLst.Count);
                stream.WriteInt(VarCount() + vRest.Count);
                int recordCount = VarCount() + CalcCount() + GoalCount() + GroupCount() + gLst.Count + gRest.Count + vLst.Count + vRest.Count;
                stream.WriteInt(recordCount);

                for (length = 0; length < GroupCount(); length++)
                {
                    DGoalGroupNode cTemp = GetGroup(length);
                    // The ID records go out in a fixed order: groups, goals, calcs, then vars.
                    // ReadBin depends on this order, and on tsLst keeping it, when it reads the
                    // node bodies back.
                    cTemp.WriteIdBin(stream);
                    tsLst.Add(cTemp);
                }

                for (length = 0; length < gLst.Count; length++)
                {
                    DBossNode cNode;
                    cNode = gLst[length];
                    cNode.WriteIdBin(stream);
                    tsLst.Add(cNode);
                }

                for (length = 0; length < GoalCount(); length++)
                {
                    DGoalNode cTemp = GetGoal(length);
                    cTemp.WriteIdBin(stream);
                    tsLst.Add(cTemp);
                }

                for (length = 0; length < gRest.Count; length++)
                {
                    DBossNode cNode;
                    cNode = gRest[length];
                    cNode.WriteIdBin(stream);
                    tsLst.Add(cNode);
                }

                for (length = 0; length < CalcCount(); length++)
                {
                    DCalcedVarNode cTemp = GetCalc(length);
                    cTemp.WriteIdBin(stream);
                    tsLst.Add(cTemp);
                }

                for (length = 0; length < vLst.Count; length++)
                {
                    DBossNode cNode;
                    cNode = vLst[length];
                    cNode.WriteIdBin(stream);
                    tsLst.Add(cNode);
                }

                for (length = 0; length < VarCount(); length++)
                {
                    DSimpleVarNode cTemp = GetVar(length);
                    cTemp.WriteIdBin(stream);
                    tsLst.Add(cTemp);
                }

                for (length = 0; length < vRest.Count; length++)
                {
                    DBossNode cNode;
                    cNode = vRest[length];
                    cNode.WriteIdBin(stream);
                    tsLst.Add(cNode);
                }

                stream.WriteInt(fNextNodeID);
                // This zero is the marker that ReadBin checks with ReadVersion(0) right after it
                // reads the next node ID.
                stream.WriteInt(0);

                length = tsLst.Count - 1;
                for (length2 = 0; length2 <= length; length2++)
                {
                    if (length2 % 5 == 0)
                        TNW_Callbacks.Busy();

                    stream.WriteInt(tsLst[length2].ID);
                    tsLst[length2].WriteBin(ref stream);
                    TNW_Callbacks.UpdateStatus((double)length2 / recordCount);
                }

                stream.WriteInt(1);
                stream.WriteInt(0);

                ItsConstants.SaveToStream(stream);

                stream.WriteInt(0);

                // The flag is cleared only after the full write, so a save that throws leaves the
                // knowledge base dirty.
                fDirty = false; // reset the dirty flag because we have now finished and saved the file

                // Keep a long save from timing out.
                TNW_Callbacks.Busy();

            }
            finally
            {
                foreach (DBossNode tsNode in lst)
                    tsNode.ID = 0;

                lst.Free();
                tsLst.Free();
                gLst.Free();
                gRest.Free();
                vLst.Free();
                vRest.Free();
            }
        }// end of WriteBin
    }// end of TKnowledgeBase
}// end of Namespace
