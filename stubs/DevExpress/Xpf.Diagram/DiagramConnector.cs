// Stand-in for DevExpress.Xpf.Diagram.DiagramConnector: a line with an arrow head from one diagram item to another.
using System;
using System.Windows;
using System.Windows.Media;
using DevExpress.Diagram.Core;

namespace DevExpress.Xpf.Diagram;

public class DiagramConnector : DiagramItem
{
    public DiagramItem BeginItem { get; set; }

    public DiagramItem EndItem { get; set; }

    public Brush Stroke { get; set; } = Brushes.Black;

    public double StrokeThickness { get; set; } = 1;

    public DoubleCollection StrokeDashArray { get; set; }

    public ArrowDescription EndArrow { get; set; }

    // Drawn in the coordinates of the diagram panel, from the side of BeginItem facing EndItem to the facing side of EndItem.
    protected override void OnRender(DrawingContext drawingContext)
    {
        // Nothing is drawn unless both ends are shapes, and the line always runs straight between
        // their top or bottom centres; DevExpress connectors can also end at free points and
        // follow other routes.
        if (BeginItem is not DiagramShape begin || EndItem is not DiagramShape end || VisualTreeHelper.GetParent(this) is not DiagramPanel panel) return;
        var from = begin.Bounds;
        var to = end.Bounds;
        var down = to.Top + to.Height / 2 >= from.Top + from.Height / 2;
        var start = panel.Map(new Point(from.Left + from.Width / 2, down ? from.Bottom : from.Top));
        var tip = panel.Map(new Point(to.Left + to.Width / 2, down ? to.Top : to.Bottom));
        var pen = new Pen(Stroke, StrokeThickness);
        if (StrokeDashArray != null) pen.DashStyle = new DashStyle(StrokeDashArray, 0);
        drawingContext.DrawLine(pen, start, tip);
        if (EndArrow == null || start == tip) return;

        var back = start - tip;
        back.Normalize();
        var length = 4 + 2 * StrokeThickness;
        var half = Math.Tan(EndArrow.TipAngle * Math.PI / 360) * length;
        var side = new Vector(-back.Y, back.X);
        var head = new StreamGeometry();
        using (var context = head.Open())
        {
            context.BeginFigure(tip, true, true);
            context.LineTo(tip + back * length + side * half, false, false);
            context.LineTo(tip + back * length - side * half, false, false);
        }
        drawingContext.DrawGeometry(Stroke, null, head);
    }
}
