// Stand-in for DevExpress.Xpf.Bars.BarItemSeparator: a WPF Separator.
namespace DevExpress.Xpf.Bars;

public class BarItemSeparator : System.Windows.Controls.Separator
{
}
