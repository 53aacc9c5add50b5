// Stand-in for DevExpress.Xpf.Ribbon.RibbonPageGroup: a WPF GroupBox headed by its caption, showing its bar items side by side.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DevExpress.Xpf.Ribbon;

[ContentProperty(nameof(Items))]
public class RibbonPageGroup : GroupBox
{
    public RibbonPageGroup()
    {
        Content = RibbonRow.Of(Items);
    }

    public ObservableCollection<object> Items { get; } = [];

    public object Caption
    {
        get => Header;
        set => Header = value;
    }
}
