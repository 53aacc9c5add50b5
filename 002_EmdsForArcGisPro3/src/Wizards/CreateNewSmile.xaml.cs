/*
 * Window whose only code loads its XAML-defined layout.
 */
using System.Windows;



namespace EmdsForArcGisPro3.Wizards
{
    public partial class CreateNewSmile : Window
    {
        public CreateNewSmile()
        {
            InitializeComponent();
        }
    }
}
