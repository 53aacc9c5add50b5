using System.Windows;
using System.Windows.Controls;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping;
using EmdsForArcGisPro3.Functions;
using DevExpress.Xpf.LayoutControl;
using EmdsForArcGisPro3.Models;
using DevExpress.XtraReports.UI;
using EmdsForArcGisPro3.Reports;
using NWDModelChangesCheck;

namespace EmdsForArcGisPro3.Wizards
{
    public class DbMapping
    {
        public string ModelFieldName { get; set; }
        public string DatabaseFieldName { get; set; }
        public string DatabaseFieldAliasName { get; set; }
    }
}
