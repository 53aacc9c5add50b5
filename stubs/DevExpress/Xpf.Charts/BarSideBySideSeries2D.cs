// Stand-in for DevExpress.Xpf.Charts.BarSideBySideSeries2D, SeriesPoint and SeriesPointCollection: a named series of bars,
// given as points or as the rows of a data source (one bar per distinct ArgumentDataMember value, as high as its row count).
using System.Collections.Generic;
using System.Linq;
using DevExpress.Data;

namespace DevExpress.Xpf.Charts;

public class BarSideBySideSeries2D
{
    public string DisplayName { get; set; }

    public object DataSource { get; set; }

    public string ArgumentDataMember { get; set; }

    public SeriesPointCollection Points { get; } = [];

    internal object ChartDataSource { get; set; }

    internal IEnumerable<SeriesPoint> EffectivePoints()
    {
        var source = DataSource ?? ChartDataSource;
        if (Points.Count > 0 || source == null || ArgumentDataMember == null) return Points;
        return ChartData.Rows(source)
            .GroupBy(row => System.Convert.ToString(DataRows.Field(row, ArgumentDataMember)))
            .Select(g => new SeriesPoint(g.Key, g.Count()));
    }
}

public class SeriesPoint
{
    public SeriesPoint(string argument, double value)
    {
        Argument = argument;
        Value = value;
    }

    internal string Argument { get; }

    internal double Value { get; }
}

public class SeriesPointCollection : List<SeriesPoint>
{
}
