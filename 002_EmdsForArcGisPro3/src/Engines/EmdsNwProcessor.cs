using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Media;
using ArcGIS.Core.Data;
using EMDS.API;
using EmdsForArcGisPro3.Models;
using NetWeaver2.Engine;
using WDObjNet;
using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ICSharpCode.SharpZipLib.Zip;
using System.Xml;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.Win32;
using System.Xml.Linq;
using System.Windows;

using System.Globalization;
using EmdsForArcGisPro3.DatabaseServices;

namespace EmdsForArcGisPro3.Engines
{
    /// <summary>
    /// Almost all members are static. The instance only holds the tree-item ID counter, the event
    /// and a few settings, so one instance can serve calls in sequence, but it should not build two
    /// trees at the same time.
    /// </summary>
    public class EmdsNwProcessor
    {
        /// <summary>
        /// Next ID handed out by GenerateUniqueId. RetrieveTopicsAsList sets it back to 150 on
        /// every call, so IDs are unique within one tree but repeat from one tree to the next.
        /// </summary>
        private int _idCounter { get; set; } = 150;

        public string ClientUniqueId;
        public List<CallingInformation> AvailableMethodsList { get; set; }
        /// <summary>
        /// Static, so every instance shares one process ID. KillDataProcessor ends that process,
        /// and the constructor writes it to the log.
        /// </summary>
        public static int Pid { get; set; }
        public EmdsDataProcessor DataProcessor { get; set; }
        public event RowCountUpdaterEventHandler RowCountUpdater;
        /// <summary>
        /// Both folder paths are built once per instance under the user's Documents folder. They
        /// end with a backslash, so a file name can be appended directly.
        /// </summary>
        public string OgrDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\Emds9_Projects\\logs\\";
        public string StatusDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\Emds9_Projects\\status\\";
        public List<string> OutputMappingList { get; set; }
        public List<KnowledgeBaseInstance> KbInstances;
        public bool EnablePerformance { get; set; }


        /// <summary>
        /// Sets the culture before anything else, so the data processor and later parsing on this
        /// thread use the same number rules.
        /// </summary>
        public EmdsNwProcessor()
        {
            // With en-US on this thread, culture-sensitive formatting and parsing use '.' as the
            // decimal separator. For example, 0.5 is written "0.5" rather than "0,5", so text
            // written and read back stays consistent.
            System.Globalization.CultureInfo customCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-us");
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;

            DataProcessor = new EmdsDataProcessor();
            AppendToLog("EMDSNwProcessor in :   - data services initialized for PID = " + Pid);
            AppendToLog("EMDSNwProcessor in :   - Finished new nw processor");
        }

