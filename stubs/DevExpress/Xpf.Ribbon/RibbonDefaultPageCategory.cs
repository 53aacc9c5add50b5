// Stand-in for DevExpress.Xpf.Ribbon.RibbonDefaultPageCategory: a WPF TabControl with a tab per RibbonPage.
namespace DevExpress.Xpf.Ribbon;

public class RibbonDefaultPageCategory : System.Windows.Controls.TabControl
{
}
