/*
 * Displays a DataTable in a themed window: set tableToShow, then call SetupDialog, which binds
 * that table's default view to MainGrid; assigning a new table later needs another call.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;

namespace EmdsForArcGisPro3.InformationForms
{
    /// <summary>
    /// Interaction logic for FeatureAttributesDialog.xaml
    /// </summary>
    public partial class FeatureAttributesDialog : ThemedWindow
    {
        public DataTable tableToShow { get; set; } = new DataTable();
        public FeatureAttributesDialog()
        {
            InitializeComponent();
        }

        public void SetupDialog()
        {
            MainGrid.ItemsSource = tableToShow.DefaultView;
        }
    }
}
