// Stand-in for DevExpress.Xpf.Charts.Title: a centred WPF ContentControl above the chart.
using System.Windows;

namespace DevExpress.Xpf.Charts;

public class Title : System.Windows.Controls.ContentControl
{
    public Title()
    {
        HorizontalAlignment = HorizontalAlignment.Center;
        FontWeight = FontWeights.Bold;
    }
}
