// Stand-in for DevExpress.Xpf.Editors.TextEdit: a plain WPF TextBox.
namespace DevExpress.Xpf.Editors;

public class TextEdit : System.Windows.Controls.TextBox
{
}
