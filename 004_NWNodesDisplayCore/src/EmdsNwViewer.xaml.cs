/*
 * Hosts a strip of NodeViewer panes, one per network start topic, inside the NwViewerList panel.
 * Panes come from InitViewer for each name in NodeLoadedList, from AddNode, or from drilling down
 * on a clicked topic. Each pane gets an id from the lastViewerId counter, and the handlers find
 * panes by that id. Every pane shares this control's engine, model name and database mapping, and
 * UpdateViewer pushes the current engine and data row to all of them. Clicks inside a pane are
 * forwarded as NodeSelected; in drill-down mode they first open a new pane for the clicked topic.
 * The selection handlers clear every pane's selection, select a single pane, then refresh all
 * panes.
 */
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Grid;
using NetWeaver2.Engine;
using DevExpress.Xpf.Diagram;
using DevExpress.Diagram.Core.Layout;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Linq;
using System.Windows.Media.Animation;
using System.Data;
using DevExpress.Xpf.Core;
using System.Data.Common;


namespace NetWeaverNodeDisplay
{
    /// <summary>
    /// Interaction logic for EmdsNwViewer.xaml
    /// </summary>
    public partial class EmdsNwViewer : UserControl
    {
        /// <summary>
        /// Names of the start topics that have a pane. AddNode uses it to refuse duplicates, and
        /// closing a pane drops its name. Panes opened by drilling down are not added to it.
        /// </summary>
        public List<string> NodeLoadedList { get; set; }

        /// <summary>
        /// The constructor sets this to false, so a new control starts with clicks only forwarded
        /// until DrillDownMode_Click turns it on.
        /// </summary>
        public bool IsInSelectionMode { get; set; } = true;

        public bool IsSelected { get; set; }
        public string NodeViewerName { get; set; }
        public NetWeaverEngine NwEngine { get; set; }
        public string ModelName { get; set; }
        public string ParentName { get; set; }
        public DataRow data { get; set; }
        public DataTable DbMapping { get; set; }
        public event EventHandler<NodeSelectionEventArgs>? NodeSelected;
        public event EventHandler<NodePaneEventArgs>? NodePaneSelected;
        /// <summary>
        /// The last id handed out. It is pre-incremented, so the first pane gets 1 and each later
        /// pane gets the next value.
        /// </summary>
        private int lastViewerId;
        public EmdsNwViewer()
        {
            InitializeComponent();
            
            if(NwViewerList == null) NwViewerList = new StackPanel();
            NwViewerList.Orientation = Orientation.Horizontal;
            NwViewerList.Children.Clear();
            IsInSelectionMode = false;
            NodeLoadedList = new List<string>();
                

        }

        /// <summary>
        /// Creates the engine from ModelName only when none was assigned, then adds one pane per
        /// name in NodeLoadedList. The strip is not cleared first, so calling this twice adds a
        /// second pane for each name.
        /// </summary>
        public void InitViewer()
        {
            if (NwEngine == null)   NwEngine = new NetWeaverEngine(ModelName);
           
            if (NodeLoadedList != null)
            {
                foreach (string nodeName in NodeLoadedList)
                {
                    
                    NwViewerList.Children.Add(NewPane(nodeName));
                    

                    // An empty Invoke at Render priority makes the dispatcher run queued work of
                    // higher priority, such as layout, before the next pane is added.
                    Dispatcher.Invoke(() =>
                    {

                    }, System.Windows.Threading.DispatcherPriority.Render);


                    NwViewerList.InvalidateVisual();

                }
            }
        }

