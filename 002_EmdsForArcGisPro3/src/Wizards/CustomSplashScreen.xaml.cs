using System.Windows;

namespace EmdsForArcGisPro3.Wizards
{
    /// <summary>
    /// Interaction logic for CustomSplashScreen.xaml; its DataContext is the splash screen manager's view model.
    /// </summary>
    public partial class CustomSplashScreen : Window
    {
        public CustomSplashScreen()
        {
            InitializeComponent();
        }
    }
}
