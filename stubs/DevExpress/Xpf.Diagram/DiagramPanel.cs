// Part of the DevExpress diagram stand-in: the panel of a DiagramControl, placing shapes at their positions under the control's zoom.
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DevExpress.Xpf.Diagram;

internal class DiagramPanel : Panel
{
    private DiagramControl Owner => ItemsControl.GetItemsOwner(this) as DiagramControl;

    internal Point Map(Point point)
    {
        var owner = Owner;
        return owner == null ? point : new Point((point.X - owner.Origin.X) * owner.Zoom, (point.Y - owner.Origin.Y) * owner.Zoom);
    }

    // Like a DevExpress diagram page, the panel takes the room it is given (800 x 600 where unbounded), whatever its items.
    protected override Size MeasureOverride(Size availableSize)
    {
        if (Owner != null) Owner.Panel = this;
        foreach (UIElement child in InternalChildren)
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return new Size(double.IsInfinity(availableSize.Width) ? 800 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 600 : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var zoom = Owner?.Zoom ?? 1;
        foreach (var shape in InternalChildren.OfType<DiagramShape>())
        {
            shape.RenderTransform = new ScaleTransform(zoom, zoom);
            shape.Arrange(new Rect(Map(shape.Position), shape.DesiredSize));
        }
        foreach (var connector in InternalChildren.OfType<DiagramConnector>())
        {
            connector.InvalidateVisual();
            connector.Arrange(new Rect(finalSize));
        }
        return finalSize;
    }
}
