using System.Windows;

namespace EmdsForArcGisPro3.Wizards
{
    /// <summary>
    /// Interaction logic for CreateNewLPA.xaml
    /// </summary>
    public partial class CreateNewLPA : Window
    {
        public CreateNewLPA()
        {
            // Loads the XAML markup; named controls stay null until this runs.
            InitializeComponent();
        }
    }
}
