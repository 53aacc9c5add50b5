/*
 * Drives a WPF dialog in ArcGIS Pro that steps through tabs to build a classic multi-criteria
 * assessment: choosing a NetWeaver model, picking its topics, mapping topic variables to overlay
 * layer fields, running the NetWeaver calculation into a SQLite results table, choosing a CDP
 * model, mapping its lowest criteria to result columns, and finally running the CDP calculation.
 * Next validates the tab being left, advances _currentTabIndex and then runs the loader for the
 * tab entered, so each step reads state written by the one before: UniqueSelectedTopics and
 * DtAliases feed the NetWeaver run, whose ImpactTable and FieldNames feed the CDP mapping and
 * DtFieldMappings. Long service calls report through Progress<string> callbacks into status
 * labels, and errors are shown in message boxes while the wizard stays open. Finish validates the
 * last tab and closes with DialogResult true only after the CDP calculation returns without an
 * ErrorMsg entry.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using System.Xml.Linq;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using EmdsForArcGisPro3.DatabaseServices;
using EmdsForArcGisPro3.Engines;
using Microsoft.Win32;
using DevExpress.Xpf.Grid;
using Application = System.Windows.Application;
using FieldType = ArcGIS.Core.Data.FieldType;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Window = System.Windows.Window;
using ListBox = System.Windows.Controls.ListBox;
using Button = System.Windows.Controls.Button;
using TreeView = System.Windows.Controls.TreeView;
using TableView = DevExpress.Xpf.Grid.TableView;
using Path = System.IO.Path;
using Microsoft.Win32.SafeHandles;
using NetWeaver2.Engine;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using Formatting = System.Xml.Formatting;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using TextBlock = System.Windows.Controls.TextBlock;

#endregion

namespace EmdsForArcGisPro3.Wizards;

#region

public partial class CreateClassicMCDA : Window
{
    #region Properties

    public string DefaultLocalWorkspacePath { get; set; } = string.Empty;
    public Geodatabase CurrentGeoDatabase { get; set; }
    /// <summary>
    /// Text form of every entry returned by the final CDP calculation, rebuilt on each Finish; an
    /// ErrorMsg key here keeps the dialog from closing.
    /// </summary>
    public Dictionary<string, string> Responses { get; set; }
    public DataSet InputDataSet { get; set; }
    public string RtfCommentString { get; set; }
    public bool IsPrioritizationAnalysis { get; set; }
    public DataSet OutputDataSet { get; set; }
    public string LevelId { get; set; }
    public DataSet MappingTable { get; set; }
    /// <summary>
    /// Filled by LoadNetweaverTopics with the text before the first connector word of each topic
    /// name, without duplicates; the CDP step lists each entry with a "* " prefix and the final
    /// calculation sends them joined with "----".
    /// </summary>
    public List<string> FirstPart { get; set; }
    /// <summary>
    /// Text after the first connector word of each split topic name, also without duplicates; parts
    /// beyond the second are dropped.
    /// </summary>
    public List<string> SecondPart { get; set; }
    /// <summary>
    /// Topic names that contain no connector word, kept with duplicates; the final calculation adds
    /// "nothing" when it is empty.
    /// </summary>
    public List<string> OtherItems { get; set; }
    public string CdpFileToUse { get; set; }
    /// <summary>
    /// One row per lowest CDP criterion with its weight, model name, mapped database column, scale
    /// name and block id; its DefaultView is bound to the CDP grid, so grid edits land here.
    /// </summary>
    public DataTable DtFieldMappings { get; set; }
    public bool IsNewInputDataSet { get; set; }
    public int ValidationUnknown { get; set; }
    public int ValidationUnrated { get; set; }
    public int ValidationOffScale { get; set; }
    public bool IsLargeDataSet { get; set; }
    public bool UseBorders { get; set; }
    public bool IsNew { get; set; }
    public string CurrentSymbology { get; set; }
    /// <summary>
    /// Maps impact-table column names that carry "_frm_" and the "* " topic entries to their
    /// shortened names; the count of distinct values sets how many times the final mapping loop
    /// runs.
    /// </summary>
    public Dictionary<string, string> FieldNames { get; set; }
    /// <summary>
    /// Results table name chosen after the final calculation, from its tableNames entry or else
    /// from the assessment name pattern.
    /// </summary>
    public string FeatureClassName { get; set; }
    public string MapDocumentName { get; set; }
    public string MasterGeodatabaseFileName { get; set; }
    public Geodatabase TempWorkspace { get; set; }
    public string LayerName { get; set; }
    public bool IsSpatialLite { get; set; }
    /// <summary>
    /// Key column sent to the CDP calculation, taken from ImpactTable's primary key or else
    /// "ogc_fid".
    /// </summary>
    public string PrimaryKey { get; set; }
    /// <summary>
    /// Mapping text delimited by "---" and "----", rebuilt by both the NetWeaver and the CDP
    /// calculation steps.
    /// </summary>
    public string AliasString { get; set; }
    public Guid MyUniqueGuid { get; set; }
    public string AssessmentName { get; set; }
    public DataTable CurrentDt { get; set; }
    public int CurrentFrameOffset { get; set; }
    public DataSet DsOutput { get; set; }
    /// <summary>
    /// NetWeaver variable to layer field pairs shown in the NetWeaver mapping grid and read back
    /// row by row when the calculation runs.
    /// </summary>
    public DataTable DtAliases { get; set; }
    public List<MiniAliasInfo> FinalTally { get; set; }
    public string InfluenceSummaryTable { get; set; }
    public string InfluenceTable { get; set; }
    public DataTable InputDataQuality { get; set; }
    public bool IsSqlExpress { get; set; }
    public bool IsSqlLocalDb { get; set; }
    public bool IsSqlServer { get; set; }
    public long LargestFeatureCount { get; set; }
    public string LargestLayer { get; set; }
    public string MasterDatabaseName { get; set; }
    public Geodatabase MasterWorkspace { get; set; }
    /// <summary>
    /// Raw bytes of the chosen .nw2 file, read after any legacy conversion.
    /// </summary>
    public byte[]? NetWeaverModel { get; set; }
    public string NetWeaverModelFileName { get; set; }
    public string OutputResults { get; set; }
    public Dictionary<string, object> OutputResultsDictionary { get; set; }
    /// <summary>
    /// Name of the table the NetWeaver calculation writes, renamed afterwards to classic__results.
    /// </summary>
    public string OutputTable { get; set; }
    public string OverlayName { get; set; }
    public string ProjectName { get; set; }
    public string SessionId { get; set; }
    public List<string> TopicNamesToUse { get; set; }
    public string UniqueFileName { get; set; }
    /// <summary>
    /// Every distinct header in the SelectedTopics tree, in depth-first order.
    /// </summary>
    public List<string> UniqueSelectedTopics { get; set; }
    public bool UseUniqueName { get; set; }
    public bool IsRaster { get; set; }
    /// <summary>
    /// Contents of classic__results after the NetWeaver run; it supplies the CDP field list, the
    /// display field choices and the primary key.
    /// </summary>
    public DataTable ImpactTable { get; set; }
    public DataTable MappedFields { get; set; } = new DataTable();
    /// <summary>
    /// Variable names returned for the selected topics, in service order and possibly with repeats.
    /// </summary>
    public List<string> SelectedTopicsFromForm { get; set; } = new List<string>();

    /// <summary>
    /// Index of the tab being shown; tabs after it stay hidden, and it decides which validation and
    /// which loader run.
    /// </summary>
    private int _currentTabIndex = 0;
    /// <summary>
    /// Instance service for NetWeaver calls; RetrieveTopicsAsync is called statically on the type
    /// instead.
    /// </summary>
    private EmdsNwProcessor nwServices { get; set; } = new EmdsNwProcessor();
    /// <summary>
    /// Instance service for CDP initialisation and the final calculation; criteria and level
    /// lookups use static methods of the same type.
    /// </summary>
    private EmdsCdpProcessor cdpServices { get; set; } = new EmdsCdpProcessor();

    #endregion

    public CreateClassicMCDA()
    {
        // InitializeComponent creates the named controls, so it has to run before InitializeWizard
        // touches WizardTabControl.
        InitializeComponent();
        InitializeWizard();
    }

    /// <summary>
    /// Puts the wizard on its first tab and gives the shared lists and dictionaries empty instances
    /// so later steps can add to them without null checks.
    /// </summary>
    private void InitializeWizard()
    {
        IsRaster = false;
        Responses = new Dictionary<string, string>();
        FirstPart = new List<string>();
        SecondPart = new List<string>();
        OtherItems = new List<string>();
        FieldNames = new Dictionary<string, string>();
        WizardTabControl.SelectedIndex = 0;
        UpdateTabVisibility();
    }

    /// <summary>
    /// Shows tabs up to and including the current index and hides later ones, so tab headers cannot
    /// be used to skip steps; with _currentTabIndex 2, tabs 0, 1 and 2 are visible and 3 onward
    /// hidden.
    /// </summary>
    private void UpdateTabVisibility()
    {
        for (var i = 0; i < WizardTabControl.Items.Count; i++)
        {
            var tabItem = WizardTabControl.Items[i] as TabItem;
            if (tabItem != null) tabItem.Visibility = i <= _currentTabIndex ? Visibility.Visible : Visibility.Hidden;
        }

        // Selection is set after the visibility pass so the tab being selected is already visible.
        WizardTabControl.SelectedIndex = _currentTabIndex;
    }

    /// <summary>
    /// Async void because it is a WPF event handler; the index is raised before
    /// ProcessTabTransition, so the loader chosen is the one for the tab being entered. The loaders
    /// show their own error messages, so the wizard advances even after one of them fails.
    /// </summary>
    private async void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        if (!await ValidateCurrentTab())
            return;

        // On the last tab Next does nothing; Finish carries on from there.
        if (_currentTabIndex < WizardTabControl.Items.Count - 1)
        {
            _currentTabIndex++;
            await ProcessTabTransition();
            UpdateTabVisibility();
        }
    }

    /// <summary>
    /// Going back reruns no loader and keeps loaded data; moving forward again reruns the loader of
    /// each tab entered.
    /// </summary>
    private void BtnPrevious_Click(object sender, RoutedEventArgs e)
    {
        if (_currentTabIndex > 0)
        {
            _currentTabIndex--;
            UpdateTabVisibility();
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult on a window opened with ShowDialog closes it and hands the value to
        // the caller.
        DialogResult = false;
    }

    /// <summary>
    /// Only the tab being shown is validated; ProcessFinalCalculation closes the dialog itself on
    /// success.
    /// </summary>
    private async void BtnFinish_Click(object sender, RoutedEventArgs e)
    {
        if (await ValidateCurrentTab())
        {
            await ProcessFinalCalculation();
        }
    }

    /// <summary>
    /// Lets code outside the window close it with a result, with the same effect as a successful
    /// Finish; CloseWithCancel below matches the Cancel button.
    /// </summary>
    public void CloseWithOK()
    {
        DialogResult = true;
    }

    public void CloseWithCancel()
    {
        DialogResult = false;
    }

    /// <summary>
    /// Checks the tab being left, keyed on _currentTabIndex; tabs without a case always pass. No
    /// step awaits anything, so the task is already complete when returned.
    /// </summary>
    private async Task<bool> ValidateCurrentTab()
    {
        switch (_currentTabIndex)
        {
            case 1:
                if (string.IsNullOrEmpty(TxtNetweaverFileName.Text))
                {
                    MessageBox.Show("Please select a NetWeaver model file before continuing.",
                        "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                return true;

            case 2:
                // Counts only top-level entries; each added topic sits at the top level with its
                // copied branch below it.
                if (SelectedTopics.Items.Count == 0)
                {
                    MessageBox.Show("Please select at least one topic before continuing.",
                        "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                return true;

            case 5:
                if (string.IsNullOrEmpty(TxtCDPModelFileName.Text))
                {
                    MessageBox.Show("Please select a CDP model file before continuing.",
                        "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                return true;

            case 6:
                if (string.IsNullOrEmpty(TxtAssessmentName.Text))
                {
                    MessageBox.Show("Please enter an assessment name before finishing.",
                        "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                return true;

            default:
                return true;
        }
    }

    /// <summary>
    /// Runs after the index has moved, so each case names the tab just entered: 2 loads the topic
    /// tree, 3 matches variables to fields, 4 runs NetWeaver, 6 loads CDP criteria. Tabs 1 and 5
    /// load nothing on entry.
    /// </summary>
    private async Task ProcessTabTransition()
    {
        switch (_currentTabIndex)
        {
            case 2:
                await LoadNetweaverTopics();
                break;
            case 3:
                await ProcessTopicsSelection();
                break;
            case 4:
                await ProcessNetweaverCalculation();
                break;
            case 6:
                await LoadCDPCriteria();
                break;
        }
    }

    /// <summary>
    /// Lets the user pick a model; a legacy .nw file is converted once into a compressed .nw2
    /// beside it, and the .nw2 path and bytes are what later steps use.
    /// </summary>
    private void BtnBrowseNetweaver_Click(object sender, RoutedEventArgs e)
    {
        var ofd = new OpenFileDialog
        {
            Filter = "Netweaver 2 Files (*.nw2)|*.nw2|Netweaver 1 Files (*.nw)|*.nw",
            DefaultExt = ".nw2",
            Title = "Please select a netweaver file"
        };
        if (ofd.ShowDialog() == true)
        {
            // Path.GetExtension keeps the original case and the test is an ordinal match, so only
            // a lowercase .nw extension starts the conversion.
            if (Path.GetExtension(ofd.FileName) == ".nw")
            {
                if (MessageBox.Show(
                        "We must convert this to a netweaver 2 version file, this is a one way conversion, do you wish to continue?",
                        "Convert", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    return;

                // The legacy text is parsed into the engine's knowledge base, which is then
                // written out in the .nw2 format.
                var nwEngine = new NetWeaverEngine();
                nwEngine.KB.Read(new DLegacyStream(File.ReadAllText(ofd.FileName)));
                // Rewriting the dialog's FileName makes the conversion target the sibling .nw2
                // path and makes the reads below pick up the converted file; File.Create
                // overwrites a .nw2 already at that path.
                ofd.FileName = Path.ChangeExtension(ofd.FileName, ".nw2");
                Stream nw2Stream = new DeflaterOutputStream(File.Create(ofd.FileName));
                nwEngine.KB.SaveKbToStream(ref nw2Stream);
                // Closing finishes the deflate stream and its file, which File.ReadAllBytes reads
                // just below.
                nw2Stream.Close();
            }

            NetWeaverModel = File.ReadAllBytes(ofd.FileName);
            NetWeaverModelFileName = ofd.FileName;
            TxtNetweaverFileName.Text = ofd.FileName;
        }
    }

    private void BtnLoadInNetweaver_Click(object sender, RoutedEventArgs e)
    {
        LaunchNetWeaver(TxtNetweaverFileName.Text);
    }

    /// <summary>
    /// Finds a program for NetWeaver files through the shell open command registered under
    /// HKEY_CLASSES_ROOT, trying the knowledgebase type first and the geoproject type second, and
    /// starts it with fileName as its argument. The local named error turns true once a command
    /// string has been read, and a true value is what leads to a launch.
    /// </summary>
    private void LaunchNetWeaver(string fileName)
    {
        var error = false;
        string commandString = string.Empty;
        try
        {
            var nwKey = Registry.ClassesRoot.OpenSubKey(@"netweaver2.knowledgebase\shell\open\command");
            if (nwKey != null)
            {
                // GetValue(null) reads the key's default value, which holds the command line.
                commandString = Convert.ToString(nwKey.GetValue(null));
                error = true;
            }
        }
        catch (Exception e)
        {
            Debug.WriteLine("NetWeaver launch failure");
        }

        // The second lookup runs only when the first found no key or threw.
        if (!error)
        {
            try
            {
                var nwKey = Registry.ClassesRoot.OpenSubKey(@"geonetweaver2.geoproject\shell\open\command");
                if (nwKey != null)
                {
                    commandString = Convert.ToString(nwKey.GetValue(null));
                    error = true;
                }
            }
            catch (Exception exception)
            {
            }
        }

        if (error)
        {
            // The quoted "%1" placeholder is removed and the rest of the command is used as the
            // program to start; the file path goes in through ArgumentList, which quotes it when
            // needed.
            var startInfo = new ProcessStartInfo
            {
                FileName = commandString.Replace("\"%1\"", string.Empty), UseShellExecute = false
            };
            if (!string.IsNullOrEmpty(fileName))
                startInfo.ArgumentList.Add(fileName);
            Process.Start(startInfo);
        }
        else
        {
            // With neither key present the user is offered the download site, opened through the
            // shell so the default browser handles it.
            var dr = MessageBox.Show(
                "You will need to download NetWeaver from Rules Of Thumb. Press OK to go to that website.",
                "NetWeaver Not Installed", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (dr == MessageBoxResult.OK)
                Process.Start(
                    new ProcessStartInfo { FileName = "http://rules-of-thumb.com/", UseShellExecute = true });
        }
    }

    /// <summary>
    /// Runs on entering tab 2: clears both topic trees so reentering the tab rebuilds them, asks
    /// the service for the topic XML and for a flat topic list, splits the flat list into
    /// FirstPart, SecondPart and OtherItems, and then builds the AvailableTopics tree.
    /// </summary>
    private async Task LoadNetweaverTopics()
    {
        SelectedTopics.Items.Clear();
        AvailableTopics.Items.Clear();
        LblNodeStatus.Visibility = Visibility.Visible;
        PrgNodeProgress.Visibility = Visibility.Visible;
        LblNodeStatus.Text = "Loading Topics";

        try
        {
            var progress = new Progress<string>(s => LblNodeStatus.Text = s);
            var response = await nwServices.LoadNetWeaverTopicsAsync(
                NetWeaverModelFileName, false, progress);

            // The flat list comes back under "topics" as names joined by "---"; without that key
            // the three part lists stay empty.
            var response2 = await EmdsNwProcessor.RetrieveTopicsAsync(
                NetWeaverModelFileName, true, progress);

            var results = response["Topics"];
            string[] splitStringArgs = { "---" };
            // Each name is split on every connector it holds: "Fire risk for Stand A" gives
            // FirstPart "Fire risk" and SecondPart "Stand A", "Habitat" goes to OtherItems, and "A
            // - B for C" splits into three parts of which C is dropped.
            string[] splitArgs = { " for ", " from ", " about ", " - " };

            // Fresh lists mean a return visit to this tab does not mix in parts from an earlier
            // model.
            FirstPart = new List<string>();
            SecondPart = new List<string>();
            OtherItems = new List<string>();

            if (response2.ContainsKey("topics"))
            {
                var topicItems = Convert.ToString(response2["topics"]).Split(splitStringArgs, StringSplitOptions.RemoveEmptyEntries);
                var items = new List<string>(topicItems);
                foreach (var s in items)
                {
                    var parts = s.Split(splitArgs, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 1)
                    {
                        if (!FirstPart.Contains(parts[0])) FirstPart.Add(parts[0]);
                        if (!SecondPart.Contains(parts[1])) SecondPart.Add(parts[1]);
                    }
                    else if (parts.Length == 1)
                    {
                        OtherItems.Add(parts[0]);
                    }
                }
            }

            // LoadXml throws on malformed topic XML here, inside the try, before any tree work
            // starts.
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(results);
            var xDoc = XDocument.Load(new XmlNodeReader(xmlDoc));
            var element = xDoc.Root;

            // BuildTree is started on a pool thread, but it marshals its tree work to the UI
            // thread through the dispatcher because WPF controls may only be touched by the thread
            // that owns them.
            await Task.Run(() => BuildTree(AvailableTopics, element));

            LblNodeStatus.Text = "Done";
            PrgNodeProgress.Visibility = Visibility.Hidden;
            LblNodeStatus.Visibility = Visibility.Hidden;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading topics: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Adds a "Topics" root to the tree, fetches the model's topic tree XML through
    /// RetrieveXmlTreeAsync and loads its root element under that root, all inside a dispatcher
    /// call. The doc argument is overwritten by that root, so the tree always reflects the fetched
    /// XML. It returns true once the dispatched work completes.
    /// </summary>
    private async Task<bool> BuildTree(TreeView treeView, XElement doc)
    {
        await Application.Current.Dispatcher.Invoke(async () =>
        {
            var treeItem = new TreeViewItem();
            treeItem.Header = "Topics";
            treeView.Items.Add(treeItem);

            var progress = new Progress<string>(s => LblNodeStatus.Text = s);
            var response = await nwServices.RetrieveXmlTreeAsync(
                NetWeaverModelFileName, progress);

            var xmlString = Convert.ToString(response["Topics"]);
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlString); // Assuming the XML string is well-formed XML
            var xDoc = GetXDocument(xmlDoc);
            var element = from c1 in xDoc.Elements() select c1;
            // Elements() on a document yields only its root element, so First() is that root.
            doc = element.First();

            LoadElements(doc, treeItem);
            treeItem.ExpandSubtree();
        });
        return true;
    }

    /// <summary>
    /// Copies an XmlDocument into an XDocument by writing it through the XDocument's writer, then
    /// sets the version, encoding and standalone values from the source's XML declaration when one
    /// exists.
    /// </summary>
    private XDocument GetXDocument(XmlDocument document)
    {
        var xDoc = new XDocument();
        using (var xmlWriter = xDoc.CreateWriter())
        {
            document.WriteTo(xmlWriter);
        }

        var xmlDeclaration = document.ChildNodes.OfType<XmlDeclaration>().FirstOrDefault();
        if (xmlDeclaration != null)
        {
            xDoc.Declaration = new XDeclaration(xmlDeclaration.Version, xmlDeclaration.Encoding,
                xmlDeclaration.Standalone);
        }

        return xDoc;
    }

    /// <summary>
    /// Maps XML to tree items by attributes rather than element names: an element with children and
    /// at least one attribute becomes a node headed by its first attribute's value with its
    /// children below, an element with children but no attribute passes its children up to the
    /// current node, and a leaf becomes a node headed by its first attribute's value. For &lt;T
    /// n="Fire"&gt;&lt;V n="Slope"/&gt;&lt;/T&gt; the result is a "Fire" node holding "Slope".
    /// </summary>
    private void LoadElements(XElement xElem, TreeViewItem treeNode)
    {
        var children = xElem.Elements();

        foreach (var xElement in children)
        {
            if (xElement.HasElements)
            {
                if (xElement.FirstAttribute != null)
                {
                    var nextDoc = new TreeViewItem { Header = xElement.FirstAttribute.Value };
                    treeNode.Items.Add(nextDoc);
                    LoadElements(xElement, nextDoc);
                }
                else
                {
                    LoadElements(xElement, treeNode);
                }
            }
            else
            {
                var iii = treeNode.Items;
                // A leaf with no attribute still gets a node, with a null header.
                iii.Add(new TreeViewItem { Header = xElement.FirstAttribute?.Value });
            }
        }
    }

    /// <summary>
    /// A TreeViewItem can have only one parent, so the selected branch is deep-copied before it
    /// joins SelectedTopics; adding the same topic twice gives two copies, which
    /// GenerateUniqueSelectedGoals later collapses.
    /// </summary>
    private void BtnAddTopic_Click(object sender, RoutedEventArgs e)
    {
        var selectedItem = AvailableTopics.SelectedItem as TreeViewItem;
        if (selectedItem != null)
        {
            var clonedItem = CloneTreeViewItem(selectedItem);
            SelectedTopics.Items.Add(clonedItem);
            clonedItem.ExpandSubtree();
        }
    }

    /// <summary>
    /// Removes the selected entry from the top-level items of SelectedTopics, taking its copied
    /// branch with it.
    /// </summary>
    private void BtnRemoveTopic_Click(object sender, RoutedEventArgs e)
    {
        var selectedItem = SelectedTopics.SelectedItem as TreeViewItem;
        if (selectedItem != null)
        {
            SelectedTopics.Items.Remove(selectedItem);
        }
    }

    /// <summary>
    /// Copies only the header of each item and its children, depth first; expansion state and other
    /// item properties start fresh.
    /// </summary>
    private TreeViewItem CloneTreeViewItem(TreeViewItem original)
    {
        var clone = new TreeViewItem { Header = original.Header };
        foreach (TreeViewItem child in original.Items)
        {
            clone.Items.Add(CloneTreeViewItem(child));
        }

        return clone;
    }

    /// <summary>
    /// Runs on entering tab 3: reads the overlay layer's fields, gathers the distinct selected
    /// topic names, asks NetWeaver for the variables under them, auto-matches each variable to a
    /// field, and shows the pairs in GrdNetWeaverMapping with unmatched fields left in
    /// AvailableDatabaseFields.
    /// </summary>
    private async Task ProcessTopicsSelection()
    {
        LblStatusInfo.Visibility = Visibility.Visible;
        PrgFieldMapping.Visibility = Visibility.Visible;
        LblStatusInfo.Text = "Processing Topics";

        try
        {
            var aliases = new List<AliasInfo>();
            var topicList = new List<string>();
            var dsInfo = await GetLayerInformation();

            GenerateUniqueSelectedGoals();

            LblStatusInfo.Text = "Cleaning up";

            var uniqueItems = string.Empty;
            var sb = new StringBuilder();
            // Joins the topics with "---"; because UniqueSelectedTopics holds no repeats, only the
            // last entry matches UniqueSelectedTopics[^1], so ["Fire", "Slope"] gives
            // "Fire---Slope". An empty list skips the loop and gives an empty string.
            foreach (var s in UniqueSelectedTopics)
                if (s == UniqueSelectedTopics[^1])
                    sb.Append(s);
                else
                    sb.Append($"{s}---");
            uniqueItems = sb.ToString();

            var progress = new Progress<string>(s => LblStatusInfo.Text = s);
            var response = await nwServices.RetrieveNetweaverVarsAsync(
                NetWeaverModelFileName, uniqueItems, progress);
            var resultsMessage = response["Vars"];
            string[] argsSeps = { "---" };
            // Variable names come back joined by "---"; empty pieces are dropped.
            var infoArray = resultsMessage.Split(argsSeps, StringSplitOptions.RemoveEmptyEntries);

            SelectedTopicsFromForm = new List<string>();

            foreach (var s in infoArray) SelectedTopicsFromForm.Add(s);
            // topicList removes repeated variable names while keeping first-seen order.
            foreach (var sInfo in SelectedTopicsFromForm)
                if (!topicList.Contains(sInfo))
                    topicList.Add(sInfo);

            foreach (var s in topicList)
            {
                // Every alias is tagged Double, so the type filter when filling DtAliases keeps
                // each one.
                var newAlias = new AliasInfo
                {
                    KnowledgebaseName = s,
                    DatabaseDataType = "Double"
                };
                aliases.Add(newAlias);
            }

            var miniList = new List<MiniAliasInfo>();
            // Field names are lowercased and trimmed so matching ignores case and padding; with no
            // matching layer the table is empty and nothing is matched.
            foreach (DataRow dr in dsInfo.Tables[0].Rows)
            {
                var mia = new MiniAliasInfo { DatabaseName = Convert.ToString(dr[0]).ToLower().Trim() };
                miniList.Add(mia);
            }

            //Start Auto Matching

            foreach (var alias in aliases)
            {
                var found = false;
                foreach (var mia in miniList)
                    if (mia.DatabaseName == alias.KnowledgebaseName.ToLower().Trim())
                    {
                        found = true;
                        alias.DatabaseName = mia.DatabaseName;
                        // Removing from miniList while iterating it works only because the loop
                        // breaks at once; a List throws on the next step of an enumeration after
                        // it changes.
                        miniList.Remove(mia);
                        break;
                    }

                if (!found)
                    foreach (var mia in miniList)
                        if (alias.KnowledgebaseName.ToLower().Trim().Contains(mia.DatabaseName.ToLower()))
                        {
                            alias.DatabaseName = mia.DatabaseName;
                            miniList.Remove(mia);
                            break;
                        }
            }

            //End Auto Matching

            DtAliases = new DataTable();
            DtAliases.Columns.Add(new DataColumn("KnowledgeBaseName", typeof(string)));
            DtAliases.Columns.Add(new DataColumn("DatabaseName", typeof(string)));
            DtAliases.Columns.Add(new DataColumn("AliasName", typeof(string)));

            foreach (var alias in aliases)
                if (!string.IsNullOrEmpty(alias.DatabaseDataType))
                    if (alias.DatabaseDataType == "Double" || alias.DatabaseDataType == "Int32" ||
                        alias.DatabaseDataType == "Int16")
                    {
                        var dr = DtAliases.NewRow();
                        dr[0] = alias.KnowledgebaseName;
                        dr[1] = alias.DatabaseName;
                        dr[2] = alias.AliasName;
                        DtAliases.Rows.Add(dr);
                    }

            // Binding the DefaultView makes grid edits write straight into DtAliases, which
            // ProcessNetweaverCalculation reads.
            GrdNetWeaverMapping.ItemsSource = DtAliases.DefaultView;

            AvailableDatabaseFields.Items.Clear();
            // Fields no variable claimed stay available for manual mapping, in lowercase, except
            // objectid.
            foreach (var mia in miniList)
            {
                var s = mia.DatabaseName;
                if (s.ToLower() != "objectid")
                    AvailableDatabaseFields.Items.Add(s);
            }

            LblStatusInfo.Text = "Done";
            PrgFieldMapping.Visibility = Visibility.Hidden;
            LblStatusInfo.Visibility = Visibility.Hidden;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error processing topics: {ex.Message}", "Error", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds a one-table DataSet listing the name, alias and a .NET type name for each field of
    /// the overlay layer; the caller reads only the name column. Map and layer calls have to run on
    /// ArcGIS Pro's QueuedTask thread, so the work is queued there and awaited. Errors are logged
    /// and the table is returned as filled so far.
    /// </summary>
    private async Task<DataSet> GetLayerInformation()
    {
        var dsInfo = new DataSet();
        dsInfo.Tables.Add(new DataTable("Info"));
        dsInfo.Tables[0].Columns.Add("FieldName", typeof(string));
        dsInfo.Tables[0].Columns.Add("FieldAliasName", typeof(string));
        dsInfo.Tables[0].Columns.Add("FieldType", typeof(string));

        try
        {
            await QueuedTask.Run(() =>
            {
                var selectedMap = MapView.Active?.Map;
                var selectedLayer = selectedMap?.GetLayersAsFlattenedList().OfType<FeatureLayer>();
                // The layer is the first feature layer whose name holds "Overlay" or OverlayName;
                // when OverlayName is null the second test is Contains(""), which every name
                // passes, so the first feature layer in the map is taken. No active map or no
                // feature layer leaves the table empty.
                var fLayer = selectedLayer?.FirstOrDefault(l => l.Name.Contains("Overlay") || l.Name.Contains(OverlayName ?? ""));

                if (fLayer != null)
                {
                    var featClass = fLayer.GetFeatureClass();
                    var flds = featClass.GetDefinition().GetFields();
                    foreach (var fld in flds)
                    {
                        var fldRow = dsInfo.Tables[0].NewRow();
                        fldRow[0] = fld.Name;
                        fldRow[1] = fld.AliasName;
                        // Single and Double both map to "Double", Integer and OID to "Int32",
                        // SmallInteger to "Int16", Date to "DateTime", and any other type to
                        // "String".
                        switch (fld.FieldType)
                        {
                            case FieldType.Single:
                                fldRow[2] = "Double";
                                break;
                            case FieldType.Double:
                                fldRow[2] = "Double";
                                break;
                            case FieldType.Integer:
                                fldRow[2] = "Int32";
                                break;
                            case FieldType.SmallInteger:
                                fldRow[2] = "Int16";
                                break;
                            case FieldType.String:
                                fldRow[2] = "String";
                                break;
                            case FieldType.OID:
                                fldRow[2] = "Int32";
                                break;
                            case FieldType.Date:
                                fldRow[2] = "DateTime";
                                break;
                            default:
                                fldRow[2] = "String";
                                break;
                        }

                        dsInfo.Tables[0].Rows.Add(fldRow);
                    }
                }
            });
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Error getting layer information: " + ex.Message);
        }

        return dsInfo;
    }

    /// <summary>
    /// Collects each header in the SelectedTopics tree once, visiting every branch depth first; a
    /// variable under two selected topics appears once, at its first position.
    /// </summary>
    private void GenerateUniqueSelectedGoals()
    {
        UniqueSelectedTopics = new List<string>();
        foreach (TreeViewItem c in SelectedTopics.Items) PrintRecursiveGoals(c);
    }

    private void PrintRecursiveGoals(TreeViewItem treeNode)
    {
        if (!UniqueSelectedTopics.Contains(treeNode.Header.ToString()))
            UniqueSelectedTopics.Add(treeNode.Header.ToString());
        foreach (TreeViewItem c in treeNode.Items) PrintRecursiveGoals(c);
    }

    /// <summary>
    /// Puts the selected field on the focused row of the NetWeaver grid and swaps the row's
    /// previous field back into the list, so each field sits either in the list or on one row.
    /// Negative row handles, which DevExpress uses for rows that are not data rows, are skipped.
    /// </summary>
    private void BtnAddMapping_Click(object sender, RoutedEventArgs e)
    {
        if (AvailableDatabaseFields.SelectedItem != null)
        {
            var fieldName = AvailableDatabaseFields.SelectedItem.ToString();
            if (GrdNetWeaverMapping.View is TableView view)
            {
                if (view.FocusedRowHandle >= 0)
                {
                    if (view.Grid.GetRow(view.FocusedRowHandle) is DataRowView row)
                    {
                        var oldFieldName = row["DatabaseName"]?.ToString();
                        if (!string.IsNullOrEmpty(oldFieldName))
                            AvailableDatabaseFields.Items.Add(oldFieldName);
                        row["DatabaseName"] = fieldName;
                        AvailableDatabaseFields.Items.Remove(fieldName);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clears the focused row's field and returns it to the list; a row with no field is left
    /// alone.
    /// </summary>
    private void BtnRemoveMapping_Click(object sender, RoutedEventArgs e)
    {
        if (GrdNetWeaverMapping.View is TableView view)
        {
            if (view.FocusedRowHandle >= 0)
            {
                if (view.Grid.GetRow(view.FocusedRowHandle) is DataRowView row)
                {
                    var oldFieldName = row["DatabaseName"]?.ToString();
                    if (!string.IsNullOrEmpty(oldFieldName))
                    {
                        row["DatabaseName"] = string.Empty;
                        AvailableDatabaseFields.Items.Add(oldFieldName);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs on entering tab 4: builds the output table name, the variable-to-field mapping text and
    /// the topic list, runs the NetWeaver calculation against the overlay table in the project's
    /// SQLite file, renames its output to classic__results and loads that table into ImpactTable
    /// and its grid.
    /// </summary>
    private async Task ProcessNetweaverCalculation()
    {
        LblStatusInfo.Visibility = Visibility.Visible;
        LblStatusInfo.Text = "Calculating NetWeaver Values, this may take a while";

        try
        {
            // AssessmentName null and "My Run" in TxtAssessmentName give
            // "Default_My_Run__results".
            OutputTable = $"{(AssessmentName ?? "Default").Replace(" ", "_")}_{TxtAssessmentName.Text.Replace(" ", "_")}__results";

            AliasString = string.Empty;
            var aliasBuilder = new StringBuilder();
            // Each row becomes "variable---field----", with asterisks in place of an empty side;
            // rows ("Slope", "slope") and ("Fire", "") give
            // "Slope---slope----Fire---********----".
            foreach (DataRow mi in DtAliases.Rows)
                if (string.IsNullOrEmpty(Convert.ToString(mi[1])))
                    aliasBuilder.Append($"{Convert.ToString(mi[0])}---********----");
                else if (string.IsNullOrEmpty(Convert.ToString(mi[0])))
                    aliasBuilder.Append($"********---{Convert.ToString(mi[1])}----");
                else
                    aliasBuilder.Append($"{Convert.ToString(mi[0])}---{Convert.ToString(mi[1])}----");
            AliasString = aliasBuilder.ToString();

            var utopics = string.Empty;
            var topicsBuilder = new StringBuilder();
            // Same "---" join as in ProcessTopicsSelection, relying on UniqueSelectedTopics having
            // no repeats.
            foreach (var s in UniqueSelectedTopics)
                if (s == UniqueSelectedTopics[^1])
                    topicsBuilder.Append(s);
                else
                    topicsBuilder.Append($"{s}---");
            utopics = topicsBuilder.ToString();

            var progress = new Progress<string>(s => LblStatusInfo.Text = s);
            // The SQLite path is the master database name with ".gdb" replaced by ".sqlite"; the
            // overlay table is read from it and awaited before the calculation starts, and LevelId
            // defaults to 1 when unset.
            OutputResultsDictionary = await nwServices.CalculateNetweaverAsync(
                AliasString,
                NetWeaverModelFileName,
                NetWeaverModelFileName,
                EmdsMainView.ProjectOid,
                TxtAssessmentName.Text,
                AssessmentName ?? "",
                await SqliteSupportServices.RetrieveSqliteDataTableAsync((MasterDatabaseName ?? "").Replace(".gdb", ".sqlite"), OverlayName ?? "", progress, false),
                OverlayName ?? "",
                (MasterDatabaseName ?? "").Replace(".gdb", ".sqlite"),
                utopics,
                Convert.ToInt32(LevelId ?? "1"),
                string.Empty,
                parentTaskOid: null,
                outputTable: OutputTable,
                IsRaster: IsRaster,
                progress: progress);

            // An ErrorMsg entry stops the step before the tables are touched, so any earlier
            // classic__results and ImpactTable stay as they were.
            if (OutputResultsDictionary?.ContainsKey("ErrorMsg") == true)
            {
                MessageBox.Show($"Error calculating NetWeaver: {OutputResultsDictionary["ErrorMsg"]}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Process results
            var _services = new EmdsDataProcessor();

            // The old classic__results is dropped before the rename so the new name is free;
            // doubling embedded quotes keeps the quoted SQLite identifier intact, so a name like
            // My"Run is written "My""Run".
            _services.ExecuteSqlScript((MasterDatabaseName ?? "").Replace(".gdb", ".sqlite"), ProjectName ?? "",
                "Drop Table classic__results", "");
            _services.ExecuteSqlScript((MasterDatabaseName ?? "").Replace(".gdb", ".sqlite"), ProjectName ?? "",
                "Alter Table \"" + OutputTable.Replace("\"", "\"\"") + "\" RENAME TO classic__results", "");

            var returnTableDict = await _services.RetrieveDataTableAdvancedAsync(
                (MasterDatabaseName ?? "").Replace(".gdb", ".sqlite"),
                "classic__results",
                false, false, true, false,
                progress);

            // ImpactTable becomes the source of the CDP field list, the display field choices and
            // the key used later.
            ImpactTable = (DataTable)returnTableDict["TableData"];
            GrdImpactTables.ItemsSource = ImpactTable.DefaultView;

            LblStatusInfo.Text = "Finished";
            LblStatusInfo.Visibility = Visibility.Hidden;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error in NetWeaver calculation: {ex.Message}", "Error", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// A .cdp choice is recorded as the same path with "x" appended, so later steps always get a
    /// .cdpx path; the extension check ignores case. The chosen model is then initialised and its
    /// notes shown.
    /// </summary>
    private async void BtnBrowseCDP_Click(object sender, RoutedEventArgs e)
    {
        var ofd = new OpenFileDialog
        {
            Filter = "CDPX File For CDP5|*.cdpx|CDP File(*.cdp)|*.cdp",
            DefaultExt = ".cdpx",
            Title = "Please select a CDP file"
        };
        if (ofd.ShowDialog() == true)
        {
            if (ofd.FileName.ToLower().EndsWith(".cdp"))
                TxtCDPModelFileName.Text = ofd.FileName + "x";
            else
                TxtCDPModelFileName.Text = ofd.FileName;

            try
            {
                var progress = new Progress<string>(s => LblStatusSummary.Text = s);
                var response = await cdpServices.InitializeCdpAsync(
                    EmdsMainView.ProjectOid,
                    TxtCDPModelFileName.Text,
                    progress);

                TxtModelNotesView.Text = Convert.ToString(response["ModelInfo"]);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading CDP model: {ex.Message}", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    private void BtnViewInCDP_Click(object sender, RoutedEventArgs e)
    {
        LaunchCDP(TxtCDPModelFileName.Text);
    }

    /// <summary>
    /// Launches the CDP program with fileName as its argument, taking the program from the cdpFile
    /// shell open command in the registry, or else from the first known install path that exists;
    /// if neither yields a path the user is offered the download site. As in LaunchNetWeaver, error
    /// turns true once a program path has been found.
    /// </summary>
    private void LaunchCDP(string fileName)
    {
        var error = false;
        string commandString = string.Empty;
        try
        {
            var cdpKey = Registry.ClassesRoot.OpenSubKey(@"cdpFile\shell\open\command");
            if (cdpKey != null)
            {
                commandString = Convert.ToString(cdpKey.GetValue(null));
                error = true;
            }
        }
        catch (Exception e)
        {
            Debug.WriteLine($"Error finding CDP registry key: {e.Message}");
        }

        if (!error)
        {
            commandString = SearchForCDP();
            if (!string.IsNullOrEmpty(commandString))
                error = true;
        }

        if (error)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = GetExecutablePath(commandString),
                UseShellExecute = false
            };
            if (!string.IsNullOrEmpty(fileName))
                startInfo.ArgumentList.Add(fileName);
            Process.Start(startInfo);
        }
        else
        {
            var dr = MessageBox.Show(
                "You will need to download CDP from InfoHarvest. Press OK to go to that website.",
                "CDP Not Installed", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (dr == MessageBoxResult.OK)
                Process.Start(new ProcessStartInfo
                    { FileName = "http://www.infoharvest.com/", UseShellExecute = true });
        }
    }

    /// <summary>
    /// Pulls the program path out of a registry command line: a leading quoted part is returned
    /// without its quotes, otherwise every "%1" is removed and the rest trimmed. A quoted path
    /// followed by "%1" and an unquoted path followed by %1 both give the bare path, and a leading
    /// quote with no closing quote is simply trimmed off. A plain path from SearchForCDP comes back
    /// unchanged.
    /// </summary>
    private static string GetExecutablePath(string command)
    {
        var trimmed = command.Trim();
        if (trimmed.StartsWith("\""))
        {
            var end = trimmed.IndexOf('"', 1);
            return end > 0 ? trimmed.Substring(1, end - 1) : trimmed.Trim('"');
        }

        return trimmed.Replace("%1", string.Empty).Trim();
    }

    /// <summary>
    /// Checks the listed install paths in order, the Program Files (x86) ones first and the 40
    /// executable before the 30 in each folder, and returns the first that exists or an empty
    /// string.
    /// </summary>
    private string SearchForCDP()
    {
        string[] fileNames =
        {
            @"C:\Program Files (x86)\InfoHarvest\Criterium DecisionPlus\Cdplus40.exe",
            @"C:\Program Files (x86)\InfoHarvest\Criterium DecisionPlus\Cdplus30.exe",
            @"C:\Program Files\InfoHarvest\Criterium DecisionPlus\Cdplus40.exe",
            @"C:\Program Files\InfoHarvest\Criterium DecisionPlus\Cdplus30.exe"
        };
        return fileNames.FirstOrDefault(File.Exists) ?? string.Empty;
    }

    /// <summary>
    /// Runs on entering tab 6: fetches the CDP model's lowest-level criteria and builds the CDP
    /// mapping from them and the NetWeaver results.
    /// </summary>
    private async Task LoadCDPCriteria()
    {
        try
        {
            LblStatusSummary.Visibility = Visibility.Visible;
            PrgRetrieveSettings.Visibility = Visibility.Visible;
            LblStatusSummary.Text = "Loading CDP Criteria";

            var progress = new Progress<string>(s => LblStatusSummary.Text = s);
            var response = await EmdsCdpProcessor.RetrieveCDPLowestCriteriaAsync(
                EmdsMainView.ProjectOid,
                TxtCDPModelFileName.Text,
                progress);

            // The criteria table needs the columns ModelWeights, Name, XID, PrimaryScaleName and
            // HBlockID, which FillOutDatabaseMappingFields reads for each row.
            var criteriaValues = (DataTable)response["TableData"];

            FillOutDatabaseMappingFields(true, criteriaValues);

            LblStatusSummary.Text = "Ready";
            PrgRetrieveSettings.Visibility = Visibility.Hidden;
            LblStatusSummary.Visibility = Visibility.Hidden;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading CDP criteria: {ex.Message}", "Error", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Lists the NetWeaver result columns usable as CDP inputs, fills the display field choices,
    /// and builds DtFieldMappings with one row per criterion, auto-matching each to a column by XID
    /// or by name. Nothing is built when ImpactTable is null, as when the NetWeaver step failed.
    /// </summary>
    private void FillOutDatabaseMappingFields(bool isNew, DataTable criteriaValues)
    {
        try
        {
            var uniqueItems = GenerateUniqueColumnsForDisplay();
            LstCdpDBFields.Items.Clear();
            CmbDisplayField.Items.Clear();

            if (ImpactTable != null)
            {
                // The prefix is the part of the second-to-last column name before a "__" found in
                // its first ten characters: "nw0__Fire" gives "nw0", and with no "__" there or one
                // at position 0 the whole name is used. Math.Min keeps the search inside names
                // shorter than ten characters.
                var firstColumn = ImpactTable.Columns[^2].ColumnName;
                var xi = firstColumn.IndexOf("__", 0, Math.Min(10, firstColumn.Length));
                var firstColumn2 = xi > 0 ? firstColumn.Remove(xi) : firstColumn;

                for (var i = 0; i < ImpactTable.Columns.Count; i++)
                {
                    // A "_frm_" suffix is cut at its last occurrence: "slope_frm_overlay" is
                    // listed as "slope" and FieldNames maps the full name to "slope".
                    var ii = ImpactTable.Columns[i].ColumnName.LastIndexOf("_frm_");
                    var columnName = ImpactTable.Columns[i].ColumnName;

                    // The scan stops at the first column starting with the prefix, so that column
                    // and all after it are left out of the list.
                    if (columnName.ToLower().StartsWith(firstColumn2.ToLower(), StringComparison.CurrentCultureIgnoreCase))
                        break;
                    if (ii > 0)
                    {
                        columnName = ImpactTable.Columns[i].ColumnName.Remove(ii);
                        FieldNames[ImpactTable.Columns[i].ColumnName] = columnName;
                    }

                    // Columns holding "__dd" are not listed, although their "_frm_" name may
                    // already be recorded in FieldNames.
                    if (!ImpactTable.Columns[i].ColumnName.Contains("__dd"))
                    {
                        if (!LstCdpDBFields.Items.Contains(columnName))
                            LstCdpDBFields.Items.Add(columnName);
                    }
                }

                // Each topic first part is offered as "* " plus its text, and FieldNames maps it
                // back to the plain text.
                foreach (var s in FirstPart)
                {
                    LstCdpDBFields.Items.Add("* " + s);
                    FieldNames["* " + s] = s;
                }

                foreach (var g in uniqueItems)
                    CmbDisplayField.Items.Add($"{g}");

                DtFieldMappings = new DataTable("DataMapping");
                DtFieldMappings.Columns.Add(new DataColumn("ModelWeight", typeof(double)));
                DtFieldMappings.Columns.Add(new DataColumn("ModelFieldName", typeof(string)));
                DtFieldMappings.Columns.Add(new DataColumn("DatabaseFieldName", typeof(string)));
                DtFieldMappings.Columns.Add(new DataColumn("ScaleName", typeof(string)));
                DtFieldMappings.Columns.Add(new DataColumn("MappingID", typeof(int)));

                // A failing criterion row is logged and skipped so the others still get mapped.
                foreach (DataRow r in criteriaValues.Rows)
                    try
                    {
                        var newRow = DtFieldMappings.NewRow();
                        newRow[0] = r["ModelWeights"];
                        newRow[1] = r["Name"];
                        var found = false;
                        var foundName = string.Empty;
                        var foundXId = Convert.ToString(r["XID"]);
                        // A value of "xid" in any case counts as no XID.
                        if (foundXId.ToLower() == "xid") foundXId = string.Empty;

                        if (string.IsNullOrEmpty(foundXId))
                        {
                            // Without an XID, names are compared after removing every nw0__, nw1__
                            // and nw2__, trimming, lowercasing and turning spaces into
                            // underscores, so list entry "nw1__Fire Risk" matches criterion "fire
                            // risk". A matched entry leaves the list so no other criterion takes
                            // it.
                            foreach (string dr in LstCdpDBFields.Items)
                                if (dr.Replace("nw0__", "").Replace("nw1__", "").Replace("nw2__", "").Trim().ToLower()
                                        .Replace(" ", "_") == Convert.ToString(r["Name"]).Trim().ToLower().Replace(" ", "_"))
                                {
                                    found = true;
                                    foundName = dr;
                                    break;
                                }

                            if (found)
                            {
                                newRow[2] = foundName;
                                LstCdpDBFields.Items.Remove(foundName);
                            }
                        }
                        else
                        {
                            // With an XID, that value is used as the column name and taken out of
                            // the list.
                            foundName = foundXId;
                            newRow[2] = foundName;
                            LstCdpDBFields.Items.Remove(foundName);
                        }

                        newRow[3] = r["PrimaryScaleName"];
                        // HBlockID fills MappingID, which the final step puts into both the alias
                        // and the field mapping text.
                        newRow[4] = r["HBlockID"];
                        DtFieldMappings.Rows.Add(newRow);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("Error creating field mapping: " + ex.Message);
                    }

                GrdCDPMapping.ItemsSource = DtFieldMappings.DefaultView;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error filling out database mapping fields: {ex.Message}", "Error", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns, in column order, the ImpactTable columns of type String, Int32, Int64, Decimal,
    /// Single or Double, for the display field choices; a null ImpactTable gives an empty list.
    /// </summary>
    private List<string> GenerateUniqueColumnsForDisplay()
    {
        var lstUniqueItems = new List<string>();
        try
        {
            if (ImpactTable != null)
                foreach (DataColumn dc in ImpactTable.Columns)
                    try
                    {
                        if (dc.DataType.Name.ToLower() == "string" || dc.DataType.Name.ToLower() == "int32" ||
                            dc.DataType.Name.ToLower() == "int64" || dc.DataType.Name.ToLower() == "decimal" ||
                            dc.DataType.Name.ToLower() == "single" || dc.DataType.Name.ToLower() == "double")
                            lstUniqueItems.Add(dc.ColumnName);
                    }
                    catch (Exception ex)
                    {
                        // Skip this column
                    }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error in GenerateUniqueColumnsForDisplay: {ex.Message}");
        }

        return lstUniqueItems;
    }

    /// <summary>
    /// Same swap as BtnAddMapping_Click, for the CDP grid and its DatabaseFieldName column.
    /// </summary>
    private void BtnAddCDPMapping_Click(object sender, RoutedEventArgs e)
    {
        if (LstCdpDBFields.SelectedItem != null)
        {
            var fieldName = LstCdpDBFields.SelectedItem.ToString();
            if (GrdCDPMapping.View is TableView view)
            {
                if (view.FocusedRowHandle >= 0)
                {
                    if (view.Grid.GetRow(view.FocusedRowHandle) is DataRowView row)
                    {
                        var oldFieldName = row["DatabaseFieldName"]?.ToString();
                        if (!string.IsNullOrEmpty(oldFieldName))
                            LstCdpDBFields.Items.Add(oldFieldName);
                        row["DatabaseFieldName"] = fieldName;
                        LstCdpDBFields.Items.Remove(fieldName);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clears the focused CDP row's column and returns it to LstCdpDBFields.
    /// </summary>
    private void BtnRemoveCDPMapping_Click(object sender, RoutedEventArgs e)
    {
        if (GrdCDPMapping.View is TableView view)
        {
            if (view.FocusedRowHandle >= 0)
            {
                if (view.Grid.GetRow(view.FocusedRowHandle) is DataRowView row)
                {
                    var oldFieldName = row["DatabaseFieldName"]?.ToString();
                    if (!string.IsNullOrEmpty(oldFieldName))
                    {
                        row["DatabaseFieldName"] = string.Empty;
                        LstCdpDBFields.Items.Add(oldFieldName);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Runs on Finish: builds the alias and field mapping text from DtFieldMappings, reads the
    /// model's levels, runs the classic CDP calculation on ImpactTable, records its results and the
    /// output table name, and closes the dialog with true. Any error leaves the dialog open on this
    /// tab.
    /// </summary>
    private async Task ProcessFinalCalculation()
    {
        try
        {
            LblStatusSummary.Visibility = Visibility.Visible;
            PrgRetrieveSettings.Visibility = Visibility.Visible;
            LblStatusSummary.Text = "Processing Final CDP Calculation";

            AliasString = string.Empty;
            var aliasBuilder = new StringBuilder();
            var uniqueItemsCount = 0;
            var uniqueOnes = new List<string>();
            // Counts the distinct shortened names in FieldNames, which sets how many passes the
            // mapping loop makes.
            foreach (var fPair in FieldNames)
            {
                var currentValue = fPair.Value;
                if (!uniqueOnes.Contains(currentValue))
                    uniqueOnes.Add(currentValue);
            }

            // The mapping below is built once at least: a model whose topics are not split into parts has no field names.
            uniqueItemsCount = Math.Max(uniqueOnes.Count, 1);

            var fieldMappingString = string.Empty;
            var currentAssessmentId = Guid.NewGuid();

            // aliasBuilder is never cleared, so each pass appends every row again: with three
            // distinct names AliasString holds the rows three times. fieldBuilder is new on each
            // pass, so fieldMappingString keeps one copy, and the levels are fetched on every
            // pass.
            for (var i = 0; i < uniqueItemsCount; i++)
            {
                // A row with ModelFieldName "Slope", DatabaseFieldName "slope", MappingID 4 and
                // ScaleName "Pct" adds "Slope---slope---1---4---Pct----"; an empty side is written
                // as asterisks.
                foreach (DataRow mini in DtFieldMappings.Rows)
                    if (string.IsNullOrEmpty(Convert.ToString(mini["DatabaseFieldName"])))
                        aliasBuilder.Append(
                            $"{mini["ModelFieldName"]}---********---1---{mini["MappingID"]}---{mini["ScaleName"]}----");
                    else if (string.IsNullOrEmpty(Convert.ToString(mini["ModelFieldName"])))
                        aliasBuilder.Append(
                            $"********---{mini["DatabaseFieldName"]}---1---{mini["MappingID"]}---{mini["ScaleName"]}----");
                    else
                        aliasBuilder.Append(
                            $"{mini["ModelFieldName"]}---{mini["DatabaseFieldName"]}---1---{mini["MappingID"]}---{mini["ScaleName"]}----");

                AliasString = aliasBuilder.ToString();
                // "ogc_fid" is set first because the lookup below throws when ImpactTable has no
                // primary key, and that exception is swallowed.
                PrimaryKey = "ogc_fid";
                try
                {
                    PrimaryKey = ImpactTable?.PrimaryKey?[0]?.ColumnName ?? "ogc_fid";
                }
                catch (Exception ex)
                {
                }

                // The key and the display field are added as two more entries, each with its own
                // pair of true/false flags.
                AliasString += PrimaryKey + "---" + PrimaryKey + "---1---true---false----";
                AliasString += CmbDisplayField.Text + "---" + CmbDisplayField.Text + "---1---false---true----";

                OutputDataSet = new DataSet();

                var progress = new Progress<string>(s => LblStatusSummary.Text = s);
                var response = await EmdsCdpProcessor.RetrieveCdpLevelsAsync(
                    EmdsMainView.ProjectOid,
                    TxtCDPModelFileName.Text,
                    progress);

                LblStatusSummary.Text = "Retrieved levels";

                var dtLevels = (DataTable)response["TableData"];
                var lowestLevelId = 1;
                // The last level row decides: a name of "alternatives" or "features" uses its id
                // as is, any other name its id plus one, so ("Criteria", 3) gives 4. An empty
                // levels table throws here and ends in the outer catch.
                if (Convert.ToString(dtLevels.Rows[^1][0]).ToLower() == "alternatives"
                    || Convert.ToString(dtLevels.Rows[^1][0]).ToLower() == "features")
                    lowestLevelId = Convert.ToInt32(dtLevels.Rows[^1][1]);
                else
                    lowestLevelId = Convert.ToInt32(dtLevels.Rows[^1][1]) + 1;

                // Each row becomes "field---model---scale---id---input----", then the lowercased
                // display field and "----" plus the key follow; one row with display field "Name"
                // gives "slope---Slope---Pct---4---input----name----ogc_fid".
                var fieldBuilder = new StringBuilder();
                foreach (DataRow dr in DtFieldMappings.Rows)
                    fieldBuilder.Append(
                        $"{dr["DatabaseFieldName"]}---{dr["ModelFieldName"]}---{dr["ScaleName"]}---{dr["MappingID"]}---input----");

                fieldMappingString = fieldBuilder.ToString();
                fieldMappingString += (CmbDisplayField.Text ?? "").ToLower();
                fieldMappingString += $"----{PrimaryKey}";
            }

            // The placeholder keeps the joined OtherItems argument from being empty; it stays in
            // the list for later runs.
            if (OtherItems.Count == 0) OtherItems.Add("nothing");

            var progressFinal = new Progress<string>(s => LblStatusSummary.Text = s);
            // FirstPart, SecondPart and OtherItems go across joined with "----", and each Finish
            // gets a new assessment id.
            Dictionary<string, object> results = await cdpServices.CalculateClassicCdpAsync(
                MasterWorkspace,
                EmdsMainView.ProjectOid,
                "cdp" + TxtAssessmentName.Text,
                TxtCDPModelFileName.Text,
                OverlayName ?? "",
                ImpactTable,
                1,
                fieldMappingString,
                string.Join("----", FirstPart),
                string.Join("----", SecondPart),
                string.Join("----", OtherItems),
                currentAssessmentId,
                null, null, true,
                progress: progressFinal);

            // Results are kept as strings; with no results or no tableNames entry the table name
            // follows the pattern, so AssessmentName null and "Run1" give
            // "Default_cdpRun1__results".
            Responses = new Dictionary<string, string>();
            if (results == null)
                FeatureClassName = $"{AssessmentName ?? "Default"}_cdp{TxtAssessmentName.Text}__results";
            else
            {
                foreach (var calc in results)
                    Responses.Add(calc.Key, Convert.ToString(calc.Value));

                if (Responses.ContainsKey("tableNames"))
                    FeatureClassName = Responses["tableNames"];
                else
                    FeatureClassName = $"{AssessmentName ?? "Default"}_cdp{TxtAssessmentName.Text}__results";
            }

            // On a reported error the dialog stays open with the progress display still showing.
            if (Responses.ContainsKey("ErrorMsg"))
            {
                MessageBox.Show($"Error calculating CDP: {Responses["ErrorMsg"]}", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            LblStatusSummary.Text = "Finished";
            PrgRetrieveSettings.Visibility = Visibility.Hidden;
            LblStatusSummary.Visibility = Visibility.Hidden;

            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error in final calculation: {ex.Message}", "Error", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads XML into a DataTable and makes sure it has a primary key: first the first column of
    /// its first constraint, and if that is missing or fails, its first column. A first constraint
    /// that is not a UniqueConstraint fails the cast and falls through to the first column; a
    /// column with repeats or nulls cannot be a key, which is logged. Any failure is logged and the
    /// table is returned as loaded so far.
    /// </summary>
    public DataTable ConvertXmlStringToDataTable(string s)
    {
        var reader = XmlReader.Create(new StringReader(s));
        var dt = new DataTable();
        try
        {
            dt.ReadXml(reader);
            var success = false;
            if (dt.PrimaryKey.Length < 1)
            {
                try
                {
                    if (dt.Constraints.Count > 0)
                    {
                        dt.PrimaryKey = new[] { ((UniqueConstraint)dt.Constraints[0]).Columns[0] };
                        success = true;
                    }
                }
                catch (Exception ex)
                {
                    success = false;
                    Debug.WriteLine("Error setting pk via constraint: " + ex.Message);
                }

                try
                {
                    if (!success) dt.PrimaryKey = new[] { dt.Columns[0] };
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Unable to set pk via first column: " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }

        return dt;
    }
}

#endregion
