/*
 * A WPF window that collects the settings for a tactical action analysis and hands them back to
 * its caller through public fields and properties. The caller fills in treeProjectInfo, the
 * database name, the project, assessment, analysis and task-detail Guids and the symbology before
 * Finish runs. Finish looks up the input table name through the data service and then opens a
 * CreateNewPrioritization dialog configured for the tactical action layer. If that dialog is
 * accepted, its name, comments, model file, field mappings, primary key and border choice are
 * copied back here before this window closes. Helpers read overlay layer fields from the active
 * map on ArcGIS Pro's worker thread, turn XML into DataTables or TreeView nodes, and look up
 * NetWeaver nodes by name.
 */
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using EmdsForArcGisPro3.DatabaseServices;
using EmdsForArcGisPro3.Engines;
using NetWeaver2.Engine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Application = System.Windows.Forms.Application;
using MessageBox = System.Windows.MessageBox;

namespace EmdsForArcGisPro3.Wizards
{
    /// <summary>
    /// Interaction logic for CreateTacticalActions.xaml
    /// </summary>
    public partial class CreateTacticalActions : System.Windows.Window
    {
        public Guid MyUniqueGuid { get; set; }
        public string PrimarKey { get; set; }
        public DataTable InputDataQuality;
        public byte[] NetweaverModel;
        public string NetweaverModelFileName;
        public string ProjectName;
        public string AssessmentName;
        public string OverlayName;
        public string MasterMapDocumentName { get; set; }
        public string MasterOverlayName { get; set; }
        public int CurrentFrameOffset;
        public List<string> topicNamesToUse;
        public string InfluenceTable;
        public string OutputTable;
        public string InfluenceSummaryTable;
        public DataSet dsOutput;
        public string MasterDatabaseName;
        public string AliasString { get; set; }

        public DataTable currentDT;
        public DataTable MappedFields = new DataTable();
        public DataSet InputDataSet { get; set; }
        public DataTable DtFieldMapping { get; set; }
        public bool IsPrioritizationAnalysis { get; set; }
        public bool CheckUseBorders { get; set; } = true;

        public EmdsDataProcessor dataService { get; set; } = new EmdsDataProcessor();
        public EmdsCdpProcessor cdpService { get; set; } = new EmdsCdpProcessor();
        public EmdsNwProcessor nwService { get; set; } = new EmdsNwProcessor();

        public Geodatabase MasterWorkspace;

        public System.Windows.Forms.TreeView treeProjectInfo { get; set; }

        public DataSet OutputDataSet { get; set; }
        public DataSet MappingTable { get; set; }

        public bool IsNewInputDataSet { get; set; }
        public Guid ProjectOid { get; set; }
        public Guid AssessmentOid { get; set; }
        public Guid AnalysisOid { get; set; }
        public Guid TaskDetailOid { get; set; }
        public bool UseBorders { get; set; }

        public bool IsNew { get; set; }

        public string CurrentSymbology { get; set; }

        public string txtPrioritizationName { get; set; }
        public string resultsTableName { get; set; }
        public string txtInputTableName { get; set; }
        public string txtComments { get; set; }
        public string CDPModelFileName { get; set; }
        public string LevelID { get; set; }
        public bool UseUniqueName = false;
        public List<string> uniqueSelectedTopics;
        public string UniqueFileName;
        public string LargestLayer;
        public long LargestFeatureCount;
        public bool IsLargeDataSet = false;
        public string RTFCommentString;
        public string CDPFileToUse;
        public int ValidationUnknown;
        public int ValidationUnrated;
        public int ValidationOffScale;
        public string FeatureClassName;
        public string MapDocumentName;
        public string MasterGeodatabaseFileName;
        public Geodatabase Tempworkspace;



        public string LayerName;
        public bool IsSqlExpress;
        public bool IsSpatialLite;
        public bool IsSqlLocalDB;
        public string DefaultLocalWorkspacePath = string.Empty;

        private ArrayList al = new ArrayList();
        public List<string> SelectedTopicsFromForm = new List<string>();
        /// <summary>
        /// Keeps the caller's table instance rather than a copy, so rows the caller adds later are
        /// visible through currentDT.
        /// </summary>
        public void SetCurrentDT(ref DataTable dt)
        {
            this.currentDT = dt;
        }

