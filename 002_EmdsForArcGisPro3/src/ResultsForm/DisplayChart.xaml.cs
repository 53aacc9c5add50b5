using System.Data;
using System.Windows;
using DevExpress.Charts.Designer;
using DevExpress.Xpf.Bars;

namespace EmdsForArcGisPro3.ResultsForm;

/// <summary>
///     Interaction logic for DisplayChart.xaml
/// </summary>
public partial class DisplayChart : Window
{
    /// <summary>
    /// When false, InitCharts leaves the chart unbound.
    /// </summary>
    public bool setup { get; set; } = true;

    /// <summary>
    ///     Table of data you wish to display in a chart
    /// </summary>
    public DataTable dataSet11;

    public DisplayChart()
    {
        InitializeComponent();
    }

    public void InitCharts()
    {
        if (setup)
        {
            ChartControl1.DataSource = dataSet11;
            ChartControl1.UpdateData();
        }
    }

    private void btnChartWizard_ItemClick(object sender, ItemClickEventArgs e)
    {
        
        // The data is bound again here, so the designer gets dataSet11 even when InitCharts
        // skipped binding.
        ChartControl1.DataSource = dataSet11;
        ChartControl1.UpdateData();            
        var designer = new ChartDesigner(ChartControl1);
        designer.Show(this);



    }
}