        // A pane drawing the network of nodeName, with its id, title and handlers.
        private NodeViewer NewPane(string nodeName)
        {
            NodeViewer nodeDisplay = new NodeViewer();

            nodeDisplay.StartNodeName = nodeName;
            nodeDisplay.NwEngine = NwEngine;
            nodeDisplay.ModelName = ModelName;
            nodeDisplay.DbMapping = DbMapping;
            nodeDisplay.MinWidth = 450;
            nodeDisplay.NodeViewerId = ++lastViewerId;
            // Engine, model, mapping and start topic are set before the pane's own InitViewer
            // runs; its name and title are set after it.
            nodeDisplay.InitViewer();
            nodeDisplay.NodeViewerName = nodeName;
            nodeDisplay.NodeTitle.Content = nodeName;
            nodeDisplay.NodeTitle.Tag = nodeDisplay.NodeViewerId.ToString();
            nodeDisplay.NodeSelected += NodeDisplay_NodeSelected;
            nodeDisplay.NodePaneSelected += NodeDisplay_NodePaneSelected;
            nodeDisplay.CloseClick += NodeViewer1_CloseClick;
            return nodeDisplay;
        }

        public void ClearViewer()
        {
            // Only the panes are removed. NodeLoadedList keeps its names, so AddNode still returns
            // false for them afterwards.
            NwViewerList.Children.Clear();
        }

        public void UpdateViewer()
        {
            // With no engine, nothing is redrawn.
            if (NwEngine != null) 
            {
                foreach (NodeViewer nodeDisplay in NwViewerList.Children)
                {
                    nodeDisplay.NwEngine = NwEngine;
                    nodeDisplay.data = data;
                    // Redraws from the pane's start topic using the data row that was just
                    // assigned.
                    nodeDisplay.DisplayItems(nodeDisplay.StartNodeName, false);
                    
                }
            }
        }



        private void NodeDisplay_NodePaneSelected(object? sender, NodePaneEventArgs e)
        {
            // The event is relayed to this control's listeners before the selection changes.
            NodePaneSelected?.Invoke(this, e);
            int id = e.NodeViewerId;
            // Matches on the arguments' NodeViewerId, which panes made by NewPane raise.
            // Drill-down panes report through NodeViewer_NodePaneSelected instead.
            foreach (NodeViewer nodeDisplay in NwViewerList.Children)
            {
                if (nodeDisplay.NodeViewerId == id)
                {

                    nodeDisplay.SetSelection(true);

                }
                else
                {
                    nodeDisplay.SetSelection(false);
                }
            }

            // Refreshing runs after every selection flag is set, so each pane redraws with its
            // final state.
            foreach (NodeViewer nodeDisplay in NwViewerList.Children)
            {
                nodeDisplay.RefreshViewer();
            }
        }

