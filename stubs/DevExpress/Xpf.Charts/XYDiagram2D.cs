// Stand-in for DevExpress.Xpf.Charts.XYDiagram2D: draws its bar series side by side, one group per argument, with a zero line and a legend.
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace DevExpress.Xpf.Charts;

[ContentProperty(nameof(Series))]
public class XYDiagram2D : FrameworkElement
{
    private static readonly Brush[] Palette = [Brushes.SteelBlue, Brushes.IndianRed, Brushes.SeaGreen, Brushes.DarkOrange, Brushes.MediumPurple, Brushes.Goldenrod];

    public XYDiagram2D()
    {
        Series.CollectionChanged += (s, e) => InvalidateVisual();
    }

    public ObservableCollection<BarSideBySideSeries2D> Series { get; } = [];

    /// <summary>
    /// Only side-by-side bars are drawn here, in a fixed six-colour palette, with one row of
    /// argument labels and a legend strip along the top. The DevExpress diagram also takes other
    /// series kinds and styles its axes, gridlines and legend by its theme.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        const double left = 50, top = 24, bottom = 24, right = 10;
        var plot = new Rect(left, top, Math.Max(0, ActualWidth - left - right), Math.Max(0, ActualHeight - top - bottom));
        var points = Series.Select(s => s.EffectivePoints().ToList()).ToList();
        var arguments = points.SelectMany(p => p).Select(p => p.Argument).Distinct().ToList();
        if (arguments.Count == 0 || plot.Width == 0 || plot.Height == 0) return;

        var max = Math.Max(0, points.SelectMany(p => p).Max(p => p.Value));
        var min = Math.Min(0, points.SelectMany(p => p).Min(p => p.Value));
        if (max == min) max = min + 1;
        double Y(double v) => plot.Bottom - (v - min) / (max - min) * plot.Height;
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        FormattedText Text(string s) => new(s ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Brushes.Black, pixelsPerDip);

        var axis = new Pen(Brushes.Gray, 1);
        dc.DrawLine(axis, new Point(plot.Left, plot.Top), new Point(plot.Left, plot.Bottom));
        dc.DrawLine(axis, new Point(plot.Left, Y(0)), new Point(plot.Right, Y(0)));
        dc.DrawText(Text(max.ToString("G4", CultureInfo.CurrentCulture)), new Point(2, plot.Top - 6));
        dc.DrawText(Text(min.ToString("G4", CultureInfo.CurrentCulture)), new Point(2, plot.Bottom - 6));

        var group = plot.Width / arguments.Count;
        var bar = group * 0.8 / Series.Count;
        for (var s = 0; s < Series.Count; s++)
        {
            var brush = Palette[s % Palette.Length];
            foreach (var point in points[s])
            {
                var x = plot.Left + arguments.IndexOf(point.Argument) * group + group * 0.1 + s * bar;
                dc.DrawRectangle(brush, null, new Rect(new Point(x, Y(0)), new Point(x + bar, Y(point.Value))));
            }
            var legend = Text(Series[s].DisplayName);
            var legendX = plot.Right - (Series.Count - s) * plot.Width / Math.Max(Series.Count, 1) + 14;
            dc.DrawRectangle(brush, null, new Rect(legendX - 12, 6, 10, 10));
            dc.DrawText(legend, new Point(legendX, 4));
        }
        for (var a = 0; a < arguments.Count; a++)
        {
            var label = Text(arguments[a]);
            label.MaxTextWidth = Math.Max(1, group);
            label.MaxLineCount = 1;
            label.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(label, new Point(plot.Left + a * group, plot.Bottom + 4));
        }
    }
}
