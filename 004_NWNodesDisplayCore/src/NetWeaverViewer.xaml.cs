using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core;
using System.Data;


namespace NetWeaverNodeDisplay
{
    /// <summary>
    /// Interaction logic for NetWeaverViewer.xaml
    /// </summary>
    public partial class NetWeaverViewer : Window
    {
        public string ModelName { get; set; }
        public DataTable DbMapping { get; set; }
        public NetWeaverViewer()
        {
            InitializeComponent();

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

        }

        private void SetIgnoreFlag_ItemClick(object sender, ItemClickEventArgs e)
        {

        }

        private void ViewDependencyOverview_ItemClick(object sender, ItemClickEventArgs e)
        {

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
