// Stand-in for DevExpress.Xpf.Editors.CheckEditBox: a plain WPF CheckBox.
namespace DevExpress.Xpf.Editors;

public class CheckEditBox : System.Windows.Controls.CheckBox
{
}
