/*
 * Handles ribbon commands of the main view, chiefly the new-project wizard. The wizard reads the
 * layers of the first map in the open ArcGIS Pro project and lists them in the CreateNewProject
 * dialog. It then creates a project folder, writes an embedded mobile geodatabase into it and
 * copies each selected layer in. Next it creates and opens a new .aprx with a "Main" map, applies
 * symbology under a "BaseLayers" group, saves metadata through EMDSDataContext and adds a node to
 * the project tree. The steps must run in that order because they share view state
 * (BaseLayerArray, MasterWorkspace, MasterGeodatabaseFileName, ProjectPath).
 * MasterGeodatabaseWorkspacePath is pointed at EmdsProjectsDirectory while the wizard runs and is
 * put back on each exit path except the duplicate-name return. The remaining handlers open
 * editors, confirm deletion or forward to other wizards.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Internal.Core;
using ArcGIS.Desktop.Mapping;
using DevExpress.Mvvm;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using EmdsForArcGisPro3.Controls;
using EmdsForArcGisPro3.DatabaseServices;
using EmdsForArcGisPro3.Models;
using EmdsForArcGisPro3.Wizards;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using FileAccess = System.IO.FileAccess;
using FrameworkApplication = ArcGIS.Desktop.Framework.FrameworkApplication;
using ItemClickEventArgs = DevExpress.Xpf.Bars.ItemClickEventArgs;
using Path = System.IO.Path;
using Project = ArcGIS.Desktop.Core.Project;
using Layer = ArcGIS.Desktop.Mapping.Layer;


namespace EmdsForArcGisPro3
{
    public partial class EmdsMainView : UserControl
    {

        /// <summary>
        /// async void because it is a WPF click handler, so every failure is caught here and shown
        /// in a message box rather than propagated.
        /// </summary>
        private async void NewProjectButton_OnClick(object sender, RoutedEventArgs e)
        {
            // If even logging fails, the user is told and nothing else runs; no splash screen
            // exists yet to clean up.
            try
            {
                Log.Information("NewProjectButtonClicked Started");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error just entering function: " + ex.Message);
                return;
            }

            // The splash window is created through a factory so the manager can build it on its
            // own thread when shown.
            var screen = new Func<Window>(() => new CustomSplashScreen());

            var manager = SplashScreenManager.Create(
                screen,
                new DXSplashScreenViewModel()
                {
                    IsIndeterminate = true,
                    Title = "Creating New Project",
                    Subtitle = "Preparing ... "
                });
            manager.Show(null, WindowStartupLocation.CenterScreen, false, InputBlockMode.None, 700);

            // Captured before the try so the catch block can put the shared workspace path back
            // whatever step fails.
            var oldMasterGeodatabaseWorkspacePath = MasterGeodatabaseWorkspacePath;
            try
            {
                // Only sets up the dialog, empty name lists and the first map item; the map and
                // layer list come back null and are filled on the MCT below.
                var layersAdded = InitCreateNewProject(
                    out var createProject,
                    out var rasterLayerNames,
                    out var vectorLayerNames,
                    out var map1,
                    out var featuresList1,
                    out var mpi1);

                // Map access must run on ArcGIS Pro's main CIM thread (QueuedTask). If the project
                // has no map item, mpi1 is null, this throws, and the outer catch reports it.
                await QueuedTask.Run(() =>
                {
                    map1 = mpi1.GetMap();
                    Log.Information("Retrieved current map? {map1results} ", map1 != null);

                    featuresList1 =
                        map1.GetLayersAsFlattenedList();
                    Log.Information("FeatureList1 count = {Count}", featuresList1.Count);
                }, TaskCreationOptions.None).ConfigureAwait(true);

                // Fills BaseLayerArray and pre-checks every layer in the dialog; the returned
                // Project row is still empty and is filled when metadata is saved.
                var project = await DetermineLayerTypesForCreateProject(featuresList1, createProject)
                    .ConfigureAwait(true);

                oldMasterGeodatabaseWorkspacePath = MasterGeodatabaseWorkspacePath;
                // Copy steps read MasterGeodatabaseWorkspacePath, so it is switched to the
                // projects folder for the wizard's duration and restored afterwards.
                MasterGeodatabaseWorkspacePath = EmdsProjectsDirectory;
                createProject.DefaultLocalWorkspacePath = MasterGeodatabaseWorkspacePath;
                Log.Information("Database path = " + MasterGeodatabaseWorkspacePath);

                var layerNames = new List<String>();
                // The splash is closed so it doesn't cover the modal dialog; it is reshown once
                // the user confirms.
                manager.Close();
                // ShowDialog returns bool?; a null (closed without a result) converts to false and
                // takes the cancel branch.
                if (Convert.ToBoolean(createProject.ShowDialog()))
                {
                    manager.Show(null, WindowStartupLocation.CenterScreen, false, InputBlockMode.None, 700);
                    manager.ViewModel.Subtitle = "Step 1 of 7 - Gathering Selected Layer Information";
                    // Both at least one checked layer and a non-empty name are required; otherwise
                    // the else branch restores state and cancels.
                    if (createProject.ChkCurrentMapLayers.SelectedItems.Count > 0 &&
                        !String.IsNullOrEmpty(createProject.TxtProjectName.Text))
                    {
                        // Returns true when a folder with that name already exists; the wizard
                        // then stops after closing the splash.
                        if (CreateNewProjectDirectory(createProject, out var ProjectName,
                                out var newProjectDirectory))
                        {
                            manager.Close();
                            return;
                        }
                        // Sets MasterWorkspace and MasterGeodatabaseFileName, which the layer
                        // copies and the later delete step depend on.
                        await GenerateNewFileGdbForNewProject(newProjectDirectory).ConfigureAwait(true);
                        manager.ViewModel.Subtitle = "Step 2 of 7 - Copying Layers, Please Wait.";

                        try
                        {
                            Log.Information("Copying selected layers.");
                            // layerNames keeps the friendly names in selection order; they are
                            // later stored as JSON in the tree node's "baseLayers" tag.
                            foreach (var s in createProject.ChkCurrentMapLayers.SelectedItems.Cast<CheckBoxItem>())
                            {
                                layerNames.Add(s.Name);
                                Log.Information("Copying layer: {LayerName}.", s);
                                manager.ViewModel.Subtitle = "Step 3 of 7 - Copying " + s.Name + ", Please wait";
                                // Matches dialog entries to BaseLayerArray by friendly name,
                                // ignoring case, so two layers sharing a name are both copied.
                                foreach (var li in BaseLayerArray.Where(li =>
                                             s.Name.Equals(li.FriendlyName, StringComparison.OrdinalIgnoreCase)))
                                {
                                    try
                                    {
                                        // A layer counts as raster if its dataset path carries the
                                        // "raster***" prefix or its IsRasterLayer flag is set;
                                        // every other layer goes through the vector copy.
                                        if (li.DataSetPath.StartsWith("raster***") || li.IsRasterLayer)
                                            await CopyRasterLayer(rasterLayerNames, li).ConfigureAwait(true);
                                        else
                                            await CopyVectorLayers(li, createProject, vectorLayerNames)
                                                .ConfigureAwait(true);
                                    }
                                    catch (Exception gdb)
                                    {
                                        // A failed copy is logged and the loop moves on, so one
                                        // bad layer does not stop the project from being created.
                                        Log.Error("Error in sync to sqlite with error: {Error}.",gdb.Message);
                                        Debug.WriteLine(gdb.Message);
                                    }
                                }
                            }
                        }
                        catch (Exception gdb)
                        {
                            // Errors outside a single copy are shown, but creation still continues
                            // to the save steps.
                            MessageBox.Show("Error part baselayer names : " + gdb.Message);
                        }

                        // Built from the raw name, so for "My Proj" this is "<projects>\My Proj",
                        // whereas the folder made earlier is "<projects>My_Proj".
                        var finalPath = Path.Combine(EmdsProjectsDirectory, ProjectName);
                        if (!Directory.Exists(finalPath))
                            Directory.CreateDirectory(finalPath);

                        manager.ViewModel.Subtitle = "Step 4 of 7 - Saving New Project";
                        await SetupMasterMetadataVariablesForNewProject(ProjectName).ConfigureAwait(true);

                        // LocationPath drops the trailing separator, e.g. "C:\Emds\Projects\"
                        // gives "C:\Emds\Projects"; spaces in the name become underscores in the
                        // .aprx file name.
                        var projectSettings = new CreateProjectSettings
                        {
                            LocationPath = Path.GetDirectoryName(EmdsProjectsDirectory),
                            Name = $"{ProjectName.Replace(" ", "_")}.aprx"
                        };


                        // CreateAsync also opens the new project, so Project.Current from here on
                        // refers to it.
                        await Project.CreateAsync(projectSettings).ConfigureAwait(true);

                        manager.ViewModel.Subtitle = "Step 5 of 7 - Sync Datsabases";

                        Log.Information("Applying Symbology");
                        // The map pane is opened without awaiting; only the map itself is needed
                        // by the following steps.
                        await QueuedTask.Run(() =>
                        {
                            // Create a new map
                            var m = MapFactory.Instance.CreateMap(
                                "Main",
                                MapType.Map,
                                MapViewingMode.Map);

                            // Open a map pane for the new map
                            _ = FrameworkApplication.Panes.CreateMapPaneAsync(m);
                        }, TaskCreationOptions.None).ConfigureAwait(true);

                        var path11 = string.Empty;
                        // path11 is assigned inside the MCT lambda; each step is wrapped
                        // separately so a failure only writes to the debug output.
                        await QueuedTask.Run(() =>
                        {
                            try
                            {
                                path11 = MasterWorkspace.GetPath().LocalPath;
                            }
                            catch (Exception gdb)
                            {
                                Debug.WriteLine(gdb.Message);
                            }

                            try
                            {
                                path11 = path11.Replace("emds", ProjectName);
                            }
                            catch (Exception gdb)
                            {

                                Debug.WriteLine(gdb.Message);
                            }

                            // Points the new project's default geodatabase at the mobile
                            // geodatabase opened in GenerateNewFileGdbForNewProject.
                            Project.Current.SetDefaultGeoDatabasePath(MasterWorkspace.GetPath().LocalPath);
                        }, TaskCreationOptions.None).ConfigureAwait(true);
                        // Takes the first map item of the newly opened project to receive the
                        // copied layers.
                        var currentMpi = Project.Current.GetItems<MapProjectItem>().FirstOrDefault();
                        Map currentMapUsed = null;
                        IReadOnlyList<Layer> mapLayers = null;
                        GroupLayer destLayer = null;
                        manager.ViewModel.Subtitle = "Step 6 of 7 - Add layers to map";
                        await QueuedTask.Run(() =>
                        {
                            currentMapUsed = currentMpi.GetMap();
                            mapLayers = currentMapUsed.Layers;
                            // The group is inserted at index 0, the top of the table of contents,
                            // and is passed to the symbology step as the parent for new layers.
                            destLayer =
                                LayerFactory.Instance.CreateGroupLayer(currentMapUsed, 0, "BaseLayers");
                        }, TaskCreationOptions.None).ConfigureAwait(true);

                        try
                        {
                            // Geoprocessing parameters are built from MasterGeodatabaseFileName
                            // with "geodatabase" replaced by "gdb", e.g. "...\emds.geodatabase"
                            // becomes "...\emds.gdb". That path is passed to the Delete tool.
                            var parts = await QueuedTask.Run(() =>
                            {
                                return Geoprocessing.MakeValueArray(new object[]
                                {
                                    MasterGeodatabaseFileName.Replace("geodatabase", "gdb")
                                });
                            }, TaskCreationOptions.None).ConfigureAwait(true);
                            // A failure of the Delete tool is only written to the debug output;
                            // the wizard goes on to symbology.
                            var sr = await QueuedTask.Run(async () =>
                            {
                                return await Geoprocessing
                                    .ExecuteToolAsync("Delete_management", parts, null, null, null,
                                    GPExecuteToolFlags.AddToHistory)
                                    .ConfigureAwait(true);
                            }, TaskCreationOptions.None).ConfigureAwait(true);
                        }
                        catch (Exception gdb)
                        {
                            Debug.WriteLine(gdb.Message);
                        }

                        Log.Information("Applying Symbology");
                        // layersAdded is the empty list created in InitCreateNewProject.
                        await ApplySymbologyToNewLayers(vectorLayerNames, currentMapUsed, destLayer, layersAdded).ConfigureAwait(true);
                        ProjectName = createProject.TxtProjectName.Text;
                        manager.ViewModel.Subtitle = "Step 7 of 7 - Saving Metadata";
                        PreviousMessage = string.Empty;
                        // Results left from an earlier project are cleared, and the new dictionary
                        // compares keys without regard to case.
                        PreviousResults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        await using (var dbContext = new EMDSDataContext())
                        {
                            var ProjectsList = dbContext.Projects;
                            // The comments box is a rich-text document; its full range is saved as
                            // RTF into a memory stream and rewound before reading it back as a
                            // string.
                            var textRange = new TextRange(createProject.TxtComments.Document.ContentStart,
                                createProject.TxtComments.Document.ContentEnd);
                            string rtfText;
                            using (var ms = new MemoryStream())
                            {
                                textRange.Save(ms, DataFormats.Rtf);
                                ms.Seek(0, SeekOrigin.Begin);
                                using (var sr = new StreamReader(ms))
                                {
                                    rtfText = sr.ReadToEnd();
                                }
                            }

                            // Writes the project row and its layer metadata through the shared
                            // context before the project list is read again.
                            SaveProjectMetadataForNewProject(project, rtfText, createProject, vectorLayerNames,
                                dbContext);

                            ProjectsList = dbContext.Projects;
                            // The last row returned is taken as the project just saved, and its Id
                            // becomes ProjectOid for the tree tag and highlighting.
                            CurrentProject = ProjectsList.ToList().Last();

                            ProjectOid = CurrentProject.Id;

                            if (manager.State == SplashScreenState.Shown)
                                manager.Close();
                            // Restores the workspace path saved at entry now that all copy and
                            // save steps are done.
                            MasterGeodatabaseWorkspacePath = oldMasterGeodatabaseWorkspacePath;
                            await Dispatcher.BeginInvoke(() =>
                            {
                                ProgressVisibility = Visibility.Collapsed;
                                ProjectTree.CollapseAllNodes();
                                if (ProjectTree.Nodes.Count > 0)
                                    ProjectTree.Nodes[0].IsExpanded = true;
                            });
                            // A random id identifies the new tree node; ParentID 1 places it under
                            // the node whose ID is 1.
                            int nodeId = Random.Next();

                            var jOptions = new JsonSerializerOptions { WriteIndented = true };
                            var newNode = new EmdsTreeViewItem
                            {
                                ID = nodeId,
                                ParentID = 1,
                                Name = ProjectName,
                                Tag = new Dictionary<string, string>
                                {
                                    { "projectName", ProjectName },
                                    { "projectOid", Convert.ToString(ProjectOid) },
                                    { "treeId", Convert.ToString(nodeId) },
                                    { "nodeType", "project" },
                                    { "baseLayers", JsonSerializer.Serialize(layerNames, jOptions) }
                                },
                                NodeType = "project"
                            };


                            projectItems.Add(newNode);
                            CurrentProjectTag = newNode.Tag;
                            // The project is saved, then the children of every internal project
                            // item are refreshed, then it is saved again.
                            await ArcGIS.Desktop.Core.Project.Current.SaveAsync();

                            foreach (var itm in ArcGIS.Desktop.Core.Project.Current.Items.OfType<IItemInternal>())
                                itm.RefreshChildren();
                            await ArcGIS.Desktop.Core.Project.Current.SaveAsync();
                            // The whole projectItems list, new node included, is serialized and
                            // handed to the service that stores the tree.
                            Services.UpdateProjectTree(JsonSerializer.Serialize(projectItems));
                        }
                    }
                    else
                    {
                        MasterGeodatabaseWorkspacePath = oldMasterGeodatabaseWorkspacePath;
                        if (manager.State == SplashScreenState.Shown)
                            manager.Close();
                        MessageBox.Show("There were no layers selected or no project name, so canceling create new project");
                        return;
                    }

                    // Ensure the dock pane exists/activates, then refresh UI on the UI thread
                    var catalogPane = FrameworkApplication.DockPaneManager.DockPanes
                        .FirstOrDefault(d => d.Caption == "EMDS 9 for ArcPro");
                    // The dock pane is found by its caption; if none matches, the null-conditional
                    // skips activation.
                    catalogPane?.Activate();

                    // A synchronous no-op at Render priority waits until pending work at that
                    // priority or higher has run before the info popup is queued.
                    Dispatcher.Invoke(new Action(() => { }), System.Windows.Threading.DispatcherPriority.Render);
                    
                    
                    // ---------------------------
                    // UI refresh + info popup
                    // ---------------------------
                    await Dispatcher.BeginInvoke(() => RunInfo(layersAdded));
                    MessageBox.Show("Project Created Successfully");
                }
                else
                {
                    // Dialog cancelled or closed: the workspace path is restored; the splash was
                    // already closed before the dialog.
                    MasterGeodatabaseWorkspacePath = oldMasterGeodatabaseWorkspacePath;
                    MessageBox.Show("There were no layers selected, so canceling create new project");
                    return;
                }

                // Selection is queued at Background priority, so it runs after the tree has taken
                // in the new node.
                HighlightProjectNode(ProjectOid); 
                
                await ZoomToBottomLayerAsync();
            }
            catch (Exception ex)
            {
                // Any failure restores the workspace path and closes a visible splash before
                // reporting; already created folders and files are left as they are.
                Log.Error("Error in create new project wizard: " + ex.Message);
                MasterGeodatabaseWorkspacePath = oldMasterGeodatabaseWorkspacePath;
                if (manager.State == SplashScreenState.Shown)
                    manager.Close();
                MessageBox.Show("Error creating new project: " + ex.Message);
                return;
            }
            if (manager.State == SplashScreenState.Shown)
                manager.Close();

            Cursor = Cursors.Arrow;
            ProjectTree.ItemsSource = projectItems;
            ProjectTree.RefreshData();
            // Only when the root node holds exactly one child, as after the first project, is the
            // whole tree expanded.
            if (ProjectTree.Nodes[0].Nodes.Count() == 1)
                ProjectTree.ExpandAllNodes();

            EmdsHelpText.Text =
                "You have now created an EMDS Project. The next step is to create an assessment, which specifies one or more layers and spatial extents that will be the basis for analysis. Start by right-clicking on project name, and select Create Assessment. Please remember you need to declare one layer's status as 'include layer as target' in the wizard to build an assessment.";
        }

        /// <summary>
        /// Runs on the MCT. MasterWorkspace is first set to a file geodatabase and is then replaced
        /// by the mobile geodatabase written from the embedded resource, so later steps see the
        /// mobile one.
        /// </summary>
        private async Task GenerateNewFileGdbForNewProject(string newProjectDirectory)
        {
            await QueuedTask.Run(async () =>
            {
                MasterWorkspace = await CreateFileGdbWorkspace(ProjectPath, "emds.gdb").ConfigureAwait(true);
                var outpath = newProjectDirectory;
                var assembly = Assembly.GetExecutingAssembly();
                const string resourceName = "EmdsForArcGisPro3.template1.geodatabase";
                using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
                {
                    // GetManifestResourceStream returns null when the resource is not embedded;
                    // the thrown exception reaches the outer catch of the click handler through
                    // the awaits.
                    if (resourceStream == null)
                        throw new ArgumentException("Resource '" + resourceName + "' not found.");

                    if (!Directory.Exists(outpath))
                        Directory.CreateDirectory(outpath);

                    // FileMode.Create overwrites an existing emds.geodatabase in the folder.
                    using (var fileStream = new FileStream(Path.Combine(outpath, "emds.geodatabase"),
                               FileMode.Create, FileAccess.Write))
                    {
                        resourceStream.CopyTo(fileStream);
                    }
                }

                var outputName = "emds.geodatabase";
                var mobileGeodatabase = new MobileGeodatabaseConnectionPath(new Uri(outpath + "\\" + outputName));
                MasterWorkspace = new Geodatabase(mobileGeodatabase);
                Project.Current.SetDefaultGeoDatabasePath(MasterWorkspace.GetPath().LocalPath);
                // The local path ends in "emds.geodatabase", so the ".sqlite" replacement leaves
                // it unchanged unless ".sqlite" appears elsewhere in the path.
                MasterGeodatabaseSdeFile = MasterWorkspace.GetPath().LocalPath.Replace(".sqlite", ".geodatabase");
                MasterGeodatabaseFileName = MasterWorkspace.GetPath().LocalPath;
            }, TaskCreationOptions.None).ConfigureAwait(true);
        }

        /// <summary>
        /// Returns true, meaning abort, when the folder already exists; otherwise it creates the
        /// folder and returns false. It also sets the shared ProjectPath as a side effect.
        /// </summary>
        private bool CreateNewProjectDirectory(CreateNewProject createProject, out string projectName,
            out string newProjectDirectory)
        {
            projectName = createProject.TxtProjectName.Text;
            // EmdsProjectsDirectory is concatenated directly, so it must end with a separator. For
            // "My Proj" this gives "<projects>My_Proj\My_Proj.aprx".
            ProjectPath = $"{EmdsProjectsDirectory}{projectName.Replace(" ", "_")}\\{projectName.Replace(" ", "_")}.aprx";

            // Spaces become underscores and the result is trimmed after that replacement, so
            // leading or trailing spaces end up as underscores.
            newProjectDirectory = EmdsProjectsDirectory + createProject.TxtProjectName.Text.Replace(" ", "_").Trim();
            if (Directory.Exists(newProjectDirectory))
            {
                MessageBox.Show("You already have a project with that name, please re-run the new project wizard");
                return true;
            }

            Directory.CreateDirectory(newProjectDirectory);
            return false;
        }

        /// <summary>
        /// Rebuilds BaseLayerArray from the map's layers and mirrors it into the dialog's
        /// checklist; the returned Project is a new, empty object.
        /// </summary>
        private async Task<DatabaseServices.Project> DetermineLayerTypesForCreateProject(
            IReadOnlyList<Layer> featuresList1, CreateNewProject createProject)
        {
            Log.Information("Features List = ");
            foreach (var layer in featuresList1)
                Log.Information("{LayerName}", layer.Name);

            var project = new DatabaseServices.Project();
            Log.Information("Created new emds project object");
            BaseLayerArray = new List<LayerInfo>();
            await DetermineLayerTypes(featuresList1).ConfigureAwait(true);
            Log.Information("Determined Layer types");
            if (HasVectorLayers)
                Log.Information("All layers in project are vectors.");

            createProject.ChkCurrentMapLayers.Items.Clear();
            Log.Information("BaseArrayLayer Length =  {Count}", BaseLayerArray.Count);
            foreach (var s in BaseLayerArray)
            {
                // Each entry starts checked and is added to SelectedItems, so every layer is
                // selected by default. The tag dictionary carries the layer's name, dataset and
                // raster flag.
                var item = new CheckBoxItem
                {
                    IsChecked = true,
                    tag = new Dictionary<string, string>(),
                    Name = s.FriendlyName
                };
                item.tag.Add("LayerName", s.FriendlyName);
                item.tag.Add("DataSetName", s.DataSetName);
                item.tag.Add("IsRasterLayer", Convert.ToString(s.IsRasterLayer));
                item.tag.Add("DataSetPath", s.DataSetPath);
                createProject.ChkCurrentMapLayers.Items.Add(item);
                createProject.ChkCurrentMapLayers.SelectedItems.Add(item);
                Log.Information("Sanity check = {Name}", item.Name);
            }

            Log.Information("Number of items that should be displayed is : {Count}",
                createProject.ChkCurrentMapLayers.Items.Count);
            return project;
        }

        /// <summary>
        /// Gives every out parameter its starting value; map1 and featuresList1 stay null for the
        /// caller to fill on the MCT. mpi1 is the first map item or null.
        /// </summary>
        private IEnumerable<FeatureLayer> InitCreateNewProject(out CreateNewProject createProject,
            out List<string> rasterLayerNames, out List<string> vectorLayerNames, out Map map1,
            out IReadOnlyList<Layer> featuresList1, out MapProjectItem mpi1)
        {
            Log.Information("Got past dispatcher");
            IEnumerable<FeatureLayer> layersAdded = new List<FeatureLayer>();
            createProject = new CreateNewProject();
            Log.Information("Created new project dialog object");
            // Resets the shared raster flag and BaseLayerArray so nothing carries over from an
            // earlier run.
            IsAssessmentRaster = false;
            rasterLayerNames = new List<string>();
            vectorLayerNames = new List<string>();
            BaseLayerArray = new List<LayerInfo>();
            createProject.EmdsProjectsDirectory = EmdsProjectsDirectory;
            Log.Information("EmdsProjectsdirectory = " + EmdsProjectsDirectory);
            map1 = null;
            var currentProject = Project.Current;
            Log.Information("Project current = " + currentProject.Name);
            featuresList1 = null;
            Log.Information("Retrieving the map project items.");
            mpi1 = currentProject.GetItems<MapProjectItem>().FirstOrDefault();
            Log.Information("does mapi1 == null? {mp1results} ", mpi1 == null ? "true" : "false");
            return layersAdded;
        }

        /// <summary>
        /// Posted at Background priority so it runs after pending binding and layout work; it stops
        /// at the first root whose subtree holds the project.
        /// </summary>
        private void HighlightProjectNode(Guid projectId)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ProjectTree?.Nodes == null || ProjectTree.Nodes.Count == 0)
                    return;

                foreach (var parentNode in ProjectTree.Nodes)
                {
                    var node = FindProjectNodeRecursive(parentNode, projectId);
                    if (node != null)
                    {
                        // 1. Set the selection using the node's Content (your EmdsTreeViewItem)
                        ProjectTree.SelectedItem = node.Content;

                        // 2. Expand the node and all its children
                        node.ExpandAll();

                        // Only the first matching node is selected and expanded.
                        break;
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Recursive helper to find the node content by checking the Tag dictionary.
        /// </summary>
        private TreeListNode FindProjectNodeRecursive(TreeListNode node, Guid projectId)
        {
            // Cast the Content to your item model
            if (node?.Content is EmdsTreeViewItem item)
            {
                // Check the Tag dictionary for the projectOid
                if (item.Tag != null && item.Tag.TryGetValue("projectOid", out string oidValue))
                {
                    // The tag holds the id as text; a value that does not parse as a Guid simply
                    // doesn't match.
                    if (Guid.TryParse(oidValue, out Guid foundGuid) && foundGuid == projectId)
                    {
                        return node;
                    }
                }
            }

            // Recursively search child nodes
            foreach (var child in node.Nodes)
            {
                // Depth-first pre-order search: the node itself is checked before its children,
                // and the first match found is returned up the call chain.
                var result = FindProjectNodeRecursive(child, projectId);
                if (result != null) return result;
            }

            return null;
        }

        private void BtnDeleteProjects_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Opened modeless, so the handler returns at once.
            SampleWindow sampleWindow = new();
            sampleWindow.Show();
        }


        public UserResponse AskUserConfirmation()
        {
            var result = MessageBox.Show("Do you want to delete the map and database?",
                "Confirmation", MessageBoxButton.YesNo);
            // With YesNo buttons only Yes or No are expected; any other result throws.
            return result switch
            {
                MessageBoxResult.Yes => UserResponse.Yes,
                MessageBoxResult.No => UserResponse.No,
                _ => throw new InvalidOperationException()
            };
        }

        private void btnViewProjectComments_ItemClick(object sender, ItemClickEventArgs e)
        {
            CommentsEditor commentsEditor = new()
            {
                RtfString = CurrentProject.Comments
            };
            // ShowDialog returns bool?; only true saves, so false or null leaves the comments
            // untouched both in memory and in storage.
            var results = commentsEditor.ShowDialog();
            if (results == true) // save
            {
                CurrentProject.Comments = commentsEditor.RtfString;
                // The in-memory CurrentProject is updated first, and then the same RTF is
                // persisted by project Id.
                Services.SaveEmdsProjectComments(CurrentProject.Id, CurrentProject.Comments);
            }
        }

        private void btnCreateNewAssessment_ItemClick(object sender, ItemClickEventArgs e)
        {
            try
            {
                // Failures in the assessment wizard are logged and not shown to the user.
                CreateNewAssessmentButton_Click(sender, e);
            }
            catch (Exception ex)
            {
                Log.Error("Error in create new assessment: " + ex.Message);
                return;
            }
        }

        private void btnCreateNewTaskWorkflow_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Forwards the ribbon click to the existing task-path handler with the same arguments.
            CreateNewTaskPathButton_Click(sender, e);
        }
    }
}
