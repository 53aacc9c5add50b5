// Stand-in for DevExpress.Xpf.Diagram.DiagramControl and DiagramSelectionChangedEventArgs: a WPF ItemsControl laying its shapes and
// connectors on a panel; a click selects a shape, and the view can be zoomed to fit or laid out as a tree.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DevExpress.Diagram.Core.Layout;

namespace DevExpress.Xpf.Diagram;

public class DiagramControl : ItemsControl
{
    private List<DiagramItem> _selected = [];

    public DiagramControl()
    {
        ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(DiagramPanel)));
        Background = Brushes.White;
        ClipToBounds = true;
    }

    public event EventHandler<DiagramSelectionChangedEventArgs> SelectionChanged;

    public IEnumerable<DiagramItem> SelectedItems => _selected;

    internal DiagramPanel Panel { get; set; }

    internal double Zoom { get; private set; } = 1;

    internal Point Origin { get; private set; }

    // Zooms so that the given items fill the control, with a small margin.
    public void FitToItems(IEnumerable<DiagramItem> items)
    {
        var bounds = items.OfType<DiagramShape>().Select(s => s.Bounds).Aggregate(Rect.Empty, Rect.Union);
        if (bounds.IsEmpty || ActualWidth <= 20 || ActualHeight <= 20) return;
        const double margin = 10;
        Zoom = Math.Min((ActualWidth - 2 * margin) / Math.Max(bounds.Width, 1), (ActualHeight - 2 * margin) / Math.Max(bounds.Height, 1));
        Origin = new Point(bounds.X - margin / Zoom, bounds.Y - margin / Zoom);
        Panel?.InvalidateMeasure();
    }

    public void FitToPage()
    {
        FitToItems(Items.OfType<DiagramItem>());
    }

    // Places every tree (from each shape that no connector enters) top-down: leaves side by side, each parent centred over its children.
    public void ApplyTreeLayout(TreeLayoutSettings settings, IEnumerable<DiagramItem> items)
    {
        // The settings argument is ignored here, unlike DevExpress, which applies its direction
        // and spacing.
        var shapes = (items ?? Items.OfType<DiagramItem>()).OfType<DiagramShape>().ToList();
        if (shapes.Count == 0) return;
        var links = Items.OfType<DiagramConnector>().Where(c => shapes.Contains(c.BeginItem) && shapes.Contains(c.EndItem)).ToList();
        var columnWidth = shapes.Max(s => s.Bounds.Width) + 20;
        var rowHeight = shapes.Max(s => s.Bounds.Height) + 60;
        var placed = new HashSet<DiagramShape>();
        var nextLeaf = 0.0;

        double Place(DiagramShape shape, int depth)
        {
            placed.Add(shape);
            var columns = links.Where(c => c.BeginItem == shape).Select(c => (DiagramShape)c.EndItem)
                .Where(c => !placed.Contains(c)).Select(c => Place(c, depth + 1)).ToList();
            var column = columns.Count > 0 ? columns.Average() : nextLeaf++;
            shape.Position = new Point(column * columnWidth, depth * rowHeight);
            return column;
        }

        foreach (var root in shapes.Where(s => !links.Any(c => c.EndItem == s)).Concat(shapes))
            if (!placed.Contains(root)) Place(root, 0);
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        // A click selects at most one shape, whereas DevExpress also selects connectors and adds
        // items with Ctrl.
        var hit = e.OriginalSource as DependencyObject;
        while (hit != null && hit is not DiagramShape && hit != this)
            hit = hit is Visual ? VisualTreeHelper.GetParent(hit) : LogicalTreeHelper.GetParent(hit);
        var selected = hit is DiagramShape shape ? new List<DiagramItem> { shape } : [];
        if (selected.SequenceEqual(_selected)) return;
        _selected = selected;
        SelectionChanged?.Invoke(this, new DiagramSelectionChangedEventArgs());
    }
}

public class DiagramSelectionChangedEventArgs : EventArgs
{
}
