using System.Windows;

namespace EmdsForArcGisPro3.Wizards
{
    /// <summary>
    /// Interaction logic for ExportProject.xaml
    /// </summary>
    public partial class ExportProject : System.Windows.Window
    {
        public ExportProject()
        {
            // Builds the window from its XAML; named controls stay null until this returns.
            InitializeComponent();
        }
    }
}
