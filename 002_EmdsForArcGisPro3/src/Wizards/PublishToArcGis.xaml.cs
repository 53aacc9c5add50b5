using System.Windows;

namespace EmdsForArcGisPro3.Wizards
{
    /// <summary>
    /// Interaction logic for PublishToArcGis.xaml
    /// </summary>
    public partial class PublishToArcGis : System.Windows.Window
    {
        public PublishToArcGis()
        {
            // Builds the window from its XAML; named controls stay null until this returns.
            InitializeComponent();
        }
    }
}
