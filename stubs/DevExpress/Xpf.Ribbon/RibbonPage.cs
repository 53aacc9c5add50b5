// Stand-in for DevExpress.Xpf.Ribbon.RibbonPage: a WPF TabItem headed by its caption, showing its groups side by side.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DevExpress.Xpf.Ribbon;

[ContentProperty(nameof(Groups))]
public class RibbonPage : TabItem
{
    public RibbonPage()
    {
        Content = RibbonRow.Of(Groups);
    }

    public ObservableCollection<RibbonPageGroup> Groups { get; } = [];

    public object Caption
    {
        get => Header;
        set => Header = value;
    }
}
