// Stand-in for DevExpress.Xpf.Grid.TreeViewControl: a WPF TreeView built from a flat ItemsSource whose rows name their parent
// (KeyFieldName/ParentFieldName), showing DisplayMember and the image NodeImageSelector picks, raising ShowNodeMenu before its context menu opens.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DevExpress.Data;
using DevExpress.Xpf.Grid.TreeList;

namespace DevExpress.Xpf.Grid;

public enum TreeDerivationMode { Selfreference, HierarchicalDataTemplate, ChildNodesSelector }

public delegate void TreeViewNodeMenuEventHandler(object sender, TreeViewNodeMenuEventArgs e);

public class TreeViewControl : TreeView
{
    private object _itemsSource;

    public string KeyFieldName { get; set; }

    public string ParentFieldName { get; set; }

    /// <summary>
    /// TreeDerivationMode is stored but never read in this stub, so rows are always linked through
    /// KeyFieldName and ParentFieldName; DevExpress also builds the tree from a hierarchical data
    /// template or a child-nodes selector when this mode asks for it.
    /// </summary>
    public TreeDerivationMode TreeDerivationMode { get; set; }

    public string DisplayMember { get; set; }

    public TreeListNodeImageSelector NodeImageSelector { get; set; }

    public List<TreeListNode> Nodes { get; } = [];

    public event TreeViewNodeMenuEventHandler ShowNodeMenu;

    public new object ItemsSource
    {
        get => _itemsSource;
        set
        {
            _itemsSource = value;
            RefreshData();
        }
    }

    public new object SelectedItem
    {
        get => (base.SelectedItem as TreeViewItem)?.Tag is TreeListNode node ? node.Content : null;
        set
        {
            TreeViewItem item = AllItems(Items).FirstOrDefault(x => ((TreeListNode)x.Tag).Content == value);
            if (item != null) item.IsSelected = true;
        }
    }

    public void RefreshData()
    {
        List<object> rows = (_itemsSource as IEnumerable)?.Cast<object>().ToList() ?? [];
        Dictionary<object, TreeListNode> byKey = new();
        List<TreeListNode> all = [];
        foreach (object row in rows)
        {
            TreeListNode node = new() { Content = row };
            all.Add(node);
            object key = Value(row, KeyFieldName);
            if (key != null) byKey[key] = node;
        }
        Nodes.Clear();
        foreach (TreeListNode node in all)
        {
            object parent = Value(node.Content, ParentFieldName);
            if (parent != null && byKey.TryGetValue(parent, out TreeListNode parentNode) && parentNode != node)
                parentNode.Nodes.Add(node);
            else
                Nodes.Add(node);
        }
        Items.Clear();
        foreach (TreeListNode node in Nodes)
            Items.Add(MakeItem(node, 0));
    }

    public void ExpandAllNodes() => SetExpanded(Nodes, true);

    public void CollapseAllNodes() => SetExpanded(Nodes, false);

    protected override void OnContextMenuOpening(ContextMenuEventArgs e)
    {
        DependencyObject source = e.OriginalSource as DependencyObject;
        while (source != null && source is not TreeViewItem)
            source = VisualTreeHelper.GetParent(source);
        if (source is TreeViewItem clicked)
            clicked.IsSelected = true;
        if (base.SelectedItem is TreeViewItem { Tag: TreeListNode node })
            ShowNodeMenu?.Invoke(this, new TreeViewNodeMenuEventArgs { Node = node });
        else
            e.Handled = true;
        base.OnContextMenuOpening(e);
    }

    private void SetExpanded(IEnumerable<TreeListNode> nodes, bool expanded)
    {
        foreach (TreeListNode node in nodes)
        {
            node.IsExpanded = expanded;
            SetExpanded(node.Nodes, expanded);
        }
    }

    private static IEnumerable<TreeViewItem> AllItems(ItemCollection items)
    {
        foreach (TreeViewItem item in items.OfType<TreeViewItem>())
        {
            yield return item;
            foreach (TreeViewItem child in AllItems(item.Items))
                yield return child;
        }
    }

    private TreeViewItem MakeItem(TreeListNode node, int level)
    {
        StackPanel header = new() { Orientation = Orientation.Horizontal };
        ImageSource image = NodeImageSelector?.Select(new TreeListRowData { Level = level, Row = node.Content });
        if (image != null)
            header.Children.Add(new Image { Source = image, Width = 16, Margin = new Thickness(0, 0, 4, 0) });
        header.Children.Add(new TextBlock { Text = System.Convert.ToString(Value(node.Content, DisplayMember) ?? node.Content) });
        TreeViewItem item = new() { Header = header, Tag = node, IsExpanded = node.IsExpanded };
        node.ExpandedChanged = expanded => item.IsExpanded = expanded;
        item.Expanded += (s, e) => { if (e.OriginalSource == item) node.IsExpanded = true; };
        item.Collapsed += (s, e) => { if (e.OriginalSource == item) node.IsExpanded = false; };
        foreach (TreeListNode child in node.Nodes)
            item.Items.Add(MakeItem(child, level + 1));
        return item;
    }

    private static object Value(object row, string property) =>
        string.IsNullOrEmpty(property) ? null : DataRows.Field(row, property);
}
