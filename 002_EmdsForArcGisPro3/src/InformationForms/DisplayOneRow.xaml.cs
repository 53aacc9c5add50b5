/*
 * Shows a DataTable in a window: a caller fills myDt, then calls InitMe to bind its default view
 * to MyRowForm.
 */
using System.Data;
using System.Windows;

namespace EmdsForArcGisPro3.InformationForms
{
    /// <summary>
    /// Interaction logic for DisplayOneRow.xaml
    /// </summary>
    public partial class DisplayOneRow : Window
    {

        public DataTable myDt = new DataTable();

        public DisplayOneRow()
        {
            InitializeComponent();
        }

        public void InitMe()
        {
            MyRowForm.ItemsSource = myDt.DefaultView;
        }
    }
}