        private void NodeDisplay_NodeSelected(object? sender, NodeSelectionEventArgs e)
        {
            
            // In drill-down mode, the handler opens a pane for the clicked topic, selects it and
            // then forwards the click. Otherwise the click is only forwarded.
            if (IsInSelectionMode)
            {
                try
                {
                    foreach (NodeViewer nodeDisplay in NwViewerList.Children)
                    {
                        nodeDisplay.SetSelection(false);
                    }
                }
                catch (Exception e3)
                {
                    Debug.WriteLine(e3.Message);
                }


                // Unlike NewPane, this pane's InitViewer is not called. It receives the data row
                // and draws directly through DisplayItems.
                var nodeViewer = new NodeViewer();
                try
                {
                    nodeViewer.NwEngine = NwEngine;
                    nodeViewer.DbMapping = DbMapping;
                    nodeViewer.data = data;
                    nodeViewer.ModelName = ModelName;
                    nodeViewer.NodeViewerId = ++lastViewerId;
                    // The suffix is the sum of the current millisecond and second; for example,
                    // 345 ms at second 12 gives "dgControl357".
                    nodeViewer.dgControl.Name = "dgControl" + Convert.ToString(DateTime.Now.Millisecond + DateTime.Now.Second);


                    nodeViewer.StartNodeName = e.Name;
                    nodeViewer.NodeViewerName = e.Name;
                    nodeViewer.NodeTitle.Content = e.Name;
                    nodeViewer.NodeTitle.Tag = nodeViewer.NodeViewerId.ToString();
                    // A topic with nothing to draw gets no pane. The click is forwarded and the
                    // handler returns, leaving every pane deselected.
                    if (!nodeViewer.DisplayItems(e.Name, false) || nodeViewer.dgControl.Items.Count == 0)
                    {
                        NodeSelected?.Invoke(this, e);
                        return;
                    }
                    // Once a pane has been drilled open, the strip stacks panes vertically;
                    // nothing here sets it back to horizontal.
                    NwViewerList.Orientation = Orientation.Vertical;
                    // Drill-down panes use the id-based pane handler and the same click handler,
                    // so clicks inside them can open further panes.
                    nodeViewer.NodePaneSelected += NodeViewer_NodePaneSelected;
                    nodeViewer.CloseClick += NodeViewer1_CloseClick;
                    nodeViewer.NodeSelected += NodeDisplay_NodeSelected;
                    nodeViewer.Name = "infoViewer" + Convert.ToString(DateTime.Now.Millisecond + DateTime.Now.Second);
                    NwViewerList.Children.Add(nodeViewer);

                    Dispatcher.Invoke(() =>
                    {

                    }, System.Windows.Threading.DispatcherPriority.Render);


                    NwViewerList.InvalidateVisual();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }

                // If the add succeeded, the last child is the new pane. If the try failed before
                // adding, it is the previously last pane, which is then laid out and selected
                // instead.
                NodeViewer lastAdded = NwViewerList.Children[NwViewerList.Children.Count - 1] as NodeViewer;

                if (lastAdded != null && lastAdded.dgControl.Items.Count > 0)
                {
                    // Lets pending layout run, so the tree layout and the fit use the pane's
                    // arranged size.
                    Dispatcher.Invoke(() =>
                    {

                    }, System.Windows.Threading.DispatcherPriority.Render);
                    lastAdded.dgControl.ApplyTreeLayout(null, null);
                    lastAdded.dgControl.FitToPage();
                    lastAdded.dgControl.InvalidateVisual();
                }
                try
                {
                    ((NodeViewer)NwViewerList.Children[NwViewerList.Children.Count - 1]).SetSelection(true);
                }
                catch (Exception e2)
                {
                    Debug.WriteLine(e2.Message);
                }


                foreach (NodeViewer nodeDisplay in NwViewerList.Children)
                {
                    nodeDisplay.RefreshViewer();
                }

                NodeSelected?.Invoke(this, e);
            }

            else
            {
                NodeSelected?.Invoke(this, e);
            }
        }

        private void NodeViewer_NodePaneSelected(object? sender, NodePaneEventArgs e)
        {
            try
            {
                foreach (NodeViewer nodeDisplay in NwViewerList.Children)
                {
                    nodeDisplay.SetSelection(false);
                }
            }
            catch (Exception e3)
            {
                Debug.WriteLine(e3.Message);
            }

            try
            {
                // j counts every child, NodeViewer or not, so it ends as the index of the matching
                // child; for example, ids 1, 3, 5 and e.Id 3 give j = 1. With no match, j equals
                // Count, the indexer throws, the catch logs it and no pane stays selected.
                int j = 0;
                foreach (var i in NwViewerList.Children)
                {
                    if (i is NodeViewer)
                    {
                        NodeViewer nv = (NodeViewer)i;
                        if (nv.NodeViewerId == e.Id)
                        {
                            break;
                        }
                    }
                    j++;
                }


                ((NodeViewer)NwViewerList.Children[j]).SetSelection(true);


            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }


            foreach (NodeViewer nodeDisplay in NwViewerList.Children)
            {
                nodeDisplay.RefreshViewer();
            }
        }

