/*
 * Handles the project tree's buttons and context-menu items: opening projects, creating
 * assessments, task paths and tasks, comments, deleting, import, export, and results views. The
 * tree is the flat list projectItems. Each EmdsTreeViewItem points to its parent through ParentID
 * and carries its database ids as text in Tag, which TagGuid reads back. Child nodes copy their
 * parent's tag and add their own keys, so a task node also holds the project, assessment and
 * task-path ids. Each structural change edits projectItems and then calls SaveProjectTree. An
 * assessment can be created only after OpenProject has set ProjectOid and MasterWorkspace.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using DevExpress.Xpf.Bars;
using EmdsForArcGisPro3.DatabaseServices;
using EmdsForArcGisPro3.InformationForms;
using EmdsForArcGisPro3.Models;
using EmdsForArcGisPro3.ResultsForm;
using EmdsForArcGisPro3.Wizards;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;

namespace EmdsForArcGisPro3
{
    /// <summary>
    /// The handlers of the project tree's context menu and of the view's buttons.
    /// </summary>
    public partial class EmdsMainView : UserControl
    {
        /// <summary>
        /// Null when nothing is selected or the selection is not an EmdsTreeViewItem.
        /// </summary>
        private EmdsTreeViewItem SelectedNode => ProjectTree.SelectedItem as EmdsTreeViewItem;

        /// <summary>
        /// Linear search of projectItems for the node whose ID equals node's ParentID; null when no
        /// item has that id.
        /// </summary>
        private EmdsTreeViewItem ParentOf(EmdsTreeViewItem node) => projectItems.FirstOrDefault(x => x.ID == node.ParentID);

        /// <summary>
        /// Guid.Empty stands for "absent": a null node, a missing key or text that is not a GUID
        /// all return it.
        /// </summary>
        private static Guid TagGuid(EmdsTreeViewItem node, string key) =>
            node != null && node.Tag.TryGetValue(key, out string value) && Guid.TryParse(value, out Guid id) ? id : Guid.Empty;

        /// <summary>
        /// Serializes the whole projectItems list to JSON for Services.UpdateProjectTree, then
        /// re-binds and refreshes the tree control so it shows the edited list.
        /// </summary>
        private void SaveProjectTree()
        {
            Services.UpdateProjectTree(JsonSerializer.Serialize(projectItems));
            ProjectTree.ItemsSource = projectItems;
            ProjectTree.RefreshData();
        }

        /// <summary>
        /// Opens the selected project node; selections that are not projects are ignored. It asks
        /// Services to open the project, records its name, overlay and entity, and opens
        /// emds.geodatabase from the project folder as the master workspace. It also opens the
        /// folder's .aprx when one exists.
        /// </summary>
        private async Task OpenProject()
        {
            EmdsTreeViewItem node = SelectedNode;
            if (node == null || node.NodeType != "project")
                return;
            // Unlike TagGuid, the indexer and Guid.Parse throw when the tag lacks a valid
            // projectOid.
            ProjectOid = Guid.Parse(node.Tag["projectOid"]);
            // ConfigureAwait(true) keeps the rest of the method on the UI thread, which the
            // message boxes and control updates need.
            Dictionary<string, string> response = await Services.OpenProjectAsync(ProjectOid).ConfigureAwait(true);
            if (response.TryGetValue("ErrorMsg", out string error))
            {
                MessageBox.Show("Error opening project: " + error);
                return;
            }
            ProjectName = response["ProjectName"];
            if (response.TryGetValue("OverlayLayerName", out string overlay))
                MasterOverlayName = overlay;
            CurrentProjectTag = node.Tag;
            // A short-lived context reads the project row. CurrentProject is still used after that
            // context is disposed, e.g. for BaseLayerNames when an assessment is created.
            using (EMDSDataContext dbContext = new EMDSDataContext())
                CurrentProject = dbContext.Projects.FirstOrDefault(p => p.Id == ProjectOid);
            // The path is built by concatenation, so EmdsProjectsDirectory has to end with a
            // separator. "Forest Plan" gives EmdsProjectsDirectory + "Forest_Plan".
            string projectDirectory = EmdsProjectsDirectory + ProjectName.Replace(" ", "_").Trim();
            string geodatabase = Path.Combine(projectDirectory, "emds.geodatabase");
            if (File.Exists(geodatabase))
            {
                // The geodatabase objects are created inside QueuedTask.Run, ArcGIS Pro's worker
                // thread for core data access. When emds.geodatabase is not on disk, the master
                // workspace fields keep their previous values.
                await QueuedTask.Run(() =>
                {
                    MasterWorkspace = new Geodatabase(new MobileGeodatabaseConnectionPath(new Uri(geodatabase)));
                    MasterGeodatabaseFileName = MasterWorkspace.GetPath().LocalPath;
                    MasterGeodatabaseSdeFile = MasterGeodatabaseFileName;
                }).ConfigureAwait(true);
                _masterEmdsDataName = MasterGeodatabaseFileName;
            }
            string aprx = Path.Combine(projectDirectory, ProjectName.Replace(" ", "_") + ".aprx");
            if (File.Exists(aprx))
                await ArcGIS.Desktop.Core.Project.OpenAsync(aprx).ConfigureAwait(true);
            HighlightProjectNode(ProjectOid);
            EmdsHelpText.Text = "Project " + ProjectName + " is open. Right-click it to create an assessment.";
        }

        /// <summary>
        /// Creates the next numbered assessment under the opened project. It builds the overlay
        /// from the project's base layers, adds it to the active map, saves the assessment, then
        /// adds its tree node. Each failure shows a message and stops before the tree changes.
        /// </summary>
        private async void CreateNewAssessmentButton_Click(object sender, RoutedEventArgs e)
        {
            EmdsTreeViewItem node = SelectedNode;
            // The selected node must be the opened project's node (its projectOid equals
            // ProjectOid), and a master workspace must exist because the overlay is built in it.
            if (node == null || node.NodeType != "project" || ProjectOid != TagGuid(node, "projectOid") || MasterWorkspace == null)
            {
                MessageBox.Show("Please open a project and select it before creating an assessment.");
                return;
            }
            // The layers as copied into the project's geodatabase (the node's baseLayers are their names in the source map).
            List<string> layerNames = (CurrentProject?.BaseLayerNames ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (layerNames.Count == 0)
            {
                MessageBox.Show("The project has no base layers.");
                return;
            }
            // The first number whose assessment name and overlay are not in use (a deleted assessment's overlay stays in the geodatabase).
            int number = 1;
            // For example, with "Assessment 1" and "Assessment 2" under this project and the table
            // "Assessment_3__Overlay" still present, the loop stops at 4. TableExists answers
            // through its "TableExists" entry, compared as the text "true".
            while (projectItems.Any(x => x.ParentID == node.ID && x.Name == "Assessment " + number) ||
                   Convert.ToString(Services.TableExists(MasterGeodatabaseFileName, "Assessment_" + number + "__Overlay").GetValueOrDefault("TableExists")) == "true")
                number++;
            string assessmentName = "Assessment " + number;
            // "Assessment 4" gives the overlay "Assessment_4__Overlay", the same form that the
            // loop above checks.
            string overlayName = assessmentName.Replace(" ", "_") + "__Overlay";
            // The first layer is the target and the rest are included: ["roads", "soils"] gives
            // ["include layer as target", "include layer"].
            string[] operations = layerNames.Select((x, i) => i == 0 ? "include layer as target" : "include layer").ToArray();
            string userName = WindowsIdentity.GetCurrent().Name;
            Dictionary<string, object> generated = Services.GenerateAssessment(ProjectOid, MasterWorkspace, layerNames.ToArray(), operations, overlayName);
            if (generated.ContainsKey("ErrorMsg"))
            {
                MessageBox.Show("Error creating assessment: " + generated["ErrorMsg"]);
                return;
            }
            // The overlay as a layer of the map, where GetFeatureOrRasterLayerAsync and the results renderers find it by its name.
            ArcGIS.Desktop.Mapping.Map activeMap = ArcGIS.Desktop.Mapping.MapView.Active?.Map;
            if (activeMap != null)
                await QueuedTask.Run(() => ArcGIS.Desktop.Mapping.LayerFactory.Instance.CreateLayer<ArcGIS.Desktop.Mapping.FeatureLayer>(
                    new ArcGIS.Desktop.Mapping.FeatureLayerCreationParams(MasterWorkspace.OpenDataset<FeatureClass>(overlayName)) { Name = overlayName, IsVisible = true },
                    activeMap)).ConfigureAwait(true);
            // The joined layer names are passed in two positions, "SQLite" is the database type
            // and the remaining fields are empty. The response's SpatialReferenceID becomes the
            // node's assessmentOid.
            Dictionary<string, object> saved = Services.SaveNewAssessment(ProjectOid, assessmentName, userName, DateTime.Now, userName, DateTime.Now, overlayName,
                string.Join(",", layerNames), string.Join(",", layerNames), MasterGeodatabaseFileName, "SQLite", string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
            if (saved.ContainsKey("ErrorMsg"))
            {
                MessageBox.Show("Error saving assessment: " + saved["ErrorMsg"]);
                return;
            }
            // The node is added only after the save succeeds, so its tag carries the id that the
            // save returned.
            EmdsTreeViewItem assessment = AddTreeNode(node.ID, assessmentName, "assessment", new Dictionary<string, string>
            {
                { "assessmentName", assessmentName },
                { "assessmentOid", Convert.ToString(saved["SpatialReferenceID"]) },
                { "parentOid", Convert.ToString(ProjectOid) },
                { "overlayName", overlayName }
            });
            // The new assessment becomes current, and its overlay becomes the master overlay,
            // before the tree is saved.
            CurrentAssessment = assessmentName;
            CurrentAssessmentTag = assessment.Tag;
            MasterOverlayName = overlayName;
            SaveProjectTree();
            EmdsHelpText.Text = "Assessment created. Right-click it to create a task path.";
        }

        /// <summary>
        /// Creates a task path under the selected assessment. A record is saved through
        /// SaveNewAnalysis with the assessment's overlay in several positions, and a tree node is
        /// added that inherits the assessment's tag.
        /// </summary>
        private void CreateNewTaskPathButton_Click(object sender, RoutedEventArgs e)
        {
            EmdsTreeViewItem node = SelectedNode;
            if (node == null || node.NodeType != "assessment")
            {
                MessageBox.Show("Please select an assessment before creating a task path.");
                return;
            }
            string userName = WindowsIdentity.GetCurrent().Name;
            // Named by counting the existing children: with two task paths already under the
            // assessment, the new one is "Task Path 3".
            string taskPathName = "Task Path " + (projectItems.Count(x => x.ParentID == node.ID) + 1);
            string overlayName = node.Tag["overlayName"];
            Dictionary<string, object> saved = Services.SaveNewAnalysis(ProjectOid, TagGuid(node, "assessmentOid"), taskPathName, userName, DateTime.Now, userName, DateTime.Now,
                string.Empty, overlayName, string.Empty, string.Empty, string.Empty, overlayName, string.Empty, string.Empty, overlayName, string.Empty, string.Empty,
                DateTime.Now, DateTime.Now, MasterGeodatabaseFileName, overlayName, overlayName, string.Empty, string.Empty, "created task path", "TaskPath");
            // The copied assessment tag keeps assessmentOid, parentOid and overlayName. The save's
            // ProvenanceID and WorkflowTaskID become analysisOid and workflowTaskOid, and
            // AddTreeNode overwrites the copied treeId and nodeType.
            AddTreeNode(node.ID, taskPathName, "analysis", new Dictionary<string, string>(node.Tag)
            {
                ["analysisName"] = taskPathName,
                ["analysisOid"] = Convert.ToString(saved["ProvenanceID"]),
                ["workflowTaskOid"] = Convert.ToString(saved["WorkflowTaskID"])
            });
            SaveProjectTree();
            EmdsHelpText.Text = "Task path created. Right-click it to create a task.";
        }

        // A task path's task: one item for each engine, shown as a second menu on the tree.
        private void CreateNewTaskButton_Click(object sender, RoutedEventArgs e)
        {
            EmdsTreeViewItem node = SelectedNode;
            if (node == null || node.NodeType != "analysis")
            {
                MessageBox.Show("Please select a task path before creating a task.");
                return;
            }
            // The ids and the parent assessment are read now and captured by each entry's lambda,
            // so a wizard launched later from the menu works on this task path even if the
            // selection changes.
            Guid assessmentOffset = TagGuid(node, "assessmentOid");
            Guid analysisOffset = TagGuid(node, "analysisOid");
            // The task path's own task (SaveNewAnalysis) holds its input table and is the parent of the new task.
            Guid scenarioOffset = TagGuid(node, "workflowTaskOid");
            EmdsTreeViewItem assessment = ParentOf(node);
            // A task path's parent is its assessment, whose tag and name become current for the
            // wizards.
            CurrentAssessmentTag = assessment.Tag;
            CurrentAssessment = assessment.Name;
            // Every entry passes the same level, 1.
            const int levelId = 1;
            Dictionary<string, Func<Task>> tasks = new Dictionary<string, Func<Task>>
            {
                { "CDP Prioritization", () => NewPrioritization(false, assessmentOffset, analysisOffset, scenarioOffset, assessment, node, levelId) },
                { "NetWeaver Analysis", () => RunNewNetWeaverWizard(false, assessmentOffset, analysisOffset, scenarioOffset, assessment, node, levelId) },
                { "Classic MCDA", () => RunWizard(new CreateClassicMCDA { ProjectName = ProjectName, AssessmentName = assessment.Name, LevelId = Convert.ToString(levelId),
                    MasterWorkspace = MasterWorkspace, MasterDatabaseName = MasterGeodatabaseFileName, OverlayName = assessment.Tag["overlayName"],
                    CurrentSymbology = CurrentSymbology, IsSpatialLite = IsSpatialLite, IsNew = true },
                    wizard => SaveClassicMcdaTask((CreateClassicMCDA)wizard, assessmentOffset, analysisOffset, scenarioOffset, node, levelId)) },
                { "Tactical Actions", () => RunWizard(new CreateTacticalActions { ProjectOid = ProjectOid, AssessmentOid = assessmentOffset, AnalysisOid = analysisOffset, TaskDetailOid = scenarioOffset,
                    ProjectName = ProjectName, AssessmentName = assessment.Name, OverlayName = assessment.Tag["overlayName"], MasterWorkspace = MasterWorkspace,
                    MasterDatabaseName = MasterGeodatabaseFileName, CurrentSymbology = CurrentSymbology, IsNew = true, treeProjectInfo = PathAsWinFormsTree(node) }) },
                { "LPA", () => RunWizard(new CreateNewLPA()) },
                { "SMILE", () => RunWizard(new CreateNewSmile()) },
                { "Portfolio", () => RunNewPortfolio(assessmentOffset, analysisOffset, scenarioOffset, assessment, node, levelId) }
            };
            // The shared context menu is emptied and refilled on each click, so it holds only
            // these engine items.
            MyContextMenu.Items.Clear();
            foreach (KeyValuePair<string, Func<Task>> task in tasks)
            {
                BarButtonItem item = new BarButtonItem { Content = task.Key };
                // Each item runs its own entry, because the foreach variable is a fresh variable
                // in each iteration. The awaited continuation stays on the UI thread.
                item.ItemClick += async delegate { await task.Value().ConfigureAwait(true); };
                MyContextMenu.Items.Add(item);
            }
            MyContextMenu.IsOpen = true;
        }

        // The tree path down to node, as the WinForms tree that CreateTacticalActions reads its level and tags from.
        private System.Windows.Forms.TreeView PathAsWinFormsTree(EmdsTreeViewItem node)
        {
            List<EmdsTreeViewItem> path = new List<EmdsTreeViewItem>();
            // Climbs to the root through ParentOf, inserting at the front so the list runs root
            // first. For a task path, the list is project, assessment, task path.
            for (EmdsTreeViewItem item = node; item != null; item = ParentOf(item))
                path.Insert(0, item);
            System.Windows.Forms.TreeView tree = new System.Windows.Forms.TreeView();
            System.Windows.Forms.TreeNodeCollection nodes = tree.Nodes;
            System.Windows.Forms.TreeNode last = null;
            // Each node becomes the only child of the previous one, which gives a single chain
            // where each node carries its own tag and the last node is selected.
            foreach (EmdsTreeViewItem item in path)
            {
                last = new System.Windows.Forms.TreeNode(item.Name) { Tag = item.Tag };
                nodes.Add(last);
                nodes = last.Nodes;
            }
            tree.SelectedNode = last;
            return tree;
        }

        /// <summary>
        /// Shows the wizard modally and runs saveTask only when the dialog returns true. The dialog
        /// has closed by then, so the returned task is already complete.
        /// </summary>
        private static Task RunWizard(Window wizard, Action<Window> saveTask = null)
        {
            if (wizard.ShowDialog() == true)
                saveTask?.Invoke(wizard);
            return Task.CompletedTask;
        }

        // A classic MCDA task, saved as the CDP and NetWeaver tasks are: its results table (the CDP scores of the overlay) as the task of the
        // task path, and its node under the task path in the tree.
        private void SaveClassicMcdaTask(CreateClassicMCDA classic, Guid assessmentOffset, Guid analysisOffset, Guid scenarioOffset, EmdsTreeViewItem node, int levelId)
        {
            // The wizard's own fields supply the task name, the model file, and the feature class
            // and overlay names in many positions. The "AliasName" entry of the result is passed
            // on to the tree node.
            string taskName = classic.TxtAssessmentName.Text;
            Dictionary<string, object> info = SaveNewTaskMetadata(ProjectOid, assessmentOffset, analysisOffset, scenarioOffset, taskName, WindowsIdentity.GetCurrent(),
                classic.TxtCDPModelFileName.Text, classic.FeatureClassName, classic.FeatureClassName, classic.FeatureClassName, classic.OverlayName, classic.OverlayName,
                classic.OverlayName, classic.OverlayName, classic.OverlayName, "cdpModel", DateTime.Now, DateTime.Now, _masterEmdsDataName, classic.OverlayName,
                classic.FeatureClassName, string.Empty, classic.RtfCommentString ?? string.Empty, "ran classic mcda", "Classic MCDA", new Dictionary<string, object>());
            // Adds the task under the task path node with the literal engine text "classic"; a
            // null topic list becomes an empty one.
            AddTaskToNodeTree(false, assessmentOffset, node.ID, taskName, levelId, info, "classic", classic.FeatureClassName, Convert.ToString(info["AliasName"]),
                string.Empty, classic.UniqueSelectedTopics ?? new List<string>());
            SaveProjectTree();
        }

        // The node's comments (as retrieved) in the editor; save gets them back when the user saves.
        private static void EditComments(EmdsTreeViewItem node, Dictionary<string, object> comments, Action<string> save)
        {
            // Without a "Comments" entry the editor starts empty, and Convert.ToString also turns
            // a null comment into an empty string.
            CommentsEditor commentsEditor = new CommentsEditor
            {
                Title = "Comments for " + node.Name,
                RtfString = comments.TryGetValue("Comments", out object text) ? Convert.ToString(text) : string.Empty
            };
            if (commentsEditor.ShowDialog() == true)
                save(commentsEditor.RtfString);
        }

        /// <summary>
        /// The save lambda captures the same assessment id that was used for reading, so the
        /// comments go back to the assessment they came from.
        /// </summary>
        private void btnAssessmentComments_ItemClick(object sender, ItemClickEventArgs e)
        {
            EmdsTreeViewItem node = SelectedNode;
            Guid assessmentOid = TagGuid(node, "assessmentOid");
            EditComments(node, Services.RetrieveAssessmentComments(ProjectOid, assessmentOid, false),
                rtf => Services.SaveAssessmentComments(ProjectOid, assessmentOid, rtf));
        }

        /// <summary>
        /// A task path's comments are those of its own task, the one whose id is in
        /// workflowTaskOid.
        /// </summary>
        private void btnTaskWorkflowComments_ItemClick(object sender, ItemClickEventArgs e)
        {
            EmdsTreeViewItem node = SelectedNode;
            Guid assessmentOid = TagGuid(node, "assessmentOid");
            Guid analysisOid = TagGuid(node, "analysisOid");
            Guid taskOid = TagGuid(node, "workflowTaskOid");
            EditComments(node, Services.RetrieveTaskComments(ProjectOid, assessmentOid, analysisOid, taskOid, false),
                rtf => Services.SaveTaskComments(ProjectOid, assessmentOid, analysisOid, taskOid, rtf));
        }

        /// <summary>
        /// Depth-first: each node's children are removed before the node. ToList takes a snapshot
        /// because removing from projectItems while enumerating it would throw. Only the local list
        /// changes, so callers save the tree afterwards.
        /// </summary>
        private void RemoveNodeAndChildren(EmdsTreeViewItem node)
        {
            foreach (EmdsTreeViewItem child in projectItems.Where(x => x.ParentID == node.ID).ToList())
                RemoveNodeAndChildren(child);
            projectItems.Remove(node);
        }

        /// <summary>
        /// Finds the project's node by its projectOid tag and removes its whole subtree. An unknown
        /// id changes nothing and saves nothing.
        /// </summary>
        private void RemoveProjectNode(Guid projectId)
        {
            EmdsTreeViewItem node = projectItems.FirstOrDefault(x => x.NodeType == "project" && TagGuid(x, "projectOid") == projectId);
            if (node == null)
                return;
            RemoveNodeAndChildren(node);
            SaveProjectTree();
        }

        private void btnDeleteAssessment_ItemClick(object sender, ItemClickEventArgs e)
        {
            EmdsTreeViewItem node = SelectedNode;
            // Nothing happens unless the user answers Yes. Then the assessment's status is updated
            // with true and its subtree is dropped from the tree.
            if (AskUserConfirmation() != UserResponse.Yes)
                return;
            Services.UpdateAssessmentStatus(ProjectOid, TagGuid(node, "assessmentOid"), true);
            RemoveNodeAndChildren(node);
            SaveProjectTree();
        }

        // A task path and its tasks: each is marked deleted on its own (a task id left out would mark every task of the assessment).
        private void btnDeleteTaskWorkflow_ItemClick(object sender, ItemClickEventArgs e)
        {
            EmdsTreeViewItem node = SelectedNode;
            if (AskUserConfirmation() != UserResponse.Yes)
                return;
            // The task path node carries its own task's id, and its direct children are its tasks.
            // Nodes without a workflowTaskOid give Guid.Empty and are skipped.
            foreach (EmdsTreeViewItem task in projectItems.Where(x => x == node || x.ParentID == node.ID).ToList())
                if (TagGuid(task, "workflowTaskOid") != Guid.Empty)
                    Services.UpdateTaskStatus(ProjectOid, TagGuid(task, "assessmentOid"), TagGuid(task, "analysisOid"), TagGuid(task, "workflowTaskOid"), true);
            RemoveNodeAndChildren(node);
            SaveProjectTree();
        }

        private void btnExportProjects_ItemClick(object sender, ItemClickEventArgs e)
        {
            EmdsTreeViewItem node = SelectedNode;
            // The ExportProject dialog is shown first whatever its result; the export itself needs
            // a directory chosen in the second dialog.
            new ExportProject().ShowDialog();
            SelectOutputDirectory selectOutputDirectory = new SelectOutputDirectory();
            if (selectOutputDirectory.ShowDialog() != true || string.IsNullOrEmpty(selectOutputDirectory.TxtDirectory.Text))
                return;
            // ExportProjectAsync adds ".zip" to the name it is given and returns the file it wrote.
            string fileName = node.Name.Replace(" ", "_");
            // For example, node "Forest Plan" is exported under the name "Forest_Plan".
            Dictionary<string, object> response = Services.ExportProject(TagGuid(node, "projectOid"), selectOutputDirectory.TxtDirectory.Text, fileName, true, true);
            // The outcome is reported either way: the "ErrorMsg" text or the path in "OutputFile".
            MessageBox.Show(response.ContainsKey("ErrorMsg") ? "Error exporting project: " + response["ErrorMsg"] : "Project exported to " + response["OutputFile"]);
        }

        // The assessment's overlay: the table its task paths start from.
        private void btnViewOverlayTable_ItemClick(object sender, ItemClickEventArgs e)
        {
            EmdsTreeViewItem node = SelectedNode;
            // The task path and task ids are Guid.Empty, so only the assessment is named. When
            // TableData is not a DataTable, the dialog gets an empty table.
            Dictionary<string, object> response = Services.RetrieveTableByNumbers(MasterGeodatabaseFileName, ProjectOid, TagGuid(node, "assessmentOid"), Guid.Empty, Guid.Empty,
                string.Empty, string.Empty, true, false, false, MasterWorkspace);
            FeatureAttributesDialog dialog = new FeatureAttributesDialog
            {
                Title = node.Name + " overlay",
                tableToShow = response["TableData"] as DataTable ?? new DataTable()
            };
            dialog.SetupDialog();
            dialog.ShowDialog();
        }

        private void btnImportProjects_ItemClick(object sender, ItemClickEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog
            {
                Filter = "EMDS Project (*.zip)|*.zip"
            };
            if (ofd.ShowDialog() != true)
                return;
            // On an error nothing is added to the tree.
            Dictionary<string, object> response = Services.ImportProject(ofd.FileName, EmdsProjectsDirectory);
            if (response.ContainsKey("ErrorMsg"))
            {
                MessageBox.Show("Error importing project: " + response["ErrorMsg"]);
                return;
            }
            // The imported project is the one of the database that the tree lacks.
            foreach (KeyValuePair<string, string> project in Services.RetrieveProjectList())
            {
                // Ids are compared ignoring case, because the same GUID can be written in upper or
                // lower case. Projects already in the tree are skipped.
                if (projectItems.Any(x => x.Tag.TryGetValue("projectOid", out string oid) && oid.Equals(project.Key, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // An imported project node is a root with parent id 1 and an empty JSON array of
                // base layers.
                EmdsTreeViewItem projectNode = AddTreeNode(1, project.Value, "project", new Dictionary<string, string>
                {
                    { "projectName", project.Value },
                    { "projectOid", project.Key },
                    { "baseLayers", "[]" }
                });
                // Its assessments, task paths (their own task has no parent task) and tasks, with the tags that creating them gives, from the project's metadata.
                EmdsDataProcessor metadata = new EmdsDataProcessor();
                // The nodes are built from metadata.EMDSProject once RetrieveProject has run.
                // Entries marked deleted are skipped at every level.
                metadata.RetrieveProject(Guid.Parse(project.Key));
                foreach (SpatialReference assessment in metadata.EMDSProject.SpatialReferences.Where(x => !x.IsDeleted))
                {
                    EmdsTreeViewItem assessmentNode = AddTreeNode(projectNode.ID, assessment.SpatialReferenceName, "assessment", new Dictionary<string, string>
                    {
                        { "assessmentName", assessment.SpatialReferenceName },
                        { "assessmentOid", Convert.ToString(assessment.Id) },
                        { "parentOid", project.Key },
                        { "overlayName", assessment.OverlayLayerName }
                    });
                    foreach (Provenance taskPath in assessment.Provenances.Where(x => !x.IsDeleted))
                        foreach (TaskDetails pathTask in taskPath.TaskDetails.Where(x => !x.IsDeleted && x.ParentTaskID == Guid.Empty))
                        {
                            // Every root task of a task path gets its own node, so a task path
                            // with two root tasks appears twice.
                            EmdsTreeViewItem pathNode = AddTreeNode(assessmentNode.ID, taskPath.ProvenanceName, "analysis", new Dictionary<string, string>(assessmentNode.Tag)
                            {
                                ["analysisName"] = taskPath.ProvenanceName,
                                ["analysisOid"] = Convert.ToString(taskPath.Id),
                                ["workflowTaskOid"] = Convert.ToString(pathTask.Id)
                            });
                            // Tasks whose ParentTaskID is the root task become "results" nodes,
                            // with the engine, model file and table names that the results
                            // handlers read from the tag.
                            foreach (TaskDetails task in taskPath.TaskDetails.Where(x => !x.IsDeleted && x.ParentTaskID == pathTask.Id))
                                AddTreeNode(pathNode.ID, task.TaskDetailName, "results", new Dictionary<string, string>(pathNode.Tag)
                                {
                                    ["taskName"] = task.TaskDetailName,
                                    ["engine"] = task.EngineType,
                                    ["workflowTaskOid"] = Convert.ToString(task.Id),
                                    ["modelFileName"] = task.ModelFilename,
                                    ["inputTableName"] = task.InputTables,
                                    ["tableName"] = task.ResultsTables
                                });
                        }
                }
            }
            SaveProjectTree();
        }

        /// <summary>
        /// Gives the node a random non-negative id and writes treeId and nodeType into the tag it
        /// receives, overwriting any values copied from a parent's tag. The node is appended to
        /// projectItems but not saved.
        /// </summary>
        private EmdsTreeViewItem AddTreeNode(int parentId, string name, string nodeType, Dictionary<string, string> tag)
        {
            int nodeId = Random.Next();
            tag["treeId"] = Convert.ToString(nodeId);
            tag["nodeType"] = nodeType;
            EmdsTreeViewItem node = new EmdsTreeViewItem(nodeId, parentId, name, tag, nodeType);
            projectItems.Add(node);
            return node;
        }

        private void BtnPublishtoEMDS_ItemClick(object sender, ItemClickEventArgs e)
        {
            new PublishToEmdsOnline().ShowDialog();
        }

        private void btnPublishtoArcGISOnline_ItemClick(object sender, ItemClickEventArgs e)
        {
            new PublishToArcGis().ShowDialog();
        }

        /// <summary>
        /// Fetches the node's task results through its three ids. The cast gives null when
        /// TableData is not a DataTable, and a missing key throws.
        /// </summary>
        private DataTable RetrieveResultsTable(EmdsTreeViewItem node)
        {
            Dictionary<string, object> response = Services.RetrieveTableByNumbers(MasterGeodatabaseFileName, ProjectOid, TagGuid(node, "assessmentOid"), TagGuid(node, "analysisOid"),
                TagGuid(node, "workflowTaskOid"), string.Empty, string.Empty, false, false, false, MasterWorkspace);
            return response["TableData"] as DataTable;
        }

        private void DisplayResultsGridButton_Click(object sender, RoutedEventArgs e)
        {
            EmdsTreeViewItem node = SelectedNode;
            // Any node with a workflowTaskOid passes, so task path nodes (through their own task)
            // can be shown as well as task nodes.
            if (node == null || !node.Tag.ContainsKey("workflowTaskOid"))
            {
                MessageBox.Show("Please select a task's results first.");
                return;
            }
            DisplayGrid displayGrid = new DisplayGrid
            {
                Table = RetrieveResultsTable(node)
            };
            displayGrid.InitInformation();
            displayGrid.ShowDialog();
        }

        private void btnResultsInChart_ItemClick(object sender, ItemClickEventArgs e)
        {
            DisplayChart displayChart = new DisplayChart
            {
                dataSet11 = RetrieveResultsTable(SelectedNode)
            };
            displayChart.InitCharts();
            displayChart.ShowDialog();
        }

        // CDP results open in the prioritization display (contributions, sensitivity, trade-offs); other engines' in the grid.
        private void btnResultsInHotlinkViewer_ItemClick(object sender, ItemClickEventArgs e)
        {
            EmdsTreeViewItem node = SelectedNode;
            // The engine tag is compared ignoring case, so "CDP" and "cdp" both open this display.
            // Nodes without an engine tag, such as task paths, fall back to the grid.
            if (!node.Tag.TryGetValue("engine", out string engine) || !engine.Equals("cdp", StringComparison.OrdinalIgnoreCase))
            {
                DisplayResultsGridButton_Click(sender, e);
                return;
            }
            Guid assessmentOid = TagGuid(node, "assessmentOid");
            Guid analysisOid = TagGuid(node, "analysisOid");
            Guid taskOid = TagGuid(node, "workflowTaskOid");
            Dictionary<string, object> input = Services.RetrieveTableByNumbers(MasterGeodatabaseFileName, ProjectOid, assessmentOid, analysisOid, taskOid,
                string.Empty, string.Empty, true, false, false, MasterWorkspace);
            // the task's results table holds its priority scores; its aliases name the key, display and criteria fields
            DataTable results = RetrieveResultsTable(node);
            string aliases = Services.RetrieveAliasTableByNumbers(ProjectOid, assessmentOid, analysisOid, taskOid, true)["TableData"];
            // The same input table fills InputDataTable and InputTable, and the results fill three
            // properties. DisplayColumnName is the CDP metadata's DisplayFieldName; when that
            // entry is missing, Convert.ToString turns the null into an empty string.
            PaIndividualDisplay display = new PaIndividualDisplay
            {
                ProjectOid = ProjectOid,
                AssessmentOid = assessmentOid,
                ProvenanceOid = analysisOid,
                TaskOid = taskOid,
                CurrentNode = node,
                PrioritizationName = node.Name,
                CdpModelFileName = node.Tag["modelFileName"],
                InputTableName = node.Tag["inputTableName"],
                InputDataTable = input["TableData"] as DataTable,
                InputTable = input["TableData"] as DataTable,
                ResultsTable = results,
                CdpOutput = results,
                PriorityScoresDataTable = results,
                AliasTableString = aliases,
                AliasTable = AliasTableOf(aliases),
                DisplayColumnName = Convert.ToString(Engines.EmdsServices.RetrieveCdpMetadataByNumbers(ProjectOid, assessmentOid, analysisOid, taskOid,
                    node.Tag["modelFileName"]).GetValueOrDefault("DisplayFieldName")),
                EmdsDatabaseName = MasterGeodatabaseFileName
            };
            // The dialog is not shown when InitItems reports failure.
            if (!display.InitItems())
                return;
            // The levels and hierarchy viewers are loaded only when the model file named in the
            // tag exists on disk; otherwise the display opens without them.
            if (File.Exists(display.CdpModelFileName))
            {
                display.LevelsViewer.ModelName = display.CdpModelFileName;
                display.LevelsViewer.InitViewer();
                display.HierarchyViewer.LoadFile(display.CdpModelFileName);
            }
            display.ShowDialog();
        }

        // A task's stored aliases (model field---database field---is display field---is key field---...) as the rows PaIndividualDisplay reads.
        private static DataTable AliasTableOf(string aliases)
        {
            // Splits on "----" before "---", because the shorter separator is part of the longer
            // one. "Slope---SLOPE_F---False---False----Id---OBJECTID---False---True" gives two
            // rows. The first row has Slope as knowledge-base, alias and criteria name, SLOPE_F as
            // database and link field, and false for both flags. A record with fewer than four
            // parts, or flags other than True/False in any case, throws.
            DataTable table = new DataTable("Aliases");
            foreach (string column in new[] { "KnowledgeBaseName", "DatabaseFieldName", "KnowledgeBaseAliasName", "CDPCriteria", "LinkTableField" })
                table.Columns.Add(column, typeof(string));
            table.Columns.Add("IsDisplayNameField", typeof(bool));
            table.Columns.Add("IsKeyField", typeof(bool));
            foreach (string line in aliases.Split("----", StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split("---");
                table.Rows.Add(parts[0], parts[1], parts[0], parts[0], parts[1], Convert.ToBoolean(parts[2]), Convert.ToBoolean(parts[3]));
            }
            return table;
        }

        // The tasks of the project that hold results, each with the fields of its results table, to compare two or more of them.
        private async void btnCompareDifferences_ItemClick(object sender, ItemClickEventArgs e)
        {
            EmdsTreeViewItem node = SelectedNode;
            // The tasks are nodes that have both a task id and a results table name, and whose
            // parentOid (the project id copied down the tree) matches the selected node's.
            List<EmdsTreeViewItem> taskNodes = projectItems.Where(x => x.Tag.ContainsKey("workflowTaskOid") && x.Tag.ContainsKey("tableName") && TagGuid(x, "parentOid") == TagGuid(node, "parentOid")).ToList();
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // Tables are read one at a time, and only Double and Single fields are listed,
            // comma-separated, e.g. "SCORE,RANK". Tasks with the same name share one key, and the
            // later task wins.
            foreach (EmdsTreeViewItem taskNode in taskNodes)
                fields[taskNode.Name] = string.Join(",", (await RetrieveFieldList(taskNode.Tag["tableName"]).ConfigureAwait(true))
                    .Where(x => x.FieldType == FieldType.Double || x.FieldType == FieldType.Single).Select(x => x.Name));
            RunCriticalDifferences differences = new RunCriticalDifferences
            {
                projectId = ProjectOid,
                assessmentOid = TagGuid(node, "assessmentOid"),
                analysisOid = TagGuid(node, "analysisOid"),
                workflowTaskOid = TagGuid(node, "workflowTaskOid"),
                AnalysisName = node.Name,
                AssessmentName = node.Tag.TryGetValue("assessmentName", out string assessment) ? assessment : string.Empty,
                DatabaseName = MasterGeodatabaseFileName,
                Service = Services,
                EmdsProjectsDirectory = EmdsProjectsDirectory,
                IsSpatialLite = IsSpatialLite,
                MasterGeodatabaseSdeFile = MasterGeodatabaseSdeFile,
                MasterWorkspace = MasterWorkspace,
                FeatureFieldsDictionary = fields,
                tasks = taskNodes.Select(x => new TaskParentTask
                {
                    TaskName = x.Name,
                    TaskOid = TagGuid(x, "workflowTaskOid"),
                    ProvenanceOid = TagGuid(x, "analysisOid"),
                    AssessmentOid = TagGuid(x, "assessmentOid")
                }).ToList()
            };
            // The combo box lists the task names and starts on the selected node.
            differences.CmbSelectedTable.ItemsSource = fields.Keys.ToList();
            differences.CmbSelectedTable.SelectedItem = node.Name;
            differences.InitDialog();
            differences.ShowDialog();
        }

        // The report of a task: what was saved with it (name, engine, model, tables, dates) and its comments.
        private void btnCreateReport_ItemClick(object sender, ItemClickEventArgs e)
        {
            EmdsTreeViewItem node = SelectedNode;
            // With the flag true, every detail except the comments becomes a "Key: Value" line,
            // e.g. "EngineType: CDP". The comments follow after a blank line, as plain text.
            Dictionary<string, object> details = Services.RetrieveTaskComments(ProjectOid, TagGuid(node, "assessmentOid"), TagGuid(node, "analysisOid"), TagGuid(node, "workflowTaskOid"), true);
            StringBuilder report = new StringBuilder();
            foreach (KeyValuePair<string, object> detail in details.Where(x => x.Key != "Comments"))
                report.AppendLine(detail.Key + ": " + detail.Value);
            if (details.TryGetValue("Comments", out object comments))
                report.AppendLine().Append(RtfToText(Convert.ToString(comments)));
            new CommentsEditor
            {
                Title = "Report for " + node.Name,
                RtfString = report.ToString()
            }.ShowDialog();
        }

        private static string RtfToText(string rtf)
        {
            // Text that is empty or does not begin with "{\rtf" is returned unchanged. RTF is
            // loaded into a FlowDocument through a TextRange, whose Text is the plain text
            // returned.
            if (string.IsNullOrEmpty(rtf) || !rtf.TrimStart().StartsWith(@"{\rtf"))
                return rtf;
            FlowDocument document = new FlowDocument();
            TextRange range = new TextRange(document.ContentStart, document.ContentEnd);
            using (MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes(rtf)))
                range.Load(stream, DataFormats.Rtf);
            return range.Text;
        }
    }
}
