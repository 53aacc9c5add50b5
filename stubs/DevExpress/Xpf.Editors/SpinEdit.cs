// Stand-in for DevExpress.Xpf.Editors.SpinEdit: a text editor (no spin buttons) for a number.
namespace DevExpress.Xpf.Editors;

public class SpinEdit : TextEdit
{
}