        private void NodeViewer1_CloseClick(object? sender, NodeViewEventArgs e)
        {
            NodeViewer removedItem = new NodeViewer();
            foreach (NodeViewer nodeDisplay in NwViewerList.Children)
            {
                if (nodeDisplay.NodeViewerId == e.Id)
                {
                    removedItem = nodeDisplay;
                    break;
                }
            }
            NwViewerList.Children.Remove(removedItem);
            // Drops the pane's start topic from NodeLoadedList so that AddNode can open it again.
            NodeLoadedList.Remove(removedItem.StartNodeName);
            // If no remaining pane is selected, the last one becomes selected. For example,
            // closing the selected first pane of three selects the third.
            if (NwViewerList.Children.Count > 0 && !NwViewerList.Children.OfType<NodeViewer>().Any(v => v.IsSelected))
            {
                NodeViewer shown = (NodeViewer)NwViewerList.Children[NwViewerList.Children.Count - 1];
                shown.SetSelection(true);
                shown.RefreshViewer();
            }
        }

        /// <summary>
        /// Returns false and changes nothing when the name is already listed. Otherwise it records
        /// the name and appends the pane, without the dispatcher flush that InitViewer and
        /// drill-down do.
        /// </summary>
        public bool AddNode(string nodeName)
        {
            if (NodeLoadedList == null) NodeLoadedList = new List<string>();
            if (!NodeLoadedList.Contains(nodeName))
            {
                NodeLoadedList.Add(nodeName);
                NodeViewer nodeDisplay = NewPane(nodeName);
                nodeDisplay.NodeNameDisplayed = nodeName;

                NwViewerList.Children.Add(nodeDisplay);

                return true;

            }
            else { return false; }
        }

        /// <summary>
        /// Drops the name and then the first pane whose start topic matches. Returning right after
        /// Remove keeps the foreach from continuing over the changed collection. A name that is
        /// listed but has no pane is still dropped, and the result is false.
        /// </summary>
        public bool RemoveNode(string nodeName)
        {
            if (NodeLoadedList != null)
            {
                if (NodeLoadedList.Contains(nodeName))
                {
                    NodeLoadedList.Remove(nodeName);
                    foreach (NodeViewer nodeDisplay in NwViewerList.Children)
                    {
                        if (nodeDisplay.StartNodeName == nodeName)
                        {
                            NwViewerList.Children.Remove(nodeDisplay);
                            return true;
                        }
                    }
                }
            }
            return false;
        }




        /// <summary>
        /// Turns on drill-down, so clicked topics open new panes; SelectionMode_Click turns it off
        /// again so that clicks are only forwarded.
        /// </summary>
        private void DrillDownMode_Click(object sender, RoutedEventArgs e)
        {
            IsInSelectionMode = true;
        }

        private void SelectionMode_Click(object sender, RoutedEventArgs e)
        {
            IsInSelectionMode = false;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {

            // Each pane is sized to the whole control less 20, and its diagram less 80 wide and
            // less 100 high. A 1000 by 700 control gives 980 by 680 panes with 920 by 600
            // diagrams.
            if (e.HeightChanged || e.WidthChanged)
            {


                foreach (var i in NwViewerList.Children)
                {
                    if (i is NodeViewer)
                    {
                        NodeViewer nv = (NodeViewer)i;
                        if (nv != null)
                        {
                            nv.Width = e.NewSize.Width - 20;
                            nv.Height = e.NewSize.Height - 20;
                            nv.dgControl.Width = e.NewSize.Width - 80;
                            nv.dgControl.Height = e.NewSize.Height - 100;
                            // Flushing pending layout first lets the tree layout and FitToPage
                            // work on the new diagram size; empty diagrams skip both.
                            Dispatcher.Invoke(() =>
                            {

                            }, System.Windows.Threading.DispatcherPriority.Render);
                            if (nv.dgControl.Items.Count > 0)
                            {
                                nv.dgControl.ApplyTreeLayout(null, null);
                                Dispatcher.Invoke(() =>
                                {

                                }, System.Windows.Threading.DispatcherPriority.Render);
                                nv.dgControl.FitToPage();
                            }
                        }
                    }
                }
            }
        }
    }
}
