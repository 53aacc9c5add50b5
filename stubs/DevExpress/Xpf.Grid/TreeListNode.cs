// Stand-in for DevExpress.Xpf.Grid.TreeListNode: a node of a tree list, holding its row object and its child nodes.
using System.Collections.Generic;

namespace DevExpress.Xpf.Grid;

public class TreeListNode
{
    public object Content { get; set; }

    public List<TreeListNode> Nodes { get; } = [];
}
