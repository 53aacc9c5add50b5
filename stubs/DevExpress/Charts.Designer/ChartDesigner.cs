// Stand-in for DevExpress.Charts.Designer.ChartDesigner: a window that adds a bar series to a chart from two fields of its data source.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Data;
using DevExpress.Xpf.Charts;

namespace DevExpress.Charts.Designer;

/// <summary>
/// Show opens a non-modal window with two combo boxes listing the data source's fields. Each click
/// of Add series, once both fields are chosen, adds a bar series of every row's argument and value.
/// It creates an XY diagram if the chart has none.
/// </summary>
public class ChartDesigner
{
    private readonly ChartControl _chart;

    public ChartDesigner(ChartControl chart)
    {
        _chart = chart;
    }

    public void Show(Window owner)
    {
        var fields = _chart.DataSource == null ? [] : ChartData.Fields(_chart.DataSource).ToList();
        var argument = new ComboBox { ItemsSource = fields, Margin = new Thickness(4) };
        var value = new ComboBox { ItemsSource = fields, Margin = new Thickness(4) };
        var add = new Button { Content = "Add series", Margin = new Thickness(4) };
        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock { Text = "Argument field" });
        panel.Children.Add(argument);
        panel.Children.Add(new TextBlock { Text = "Value field" });
        panel.Children.Add(value);
        panel.Children.Add(add);
        var window = new Window { Title = "Chart Designer", Owner = owner, Content = panel, SizeToContent = SizeToContent.WidthAndHeight };
        add.Click += (s, e) =>
        {
            if (argument.SelectedItem is not string argumentField || value.SelectedItem is not string valueField) return;
            var series = new BarSideBySideSeries2D { DisplayName = valueField };
            foreach (var row in ChartData.Rows(_chart.DataSource))
                series.Points.Add(new SeriesPoint(Convert.ToString(DataRows.Field(row, argumentField)), Convert.ToDouble(DataRows.Field(row, valueField))));
            _chart.Diagram ??= new XYDiagram2D();
            _chart.Diagram.Series.Add(series);
        };
        window.Show();
    }
}
