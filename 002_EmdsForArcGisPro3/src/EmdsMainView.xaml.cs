/*
 * Builds the project tree's right-click menu on demand, choosing a fixed set of commands from the
 * clicked node's NodeType, and opens a project when the tree is double-clicked. Each menu item is
 * created fresh on every menu request. Its ItemClick delegate forwards to a handler method of this
 * partial class and passes along the tree's sender, so each handler sees the same source as the
 * menu request. Every recognised branch first clears the shared MyContextMenu and then refills it
 * in display order.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core.Native;
using DevExpress.Xpf.Grid.TreeList;
using EmdsForArcGisPro3.Controls;
using EmdsForArcGisPro3.Models;
using MessageBox = System.Windows.MessageBox;
using System.Threading.Tasks;

namespace EmdsForArcGisPro3
{
    /// <summary>
    /// Interaction logic for EmdsMainView.xaml
    /// </summary>
    public partial class EmdsMainView : UserControl
    {
        #region Private Member Variables

        #endregion

        #region Protected Member Variables

        #endregion

        #region Private Enums

        #endregion

        #region Private Structs

        #endregion

        #region Private Variables

        #endregion

        #region Private Constants

        #endregion

        #region "Constructors and Destructors"

        #endregion

        #region "Event Handling"

        /// <summary>
        /// Runs each time a node menu is requested. If a node's Content is not an EmdsTreeViewItem,
        /// or its type is outside the six handled strings, MyContextMenu keeps whatever items it
        /// last held.
        /// </summary>
        private void ProjectTree_ShowNodeMenu(object sender, TreeViewNodeMenuEventArgs e)
        {
            if (e.Node.Content is EmdsTreeViewItem)
            {
                EmdsTreeViewItem item = e.Node.Content as EmdsTreeViewItem;

                // NodeType is compared case-sensitively here and in the next four branches. Only
                // the last branch lower-cases it first. A null NodeType passes the first five
                // tests and then throws NullReferenceException at that ToLower call.
                if (item.NodeType == "mainProject")
                {
                    // The top-level node offers only project management commands: add, delete and
                    // import.
                    BarButtonItem btnNewProject = new BarButtonItem();
                    btnNewProject.Content = "Add Project";

                    // The add-in folder is the assembly path with the DLL file name removed, so
                    // ...\Addin\EmdsForArcGisPro3.dll becomes ...\Addin\, and image names are
                    // appended under images\. Replace removes every occurrence of that name in the
                    // path, not only the trailing one.
                    string directoryName = Assembly.GetExecutingAssembly().Location.Replace("EmdsForArcGisPro3.dll", "").Trim();
                    Uri uri = new Uri(directoryName + "images\\NewTask.svg");
                    // The SVG is rendered to an ImageSource with no base URI and the default size.
                    btnNewProject.Glyph = WpfSvgRenderer.CreateImageSource(uri, default(Uri), default(Size?));
                    // This delegate ignores its own arguments and forwards the node-menu event
                    // args e. The other items in this method forward the bar item's
                    // ItemClickEventArgs instead.
                    btnNewProject.ItemClick += delegate
                    {
                        NewProjectButton_OnClick(sender, e);
                    };

                    BarButtonItem btnDeleteProject = new BarButtonItem();
                    btnDeleteProject.Content = "Delete Project";
                    Uri uri2 = new Uri(directoryName + "images\\Action_DeleteDashboard.svg");
                    btnDeleteProject.Glyph = WpfSvgRenderer.CreateImageSource(uri2, default(Uri), default(Size?));
                    btnDeleteProject.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        BtnDeleteProjects_ItemClick(sender, args);
                    };
                    
                    // Import Project gets no glyph; only Add Project and Delete Project carry SVG
                    // icons.
                    BarButtonItem btnImportProject = new BarButtonItem();
                    btnImportProject.Content = "Import Project";
                    btnImportProject.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnImportProjects_ItemClick(sender, args);
                    };

                    // Clearing first drops the previous node's items, and the three project-level
                    // commands are then added in display order.
                    MyContextMenu.Items.Clear();
                    MyContextMenu.Items.Add(btnNewProject);
                    MyContextMenu.Items.Add(btnDeleteProject);
                    MyContextMenu.Items.Add(btnImportProject);
                }
                else if (item.NodeType == "project")
                {
                    BarButtonItem btnOpenProject = new BarButtonItem();
                    btnOpenProject.Content = "Open Project";
                    // The async delegate awaits OpenProject, the same call the double-click
                    // handler makes. Because the delegate returns void, an exception thrown there
                    // is not returned to the menu code.
                    btnOpenProject.ItemClick += async delegate
                    {
                        await OpenProject();
                    };

                    // Separators are items in MyContextMenu as well, so their place in the Add
                    // sequence below decides where the dividing lines appear.
                    BarItemSeparator barSprOpenClose = new BarItemSeparator();

                    BarButtonItem btnCreateAssessment = new BarButtonItem();
                    btnCreateAssessment.Content = "Create Assessment";
                    btnCreateAssessment.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnCreateNewAssessment_ItemClick(sender, args);
                    };

                    BarItemSeparator barSprProjCopyDelete = new BarItemSeparator();

                    BarButtonItem btnViewProjectComments = new BarButtonItem();
                    btnViewProjectComments.Content = "Project Comments";
                    btnViewProjectComments.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnViewProjectComments_ItemClick(sender, args);
                    };

                    BarItemSeparator barSprImpExp = new BarItemSeparator();

                    // The two publish commands and Export Project share one group after the last
                    // separator.
                    BarButtonItem btnPublishToEmds = new BarButtonItem();
                    btnPublishToEmds.Content = "Publish to Emds Online";
                    btnPublishToEmds.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        BtnPublishtoEMDS_ItemClick(sender, args);
                    };

                    BarButtonItem btnPublishToArcGisOnline = new BarButtonItem();
                    btnPublishToArcGisOnline.Content = "Export to ArcGIS Online";
                    btnPublishToArcGisOnline.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnPublishtoArcGISOnline_ItemClick(sender, args);
                    };

                    BarButtonItem btnExportProject = new BarButtonItem();
                    btnExportProject.Content = "Export Project";
                    btnExportProject.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnExportProjects_ItemClick(sender, args);
                    };

                    // Resulting order: Open Project, divider, Create Assessment, divider, Project
                    // Comments, divider, then the two publish commands and Export Project.
                    MyContextMenu.Items.Clear();
                    MyContextMenu.Items.Add(btnOpenProject);
                    MyContextMenu.Items.Add(barSprOpenClose);
                    MyContextMenu.Items.Add(btnCreateAssessment);
                    MyContextMenu.Items.Add(barSprProjCopyDelete);
                    MyContextMenu.Items.Add(btnViewProjectComments);
                    MyContextMenu.Items.Add(barSprImpExp);
                    MyContextMenu.Items.Add(btnPublishToEmds);
                    MyContextMenu.Items.Add(btnPublishToArcGisOnline);
                    MyContextMenu.Items.Add(btnExportProject);
                }
                else if (item.NodeType == "assessment")
                {
                    // Assessment nodes get Create Task Path, which forwards to
                    // CreateNewTaskPathButton_Click. Analysis nodes instead get Create New Task,
                    // which forwards to CreateNewTaskButton_Click.
                    BarButtonItem btnCreateTask = new BarButtonItem();
                    btnCreateTask.Content = "Create Task Path";
                    btnCreateTask.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        CreateNewTaskPathButton_Click(sender, args);
                    };

                    BarButtonItem btnViewOverlayTable = new BarButtonItem();
                    btnViewOverlayTable.Content = "View Overlay Table";
                    btnViewOverlayTable.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnViewOverlayTable_ItemClick(sender, args);
                    };

                    BarButtonItem btnAssessmentComments = new BarButtonItem();
                    btnAssessmentComments.Content = "Assessment Comments";
                    btnAssessmentComments.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnAssessmentComments_ItemClick(sender, args);
                    };

                    BarItemSeparator barSprEditDelete = new BarItemSeparator();

                    // Two separators are created, so one follows Create Task Path and the other
                    // sits just before Delete Assessment, keeping the delete command apart from
                    // the viewing commands.
                    BarItemSeparator barSprDelete = new BarItemSeparator();
                    BarButtonItem btnDeleteAssessment = new BarButtonItem();
                    btnDeleteAssessment.Content = "Delete Assessment";
                    btnDeleteAssessment.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnDeleteAssessment_ItemClick(sender, args);
                    };

                    MyContextMenu.Items.Clear();
                    MyContextMenu.Items.Add(btnCreateTask);
                    MyContextMenu.Items.Add(barSprEditDelete);
                    MyContextMenu.Items.Add(btnViewOverlayTable);
                    MyContextMenu.Items.Add(btnAssessmentComments);
                    MyContextMenu.Items.Add(barSprDelete);
                    MyContextMenu.Items.Add(btnDeleteAssessment);
                }
                else if (item.NodeType == "analysis")
                {
                    // Analysis nodes offer task creation, comments and deletion, and all three
                    // forward to task-workflow handlers.
                    BarButtonItem btnCreateTask = new BarButtonItem();
                    btnCreateTask.Content = "Create New Task";
                    btnCreateTask.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        CreateNewTaskButton_Click(sender, args);
                    };

                    BarButtonItem btnViewComments = new BarButtonItem();
                    btnViewComments.Content = "Task Comments";
                    btnViewComments.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnTaskWorkflowComments_ItemClick(sender, args);
                    };

                    BarButtonItem btnDeleteTask = new BarButtonItem();
                    btnDeleteTask.Content = "Delete Task";
                    btnDeleteTask.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnDeleteTaskWorkflow_ItemClick(sender, args);
                    };

                    // The single divider sits between Create New Task and the comment and delete
                    // commands.
                    BarItemSeparator barSprAddComment = new BarItemSeparator();

                    MyContextMenu.Items.Clear();
                    MyContextMenu.Items.Add(btnCreateTask);
                    MyContextMenu.Items.Add(barSprAddComment);
                    MyContextMenu.Items.Add(btnViewComments);
                    MyContextMenu.Items.Add(btnDeleteTask);
                }
                else if (item.NodeType == "analysisResults")
                {
                    // Result nodes get five viewing commands. This branch and the results branch
                    // below build identical menus, with the same handlers in the same order.
                    BarButtonItem btnDisplayInHotlinkViewer = new BarButtonItem();
                    btnDisplayInHotlinkViewer.Content = "View in Hotlink Viewer";
                    btnDisplayInHotlinkViewer.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnResultsInHotlinkViewer_ItemClick(sender, args);
                    };

                    BarButtonItem btnDisplayInChart = new BarButtonItem();
                    btnDisplayInChart.Content = "Display in Chart";
                    btnDisplayInChart.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnResultsInChart_ItemClick(sender, args);
                    };

                    BarButtonItem btnviewinTable = new BarButtonItem();
                    btnviewinTable.Content = "View in Table";
                    btnviewinTable.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        DisplayResultsGridButton_Click(sender, args);
                    };

                    BarButtonItem btnCompareDiff = new BarButtonItem();
                    btnCompareDiff.Content = "Compare Differences between Tasks";
                    btnCompareDiff.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnCompareDifferences_ItemClick(sender, args);
                    };

                    BarButtonItem btnDisplayInReport = new BarButtonItem();
                    btnDisplayInReport.Content = "Display in Report";
                    btnDisplayInReport.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnCreateReport_ItemClick(sender, args);
                    };

                    MyContextMenu.Items.Clear();
                    MyContextMenu.Items.Add(btnDisplayInHotlinkViewer);
                    MyContextMenu.Items.Add(btnDisplayInChart);
                    MyContextMenu.Items.Add(btnviewinTable);
                    MyContextMenu.Items.Add(btnCompareDiff);
                    MyContextMenu.Items.Add(btnDisplayInReport);
                }
                else if (item.NodeType.ToLower() == "results")
                {
                    BarButtonItem btnDisplayInHotlinkViewer = new BarButtonItem();
                    btnDisplayInHotlinkViewer.Content = "View in Hotlink Viewer";
                    btnDisplayInHotlinkViewer.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnResultsInHotlinkViewer_ItemClick(sender, args);
                    };

                    BarButtonItem btnDisplayInChart = new BarButtonItem();
                    btnDisplayInChart.Content = "Display in Chart";
                    btnDisplayInChart.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnResultsInChart_ItemClick(sender, args);
                    };

                    BarButtonItem btnviewinTable = new BarButtonItem();
                    btnviewinTable.Content = "View in Table";
                    btnviewinTable.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        DisplayResultsGridButton_Click(sender, args);
                    };

                    BarButtonItem btnCompareDiff = new BarButtonItem();
                    btnCompareDiff.Content = "Compare Differences between Tasks";
                    btnCompareDiff.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnCompareDifferences_ItemClick(sender, args);
                    };

                    BarButtonItem btnDisplayInReport = new BarButtonItem();
                    btnDisplayInReport.Content = "Display in Report";
                    btnDisplayInReport.ItemClick += delegate (object o, ItemClickEventArgs args)
                    {
                        btnCreateReport_ItemClick(sender, args);
                    };

                    MyContextMenu.Items.Clear();
                    MyContextMenu.Items.Add(btnDisplayInHotlinkViewer);
                    MyContextMenu.Items.Add(btnDisplayInChart);
                    MyContextMenu.Items.Add(btnviewinTable);
                    MyContextMenu.Items.Add(btnCompareDiff);
                    MyContextMenu.Items.Add(btnDisplayInReport);
                }
            }
        }

        /// <summary>
        /// async void lets this method serve as a WPF event handler. It does not check the clicked
        /// node or its NodeType before awaiting OpenProject, so any double-click in the tree
        /// triggers that call.
        /// </summary>
        private async void ProjectTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            await OpenProject();
        }

        #endregion

        #region "Event Raising"

        #endregion

        #region Private Functions

        #endregion

        #region Protected Overridden Functions

        #endregion

        #region Public Functions

        #endregion
    }
}
