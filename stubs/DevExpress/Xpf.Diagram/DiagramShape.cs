// Stand-in for DevExpress.Xpf.Diagram.DiagramShape: content at a diagram position, drawn inside its outline filled with its Background.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DevExpress.Diagram.Core;

namespace DevExpress.Xpf.Diagram;

public class DiagramShape : DiagramItem
{
    public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(
        nameof(Position), typeof(Point), typeof(DiagramShape),
        new FrameworkPropertyMetadata(default(Point), FrameworkPropertyMetadataOptions.AffectsParentArrange));

    public static readonly DependencyProperty ShapeProperty = DependencyProperty.Register(
        nameof(Shape), typeof(ShapeDescription), typeof(DiagramShape),
        new FrameworkPropertyMetadata(BasicShapes.RoundedRectangle, FrameworkPropertyMetadataOptions.AffectsRender));

    public DiagramShape()
    {
        HorizontalContentAlignment = HorizontalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Center;
        TextBlock.SetTextAlignment(this, TextAlignment.Center);
    }

    public Point Position
    {
        get => (Point)GetValue(PositionProperty);
        set => SetValue(PositionProperty, value);
    }

    public ShapeDescription Shape
    {
        get => (ShapeDescription)GetValue(ShapeProperty);
        set => SetValue(ShapeProperty, value);
    }

    internal Rect Bounds => new(Position, new Size(double.IsNaN(Width) ? ActualWidth : Width, double.IsNaN(Height) ? ActualHeight : Height));

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == BackgroundProperty) InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        drawingContext.DrawGeometry(Background, new Pen(Brushes.Black, 1), Shape.Outline(RenderSize));
    }
}
