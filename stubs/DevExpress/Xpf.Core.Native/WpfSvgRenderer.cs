// Stand-in for DevExpress.Xpf.Core.Native.WpfSvgRenderer: draws the <path>, <rect>, <circle> and <ellipse> elements of an SVG file.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace DevExpress.Xpf.Core.Native;

public static class WpfSvgRenderer
{
    /// <summary>
    /// Strokes, transforms, styles, gradients and any other elements are ignored, and a fill is
    /// read only from each shape itself, not from its groups. The DevExpress renderer draws all of
    /// these.
    /// </summary>
    public static ImageSource CreateImageSource(Uri uri, Uri baseUri, Size? size)
    {
        var file = baseUri != null && !uri.IsAbsoluteUri ? new Uri(baseUri, uri) : uri;
        var drawing = new DrawingGroup();
        foreach (var element in XDocument.Load(file.IsFile ? file.LocalPath : file.ToString()).Descendants())
        {
            var geometry = ToGeometry(element);
            if (geometry == null) continue;
            var fill = (string)element.Attribute("fill") ?? "black";
            var brush = fill == "none" ? null : (Brush)new BrushConverter().ConvertFromString(fill);
            drawing.Children.Add(new GeometryDrawing(brush, null, geometry));
        }
        if (size is Size s && !drawing.Bounds.IsEmpty && drawing.Bounds.Width > 0 && drawing.Bounds.Height > 0)
            drawing.Transform = new ScaleTransform(s.Width / drawing.Bounds.Width, s.Height / drawing.Bounds.Height);
        return new DrawingImage(drawing);
    }

    private static Geometry ToGeometry(XElement e)
    {
        double N(string name) => double.Parse((string)e.Attribute(name) ?? "0", CultureInfo.InvariantCulture);
        return e.Name.LocalName switch
        {
            "path" => Geometry.Parse((string)e.Attribute("d")),
            "rect" => new RectangleGeometry(new Rect(N("x"), N("y"), N("width"), N("height"))),
            "circle" => new EllipseGeometry(new Point(N("cx"), N("cy")), N("r"), N("r")),
            "ellipse" => new EllipseGeometry(new Point(N("cx"), N("cy")), N("rx"), N("ry")),
            _ => null
        };
    }
}
