// Stand-in for DevExpress.Xpf.Core.ThemedWindow: a plain WPF Window.
namespace DevExpress.Xpf.Core;

public class ThemedWindow : System.Windows.Window
{
}
