using System.Windows;

namespace EmdsForArcGisPro3.InformationForms
{
    /// <summary>
    /// Interaction logic for DisplayCitations.xaml
    /// </summary>
    public partial class DisplayCitations : Window
    {
        /// <summary>
        /// All content and behaviour come from the XAML; this constructor only loads it.
        /// </summary>
        public DisplayCitations()
        {
            InitializeComponent();
        }
    }
}
