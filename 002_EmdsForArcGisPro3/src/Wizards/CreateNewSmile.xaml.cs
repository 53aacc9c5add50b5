using System.Windows;
using System.Windows.Controls;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Threading.Tasks;
using NetTopologySuite.Geometries;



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
