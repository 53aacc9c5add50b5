// Stand-in for the DevExpress TreeViewNodeMenuEventArgs: the node whose context menu is about to show.
using DevExpress.Xpf.Grid;

namespace DevExpress.Xpf.Grid.TreeList;

public class TreeViewNodeMenuEventArgs : System.EventArgs
{
    public TreeListNode Node { get; set; }
}