        /// <summary>
        /// Ends whatever process currently has the shared Pid.
        /// </summary>
        public static void KillDataProcessor()
        {
            try
            {
                // GetProcessById throws when no process has that ID. The catch only writes to
                // debug output, so the caller gets no signal that nothing was stopped.
                Process process = Process.GetProcessById(Pid);
                process.Kill();
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Runs on the finalizer thread. Every logging failure is caught here, because an exception
        /// escaping a finalizer would end the process.
        /// </summary>
        ~EmdsNwProcessor()
        {
            try
            {
                AppendToLog("EMDSNwProcessor in :   - Attempting to stop database instance");
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
                AppendToErrorLog("EMDSNwProcessor in dispose with message : " + e.Message);
            }

        }

        public bool EnableTrace { get; set; }
        public bool EnableError { get; set; }

        /// <summary>
        /// Writes an information entry so that it ends in exactly one added period. For example,
        /// "done" becomes "done.", "done.." becomes "done.", and "done..." loses only one dot and
        /// stays "done..".
        /// </summary>
        public static void AppendToLog(string text)
        {
            try
            {
                if (text.EndsWith(".."))
                    text = text.Remove(text.Length - 1);
                if (!text.EndsWith("."))
                    text += ".";
                // Any failure of the shared logger is caught and sent only to debug output, so
                // logging never throws back into calculation code.
                EmdsMainView.Log.Information(text);
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }

        }

        /// <summary>
        /// Same period normalisation as AppendToLog, but the entry is written at error level.
        /// </summary>
        public static void AppendToErrorLog(string text)
        {
            try
            {
                if (text.EndsWith(".."))
                    text = text.Remove(text.Length - 1);
                if (!text.EndsWith("."))
                    text += ".";
                EmdsMainView.Log.Error(text);
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }
        }

        public static void UpdateInformation(string text)
        {
            try
            {
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);

            }
        }

        /// <summary>
        /// Contains no await, so it runs synchronously on the caller's thread and hands back an
        /// already completed task. It collects the variables for several goals by calling
        /// RetrieveVars once per goal.
        /// </summary>
        public static async Task<List<string>> RetrieveVarsAsync(string modelFileName, List<string> goals, IProgress<string> progress, bool ignoreTopics = true)
        {
            List<string> returnVars = [];
            try
            {
                // Every goal gets a full RetrieveVars call, which reloads the model file. The cost
                // grows with the number of goals.
                foreach(string goal in goals)
                {
                    if (progress != null)
                        UpdateInformation("Retrieving vars from model: " + goal + " --- 20");
                    List<string> temp = RetrieveVars(modelFileName, progress, ignoreTopics, goal);
                    // Merges without duplicates and keeps first-seen order. For example, goal A
                    // gives [Slope, Aspect] and goal B gives [Aspect, Soil], so the result is
                    // [Slope, Aspect, Soil].
                    foreach (string item in temp)
                        if (!returnVars.Contains(item))
                            returnVars.Add(item);
                }
            }
            catch(Exception e)
            {
                // An exception from one goal, such as the model file failing to load, stops the
                // remaining goals. The names gathered so far are still returned.
                AppendToErrorLog("EMDSNwProcessor:   - Error in retrieve vars - " + e.Message);
            }
            if(progress != null)
                UpdateInformation("Done --- 100");
            return returnVars;
        }

        public static void SaveInfo(string FileName, string NewFileName)
        {
            InflaterInputStream zipTest = new InflaterInputStream(File.OpenRead(FileName));
        }


        /// <summary>
        /// Loads the model and returns the DSimpleVarNode names found under one goal, followed by
        /// those under the calc nodes. When currentGoal is empty, the goal is worked out from the
        /// model's first group, or from its first two goals.
        /// </summary>
        public static List<string> RetrieveVars(string modelFileName, IProgress<string> progress, bool ignoreTopics = false, String currentGoal = "")
        {
            // The file is zlib-inflated and loaded before the try block below. A missing or
            // corrupt file therefore throws to the caller instead of producing an empty list.
            KnowledgeBaseInstance kbi = new KnowledgeBaseInstance { Kb = new NetWeaverEngine() };
            var fnStream = new InflaterInputStream(File.OpenRead(modelFileName));
            kbi.Kb.KB.LoadKbFromStream(fnStream, modelFileName);

            // topicNames collects DSimpleVarNode names and is the list this method returns.
            // otherNodesNames gathers the names of the remaining node types.
            List<string> topicNames = new List<string>();
            List<string> otherNodesNames = new List<string>();
            
            try
            {
                if(String.IsNullOrEmpty(currentGoal))
                {
                    // With groups present, the goal is the last entry among group 0's parameters
                    // for request 1007. If that request returns nothing, the group's own name is
                    // used.
                    if(kbi.Kb.KB.GroupCount() > 0)
                    {
                        var goal = kbi.Kb.KB.GetGroup(0).GetName();
                        DBossNode topic = kbi.Kb.KB.GetNamedObject(goal);
                        var params1 = new EMDSParameter_NWTopic(topic);
                        var paramsAnt = kbi.Kb.RetrieveParameters(1007, params1.AsXElement);
                        currentGoal = paramsAnt.Count > 0 ? paramsAnt[paramsAnt.Count - 1].modelTopicName : goal;
                    }
                    else
                    {
                        // Without groups, the last entry of each of the first two goals' 1008
                        // parameters is taken. If either lookup fails, the catch below logs it and
                        // an empty list is returned.
                        var tstr = kbi.Kb.KB.GetGoal(0).GetName();
                        var tstr1 = kbi.Kb.KB.GetGoal(1).GetName();

                        DBossNode topic1 = kbi.Kb.KB.GetNamedObject(tstr);
                        var params1 = new EMDSParameter_NWTopic(topic1);
                        var paramsAnt = kbi.Kb.RetrieveParameters(1008, params1.AsXElement);
                        var result = paramsAnt[paramsAnt.Count - 1].modelTopicName;

                        topic1 = kbi.Kb.KB.GetNamedObject(tstr1);
                        params1 = new EMDSParameter_NWTopic(topic1);
                        paramsAnt = kbi.Kb.RetrieveParameters(1008, params1.AsXElement);
                        var result1 = paramsAnt[paramsAnt.Count - 1].modelTopicName;

                        // When both goals lead to the same name, that name is used. Otherwise
                        // result1 is used only if its own 1008 request returns something; if not,
                        // the first goal's result is used.
                        if (result == result1)
                        {
                            currentGoal = result;
                        }
                        else
                        {
                            topic1 = kbi.Kb.KB.GetNamedObject(result1);
                            params1 = new EMDSParameter_NWTopic(topic1);
                            paramsAnt = kbi.Kb.RetrieveParameters(1008, params1.AsXElement);

                            currentGoal = paramsAnt.Count > 0 ? result1 : result;
                        }
                    }
                }
                // Only the group whose name equals currentGoal, compared in lower case, is
                // expanded. All other groups are passed over.
                for (int i = 0; i < kbi.Kb.KB.GroupCount(); i++)
                {
                    var name = kbi.Kb.KB.GetGroup(i).GetName().ToLower(CultureInfo.CurrentCulture);
                    if (name.ToLower(CultureInfo.CurrentCulture) != currentGoal.ToLower(CultureInfo.CurrentCulture)) continue;
                    Debug.WriteLine(name);
                    DBossNode fltTopic = kbi.Kb.KB.GetNamedObject(name);
                    EMDSParameter_NWTopic params1 = new EMDSParameter_NWTopic(fltTopic);
                    EMDSParameters paramsAnt = kbi.Kb.RetrieveParameters(1007, params1.AsXElement);
                    foreach (EMDSParameter t in paramsAnt)
                    {
                        if (t.modelTopicType == "DSimpleVarNode")
                        {
                            DBossNode t1 = kbi.Kb.KB.GetNamedObject(t.modelTopicName);
                            EMDSParameter_NWTopic p1 = new EMDSParameter_NWTopic(t1);
                            EMDSParameters d1 = kbi.Kb.RetrieveParameters(1008, p1.AsXElement);
                            DBossNode tTopic = kbi.Kb.KB.GetNamedObject(t.modelTopicName);

                            // A node is dropped when any entry of its 1008 request is persistently
                            // ignored without also being conditionally ignored. One such entry is
                            // enough to skip the whole node.
                            bool skipMe = false;
                            foreach (EMDSParameter p in d1)
                            {
                                DBossNode ll = kbi.Kb.KB.GetNamedObject(p.modelTopicName);
                                if (ll.PersistentIgnore && !ll.ConditionalIgnore)
                                    skipMe = true;
                            }

                            if (skipMe)
                                continue;

                            // With ignoreTopics true, only nodes that are not persistently ignored
                            // are added. With it false, every node that survived the skip check is
                            // added. Both adding paths keep the list free of duplicates.
                            if (!tTopic.PersistentIgnore & ignoreTopics)
                            {
                                if (!topicNames.Contains(t.modelTopicName)) topicNames.Add(t.modelTopicName);
                                continue;
                            }
                            else if (tTopic.PersistentIgnore & ignoreTopics)
                                continue;
                            if (!topicNames.Contains(t.modelTopicName)) topicNames.Add(t.modelTopicName);
                        }
                        else
                        {
                            DBossNode t1 = kbi.Kb.KB.GetNamedObject(t.modelTopicName);
                            EMDSParameter_NWTopic p1 = new EMDSParameter_NWTopic(t1);
                            EMDSParameters d1 = kbi.Kb.RetrieveParameters(1008, p1.AsXElement);
                            DBossNode tTopic = kbi.Kb.KB.GetNamedObject(t.modelTopicName);

                            bool skipMe = false;
                            foreach (EMDSParameter p in d1)
                            {
                                DBossNode ll = kbi.Kb.KB.GetNamedObject(p.modelTopicName);
                                if (ll.PersistentIgnore && !ll.ConditionalIgnore)
                                    skipMe = true;
                            }

                            if (skipMe)
                                continue;
                            if (!tTopic.PersistentIgnore & ignoreTopics)
                            {
                                if (!otherNodesNames.Contains(t.modelTopicName)) otherNodesNames.Add(t.modelTopicName);
                                continue;
                            }
                            else if (tTopic.PersistentIgnore && ignoreTopics)
                                continue;
                            if (!otherNodesNames.Contains(t.modelTopicName)) otherNodesNames.Add(t.modelTopicName);
                        }
                    }
                }

                // Goals are handled differently from groups. For simple variables there is no skip
                // check and ignoreTopics is not consulted, so a node is added when it is
                // conditionally ignored or when it is not persistently ignored.
                for (int i = 0; i < kbi.Kb.KB.GoalCount(); i++)
                {
                    var name = kbi.Kb.KB.GetGoal(i).GetName();
                    if (name.ToLower(CultureInfo.CurrentCulture) != currentGoal.ToLower(CultureInfo.CurrentCulture)) continue;
                    Debug.WriteLine(name);
                    DBossNode fltTopic = kbi.Kb.KB.GetNamedObject(name);
                    EMDSParameter_NWTopic params1 = new EMDSParameter_NWTopic(fltTopic);
                    EMDSParameters paramsAnt = kbi.Kb.RetrieveParameters(1007, params1.AsXElement);
                    foreach (EMDSParameter t in paramsAnt)
                    {
                        if (t.modelTopicType == "DSimpleVarNode")
                        {
                            DBossNode ttopic1 = kbi.Kb.KB.GetNamedObject(t.modelTopicName);
                            EMDSParameter_NWTopic tp1 = new EMDSParameter_NWTopic(ttopic1);
                            EMDSParameters dt1 = kbi.Kb.RetrieveParameters(1008, tp1.AsXElement);

                            DBossNode currentTopic = kbi.Kb.KB.GetNamedObject(t.modelTopicName);

                            foreach (EMDSParameter parameter in dt1)
                            {
                                DBossNode tempElement = kbi.Kb.KB.GetNamedObject(parameter.modelTopicName);
                            }

                            if (currentTopic.ConditionalIgnore)
                                if (!topicNames.Contains(t.modelTopicName)) topicNames.Add(t.modelTopicName);

                            if (!currentTopic.PersistentIgnore)
                            {
                                if (!topicNames.Contains(t.modelTopicName)) topicNames.Add(t.modelTopicName);
                                continue;
                            }
                            else if (currentTopic.PersistentIgnore)
                                continue;
                            if (!topicNames.Contains(t.modelTopicName)) topicNames.Add(t.modelTopicName);
                        }
                        else
                        {
                            DBossNode ttopic1 = kbi.Kb.KB.GetNamedObject(t.modelTopicName);
                            EMDSParameter_NWTopic tp1 = new EMDSParameter_NWTopic(ttopic1);
                            EMDSParameters dt1 = kbi.Kb.RetrieveParameters(1008, tp1.AsXElement);

                            DBossNode currentTopic = kbi.Kb.KB.GetNamedObject(t.modelTopicName);
                            bool skipMe = false;
                            foreach (EMDSParameter parameter in dt1)
                            {
                                DBossNode tempElement = kbi.Kb.KB.GetNamedObject(parameter.modelTopicName);
                                if (tempElement.PersistentIgnore && !tempElement.ConditionalIgnore)
                                    skipMe = true;
                            }

                            if (skipMe)
                                continue;

                            if (!currentTopic.PersistentIgnore)
                            {
                                if (!otherNodesNames.Contains(t.modelTopicName)) otherNodesNames.Add(t.modelTopicName);
                                continue;
                            }
                            else if (currentTopic.PersistentIgnore)
                                continue;
                            if (!otherNodesNames.Contains(t.modelTopicName)) otherNodesNames.Add(t.modelTopicName);
                        }
                    }
                }
                // Every calc node in the model is visited, whatever the goal. Its simple-variable
                // parameters are added unless they are persistently ignored, again without the
                // skip check.
                for (int i = 0; i < kbi.Kb.KB.CalcCount(); i++)
                {
                    var name = kbi.Kb.KB.GetCalc(i).GetName();
                    DBossNode fltTopic = kbi.Kb.KB.GetNamedObject(name);
                    EMDSParameter_NWTopic params1 = new EMDSParameter_NWTopic(fltTopic);
                    EMDSParameters paramsAnt = kbi.Kb.RetrieveParameters(1007, params1.AsXElement);
                    foreach (EMDSParameter t in paramsAnt)
                    {
                        if (t.modelTopicType == "DSimpleVarNode")
                        {
                            DBossNode ttopic1 = kbi.Kb.KB.GetNamedObject(t.modelTopicName);
                            if (!ttopic1.PersistentIgnore)
                            {
                                if (!topicNames.Contains(t.modelTopicName)) topicNames.Add(t.modelTopicName);
                                continue;
                            }
                            else if (ttopic1.PersistentIgnore)
                                continue;
                            if (!topicNames.Contains(t.modelTopicName)) topicNames.Add(t.modelTopicName);
                        }
                        else
                        {
                            DBossNode ttopic1 = kbi.Kb.KB.GetNamedObject(t.modelTopicName);
                            EMDSParameter_NWTopic tp1 = new EMDSParameter_NWTopic(ttopic1);
                            EMDSParameters dt1 = kbi.Kb.RetrieveParameters(1008, tp1.AsXElement);

                            DBossNode ctopic = kbi.Kb.KB.GetNamedObject(t.modelTopicName);
                            bool skipMe = false;
                            foreach (EMDSParameter p in dt1)
                            {
                                DBossNode ll = kbi.Kb.KB.GetNamedObject(p.modelTopicName);
                                if (ll.PersistentIgnore && !ll.ConditionalIgnore)
                                    skipMe = true;
                            }

                            if (skipMe)
                                continue;
                            if (!ctopic.PersistentIgnore)
                            {
                                if (!otherNodesNames.Contains(t.modelTopicName)) otherNodesNames.Add(t.modelTopicName);
                                continue;
                            }
                            else if (ctopic.PersistentIgnore)
                                continue;
                            if (!otherNodesNames.Contains(t.modelTopicName)) otherNodesNames.Add(t.modelTopicName);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // A failure part way keeps whatever names were already gathered in topicNames.
                AppendToErrorLog("EMDSNwProcessor:   - error in retrieve vars 2 -" + e.Message);
            }
            AppendToLog("EMDSNwProcessor in :   - Finished Retrieve Vars 2");
            return topicNames;
        }

        /// <summary>
        /// Works on an engine instance that is already loaded, so no file is read. It returns the
        /// distinct names from request 1003 in the order the engine gives them.
        /// </summary>
        public static List<string> RetrieveGoalsSimple(string sessionId, KnowledgeBaseInstance kbi, bool useIgnores, IProgress<string> progress)
        {
            List<string> topicNames = new List<string>();

            try
            {
                EMDSParameters pars = kbi.Kb.RetrieveParameters(1003, null);
                foreach (EMDSParameter t in pars)
                {
                    if (!topicNames.Contains(t.modelTopicName)) topicNames.Add(t.modelTopicName);
                }
            }
            catch(Exception e)
            {
                AppendToErrorLog("EMDSNwProcessor:   - error retrieve goals simple - " + e.Message);
            }
            AppendToLog("EMDSNwProcessor in :   - Finished retrieve goals");
            return topicNames;
        }

        /// <summary>
        /// Resolves the goal the same way RetrieveVars does, then returns the names of the
        /// non-DSimpleVarNode nodes under it. Calc nodes are not visited.
        /// </summary>
        public static async Task<Dictionary<string, object>> RetrieveTopicsAsync(string modelName, bool useIgnores, IProgress<string> progress, String currentGoal = "")
        {
            KnowledgeBaseInstance kbi = new KnowledgeBaseInstance { Kb = new NetWeaverEngine() };

            // This method has no try block. A load failure, or a model with neither groups nor
            // goals, raises an exception that is stored in the returned task and surfaces when the
            // caller awaits it.
            var fnStream = new InflaterInputStream(File.OpenRead(modelName));
            kbi.Kb.KB.LoadKbFromStream(fnStream, modelName);

            if(String.IsNullOrEmpty(currentGoal))
            {
                // Here group 0 is resolved through request 1008, where RetrieveVars uses 1007. The
                // two methods can therefore settle on different goals for the same model.
                if(kbi.Kb.KB.GroupCount() > 0)
                {
                    var tstr = kbi.Kb.KB.GetGroup(0).GetName();
                    DBossNode fltTopic = kbi.Kb.KB.GetNamedObject(tstr);
                    EMDSParameter_NWTopic params1 = new EMDSParameter_NWTopic(fltTopic);
                    EMDSParameters paramsAnt = kbi.Kb.RetrieveParameters(1008, params1.AsXElement);
                    currentGoal = paramsAnt.Count > 0 ? paramsAnt[paramsAnt.Count - 1].modelTopicName : tstr;
                }
                else
                {
                    var tstr = kbi.Kb.KB.GetGoal(0).GetName();
                    // With a single goal both indices are 0, so both results are equal and that
                    // goal's result is used.
                    var tstr1 = kbi.Kb.KB.GetGoal(kbi.Kb.KB.GoalCount() > 1 ? 1 : 0).GetName();

                    DBossNode fltTopic = kbi.Kb.KB.GetNamedObject(tstr);
                    EMDSParameter_NWTopic params1 = new EMDSParameter_NWTopic(fltTopic);
                    EMDSParameters paramsAnt = kbi.Kb.RetrieveParameters(1008, params1.AsXElement);
                    var tCurrentGoal = paramsAnt.Count > 0 ? paramsAnt[paramsAnt.Count - 1].modelTopicName : tstr;

                    fltTopic = kbi.Kb.KB.GetNamedObject(tstr1);
                    params1 = new EMDSParameter_NWTopic(fltTopic);
                    paramsAnt = kbi.Kb.RetrieveParameters(1008, params1.AsXElement);
                    var tCurrentGoal2 = paramsAnt.Count > 0 ? paramsAnt[paramsAnt.Count - 1].modelTopicName : tstr1;

                    if (tCurrentGoal == tCurrentGoal2)
                    {
                        currentGoal = tCurrentGoal;
                    }
                    else
                    {
                        fltTopic = kbi.Kb.KB.GetNamedObject(tCurrentGoal2);
                        params1 = new EMDSParameter_NWTopic(fltTopic);
                        paramsAnt = kbi.Kb.RetrieveParameters(1008, params1.AsXElement);

                        // When the two candidates differ, the second is kept only if its own 1008
                        // request returns parameters.
                        currentGoal = paramsAnt.Count > 0 ? tCurrentGoal2 : tCurrentGoal;
                    }
                }
            }

            // Both lists are filled below, but only otherNodesNames goes into the result.
            List<string> topicNames = new List<string>();
            List<string> otherNodesNames = new List<string>();
            for (var i = 0; i < kbi.Kb.KB.GroupCount(); i++)
            {
                var name = kbi.Kb.KB.GetGroup(i).GetName().ToLower(CultureInfo.CurrentCulture);
                // when we find the goal we're interested in, get the value of the glabel 
                if (name.ToLower(CultureInfo.CurrentCulture) != currentGoal.ToLower(CultureInfo.CurrentCulture)) continue;
                Debug.WriteLine(name);
                DBossNode fltTopic = kbi.Kb.KB.GetNamedObject(name);
                EMDSParameter_NWTopic params1 = new EMDSParameter_NWTopic(fltTopic);
                EMDSParameters paramsAnt = kbi.Kb.RetrieveParameters(1007, params1.AsXElement);
                foreach (EMDSParameter t in paramsAnt)
                {
                    if (t.modelTopicType == "DSimpleVarNode")
                    {
                        DBossNode t1 = kbi.Kb.KB.GetNamedObject(t.modelTopicName);
                        EMDSParameter_NWTopic p1 = new EMDSParameter_NWTopic(t1);
                        EMDSParameters d1 = kbi.Kb.RetrieveParameters(1008, p1.AsXElement);
                        DBossNode tTopic = kbi.Kb.KB.GetNamedObject(t.modelTopicName);

                        bool skipMe = false;
                        foreach (EMDSParameter p in d1)
                        {
                            DBossNode ll = kbi.Kb.KB.GetNamedObject(p.modelTopicName);
                            if (ll.PersistentIgnore && !ll.ConditionalIgnore)
                                skipMe = true;
                        }

                        if (skipMe)
                            continue;


                        // With useIgnores true, persistently ignored nodes are left out. With it
                        // false, every node that passed the skip check is kept.
                        if (!tTopic.PersistentIgnore & useIgnores)
                        {
                            if (!topicNames.Contains(t.modelTopicName)) topicNames.Add(t.modelTopicName);
                            continue;
                        }

                        if (tTopic.PersistentIgnore & useIgnores)
                            continue;
                        if (!topicNames.Contains(t.modelTopicName)) topicNames.Add(t.modelTopicName);
                    }
                    else
                    {
                        DBossNode t1 = kbi.Kb.KB.GetNamedObject(t.modelTopicName);
                        EMDSParameter_NWTopic p1 = new EMDSParameter_NWTopic(t1);
                        EMDSParameters d1 = kbi.Kb.RetrieveParameters(1008, p1.AsXElement);
                        DBossNode tTopic = kbi.Kb.KB.GetNamedObject(t.modelTopicName);

                        bool skipMe = false;
                        foreach (EMDSParameter p in d1)
                        {
                            DBossNode ll = kbi.Kb.KB.GetNamedObject(p.modelTopicName);
                            if (ll.PersistentIgnore && !ll.ConditionalIgnore)
                                skipMe = true;
                        }

                        if (skipMe)
                            continue;

                        if (!tTopic.PersistentIgnore & useIgnores)
                        {
                            if (!otherNodesNames.Contains(t.modelTopicName)) otherNodesNames.Add(t.modelTopicName);
                            continue;
                        }


                        if (tTopic.PersistentIgnore & useIgnores)
                            continue;
                        if (!otherNodesNames.Contains(t.modelTopicName)) otherNodesNames.Add(t.modelTopicName);
                    }
                }
            }
            // Unlike RetrieveVars, goals here go through the same skip check and useIgnores rule
            // as groups.
            for (var i = 0; i < kbi.Kb.KB.GoalCount(); i++)
            {
                var name = kbi.Kb.KB.GetGoal(i).GetName();
                // when we find the goal we're interested in, get the value of the glabel 
                if (name.ToLower(CultureInfo.CurrentCulture) != currentGoal.ToLower(CultureInfo.CurrentCulture)) continue;
                Debug.WriteLine(name);
                DBossNode fltTopic = kbi.Kb.KB.GetNamedObject(name);
                EMDSParameter_NWTopic params1 = new EMDSParameter_NWTopic(fltTopic);
                EMDSParameters paramsAnt = kbi.Kb.RetrieveParameters(1007, params1.AsXElement);
                foreach (EMDSParameter t in paramsAnt)
                {
                    if (t.modelTopicType == "DSimpleVarNode")
                    {
                        DBossNode t1 = kbi.Kb.KB.GetNamedObject(t.modelTopicName);
                        EMDSParameter_NWTopic p1 = new EMDSParameter_NWTopic(t1);
                        EMDSParameters d1 = kbi.Kb.RetrieveParameters(1008, p1.AsXElement);
                        DBossNode tTopic = kbi.Kb.KB.GetNamedObject(t.modelTopicName);

                        bool skipMe = false;
                        foreach (EMDSParameter p in d1)
                        {
                            DBossNode ll = kbi.Kb.KB.GetNamedObject(p.modelTopicName);
                            if (ll.PersistentIgnore && !ll.ConditionalIgnore)
                                skipMe = true;
                        }

                        if (skipMe)
                            continue;

                        if (!tTopic.PersistentIgnore & useIgnores)
                        {
                            if (!topicNames.Contains(t.modelTopicName)) topicNames.Add(t.modelTopicName);
                            continue;
                        }

                        if (tTopic.PersistentIgnore & useIgnores)
                            continue;
                        if (!topicNames.Contains(t.modelTopicName)) topicNames.Add(t.modelTopicName);
                    }
                    else
                    {
                        DBossNode t1 = kbi.Kb.KB.GetNamedObject(t.modelTopicName);
                        EMDSParameter_NWTopic p1 = new EMDSParameter_NWTopic(t1);
                        EMDSParameters d1 = kbi.Kb.RetrieveParameters(1008, p1.AsXElement);
                        DBossNode tTopic = kbi.Kb.KB.GetNamedObject(t.modelTopicName);

                        bool skipMe = false;
                        foreach (EMDSParameter p in d1)
                        {
                            DBossNode ll = kbi.Kb.KB.GetNamedObject(p.modelTopicName);
                            if (ll.PersistentIgnore && !ll.ConditionalIgnore)
                                skipMe = true;
                        }

                        if (skipMe)
                            continue;

                        if (!tTopic.PersistentIgnore & useIgnores)
                        {
                            if (!otherNodesNames.Contains(t.modelTopicName)) otherNodesNames.Add(t.modelTopicName);
                            continue;
                        }


                        if (tTopic.PersistentIgnore & useIgnores)
                            continue;
                        if (!otherNodesNames.Contains(t.modelTopicName)) otherNodesNames.Add(t.modelTopicName);
                    }
                }
            }
            AppendToLog("EMDSNwProcessor in :   - Finished Retrieve goals");
            // The single "topics" entry joins the names with "---". For example, [Fire Risk,
            // Habitat] becomes "Fire Risk---Habitat".
            return new Dictionary<string, object> { { "topics", string.Join("---", otherNodesNames) } };

        }

        public static string ReturnRequestString(string requestString, IProgress<string> progress)
        {
            return string.Empty;
        }

        /// <summary>
        /// Reads an XML string into a DataTable and tries to give it a primary key. All read
        /// failures are logged, and whatever the table already holds is returned.
        /// </summary>
        public static DataTable ConvertXmlStringToDataTable(string s, IProgress<string> progress)
        {
            var r = XmlReader.Create(new System.IO.StringReader(s));

            DataTable dt = new DataTable();
            try
            {
                dt.ReadXml(r);
                bool pkSet = false;
                // The key is chosen in order. First the first column of the first constraint is
                // tried, then the table's first column. A key that ReadXml already set is left
                // alone.
                if(dt.PrimaryKey.Length < 1)
                {

                    try
                    {
                        if(dt.Constraints.Count > 0)
                        {
                            // If the first constraint is not a UniqueConstraint, the cast throws.
                            // The catch then leaves pkSet false, so the first-column fallback
                            // runs.
                            dt.PrimaryKey = [((System.Data.UniqueConstraint) dt.Constraints[0]).Columns[0]];
                            pkSet = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine("Error setting pk via constraint: " + e.Message);
                        pkSet = false;
                    }
                    try
                    {
                        if (!pkSet)
                            dt.PrimaryKey = [dt.Columns[0]];
                    }
                    catch(Exception e)
                    {
                        Debug.WriteLine("Unable to set pk via first column" + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                AppendToErrorLog("EMDSNwProcessor: ConvertXmlStringToDataTable - " + e.Message);
            }
            return dt;
        }

        //This action can calculate a netweaver model
        public async Task<Dictionary<string, object>> CalculateNetweaverAsync(string aliasString, string modelName, string modelFileName,
            Guid projectId, string analysisName, string assessmentName, DataTable inputTable, string overlayName, string ProjectPath, string uTopics,
            int levelId, string scenarioName, Guid? parentTaskOid, string outputTable, bool IsRaster, IProgress<string> progress)
        {
            // Scores inputTable against the model and writes the result to outputTable in the
            // SQLite project database. It returns the table names, the alias strings and the
            // scored DataSet, or an "ErrorMsg" entry when something fails.
            AppendToLog("EMDSNwProcessor in :   - start calculate netweaver");
            EmdsDataProcessor currentInstance = new EmdsDataProcessor();

            // Case-insensitive keys, so callers can read "status" or "Status".
            Dictionary<string, object> responses = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            var tableShapeName = string.Empty;

            try
            {
                List<string> uniqueTopics = new List<string>();
                var tTopicsArgs = new[] { "---" };
                // uTopics holds topics separated by "---", and a literal "Topics" token is
                // dropped. For example, "Topics---Fire Risk---Habitat" gives [Fire Risk, Habitat].
                var tTopics = uTopics.Split(tTopicsArgs, StringSplitOptions.RemoveEmptyEntries);

                foreach (var s in tTopics)
                    if (s != "Topics")
                        uniqueTopics.Add(s);

                long totalRows = 0;

                var RasterOverlayFileName = string.Empty;

                string inputTableName = overlayName;
                string newOutTable = outputTable;

                List<string> tableNames = new List<string>();
                outputTable = newOutTable;
                tableNames.Add(outputTable);

                var actualOverlayName = overlayName;

                string inputFieldNameList = string.Empty;
                string inputResultFieldNameList = string.Empty;

                await RetrieveVarsAsync(modelFileName, uniqueTopics, progress, true).ConfigureAwait(false);

                // Name of the key column in the scored results. It is left out when scored values
                // are copied back into the input copy.
                string primaryKey = "OBJECTID";

                // All calculation and writing happens inside this branch. A raster call returns
                // the responses dictionary with no entries.
                if (!IsRaster)
                {
                    if (progress != null)
                        UpdateInformation("Retrieving table --- 30 --- Task 1 of 7");

                    tableNames.Add(outputTable);

                    DataTable dtTemp = new DataTable();

                    var selectedVarsFromForm1 = await RetrieveVarsAsync(modelFileName, uniqueTopics, progress, true).ConfigureAwait(false);

                    bool isSpatialite = true;
                    bool isSqlExpress = false;
                    bool isSqlLocalDb = false;
                    bool isSqlServer = false;

                    List<string> topicNamesToUse = new List<string>();
                    List<string> actualNewColumnNames = new List<string>();
                    List<string> selectedVarsFromForm = new List<string>();

                    try
                    {
                        foreach (var item1 in selectedVarsFromForm1)
                            if (!selectedVarsFromForm.Contains(item1))
                                selectedVarsFromForm.Add(item1);
                    }
                    catch (Exception e)
                    {
                        Exception ex = e;
                        System.Diagnostics.Debug.WriteLine(ex.Message);
                    }

                    String outputList = string.Empty;

                    var spltArgs1 = new[] { "----" };
                    var spltArgs2 = new[] { "---" };

                    // aliasString holds entries separated by "----", each with fields separated by
                    // "---". For example, "Slope---SLOPE_DEG----Aspect---ASP" yields two entries.
                    var finalTally = aliasString.Split(spltArgs1, StringSplitOptions.RemoveEmptyEntries);

                    DataTable mappedFields = new DataTable();
                    mappedFields.Columns.Add("ID", Type.GetType("System.Int32"));
                    mappedFields.Columns.Add("KnowledgeBaseName", Type.GetType("System.String"));
                    mappedFields.Columns.Add("KnowledgeBaseAliasName", Type.GetType("System.String"));
                    mappedFields.Columns.Add("DatabaseFieldName", Type.GetType("System.String"));
                    foreach (var line in finalTally)
                    {
                        var splt = line.Split(spltArgs2, StringSplitOptions.RemoveEmptyEntries);

                        var drNew = mappedFields.NewRow();
                        // Every entry needs a second field. An entry without "---" makes splt[1]
                        // throw, and the outer catch turns that into ErrorMsg for the whole call.
                        string dbField = System.Convert.ToString(splt[1]);

                        // Entries whose database field contains '*' are left out of mappedFields.
                        // ID is the running row count, so the rows kept are numbered 0, 1, 2 and
                        // so on.
                        if (!dbField.Contains("*"))
                        {
                            drNew[0] = Convert.ToInt32(mappedFields.Rows.Count);
                            drNew[1] = Convert.ToString(splt[0]);
                            drNew[2] = Convert.ToString(splt[0]);
                            drNew[3] = Convert.ToString(splt[1]);

                            mappedFields.Rows.Add(drNew);
                        }
                    }

                    if (progress != null)
                        UpdateInformation("Adding Columns --- 40 --- Task 2 of 7");

                    var offset1 = 0;
                    dtTemp = inputTable.Copy();
                    List<string> originalOutputColumnNameList = new List<string>();

                    // Each topic gets a column name. actualNewColumnNames then holds both the
                    // names the helper adds and the combined "topic-----nwLEVEL__name" entries;
                    // later code tells them apart by splitting on "-----".
                    foreach (var s in uniqueTopics)
                    {
                        try
                        {
                            String newName = GenerateUniqueNetweaverColumnNames(s, actualNewColumnNames, originalOutputColumnNameList);

                            // With levelId 2 and topic "Fire-Risk", this appends
                            // "Fire-Risk-----nw2__Fire_Risk;;;;;" to outputList.
                            outputList = outputList + s + "-----" + "nw" + Convert.ToString(levelId) + "__" + newName + ";;;;;";
                            actualNewColumnNames.Add(s + "-----" + "nw" + Convert.ToString(levelId) + "__" + newName);
                        }
                        catch (Exception e)
                        {
                            Exception ex = e;
                            System.Diagnostics.Debug.WriteLine(ex.Message);
                        }
                    }

                    string isSuccessful = string.Empty;

                    DataSet dsOutput = new DataSet();
                    dsOutput.Tables.Add(mappedFields.Copy());

                    // Builds "name---alias---field----" for every mapped row. For example,
                    // "Slope---Slope---SLOPE_DEG----".
                    foreach (DataRow dr in mappedFields.Rows)
                        isSuccessful = isSuccessful + Convert.ToString(dr[1], CultureInfo.CurrentCulture) + spltArgs2[0] + Convert.ToString(dr[2], CultureInfo.CurrentCulture) + spltArgs2[0] + Convert.ToString(dr[3], CultureInfo.CurrentCulture) + spltArgs1[0];
                    // dsOutput already holds a copy of mappedFields, so clearing the rows here
                    // does not touch it.
                    mappedFields.Rows.Clear();

                    if (progress != null)
                        UpdateInformation("Running calculations --- 70 --- Task 3 of 7");

                    AppendToLog("EMDSNwProcessor: CalculateNetweaverAsync - about to perform netweaver calcs" + DateTime.Now.ToString());

                    // The returned DataSet replaces dsOutput. Its first table holds one row per
                    // input row, in input order.
                    dsOutput = await CalculateForNetweaverAsync(modelFileName, inputTable, levelId, uniqueTopics, actualNewColumnNames,
                        spltArgs2, finalTally, dsOutput, primaryKey, progress, inputTable, "", IsRaster).ConfigureAwait(false);

                    // The evaluated rows (in the input's order) join the copy of the input and are written as the output table.
                    foreach (DataColumn dc in dsOutput.Tables[0].Columns)
                        if (!dtTemp.Columns.Contains(dc.ColumnName))
                            dtTemp.Columns.Add(dc.ColumnName, dc.DataType);
                    // Scores are copied by row position, so dtTemp must have at least as many rows
                    // as the results. The results' key column is never filled, which is why it is
                    // skipped.
                    for (var i = 0; i < dsOutput.Tables[0].Rows.Count; i++)
                        foreach (DataColumn dc in dsOutput.Tables[0].Columns)
                            if (dc.ColumnName != primaryKey)
                                dtTemp.Rows[i][dc.ColumnName] = dsOutput.Tables[0].Rows[i][dc];
                    // Writes the input copy, now carrying the scored columns, to the outputTable
                    // table in the database at ProjectPath.
                    await SqliteSupportServices.CopyDataTableToSqliteDbAsync(ProjectPath, outputTable, dtTemp, progress).ConfigureAwait(false);

                    AppendToLog("EMDSNwProcessor: CalculateNetweaverAsync - netweaver calcs finished at " + DateTime.Now.ToString());
                    string actualViewName = outputTable;
                    // Both table fields join two names with ";;;;;;". Receivers split on that
                    // marker.
                    responses.Add("tableNames", outputTable + ";;;;;;" + outputTable);
                    responses.Add("tableGeometries", tableShapeName + ";;;;;;nothing");
                    responses.Add("serverDatabaseName", ProjectPath);
                    responses.Add("Status", "true");
                    responses.Add("aliases", isSuccessful);
                    responses.Add("outputAliases", outputList);
                    // Stores the DataSet object itself, not a serialized form.
                    responses.Add("outputDS", dsOutput);

                    AppendToLog("EMDSNwProcessor: CalculateNetweaverAsync - finished CalculateNetWeaver at " +
                                DateTime.Now.ToString());
                }

            }
            catch (Exception e)
            {
                // On any failure the dictionary gets "ErrorMsg" and no "Status" entry. Entries
                // added before the failure stay.
                Exception ex = e;
                AppendToErrorLog("EMDSNwProcessor:   - error in CalculateNetweaverAsync -" + ex.Message);
                responses.Add("ErrorMsg", ex.Message);
            }

            if (progress != null)
                UpdateInformation("Done --- 100");

            return responses;
        }

        /// <summary>
        /// Records s in originalColumnNamesList and adds one or more shortened forms to
        /// actualNewColumnNames. It always returns the sanitized full name appended last. For
        /// example, "Habitat-Quality Overall Index" adds "Hbtt_Qlty_vrll_Index" and returns
        /// "Habitat_Quality_Overall_Index".
        /// </summary>
        private static String GenerateUniqueNetweaverColumnNames(string s, List<string> actualNewColumnNames, List<string> originalColumnNamesList)
        {
            originalColumnNamesList.Add(s);
            s = s.Replace('-', '_');
            bool columnCreated = false;
            // Names of 22 characters or fewer, after '-' becomes '_', are added as they are.
            // Longer names are shortened one token at a time.
            if (s.Length > 22)
            {
                //we're running into a column name error
                var splitChars = new string[] { "_", " " };
                var splts = s.Split(splitChars, StringSplitOptions.RemoveEmptyEntries);
                string newString = string.Empty;
                for (var idx = 0; idx < splts.Length; idx++)
                {
                    //remove vowels
                    var temp1 = string.Empty;
                    // Each token loses its vowels, in either case. For example, "Quality" becomes
                    // "Qlty".
                    var temp2 = splts[idx];
                    for (var i1 = 0; i1 < temp2.Length; i1++)
                    {
                        if (temp2[i1] == 'a' || temp2[i1] == 'i' || temp2[i1] == 'o' || temp2[i1] == 'e' ||
                            temp2[i1] == 'u' ||
                            temp2[i1] == 'A' || temp2[i1] == 'E' || temp2[i1] == 'I' || temp2[i1] == 'O' ||
                            temp2[i1] == 'U')
                            continue;
                        temp1 = temp1 + temp2[i1];
                    }

                    // The candidate is made of the tokens shortened so far, the current shortened
                    // token, and the remaining tokens as they are, joined by '_' and with the
                    // trailing '_' removed. Worked through the example:
                    // "Hbtt_Quality_Overall_Index" (26), then "Hbtt_Qlty_Overall_Index" (23), then
                    // "Hbtt_Qlty_vrll_Index" (20), which fits.
                    var temp = newString + temp1 + "_";
                    for (var i1 = idx + 1; i1 < splts.Length; i1++)
                        temp = temp + splts[i1] + "_";
                    temp = temp.Remove(temp.Length - 1);

                    newString = newString + temp1 + "_";

                    // A candidate of 22 characters or more moves on to shorten the next token as
                    // well.
                    if (temp.Length >= 22)
                        continue;
                    if (!actualNewColumnNames.Contains(temp))
                    {
                        actualNewColumnNames.Add(temp);
                        columnCreated = true;
                        break;
                    }
                    else
                    {
                        // On a clash, the last character is replaced by A, then B and so on up to
                        // G. Each letter replaces the one before, so "Hbtt_Qlty_vrll_Index"
                        // becomes "Hbtt_Qlty_vrll_IndeA", then "Hbtt_Qlty_vrll_IndeB".
                        temp = temp.Remove(temp.Length - 1) + "A";
                        if (!actualNewColumnNames.Contains(temp))
                        {
                            actualNewColumnNames.Add(temp);
                            columnCreated = true;
                            break;
                        }
                        else
                        {
                            temp = temp.Remove(temp.Length - 1) + "B";
                            if (!actualNewColumnNames.Contains(temp))
                            {
                                actualNewColumnNames.Add(temp);
                                columnCreated = true;
                                break;
                            }
                            else
                            {
                                temp = temp.Remove(temp.Length - 1) + "C";
                                if (!actualNewColumnNames.Contains(temp))
                                {
                                    actualNewColumnNames.Add(temp);
                                    columnCreated = true;
                                    break;
                                }
                                else
                                {
                                    temp = temp.Remove(temp.Length - 1) + "D";
                                    if (!actualNewColumnNames.Contains(temp))
                                    {
                                        actualNewColumnNames.Add(temp);
                                        columnCreated = true;
                                        break;
                                    }
                                    else
                                    {
                                        temp = temp.Remove(temp.Length - 1) + "E";
                                        if (!actualNewColumnNames.Contains(temp))
                                        {
                                            actualNewColumnNames.Add(temp);
                                            columnCreated = true;
                                            break;
                                        }
                                        else
                                        {
                                            temp = temp.Remove(temp.Length - 1) + "F";
                                            if (!actualNewColumnNames.Contains(temp))
                                            {
                                                actualNewColumnNames.Add(temp);
                                                columnCreated = true;
                                                break;
                                            }
                                            else
                                            {
                                                // The G attempt ends the search whether or not the
                                                // name was free.
                                                temp = temp.Remove(temp.Length - 1) + "G";
                                                if (!actualNewColumnNames.Contains(temp))
                                                    actualNewColumnNames.Add(temp);
                                                columnCreated = true;
                                                break;
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                actualNewColumnNames.Add(s);
                columnCreated = true;
            }
            // Reached when every candidate stayed at 22 characters or more. The name then loses
            // all vowels, spaces and underscores instead.
            if (!columnCreated)
            {
                String newString = String.Empty;
                foreach (char c in s)
                {
                    if (c == 'a' || c == 'i' || c == 'o' || c == 'e' || c == 'u' ||
                            c == 'A' || c == 'E' || c == 'I' || c == 'O' || c == 'U' || c == ' ' || c == '_')
                        continue;
                    newString = newString + c;
                }

                // Names still over 18 characters keep their first 15 characters plus "_1". For
                // example, "BCDFGHJKLMNPQRSTVWXY" becomes "BCDFGHJKLMNPQRS_1". If that is taken,
                // the "_2" form is added.
                if (newString.Length > 18)
                {
                    newString = newString.Remove(15) + "_1";
                    if (actualNewColumnNames.Contains(newString))
                        actualNewColumnNames.Add(newString.Replace("_1", "_2"));
                    else
                        actualNewColumnNames.Add(newString);
                }
                else
                {
                    actualNewColumnNames.Add(newString);
                }
            }
            // The sanitized form replaces spaces and most symbols with '_', '&' with "_and_", '|'
            // with "_or", and slashes with '-'. For example, "Fire Risk/Area" becomes
            // "Fire_Risk-Area".
            actualNewColumnNames.Add(s.Replace(' ', '_').Replace('#', '_').Replace('*', '_').Replace('+', '_').Replace('@', '_').Replace('#', '_').Replace('?', '_').Replace(':', '_').Replace(';', '_').Replace("&", "_and_").Replace("|", "_or").Replace('/', '-').Replace('\\', '-'));

            // The last item is always the sanitized name just added, whatever shortened forms went
            // in before it.
            return actualNewColumnNames[actualNewColumnNames.Count - 1];
        }

        /// <summary>
        /// Binds table fields named in the alias entries to model inputs and pairs every topic with
        /// its "nwLEVEL__" output column. It then runs EvaluateDataset on a freshly loaded engine.
        /// </summary>
        private async Task<DataSet> CalculateForNetweaverAsync(string modelFileName, DataTable inputTable, int levelId, List<string> uniqueTopics,
            List<string> actualNewColumnNames, string[] spltArgs2, string[] finalTally, DataSet dsOutput, string pKey,
            IProgress<string> progress, DataTable currentDt, string inputDataSet = "", bool IsRaster = false)
        {
            AppendToLog("EMDSNwProcessor in :  " + DateTime.Now.ToLongTimeString() + " - start calculate netweaver");
            EMDSParameters actualInputParameters = [];

            if (progress != null)
                UpdateInformation("Setting up parameters --- 10 --- Task 4 of 7");

            var inputparameters = await RetrieveVarsAsync(modelFileName, uniqueTopics, progress, true).ConfigureAwait(false); ;
            KnowledgeBaseInstance kbi = new KnowledgeBaseInstance { Kb = new NetWeaverEngine() };
            var fnStream = new InflaterInputStream(File.OpenRead(modelFileName));
            kbi.Kb.KB.LoadKbFromStream(fnStream, modelFileName);
            // All parameters from request 1001. Inputs are picked from these by name.
            EMDSParameters par = kbi.Kb.RetrieveParameters(1001, null);
            //join inputparameters to actualinputparameters
            foreach (string sparam in inputparameters)
            {
                bool foundIt = false;
                EMDSParameter param = new EMDSParameter();

                // For each model variable, finds the first alias entry with the same name and
                // copies that entry's database field onto the matching model parameter.
                foreach (string s in finalTally)
                {
                    try
                    {
                        var tstr = s.Split(spltArgs2, StringSplitOptions.RemoveEmptyEntries);
                        var actualColumnName = string.Empty;
                        var tstColumnName = string.Empty;
                        var skiptest = false;
                        try
                        {
                            if (tstr.Length > 1)
                            {
                                actualColumnName = tstr[0];
                                tstColumnName = tstr[1];
                                // An entry whose database field is exactly "********" is treated
                                // as unmapped and never binds.
                                skiptest = tstColumnName == "********";
                            }
                            else
                            {
                                actualColumnName = tstr[0];
                                skiptest = false;
                            }
                        }
                        catch (Exception e)
                        {
                            Exception ex = e;
                            Debug.WriteLine(ex.Message);
                            AppendToErrorLog("EMDSNwProcessor in CalculculateForNetweaverAsync with paramaters with message : " + ex.Message);
                        }
                        if (!skiptest)
                        {
                            // Names are compared in lower case with spaces as underscores. For
                            // example, "Slope Percent" matches "slope_percent".
                            if (sparam.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_') == actualColumnName.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_'))
                            {
                                foreach (var p2 in par)
                                {
                                    if (actualColumnName.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_') == p2.modelTopicName.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_'))
                                    {
                                        param = p2;
                                        // The parameter reads this row column as input. For
                                        // "Slope---SLOPE_DEG", the Slope parameter reads
                                        // SLOPE_DEG.
                                        param.ColumnName = tstColumnName;
                                        param.modelTopicName = p2.modelTopicName;
                                        param.IsInput = true;
                                        param.IsOutput = false;
                                        foundIt = true;
                                        break;
                                    }
                                }
                                // The first alias entry that matches by name ends the search, even
                                // when no model parameter of that name exists.
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Exception ex = e;
                        Debug.WriteLine(ex.Message);
                        AppendToErrorLog("EMDSNwProcessor in general input parameter error with message : " + ex.Message);

                    }
                }
                // Variables with no usable alias entry are not bound as inputs.
                if (foundIt)
                    actualInputParameters.Add(param);
            }
            AppendToLog("EMDSNwProcessor in :  " + DateTime.Now.ToLongTimeString() + " - added input parameters");

            //add in columns of field names that we need to do stuff with
            List<string> newColumnNames = new List<string>();
            // For each topic, the first combined entry whose left part matches the topic, ignoring
            // case, gives its column. For example, "Habitat-----nw2__Habitat" gives
            // "nw2__Habitat". Topics with no such entry get no column.
            foreach (var s in uniqueTopics)
            {
                foreach (var param in actualNewColumnNames)
                {
                    var split = new[] { "-----" };
                    var names = param.Split(split, StringSplitOptions.RemoveEmptyEntries);
                    // Single-part entries are names the column helper added on its own, and they
                    // are passed over.
                    if (names.Length == 1)
                        continue;
                    if (names[0].ToLower() == s.ToLower())
                    {
                        if (newColumnNames.Contains(names[1]))
                            break;
                        newColumnNames.Add(names[1]);
                        break;
                    }
                }
            }
            AppendToLog("EMDSNwProcessor in :   - Column creation finished in CalculateForNetweaver");

            if (string.IsNullOrEmpty(inputDataSet))
            {
                try
                {
                    var tblName = dsOutput.Tables[1].TableName;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
                if (progress != null)
                    UpdateInformation("Retrieve input table --- 30  --- Task 5 of 7");
            }
            else
            {
                // A JSON table passed in replaces currentDt. With an empty string, as
                // CalculateNetweaverAsync passes, the given table is used.
                currentDt = JsonConvert.DeserializeObject<DataTable>(inputDataSet);
                var icnt = currentDt.Rows.Count;
            }

            AppendToLog("EMDSNwProcessor in :  " + DateTime.Now.ToLongTimeString() + " - about to process each row of data");

            int passes = 0;
            int currentPass = 1;
            var inputDataQuality = new DataTable();

            if (progress != null)
                UpdateInformation("Evaluating netweaver model for pass " + currentPass + " of " + passes + " --- 80  --- Task 6 of 7");

            var cntr = inputTable.Rows.Count;
            try
            {
                // Arguments shift against EvaluateDataset's parameter names. The topics become its
                // newColumnNames, the "nwLEVEL__" names become its actualNewColumnNames, and the
                // combined entries become its nodeMappings. The ignore and force lists are empty.
                dsOutput = await EvaluateDataset(actualInputParameters, currentDt, modelFileName, inputDataQuality, kbi,
                    uniqueTopics, newColumnNames, actualNewColumnNames, new List<string>(), new List<string>(),
                    new List<string>(), new List<string>(), Convert.ToString(levelId), pKey, progress).ConfigureAwait(false);
            }
            catch(Exception e)
            {
                Exception ex = e;
                Debug.WriteLine(ex.Message);
                // The exception is rethrown unchanged, so CalculateNetweaverAsync's catch reports
                // it as ErrorMsg.
                throw;
            }
            GC.Collect();

            AppendToLog("EMDSNwProcessor in :   - Finish CalculateForNetweaver");
            return dsOutput;
        }

        /// <summary>
        /// Runs the engine once per input row and returns a DataSet with a "results" table. For
        /// each output name it holds the score, the "__dd" value and a "__ddD" display text. The
        /// engine writes each row's values into scratch tables registered under the
        /// DataRowDictionary keys.
        /// </summary>
        public static async Task<DataSet> EvaluateDataset(EMDSParameters parameters, DataTable inputTable, string modelFileName, DataTable dataQuality, KnowledgeBaseInstance kbi,
            List<string> newColumnNames, List<string> actualNewColumnNames, List<string> nodeMappings, List<string> ignoredNodes,
            List<string> forceFalse, List<string> forceTrue, List<string> forceUndetermined, string levelId, string pKey, IProgress<string> progress)
        {
            AppendToLog("EMDSNwProcessor in :  " + DateTime.Now.ToLongTimeString() + " - start calculate netweaver");
            // A null dataQuality becomes an empty table. The "__dq" columns below are then not
            // created.
            dataQuality ??= new DataTable();

            AppendToLog("EMDSNwProcessor in :   - Start Evaluate DataSet");
            // Ignore flags, forced values and data bindings are set on this engine instance, and
            // they stay on it for any later use of the same kbi.
            var sessionId = kbi.Kb;

            EMDSParameters outputParameters = [];
            // Each output name starts with itself as its column. The nodeMappings pass below may
            // rename it.
            foreach (var s in newColumnNames)
            {
                var topic = new EMDSParameter_NWTopic(sessionId.KB, s)
                {
                    ColumnName = s,
                    IsInput = false,
                    IsOutput = true
                };
                outputParameters.Add(topic);
            }

            EMDSParameters cpParams = new EMDSParameters();

            foreach (var ep in outputParameters)
                cpParams.Add(ep);

            AppendToLog("EMDSNwProcessor in :   - Finish Editing tales");
            if (progress != null)
                UpdateInformation("Setting engine parameters --- 20");

            // For the column "nw2__Habitat", the results table gets "nw2__habitat" (double),
            // "nw2__habitat__dd" (double) and "nw2__habitat__ddD" (text).
            DataSet results = new DataSet();
            results.Tables.Add(new DataTable("results"));
            // The key column is created but not filled in the row loop, so it stays DBNull.
            results.Tables[0].Columns.Add(new DataColumn(pKey, Type.GetType("System.Int32")));

            DataTable outputTable = new DataTable("output");
            // The engine writes scores into this table. It has one double column per output name,
            // in lower case with spaces as underscores.
            outputTable.Columns.Add(new DataColumn(pKey, Type.GetType("System.Int32")));

            foreach (var columnName in actualNewColumnNames)
                outputTable.Columns.Add(new DataColumn(columnName.Replace(' ', '_').ToLower(CultureInfo.CurrentCulture), Type.GetType("System.Double")));

            foreach (var column in actualNewColumnNames)
            {
                var columnName = column.Trim().Replace(' ', '_').ToLower();
                results.Tables[0].Columns.Add(new DataColumn(columnName, Type.GetType("System.Double")));
                results.Tables[0].Columns.Add(new DataColumn(columnName + "__dd", Type.GetType("System.Double")));
                results.Tables[0].Columns.Add(new DataColumn(columnName + "__ddD", Type.GetType("System.String")));
                // The "__dq" columns exist only when dataQuality already had rows on entry.
                if (dataQuality.Rows.Count > 0)
                {
                    results.Tables[0].Columns.Add(new DataColumn(columnName + "__dq", Type.GetType("System.Double")));
                    results.Tables[0].Columns.Add(new DataColumn(columnName + "__dqD", Type.GetType("System.String")));
                }
            }
            
            if (progress != null)
                UpdateInformation("Setting output table --- 40");

            DataTable outputDataQuality = new DataTable("output data quality");
            DataTable outputDataDisassociation = new DataTable("output dd");

            // The data-disassociation table mirrors the output schema. The data-quality table gets
            // the same columns only under the rule above.
            foreach (DataColumn dc in outputTable.Columns)
            {
                outputDataDisassociation.Columns.Add(new DataColumn(dc.ColumnName, Type.GetType(dc.DataType.FullName)));
                if (dataQuality.Rows.Count > 0)
                    outputDataQuality.Columns.Add(new DataColumn(dc.ColumnName, Type.GetType(dc.DataType.FullName)));
            }

            var totalRows = inputTable.Rows.Count;

            //first force-ther nodes as needed
            for (var i = 0; i < sessionId.KB.GroupCount(); i++)
            {
                // Group display names are matched against each list ignoring case. Within one
                // list, only the first match is applied. A group named in several lists gets
                // Ignore, then ForceValue(-1), 1.0 and 0, in that order.
                foreach (var s in ignoredNodes)
                    if (s.ToLower(CultureInfo.CurrentCulture) == sessionId.KB.GetGroup(i).GetDisplayName().ToLower(CultureInfo.CurrentCulture))
                    {
                        sessionId.KB.GetGroup(i).Ignore = true;
                        break;
                    }

                foreach (var s in forceFalse)
                    if (s.ToLower(CultureInfo.CurrentCulture) == sessionId.KB.GetGroup(i).GetDisplayName().ToLower(CultureInfo.CurrentCulture))
                    {
                        sessionId.KB.GetGroup(i).ForceValue(-1);
                        break;
                    }

                foreach (var s in forceTrue)
                    if (s.ToLower(CultureInfo.CurrentCulture) == sessionId.KB.GetGroup(i).GetDisplayName().ToLower(CultureInfo.CurrentCulture))
                    {
                        sessionId.KB.GetGroup(i).ForceValue(1.0);
                        break;
                    }

                foreach (var s in forceUndetermined)
                    if (s.ToLower(CultureInfo.CurrentCulture) == sessionId.KB.GetGroup(i).GetDisplayName().ToLower(CultureInfo.CurrentCulture))
                    {
                        sessionId.KB.GetGroup(i).ForceValue(0);
                        break;
                    }
            }

            // Goals are matched against the four lists with the same rules as groups.
            for (var i = 0; i < sessionId.KB.GoalCount(); i++)
            {
                foreach (var s in ignoredNodes)
                    if (s.ToLower(CultureInfo.CurrentCulture) == sessionId.KB.GetGoal(i).GetDisplayName().ToLower(CultureInfo.CurrentCulture))
                    {
                        sessionId.KB.GetGoal(i).Ignore = true;
                        break;
                    }

                foreach (var s in forceFalse)
                    if (s.ToLower(CultureInfo.CurrentCulture) == sessionId.KB.GetGoal(i).GetDisplayName().ToLower(CultureInfo.CurrentCulture))
                    {
                        sessionId.KB.GetGoal(i).ForceValue(-1);
                        break;
                    }

                foreach (var s in forceTrue)
                    if (s.ToLower(CultureInfo.CurrentCulture) == sessionId.KB.GetGoal(i).GetDisplayName().ToLower(CultureInfo.CurrentCulture))
                    {
                        sessionId.KB.GetGoal(i).ForceValue(1.0);
                        break;
                    }

                foreach (var s in forceUndetermined)
                    if (s.ToLower(CultureInfo.CurrentCulture) == sessionId.KB.GetGoal(i).GetDisplayName().ToLower(CultureInfo.CurrentCulture))
                    {
                        sessionId.KB.GetGoal(i).ForceValue(0);
                        break;
                    }
            }

            AppendToLog("EMDSNwProcessor in :  " + DateTime.Now.ToLongTimeString() + " - inside evaluate dataset, about to iterate thru");
            // The engine receives the input parameters first. Outputs are appended afterwards for
            // the data binding.
            sessionId.UpdateEMDSParameters(parameters);
            EMDSParameters opParams = new EMDSParameters();
            foreach (var ep in parameters)
                opParams.Add(ep);
            // paramList is the same list as opParams, so AddRange below grows opParams.
            EMDSParameters paramList = opParams;

            try
            {
                // A mapping "Habitat-----nw2__Habitat" sets the Habitat output to write into
                // "nw2__Habitat". Entries without "-----" are passed over, and failures are only
                // written to debug output.
                foreach (var t in outputParameters)
                {
                    foreach (string item in nodeMappings)
                    {
                        var split = new[] { "-----" };
                        var names = item.Split(split, StringSplitOptions.RemoveEmptyEntries);
                        if (names.Length == 1)
                            continue;
                        if (names[0].ToLower() == t.modelTopicName.ToLower())
                        {
                            t.ColumnName = names[1];
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Exception ex = e;
                Debug.WriteLine(ex.Message);
            }

            try
            {
                paramList.AddRange(outputParameters);

                // A binding failure goes only to debug output. The row loop still runs with
                // whatever bindings exist.
                sessionId.InitDataBindings(paramList);
            }
            catch (Exception e)
            {
                Exception ex = e;
                Debug.WriteLine(ex.Message);
            }

            for (var i = 0; i < inputTable.Rows.Count; i++)
            {
                if (progress != null)
                    if (i % 200 == 0) UpdateInformation("Calculating NetWeaver model for row " + i + " of " + totalRows + " --- 60");

                DataRowDictionary drDictionary = new DataRowDictionary();
                // The scratch tables start empty and gain one row per pass, so Rows[i] is always
                // the row just added.
                outputDataDisassociation.Rows.Add(outputDataDisassociation.NewRow());
                outputTable.Rows.Add(outputTable.NewRow());

                // Fixed keys carry the rows to the engine: 1101 the input row, 1105 the output
                // row, 1106 the disassociation row, 1107 the output quality row and 1102 the input
                // quality row.
                drDictionary.Add(1101, inputTable.Rows[i]);
                drDictionary.Add(1105, outputTable.Rows[i]);
                drDictionary.Add(1106, outputDataDisassociation.Rows[i]);

                outputDataQuality.Rows.Add(outputDataQuality.NewRow());
                drDictionary.Add(1107, outputDataQuality.Rows[i]);

                dataQuality.Rows.Add(dataQuality.NewRow());
                drDictionary.Add(1102, dataQuality.Rows[i]);

                // The engine fills this row's output and disassociation rows through the bindings
                // set above.
                sessionId.ProcessRow(drDictionary, 1.0);

                var dr = results.Tables[0].NewRow();

                outputTable.NewRow();
                outputDataDisassociation.NewRow();
                inputTable.NewRow();

                DataRow drOut;
                drDictionary.TryGetValue(1105, out drOut);
                DataRow drDd;
                drDictionary.TryGetValue(1106, out drDd);
                DataRow drIn;
                drDictionary.TryGetValue(1101, out drIn);
                DataRow drDq;
                drDictionary.TryGetValue(1107, out drDq);

                // offset walks the topic list but indexes actualNewColumnNames. The second list
                // needs an entry per topic in the same order, or the index throws outside any
                // catch.
                for (var offset = 0; offset < newColumnNames.Count; offset++)
                {
                    double tt1 = -1;
                    double tt2 = 0;
                    // DataColumnCollection falls back to a case-insensitive match, so the
                    // mixed-case name still finds the lower-case column.
                    if (results.Tables[0].Columns.Contains(actualNewColumnNames[offset].Replace(' ', '_') + "__dd"))
                    {
                        try
                        {
                            // TryParse sets the value to 0 on failure, so an empty or DBNull cell
                            // scores 0, not the starting -1. With both at 0, the text is
                            // "Moderate, Average".
                            double.TryParse(drOut[actualNewColumnNames[offset].Replace(' ', '_')].ToString(), out tt1);
                            double.TryParse(drDd[actualNewColumnNames[offset].Replace(' ', '_')].ToString(), out tt2);

                            dr[actualNewColumnNames[offset].Replace(' ', '_')] = tt1;
                            dr[actualNewColumnNames[offset].Replace(' ', '_') + "__dd"] = tt2;
                        }
                        catch (Exception e)
                        {
                            Exception ex = e;
                            Debug.WriteLine(ex.Message);
                            AppendToErrorLog("EMDSNwProcessor in EvaluateDataset setting netweaver values with message : " + ex.Message);
                        }

                        try
                        {
                            dr[actualNewColumnNames[offset].Replace(' ', '_') + "__ddD"] =
                                LookupEquivalentDisplayText(tt1, tt2);
                        }
                        catch (Exception e)
                        {
                            Exception ex = e;
                            Debug.WriteLine(ex.Message);
                            AppendToErrorLog("EMDSNwProcessor in EvaluateDataSet with setting data disassociation with message : " + ex.Message);
                        }
                    }
                }

                // One results row per input row, in input order. CalculateNetweaverAsync relies on
                // this when it copies by position.
                results.Tables[0].Rows.Add(dr);

                drOut = null;
                drDd = null;
                drIn = null;
                drDq = null;
            }

            try
            {
                GC.Collect();
            }
            catch (Exception)
            {
                // ignored
            }

            if (progress != null)
                UpdateInformation("Done --- 100");

            AppendToLog("EMDSNwProcessor  - finished evaluate dataset");
            return results;
        }

        /// <summary>
        /// Maps a score and a data qualifier to "Band, Quality" text. For example, 0.3 with -0.7
        /// gives "High, Very Poor", and -0.6 with 0.6 gives "Low, Excellent".
        /// </summary>
        public static string LookupEquivalentDisplayText(double outputValue, double dataQualifier)
        {
            string temp;
            // Exactly -1.0 is "Very Low", anything below it is "NULL", and NaN fails every test
            // and falls to "Very High". The qualifier has no lower limit: anything below -0.6 is
            // "Very Poor", and NaN becomes "Excellent".
            if (outputValue < -0.6 && outputValue >= -1.0)
                temp = "Very Low";
            else if (outputValue < -1.0)
                temp = "NULL";
            else if (outputValue < -0.2 && outputValue >= -0.6)
                temp = "Low";
            else if (outputValue < 0.2 && outputValue >= -0.2)
                temp = "Moderate";
            else if (outputValue < 0.6 && outputValue >= 0.2)
                temp = "High";
            else
                temp = "Very High";
            //[-0.6, -1]-- //Very Low
            //[-0.2, -0.6)--Low
            //[0.2, -0.2)--Moderate
            //[0.6, 0.2)---High
            //(1, 0.6]--Very High

            if (dataQualifier < -0.6)
                temp = temp + ", Very Poor";
            else if (dataQualifier < -0.2 && dataQualifier >= -0.6)
                temp = temp + ", Poor";
            else if (dataQualifier < 0.2 && dataQualifier >= -0.2)
                temp = temp + ", Average";
            else if (dataQualifier < 0.6 && dataQualifier >= 0.2)
                temp = temp + ", Good";
            else
                temp = temp + ", Excellent";
            //[-0.6, -1]-- //Very Poor
            //[-0.2, -0.6)--Poor
            //[0.2, -0.2)--Average
            //[0.6, 0.2)---Good
            //(1, 0.6]--Excellent
            return temp;
        }

        public static async Task<Dictionary<string, object>> CommitNetweaverScenarioAsync(string Database, string OriginalInputTableName,
            string OutputTableName, string modelFileName, string aliasString, string ChangesToMake, string uTopics, int levelId,
            IProgress<string> progress)
        {
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scores a JSON-encoded table against the model and returns the results table as JSON
        /// under "Results". Topics name the output columns directly, without the column-name
        /// helper.
        /// </summary>
        public async Task<Dictionary<string, object>> CalculateSubsetNetweaverAsync(string aliasString, string modelName, string modelFileName, Guid projectId,
            string analysisName, string assessmentName, string tableData, string uTopics, int levelId, string scenarioName, Guid? parentTaskOid,
            string tablePrefix, Geodatabase databaseName,
            IProgress<string> progress)
        {
            //deserialice inputtable
            List<string> uniqueTopics = [];
            var tTopicsArgs = new[] { "---" };
            // Unlike CalculateNetweaverAsync, a "Topics" token is kept here as a topic.
            var tTopics = uTopics.Split(tTopicsArgs, StringSplitOptions.RemoveEmptyEntries);

            foreach (var s in tTopics)
                uniqueTopics.Add(s);

            if (progress != null)
                UpdateInformation("Getting alias info --- 20");

            // The table's first column is later used as the key column name.
            DataTable dtTemp = JsonConvert.DeserializeObject<DataTable>(tableData);

            var selectedTopicsFromForm = await RetrieveVarsAsync(modelFileName, uniqueTopics, progress, true).ConfigureAwait(false); ;

            List<string> topicNamesToUse = [];
            List<string> actualNewColumnNames = uniqueTopics.ToList();

            var spltArgs1 = new[] { "----" };
            var spltArgs2 = new[] { "---" };

            var finalTally = aliasString.Split(spltArgs1, StringSplitOptions.RemoveEmptyEntries);

            DataTable mappedFields = new DataTable();
            mappedFields.Columns.Add("ID", Type.GetType("System.Int32"));
            mappedFields.Columns.Add("KnowledgeBaseName", Type.GetType("System.String"));
            mappedFields.Columns.Add("KnowledgeBaseAliasName", Type.GetType("System.String"));
            mappedFields.Columns.Add("DatabaseFieldName", Type.GetType("System.String"));

            var offset1 = 0;
            // Each topic is paired by position with the variable list. When there are fewer
            // variables than topics, the extra topics throw, are logged, and get no row.
            foreach (var t in actualNewColumnNames)
            {
                try
                {
                    var s = t;
                    var ts = "nw" + Convert.ToString(levelId) + "__" + s;
                    var drNew = mappedFields.NewRow();
                    drNew[0] = Convert.ToInt32(mappedFields.Rows.Count, CultureInfo.InvariantCulture);
                    drNew[1] = Convert.ToString(selectedTopicsFromForm[offset1], CultureInfo.CurrentCulture);
                    drNew[2] = Convert.ToString("nw" + Convert.ToString(levelId) + "__" + selectedTopicsFromForm[offset1], CultureInfo.CurrentCulture);
                    drNew[3] = Convert.ToString(ts);
                    mappedFields.Rows.Add(drNew);
                    offset1++;
                    topicNamesToUse.Add(s);
                }
                catch (Exception e)
                {
                    Exception ex = e;
                    Debug.WriteLine(ex.Message);
                    AppendToErrorLog("EMDSNwProcessor in CalculateSubsetNetweaverAsync adding topic names with message : " + ex.Message);
                }
            }

            string isSuccessful = string.Empty;
            foreach (DataRow dr in mappedFields.Rows)
                isSuccessful = isSuccessful + Convert.ToString(dr[1], CultureInfo.CurrentCulture) + spltArgs2[0] + Convert.ToString(dr[2], CultureInfo.CurrentCulture) + spltArgs2[0] + Convert.ToString(dr[3], CultureInfo.CurrentCulture) + spltArgs1[0];
            mappedFields.Rows.Clear();

            dtTemp.TableName = "scen1";

            // Names the results key column after the incoming table's first column.
            string pKey = dtTemp.Columns[0].ColumnName;

            EMDSParameters actualInputParameters = new EMDSParameters();
            // Input binding follows the same alias rules as CalculateForNetweaverAsync: first name
            // match, "********" skipped, names compared in lower case with spaces as underscores.
            var inputparameters = await RetrieveVarsAsync(modelFileName, uniqueTopics, progress, true).ConfigureAwait(false); ;
            KnowledgeBaseInstance kbi = new KnowledgeBaseInstance { Kb = new NetWeaverEngine() };
            var fnStream = new InflaterInputStream(File.OpenRead(modelFileName));
            kbi.Kb.KB.LoadKbFromStream(fnStream, modelFileName);
            EMDSParameters par = kbi.Kb.RetrieveParameters(1001, null);

            if (progress != null)
                UpdateInformation("Setting parameters --- 30");

            //join inputparameters to actualinputparameters
            foreach (string sparam in inputparameters)
            {
                bool foundIt = false;
                EMDSParameter param = new EMDSParameter();

                foreach (string s in finalTally)
                {
                    try
                    {
                        var tstr = s.Split(spltArgs2, StringSplitOptions.RemoveEmptyEntries);
                        var actualColumnName = string.Empty;
                        var tstColumnName = string.Empty;
                        var skiptest = false;
                        try
                        {
                            if (tstr.Length > 1)
                            {
                                actualColumnName = tstr[0];
                                tstColumnName = tstr[1];
                                skiptest = tstColumnName == "********";
                            }
                            else
                            {
                                actualColumnName = tstr[0];
                                skiptest = false;
                            }
                        }
                        catch (Exception e)
                        {
                            Exception ex = e;
                            Debug.WriteLine(ex.Message);
                            AppendToErrorLog("EMDSNwProcessor in CalculateSubsetNetweaverAsync shortening names with message : " + ex.Message);
                        }
                        if (!skiptest)
                        {
                            if (sparam.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_') == actualColumnName.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_'))
                            {
                                foreach (var p2 in par)
                                {
                                    if (actualColumnName.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_') == p2.modelTopicName.ToLower(CultureInfo.CurrentCulture).Replace(' ', '_'))
                                    {
                                        param = p2;
                                        param.ColumnName = tstColumnName;
                                        param.modelTopicName = p2.modelTopicName;
                                        param.IsInput = true;
                                        param.IsOutput = false;
                                        foundIt = true;
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Exception ex = e;
                        Debug.WriteLine(ex.Message);
                        AppendToErrorLog("EMDSNwProcessor in CalculateSubsetNetweaverAsync setting input parameters with message : " + ex.Message);
                    }
                }
                if (foundIt)
                    actualInputParameters.Add(param);
            }

            //add in columns of field names that we need to do stuff with
            List<string> newColumnNames = new List<string>();
            foreach (var s in uniqueTopics)
                foreach (EMDSParameter param in actualInputParameters)
                    if (param.modelTopicName == s)
                    {
                        newColumnNames.Add(param.ColumnName);
                        break;
                    }

            if (progress != null)
                UpdateInformation("Running model --- 60");

            DataTable inputDataQuality = new DataTable();
            // Topics serve as both output names and columns. nodeMappings entries hold no "-----",
            // so no output is renamed, and columns come out as topic names in lower case with
            // spaces as underscores.
            var outputDs = await EvaluateDataset(actualInputParameters, dtTemp, modelFileName, inputDataQuality, kbi,
                uniqueTopics, actualNewColumnNames, actualNewColumnNames, new List<string>(), new List<string>(),
                new List<string>(), new List<string>(), Convert.ToString(levelId), pKey, progress).ConfigureAwait(false);

            // The results table, serialized by Newtonsoft, becomes the single "Results" value.
            var tw = JsonConvert.SerializeObject(outputDs.Tables[0]);
            isSuccessful = tw;

            if (progress != null)
                UpdateInformation("Done --- 100");
            
            return new Dictionary<string, object> { { "Results", isSuccessful } };
        }

        /// <summary>
        /// Returns the model's topics under "Topics", as a JSON list when returnList is set and as
        /// XML otherwise. Any failure goes under "ErrorMsg" instead.
        /// </summary>
        public async Task<Dictionary<string, string>> LoadNetWeaverTopicsAsync(string modelName, bool returnList, IProgress<string> progress)
        {
            if (progress != null)
                UpdateInformation("Retrieving Netweaver Topics --- 20");

            Dictionary<string, string> response = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Frame 0 is this method, so the log entries carry its signature.
            StackTrace st = new StackTrace(0, true);
            StackFrame sf = st.GetFrame(0);

            AppendToLog("EMDSNwProcessor : Starting" + sf.GetMethod());

            try
            {
                if(returnList)
                {
                    var tmp2 = RetrieveTopicsAsList(modelName, progress);
                    var options = new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        ReferenceHandler = ReferenceHandler.IgnoreCycles
                    };

                    // Newtonsoft writes the flat item list, parent links included.
                    string results = JsonConvert.SerializeObject(tmp2);

                    response.Add("Topics", results);
                }
                else
                {
                    var tmp1 = RetrieveXmlTreeActual(modelName, progress);

                    // The XML goes out as one string, declaration included.
                    string results = tmp1.OuterXml;

                    response.Add("Topics", results);

                }
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
            }

            AppendToLog("EMDSNwProcessor : Finishing" + sf.GetMethod());

            if (progress != null)
                UpdateInformation("Done --- 100");
            return response;
        }

        /// <summary>
        /// Builds a flat list of tree items linked by ParentID. Roots are the non-ignored
        /// antecedents of each group, with ParentID 0.
        /// </summary>
        private List<NetWeaverTreeViewItem> RetrieveTopicsAsList(string modelName, IProgress<string> progress)
        {
            //reset each time
            _idCounter = 150;

            KnowledgeBaseInstance kbi = new KnowledgeBaseInstance { Kb = new NetWeaverEngine() };

            var fnStream = new InflaterInputStream(File.OpenRead(modelName));
            kbi.Kb.KB.LoadKbFromStream(fnStream, modelName);

            List<NetWeaverTreeViewItem> fullTree = [];
            DBossNodeList nodeList = new DBossNodeList();

            // A model without groups gives an empty list. No goal group is created here.
            if (kbi.Kb.KB.GroupCount() > 0)
            {
                for (int i = 0; i < kbi.Kb.KB.GroupCount(); i++)
                {
                    var recurseGroup = kbi.Kb.KB.GetGroup(i);
                    // Depth 1 collects the group's direct antecedents into nodeList.
                    recurseGroup.CollectAntecedents(nodeList, 1, true);
                    foreach (DBossNode node in nodeList)
                    {
                        //topic names only!
                        if (node.PersistentIgnore | node.ConditionalIgnore)
                            continue;
                        // Roots are skipped when either ignore flag is set.
                        NetWeaverTreeViewItem newNode = new NetWeaverTreeViewItem();
                        newNode.ID = GenerateUniqueId();
                        newNode.ParentID = 0;
                        newNode.Name = node.GetName();
                        newNode.NodeValue = 0.0;
                        newNode.NodeColor = new SolidColorBrush(Colors.White);
                        newNode.IsRoot = true;
                        fullTree.Add(newNode);
                        try
                        {
                            // A failure below a root is dropped, leaving that root's subtree
                            // partly built.
                            GatherListChildren(newNode.ID, node, ref fullTree);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                }
            }
            return fullTree;
        }

        private int GenerateUniqueId()
        {
            // Returns the current value and then increments it, so after a reset the calls give
            // 150, 151, 152 and so on.
            return _idCounter++;
        }

        /// <summary>
        /// Returns the variables for a "---" list of topics as one "---" string under "Vars". On
        /// failure the string is empty.
        /// </summary>
        public async Task<Dictionary<string, string>> RetrieveNetweaverVarsAsync(string modelFileName, string topics, IProgress<string> progress)
        {
            List<string> topicsList = [];
            var splitter = new[] { "---" };
            var endstring = string.Empty;
            try
            {
                var answers = topics.Split(splitter, StringSplitOptions.RemoveEmptyEntries);

                foreach (var s in answers)
                    if (!topicsList.Contains(s))
                        topicsList.Add(s);
                var varsTouse = await RetrieveVarsAsync(modelFileName, topicsList, progress, true).ConfigureAwait(false); ;
                foreach (var s in varsTouse)
                    endstring = endstring + s + "---";
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

            // Drops the trailing separator. For example, "Slope---Aspect---" becomes
            // "Slope---Aspect".
            return new Dictionary<string, string> { { "Vars", endstring.Length >= 3 ? endstring.Remove(endstring.Length - 3) : endstring } };
        }

        /// <summary>
        /// Builds an "All_Topics" document with one element per non-ignored group antecedent, each
        /// followed down its antecedents. Variable nodes are then stripped out, leaving only the
        /// topic structure.
        /// </summary>
        public static XmlDocument RetrieveXmlTreeActual(string modelFileName, IProgress<string> progress)
        {
            KnowledgeBaseInstance kbi = new KnowledgeBaseInstance { Kb = new NetWeaverEngine() };

            // Loading is not guarded here. Both callers catch failures and report them as
            // ErrorMsg.
            var fnStream = new InflaterInputStream(File.OpenRead(modelFileName));
            kbi.Kb.KB.LoadKbFromStream(fnStream, modelFileName);

            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", null, null);
            xmlDoc.AppendChild(xmldecl);

            XmlElement xmlRoot = xmlDoc.CreateElement("All_Topics");

            DBossNodeList nodeList = new DBossNodeList();

            // A model without goal groups: its goals make the one group (RetrieveVars and RetrieveTopicsAsync start from them too).
            if (kbi.Kb.KB.GroupCount() == 0 && kbi.Kb.KB.GoalCount() > 0)
            {
                DBossNodeList goals = new DBossNodeList();
                for (int i = 0; i < kbi.Kb.KB.GoalCount(); i++)
                    goals.Add(kbi.Kb.KB.GetGoal(i));
                // Groups all goals into "All_Goals" in the loaded instance, so the loop below has
                // a group to expand.
                kbi.Kb.KB.CreateGroup("All_Goals", goals);
            }

            if (kbi.Kb.KB.GroupCount() > 0)
            {
                for (int i = 0; i < kbi.Kb.KB.GroupCount(); i++)
                {
                    var group = kbi.Kb.KB.GetGroup(i);
                    XmlElement xmGroup = null;
                    // Depth 1 collects the group's direct antecedents.
                    group.CollectAntecedents(nodeList, 1, true);
                    foreach (DBossNode node in nodeList)
                    {
                        if (node.PersistentIgnore | node.ConditionalIgnore)
                            continue;
                        // The element is named by the node's ToString(). Name and Value both carry
                        // its name.
                        xmGroup = xmlDoc.CreateElement(node.ToString());
                        xmGroup.SetAttribute("Name", node.GetName());
                        xmGroup.SetAttribute("Value", node.GetName());
                        try
                        {
                            // GatherChildren appends the subtree into xmGroup itself as it goes.
                            xmGroup.AppendChild(GatherChildren(ref xmGroup, node, ref xmlDoc));
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                        xmlRoot.AppendChild(xmGroup);
                    }

                    // Any element named after the two variable node types is removed together with
                    // its subtree. This pass runs once per group.
                    XmlNodeList LLivelihood = xmlRoot.SelectNodes("//NetWeaver2.Engine.DSimpleVarNode");
                    foreach (XmlNode xn in LLivelihood)
                        xn.ParentNode.RemoveChild(xn);

                    XmlNodeList LProtection = xmlRoot.SelectNodes("//NetWeaver2.Engine.DCalcedVarNode");
                    foreach (XmlNode xn in LProtection)
                        xn.ParentNode.RemoveChild(xn);
                }
                // The root is attached once, after all groups. A model with neither groups nor
                // goals returns a document holding only the declaration.
                xmlDoc.AppendChild(xmlRoot);
            }

            return xmlDoc;
        }

        /// <summary>
        /// Adds each non-variable antecedent of node as a child item and recurses, depth first.
        /// Under root 150, the first child gets 151 and that child's first child gets 152.
        /// </summary>
        private void GatherListChildren(int ParentId, dynamic node, ref List<NetWeaverTreeViewItem> fullTree)
        {
            try
            {
                DBossNodeList nodeList = new DBossNodeList();
                // Depth 2 is used and the node itself is removed, so only its antecedents remain.
                node.CollectAntecedents(nodeList, 2, true);
                nodeList.Remove(node);

                foreach (DBossNode? node1 in nodeList)
                {
                    try
                    {
                        dynamic nd = node1;
                        // Children are dropped only when persistently ignored without conditional
                        // ignore. This is looser than the rule for roots.
                        if (nd.PersistentIgnore && !nd.ConditionalIgnore)
                            continue;

                        // Variable nodes are left out, and so is everything below them.
                        if (nd is DSimpleVarNode || nd is DCalcedVarNode)
                            continue;
                        else
                        {
                            NetWeaverTreeViewItem newNode1 = new NetWeaverTreeViewItem
                            {
                                ID = GenerateUniqueId(),
                                ParentID = ParentId,
                                Name = nd.GetDisplayName(),
                                NodeValue = 0.0,
                                NodeColor = new SolidColorBrush(Colors.White)
                            };

                            fullTree.Add(newNode1);
                            GatherListChildren(newNode1.ID, nd, ref fullTree);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine(e.Message);
                        AppendToErrorLog("EMDSNwProcessor in GatheringChildren adding nodes with message : " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
                AppendToErrorLog("EMDSNwProcessor in GatheringChildren with message : " + e.Message);
            }
        }
        /// <summary>
        /// Appends an element for each antecedent of node under currentNode and recurses. Variable
        /// nodes are kept here; the caller's XPath pass removes them.
        /// </summary>
        private static XmlElement GatherChildren(ref XmlElement currentNode, dynamic node, ref XmlDocument xmlDoc)
        {
            try
            {
                DBossNodeList nodeList = new DBossNodeList();
                node.CollectAntecedents(nodeList, 2, true);
                nodeList.Remove(node);

                foreach (DBossNode? node1 in nodeList)
                {
                    try
                    {
                        dynamic nd = node1;
                        if (nd.PersistentIgnore && !nd.ConditionalIgnore)
                            continue;

                        // Like the root elements, children are named by ToString() and carry the
                        // display name twice.
                        XmlElement newNode = xmlDoc.CreateElement(node1.ToString());
                        newNode.SetAttribute("Name", nd.GetDisplayName());
                        newNode.SetAttribute("Value", nd.GetDisplayName());

                        currentNode.AppendChild(newNode);

                        var tElement = GatherChildren(ref newNode, nd, ref xmlDoc);
                    }
                    catch (Exception e)
                    {
                        Debug.WriteLine(e.Message);
                        AppendToErrorLog("EMDSNwProcessor in GatheringChildren adding nodes with message : " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
                AppendToErrorLog("EMDSNwProcessor in GatheringChildren with message : " + e.Message);
            }
            // The same element that was passed in, now holding its subtree.
            return currentNode;
        }

        /// <summary>
        /// Returns the XML topic tree as a string under "Topics", or the failure message under
        /// "ErrorMsg".
        /// </summary>
        public async Task<Dictionary<string, object>> RetrieveXmlTreeAsync(string modelFileName, IProgress<string> progress)
        {
            Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            StackTrace st = new StackTrace(0, true);
            StackFrame sf = st.GetFrame(0);

            AppendToLog("EMDSNwProcessor: " + sf.GetMethod() + " Starting");

            try
            {
                var tmp1 = RetrieveXmlTreeActual(modelFileName, progress);
                string returnitems = tmp1.OuterXml;
                response.Add("Topics", returnitems);
            }
            catch (Exception ex)
            {
                response.Add("ErrorMsg", ex.Message);
                AppendToErrorLog("EMDSNwProcessor: error in " + sf.GetMethod() + " with message " + ex.Message);
            }

            AppendToLog("EMDSNwProcessor: " + sf.GetMethod() + " Finished");
            return response;
        }

        /// <summary>
        /// Raises RowCountUpdater with the status text when it has subscribers. It is virtual, so
        /// subclasses can add to it.
        /// </summary>
        protected virtual void OnRowCountUpdater(string status)
        {
            //if the event has subscribers, call them each all....
            RowCountUpdater?.Invoke(this, status);
        }
    }
}
