// Stand-in for DevExpress.Xpf.Core.SimpleButton: a plain WPF Button.
namespace DevExpress.Xpf.Core;

public class SimpleButton : System.Windows.Controls.Button
{
}
