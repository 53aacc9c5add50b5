// Stand-in for DevExpress.Xpf.Grid.TreeListNode: a node of a tree list, holding its row object and its child nodes.
using System.Collections.Generic;

namespace DevExpress.Xpf.Grid;

public class TreeListNode
{
    public object Content { get; set; }

    public List<TreeListNode> Nodes { get; } = [];

    private bool _isExpanded;

    internal System.Action<bool> ExpandedChanged { get; set; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            _isExpanded = value;
            ExpandedChanged?.Invoke(value);
        }
    }

    public void ExpandAll()
    {
        IsExpanded = true;
        foreach (TreeListNode node in Nodes) node.ExpandAll();
    }
}
