// Stand-in for DevExpress.Diagram.Core.ShapeDescription, BasicShapes and BasicFlowchartShapes: the outline a diagram shape is drawn with.
using System;
using System.Windows;
using System.Windows.Media;

namespace DevExpress.Diagram.Core;

public class ShapeDescription
{
    internal ShapeDescription(Func<Size, Geometry> outline)
    {
        Outline = outline;
    }

    internal Func<Size, Geometry> Outline { get; }
}

public static class BasicShapes
{
    public static ShapeDescription RoundedRectangle { get; } =
        new(s => new RectangleGeometry(new Rect(s), Math.Min(s.Width, s.Height) * 0.2, Math.Min(s.Width, s.Height) * 0.2));

    public static ShapeDescription Ellipse { get; } = new(s => new EllipseGeometry(new Rect(s)));
}

public static class BasicFlowchartShapes
{
    // A terminator: a rectangle with fully rounded ends.
    public static ShapeDescription StartEnd { get; } =
        new(s => new RectangleGeometry(new Rect(s), Math.Min(s.Width, s.Height) / 2, Math.Min(s.Width, s.Height) / 2));
}