        /// <summary>
        /// Rebuilds MappedFields from scratch each time the window is shown, with the four columns
        /// ID, KnowledgeBaseName, KnowledgeBaseAliasName and DatabaseFieldName. Any mapping rows
        /// added before this point are discarded, and the unique topic list is reset to empty.
        /// </summary>
        private void TacticalActionAnalysis_Shown(object sender,EventArgs e)
        {
           
            MappedFields = new DataTable();
            MappedFields.Columns.Add("ID", System.Type.GetType("System.Int32"));
            MappedFields.Columns.Add("KnowledgeBaseName", System.Type.GetType("System.String"));
            MappedFields.Columns.Add("KnowledgeBaseAliasName", System.Type.GetType("System.String"));
            MappedFields.Columns.Add("DatabaseFieldName", System.Type.GetType("System.String"));
            this.uniqueSelectedTopics = new List<string>();
        }

        private void btnBrowseCDPName_Click(object sender, EventArgs e)
        {
            Microsoft.Win32.OpenFileDialog objOpenFileDialog = new Microsoft.Win32.OpenFileDialog();
            objOpenFileDialog.Filter = "CDPX File For CDP5|*.cdpx";
            objOpenFileDialog.DefaultExt = ".cdpx";
            objOpenFileDialog.Title = "Please select a cdp file";

            Application.DoEvents();
            Application.DoEvents();
            Application.DoEvents();
            try
            {
                if (objOpenFileDialog.ShowDialog() == true)
                {
                    try
                    {
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error assigning the text : " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error getting text : " + ex.Message);
            }
        }

        private async void wzdBuildTacticalAction_Next(object sender, EventArgs e)
        {
                System.Windows.Forms.Application.DoEvents();

        }



        /// <summary>
        /// Layer and feature class calls run inside QueuedTask.Run because ArcGIS Pro requires them
        /// on its worker thread. The result always contains one table named "Info". That table
        /// stays empty when no map view is active or no feature layer matches.
        /// </summary>
        private async Task<DataSet> GetOverlayLayerFieldsAsync(string overlayName, string projectName, string assessmentName)
        {
            var dsInfo = new DataSet();
            var dtInfo = new DataTable("Info");
            dtInfo.Columns.Add("FieldName", typeof(string));
            dtInfo.Columns.Add("FieldAliasName", typeof(string));
            dtInfo.Columns.Add("FieldType", typeof(string));
            dsInfo.Tables.Add(dtInfo);

            await QueuedTask.Run(() =>
            {
                var map = ArcGIS.Desktop.Mapping.MapView.Active?.Map; if (map == null) return;
                string targetName = overlayName;
                // With no overlay name, a default name is built from the project and assessment.
                // Spaces become underscores, and '?' and '*' are dropped. For example, "My Proj?"
                // and "A*1" give "My_Proj__A1__Overlay".
                if (string.IsNullOrWhiteSpace(targetName)) targetName = $"{(projectName ?? "").Replace(" ", "_").Replace("?", string.Empty).Replace("*", string.Empty)}__{(assessmentName ?? "").Replace(" ", "_").Replace("?", string.Empty).Replace("*", string.Empty)}__Overlay";
                var layers = map.GetLayersAsFlattenedList();
                var overlayLayer = layers.OfType<ArcGIS.Desktop.Mapping.FeatureLayer>().FirstOrDefault(l => string.Equals(l.Name, targetName, System.StringComparison.OrdinalIgnoreCase));
                // The substring fallback only applies when a non-blank overlayName was passed.
                // With a blank name the predicate is false for every layer, so only an exact match
                // on the default name is used.
                if (overlayLayer == null) overlayLayer = layers.OfType<ArcGIS.Desktop.Mapping.FeatureLayer>().FirstOrDefault(l => !string.IsNullOrWhiteSpace(overlayName) && l.Name.IndexOf(overlayName, System.StringComparison.OrdinalIgnoreCase) >= 0);
                var flayer = overlayLayer; if (flayer == null) return;
                var fc = flayer.GetFeatureClass();
                var fields = fc.GetDefinition().GetFields();
                foreach (var f in fields)
                {
                    var row = dtInfo.NewRow(); row["FieldName"] = f.Name; row["FieldAliasName"] = f.AliasName;
                    string t;
                    // Single is widened to "Double" and OID is reported as "Int32". Every other
                    // field type, for example GUID or geometry, is reported as "String".
                    switch (f.FieldType)
                    {
                        case FieldType.Double: t = "Double"; break;
                        case FieldType.Single: t = "Double"; break;
                        case FieldType.Integer: t = "Int32"; break;
                        case FieldType.SmallInteger: t = "Int16"; break;
                        case FieldType.String: t = "String"; break;
                        case FieldType.OID: t = "Int32"; break;
                        case FieldType.Date: t = "DateTime"; break;
                        default: t = "String"; break;
                    }
                    row["FieldType"] = t; dtInfo.Rows.Add(row);
                }
            });

            return dsInfo;
        }

        /// <summary>
        /// Parses an XML string into a DataTable and makes sure it has a primary key. Errors from
        /// reading are only written to debug output, so the caller gets whatever the table held
        /// when the failure happened.
        /// </summary>
        public DataTable ConvertXmlStringToDataTable(string s)
        {
            XmlReader reader = XmlReader.Create(new StringReader(s));
            DataTable dt = new DataTable();
            try
            {
                dt.ReadXml(reader);
                bool blnPrimarKeyProperly = false;
                // The key is chosen in order: first the first column of the table's first
                // constraint, then the first column of the table. A table with a unique constraint
                // on "ID" keys on ID; a table with no constraints keys on column 0.
                if (dt.PrimaryKey.Length < 1)
                {
                    try
                    {
                        if (dt.Constraints.Count > 0)
                        {
                            // If the first constraint is not a UniqueConstraint, for instance a
                            // foreign key, the cast throws. The flag then stays false, so the
                            // first-column fallback below runs.
                            dt.PrimaryKey = new System.Data.DataColumn[] { ((UniqueConstraint)dt.Constraints[0]).Columns[0] };
                            blnPrimarKeyProperly = true;
                        }
                    }
                    catch (Exception cex)
                    {
                        blnPrimarKeyProperly = false;
                        Debug.WriteLine("Error setting pk via constraint: " + cex.Message);
                    }

                    // Setting the first column as key fails when that column has duplicate or null
                    // values. In that case the table is returned without a key.
                    try
                    {
                        if (!blnPrimarKeyProperly)
                            dt.PrimaryKey = new DataColumn[] { dt.Columns[0] };
                    }
                    catch (Exception ex)
                    {

                        Debug.WriteLine("Unable to set pk via first column: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            { Debug.WriteLine(ex.Message); }
            return dt;
        }
        /// <summary>
        /// Precondition: treeProjectInfo must have a selected node whose Tag is a
        /// Dictionary&lt;string, string&gt;, otherwise the cast below throws. The window's
        /// DialogResult is true only when the nested dialog is accepted and all its settings were
        /// read without error.
        /// </summary>
        private async void wzdBuildTacticalAction_Finish(object sender, EventArgs e)
        {
            TreeNode CurrentNode = treeProjectInfo.SelectedNode;
            Dictionary<string, string> parts = (Dictionary<string, string>)CurrentNode.Tag;
            int levelId = 2;
            Application.DoEvents();
            IProgress<string> progress = new Progress<string>(s => Debug.WriteLine(s));

            // The empty strings and true are passed through unchanged. Progress messages from the
            // lookup only go to debug output, and the returned table name is read from the
            // "TableName" entry.
            var response = await this.dataService.RetrieveTableNameByNumbersAsync(MasterDatabaseName,
                ProjectOid, AssessmentOid, AnalysisOid, TaskDetailOid, string.Empty, string.Empty, true, progress);

            var inputTableName = Convert.ToString(response["TableName"]);
            txtInputTableName = inputTableName;
            Debug.WriteLine(inputTableName);

            Application.DoEvents();
            Application.DoEvents();

            // The nested dialog receives this window's identity, map document name, large-dataset
            // flag and symbology. The layer name is fixed to "tacticalActionFeatures", and the
            // dialog is marked as new and not as a prioritization analysis.
            CreateNewPrioritization cpw = new CreateNewPrioritization
            {
                MyUniqueGuid = MyUniqueGuid,
                MapDocumentName = MasterMapDocumentName,
                IsLargeDataSet = IsLargeDataSet
            };

            cpw.CurrentSymbology = CurrentSymbology;
            cpw.LayerName = "tacticalActionFeatures";
            cpw.InputTableName = resultsTableName;


            cpw.IsPrioritizationAnalysis = false;

            cpw.InputDataSet = new DataTable();
            cpw.IsNew = true;
            // The level is the depth of the selected node minus two, taken from its
            // backslash-separated full path. For example, "Projects\P1\A1\Actions" splits into 4
            // parts and gives level 2. This replaces the initial value of 2.
            string[] partsLevel = treeProjectInfo.SelectedNode.FullPath.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
            levelId = partsLevel.Length - 2;
            Application.DoEvents();
            string enginename = "cdp";
            // The engine name defaults to "cdp" when the node's Tag has no "engine" key.
            if (parts.ContainsKey("engine")) enginename = parts["engine"];
            Debug.WriteLine(enginename);
            cpw.LevelId = Convert.ToString(partsLevel.Length - 2);
            cpw.LevelId = Convert.ToString(levelId);

            cpw.CurrentSymbology = CurrentSymbology;

            cpw.UseBorders = Convert.ToBoolean(UseBorders);
            Application.DoEvents();
            if (cpw.ShowDialog() == true)
            {
                try
                {
                    // Only values that the dialog's controls hold after it was accepted are copied
                    // here. The field mapping table is copied with DataTable.Copy, so later
                    // changes to the dialog's table do not reach DtFieldMapping.
                    this.txtInputTableName = cpw.InputDataSet.TableName;
                    this.txtComments = cpw.TxtComments.RtfText;
                    this.txtPrioritizationName = cpw.TxtAnalysisName.Text;
                    this.CDPModelFileName = cpw.TxtCdpName.Text;
                    
                    this.AliasString = cpw.AliasString;
                    this.DtFieldMapping = cpw.DtFieldMappings.Copy();
                    this.PrimarKey = cpw.PrimaryKey;
                    this.CheckUseBorders =
                        Convert.ToBoolean(cpw.ChkDrawBorders.IsChecked);
                }
                catch (Exception ex)
                {
                    // If any setting cannot be read, this window closes with a false result
                    // instead of keeping a partial set of values.
                    MessageBox.Show("Error reading the analysis settings : " + ex.Message);
                    this.DialogResult = false;
                    this.Close();
                    return;
                }
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                this.DialogResult = false;
                this.Close();
            }
        }

        private void wzdBuildTacticalAction_Load(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Closes without setting DialogResult.
        /// </summary>
        private void wzdBuildTacticalAction_Cancel(object sender,EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// If the file dialog is cancelled, the method returns early and NetweaverModel and
        /// NetweaverModelFileName keep their previous values. Otherwise both .nw2 and .nw files are
        /// loaded whole into memory along with their path.
        /// </summary>
        private void btnSelectNetweaverFile_Click(object sender,EventArgs e)
        {
            Microsoft.Win32.OpenFileDialog objOpenFileDialog = new Microsoft.Win32.OpenFileDialog();
            objOpenFileDialog.Filter = "Netweaver 2 Files (*.nw2)|*.nw2|Netweaver 1 Files (*.nw)|*.nw";
            objOpenFileDialog.DefaultExt = ".nw2";
            objOpenFileDialog.Title = "Please select a netweaver file";

            Application.DoEvents();
            Application.DoEvents();
            Application.DoEvents();
            if (objOpenFileDialog.ShowDialog()==true)
            {
               if(Path.GetExtension(objOpenFileDialog.FileName)==".nw")
                {
                  
                }
            }
            else
            {
                return;
            }
            this.NetweaverModel = this.FileToByteArray(objOpenFileDialog.FileName);
            NetweaverModelFileName = objOpenFileDialog.FileName;
        }

        /// <summary>
        /// Reads the whole file into one byte array, with its length taken from FileInfo. Any
        /// exception while opening or reading is written to the console, and null is returned
        /// because the buffer keeps its initial value.
        /// </summary>
        public byte[] FileToByteArray(string _FileName)
        {
            byte[] _Buffer = null;

            try
            {
                // Open file for reading
                System.IO.FileStream _FileStream = new FileStream(_FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);

                // attach filestream to binary reader
                System.IO.BinaryReader _BinaryReader = new BinaryReader(_FileStream);

                // get total byte length of the file
                long _TotalBytes = new FileInfo(_FileName).Length;

                // read entire file into buffer
                _Buffer = _BinaryReader.ReadBytes((int)_TotalBytes);

                // close file reader
                _FileStream.Close();
                _FileStream.Dispose();
                _BinaryReader.Close();

            }
            catch (Exception _Exception)
            {
                // Error
                Console.WriteLine("Exception caught in process: {0}", _Exception.ToString());
            }

            // return buffer
            return _Buffer;
        }

        /// <summary>
        /// Builds the topic list in first-seen order and skips names already added, so each topic
        /// appears once.
        /// </summary>
        public List<string> LoadTopics(DKnowledgeBase kbInfo)
        {
            Trace.WriteLine("Entering LoadTopics");
            List<string> Topics = new List<string>();
            try
            {
                var newXElem = new XElement("steve");
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error in loading the topics from netweaver : " + ex.Message);
            }
            var toiNames = new List<string>();
            foreach (var topicName in toiNames)
            {
                if (!Topics.Contains(topicName))
                {
                    Topics.Add(topicName);
                }
            }
            return Topics;
        }

        #region Helpers


        /// <summary>
        /// Collects the leaf nodes under currentNode, depth first, keeping the tree order. A node
        /// with no children returns itself. For A with children B (leaf) and C (with leaves D and
        /// E), the result is B, D, E.
        /// </summary>
        private List<TreeNode> getChildlessDecendents(TreeNode currentNode)
        {
            List<TreeNode> TreeNodeList = new List<TreeNode>();
            if (currentNode.Nodes.Count < 1)
            {
                TreeNodeList.Add(currentNode);
            }
            else
            {
                foreach (TreeNode childNode in currentNode.Nodes)
                {
                    if (childNode.Nodes.Count < 1)
                    {
                        TreeNodeList.Add(childNode);
                    }
                    else
                    {
                        TreeNodeList.AddRange(getChildlessDecendents(childNode));
                    }
                }
            }
            return TreeNodeList;
        }



        /// <summary>
        /// Streams the XmlDocument into a new XDocument through an XmlWriter. The declaration is
        /// then copied from the source's child nodes, so a source without an XmlDeclaration gives
        /// an XDocument without one.
        /// </summary>
        public XDocument GetXDocument(XmlDocument document)
        {
            var xDocument = new XDocument();
            using (var xmlWriter = xDocument.CreateWriter())
            {
                document.WriteTo(xmlWriter);
            }

            // document.ChildNodes OfType<XmlDeclaration> method is an extension from one of System.Linq usings. Without these using section it will not work.
            var xmlDeclaration = document.ChildNodes.OfType<XmlDeclaration>().FirstOrDefault();
            if (xmlDeclaration != null)
                xDocument.Declaration = new XDeclaration(xmlDeclaration.Version, xmlDeclaration.Encoding, xmlDeclaration.Standalone);

            return xDocument;
        }


        /// <summary>
        /// Each call adds another "Topics" root to the tree view, so calling twice on the same view
        /// gives two roots.
        /// </summary>
        public void BuildTree(System.Windows.Forms.TreeView treeView, XElement doc)
        {
            TreeNode rootNode = new TreeNode("Topics");
            treeView.Nodes.Add(rootNode);
            LoadElements(doc, rootNode);


        }

        /// <summary>
        /// The first attribute's value is used as the label, whatever that attribute is named. An
        /// element with children and an attribute becomes a node that holds its children. An
        /// element with children but no attribute is skipped, and its children attach to the
        /// current node. A leaf element without attributes is left out.
        /// </summary>
        private void LoadElements(XElement xElem, TreeNode treeNode)
        {
            foreach (XElement childElement in xElem.Elements())
            {
                if (childElement.HasElements)
                {
                    if (childElement.FirstAttribute != null)
                    {
                        TreeNode newNode = treeNode.Nodes.Add(childElement.FirstAttribute.Value);
                        LoadElements(childElement, newNode);
                    }
                    else
                        LoadElements(childElement, treeNode);
                }
                else if (childElement.FirstAttribute != null)
                    treeNode.Nodes.Add(childElement.FirstAttribute.Value);
            }
        }


        /// <summary>
        /// Looks for a DGoalNode with the given Name first and falls back to a DCalcedVarNode only
        /// if none is found. Only the first match is used. The result holds the distinct values of
        /// the second attribute of its direct DSimpleVarNode children, in document order.
        /// </summary>
        public List<String> RetrieveSimpleNodes(XmlDocument infoNode, string topicName)
        {
            var retVals = new List<string>();
            XmlNodeList Nodes = null;
            Nodes = infoNode.SelectNodes("//NetWeaver2.Engine.DGoalNode[@Name=" + ToXPathLiteral(topicName) + "]");
            if (Nodes.Count == 0)
            {
                Nodes = infoNode.SelectNodes("//NetWeaver2.Engine.DCalcedVarNode[@Name=" + ToXPathLiteral(topicName) + "]");
            }
            if (Nodes.Count > 0)
            {
                var subNodes = Nodes[0].SelectNodes("./NetWeaver2.Engine.DSimpleVarNode");
                foreach (XmlNode subNode in subNodes)
                {
                    if (!retVals.Contains(subNode.Attributes[1].Value))
                    {
                        retVals.Add(subNode.Attributes[1].Value);
                    }
                }

            }

            return retVals;

        }

        /// <summary>
        /// Quotes a value for use in an XPath predicate. A value without single quotes uses single
        /// quotes, and one with single but no double quotes uses double quotes. A value with both
        /// is split with concat, for example a'b"c gives concat('a',"'",'b"c'). Null is treated as
        /// empty and gives ''.
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            value = value ?? string.Empty;
            if (!value.Contains("'")) return "'" + value + "'";
            if (!value.Contains("\"")) return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }


        /// <summary>
        /// Every element must carry an attribute named "Value", or First throws
        /// InvalidOperationException. Text nodes become leaf tree nodes labelled with their text,
        /// and other node types such as comments are ignored.
        /// </summary>
        private void BuildNodes(TreeNode treeNode, XElement element)
        {
            foreach (XNode node in element.Nodes())
            {
                switch (node.NodeType)
                {
                    case XmlNodeType.Element:
                        XElement currElement = node as XElement;
                        var name = currElement.Attributes().First(s => s.Name == "Value").Value;
                        var trcNode = new TreeNode(name);
                        treeNode.Nodes.Add(trcNode);
                        BuildNodes(trcNode, currElement);
                        break;
                    case XmlNodeType.Text:
                        XText value = node as XText;
                        treeNode.Nodes.Add(new TreeNode(value.Value));
                        break;
                }
            }
        }


        /// <summary>
        /// Mirrors the XML child nodes into tree nodes, labelling each with XmlNode.Value. That
        /// value is the text for text nodes and null for elements.
        /// </summary>
        void AddTreeViewChildNodes(TreeNodeCollection parent_nodes,XmlNode xml_node)
        { 
            foreach (XmlNode child_node in xml_node.ChildNodes)
            { 
                // Make the new node.
                var new_node = parent_nodes.Add(child_node.Value);

                // Recursively add this node's descendants.
                AddTreeViewChildNodes(new_node.Nodes,child_node);

                // Calling EnsureVisible on each leaf expands its ancestors and scrolls to it, so
                // the whole mirrored tree ends up expanded.
                if (new_node.Nodes.Count == 0)
                { 
                    new_node.EnsureVisible();
                }
            } 
        }

        #endregion Helpers

    }
}
