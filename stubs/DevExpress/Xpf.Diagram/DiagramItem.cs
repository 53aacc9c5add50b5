// Stand-in for DevExpress.Xpf.Diagram.DiagramItem: an item (shape or connector) of a DiagramControl.
namespace DevExpress.Xpf.Diagram;

public abstract class DiagramItem : System.Windows.Controls.ContentControl
{
}
