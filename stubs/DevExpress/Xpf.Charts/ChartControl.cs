// Stand-in for DevExpress.Xpf.Charts.ChartControl: a WPF DockPanel with its titles on top and its diagram filling the rest.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DevExpress.Xpf.Charts;

[ContentProperty(nameof(Diagram))]
public class ChartControl : DockPanel
{
    private XYDiagram2D _diagram;

    public ChartControl()
    {
        Titles.CollectionChanged += (s, e) =>
        {
            if (e.Action != NotifyCollectionChangedAction.Add) return;
            foreach (Title title in e.NewItems)
            {
                SetDock(title, Dock.Top);
                Children.Insert(0, title);
            }
        };
    }

    public ObservableCollection<Title> Titles { get; } = [];

    public XYDiagram2D Diagram
    {
        get => _diagram;
        set
        {
            Children.Remove(_diagram);
            _diagram = value;
            Children.Add(value);
        }
    }

    // Rows for the series that have no DataSource of their own.
    public object DataSource { get; set; }

    public void UpdateData()
    {
        if (_diagram == null) return;
        foreach (var series in _diagram.Series)
            series.ChartDataSource = DataSource;
        _diagram.InvalidateVisual();
    }
}
