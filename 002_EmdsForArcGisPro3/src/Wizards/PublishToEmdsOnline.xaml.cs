using System.Windows;

namespace EmdsForArcGisPro3.Wizards
{
    /// <summary>
    /// Interaction logic for PublishToEmdsOnline.xaml
    /// </summary>
    public partial class PublishToEmdsOnline : System.Windows.Window
    {
        public PublishToEmdsOnline()
        {
            // Builds the window from its XAML; named controls stay null until this returns.
            InitializeComponent();
        }
    }
}
