// Stand-in for DevExpress.Diagram.Core.Layout.TreeLayoutSettings: the settings of DiagramControl.ApplyTreeLayout (the stand-in knows only its defaults).
namespace DevExpress.Diagram.Core.Layout;

public class TreeLayoutSettings
{
}
