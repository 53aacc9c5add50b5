/*
 * Main window for one model. On load it builds a single NetWeaverEngine from ModelName and shares
 * it with an EmdsNwViewer that starts with one pane per goal. The other tabs list the goal
 * outline, the goals, the calculated topics and the data topics with their mapped fields and
 * values. Bar items switch tabs, toggle the selected goal's ignore flags and open a goal's
 * network. The flag toggles redraw every pane through UpdateViewer.
 */
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core;
using System.Data;
using System.Linq;
using System.Windows.Threading;
using NetWeaver2.Engine;


namespace NetWeaverNodeDisplay
{
    /// <summary>
    /// Interaction logic for NetWeaverViewer.xaml
    /// </summary>
    public partial class NetWeaverViewer : Window
    {
        public string ModelName { get; set; }
        public DataTable DbMapping { get; set; }
        private NetWeaverEngine NwEngine;
        private EmdsNwViewer NwViewer;
        public NetWeaverViewer()
        {
            InitializeComponent();

        }

        // Fills the tabs from the knowledge base ModelName names: the goals' networks, the outline, goals, calculated and data topics.
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            NwEngine = new NetWeaverEngine(ModelName);
            DKnowledgeBase kb = NwEngine.KB;
            var goals = Enumerable.Range(0, kb.GoalCount()).Select(i => kb.GetGoal(i).GetName()).ToList();

            // NodeLoadedList gets a copy of the goal names, so panes added or closed later do not
            // change the list shown in GoalsList.
            NwViewer = new EmdsNwViewer { NwEngine = NwEngine, ModelName = ModelName, DbMapping = DbMapping, NodeLoadedList = goals.ToList() };
            NwViewer.InitViewer();
            DefaultPanel.Children.Add(NwViewer);

            for (int i = 0; i < kb.GoalCount(); i++)
                KnowledgeBaseTree.Items.Add(OutlineItem(kb.GetGoal(i)));
            GoalsList.ItemsSource = goals;
            CalcNodePanel.ItemsSource = Enumerable.Range(0, kb.CalcCount()).Select(i => kb.GetCalc(i).GetName()).ToList();
            // Each data topic becomes a row with its name, its mapped database field (null when
            // there is no mapping) and its current value as text (null when it has no value).
            VariablePanel.ItemsSource = Enumerable.Range(0, kb.VarCount()).Select(i => kb.GetVar(i)).Select(v => new
            {
                Topic = v.GetName(),
                Field = DbMapping == null ? null : NodeViewer.LookupDBField(DbMapping, v.GetName()),
                Value = v.GetValue()?.AsString()
            }).ToList();
        }

        // A topic with the topics its network rests on directly, each with its own.
        private TreeViewItem OutlineItem(DBossNode topic)
        {
            TreeViewItem item = new TreeViewItem { Header = topic.GetName() };
            DBossNodeList antecedents = new DBossNodeList();
            // Each antecedent is expanded in turn, so a topic reached from several goals appears
            // under each of them.
            topic.CollectAntecedents(antecedents, 1, true);
            foreach (DBossNode antecedent in antecedents)
                item.Items.Add(OutlineItem(antecedent));
            return item;
        }

        private DBossNode? SelectedGoal()
        {
            // Null when nothing is selected; otherwise the knowledge base object of that name.
            return GoalsList.SelectedItem is string name ? NwEngine.KB.GetNamedObject(name) : null;
        }

        // Shows a topic's network in the Default tab, adding its pane when the strip has none.
        private void ShowNetwork(string topicName)
        {
            // AddNode refuses a name that is already loaded, so an open pane is reused rather than
            // duplicated.
            NwViewer.AddNode(topicName);
            MainTab.SelectedItem = DefaultView;
            NodeViewer? pane = NwViewer.NwViewerList.Children.OfType<NodeViewer>().LastOrDefault(v => v.StartNodeName == topicName);
            // Scrolling is queued at Loaded priority so that it runs after the tab switch and the
            // new pane have been laid out. If no pane starts from the topic, nothing scrolls.
            Dispatcher.InvokeAsync(() => pane?.BringIntoView(), DispatcherPriority.Loaded);
        }

        private void DefaultGraphView_ItemClick(object sender, ItemClickEventArgs e)
        {
            MainTab.SelectedItem = DefaultView;
        }

        private void OutlineView_ItemClick(object sender, ItemClickEventArgs e)
        {
            MainTab.SelectedItem = OutlineView;
        }

        private void DependencyNetworks_ItemClick(object sender, ItemClickEventArgs e)
        {
            MainTab.SelectedItem = GoalView;
        }

        private void CalculationNodes_ItemClick(object sender, ItemClickEventArgs e)
        {
            MainTab.SelectedItem = CalcNodesView;
        }

        private void DataAssignments_ItemClick(object sender, ItemClickEventArgs e)
        {
            MainTab.SelectedItem = VariablesView;
        }

        private void DocumentViewer_ItemClick(object sender, ItemClickEventArgs e)
        {
            MainTab.SelectedItem = DocumentsView;
        }

        private void SetConditionalFlag_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (SelectedGoal() is not DBossNode goal) return;
            // Flips the goal's flag, keeps the bar item's check mark in step and redraws every
            // pane with the changed flag.
            goal.ConditionalIgnore = !goal.ConditionalIgnore;
            SetConditionalFlag.IsChecked = goal.ConditionalIgnore;
            NwViewer.UpdateViewer();
        }

        private void SetIgnoreFlag_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (SelectedGoal() is not DBossNode goal) return;
            // Works like the conditional toggle, but for the persistent flag.
            goal.PersistentIgnore = !goal.PersistentIgnore;
            SetIgnoreFlag.IsChecked = goal.PersistentIgnore;
            NwViewer.UpdateViewer();
        }

        private void ViewDependencyOverview_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (GoalsList.SelectedItem is string goal) ShowNetwork(goal);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext must be the topic name string; any other value makes the
            // cast throw.
            ShowNetwork((string)((Button)sender).DataContext);
        }
    }
}
