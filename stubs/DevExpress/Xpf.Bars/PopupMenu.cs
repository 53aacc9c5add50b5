// Stand-in for DevExpress.Xpf.Bars.PopupMenu: a WPF ContextMenu of bar items that closes when one is clicked.
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DevExpress.Xpf.Bars;

public class PopupMenu : ContextMenu
{
    public PopupMenu()
    {
        AddHandler(ButtonBase.ClickEvent, new System.Windows.RoutedEventHandler((s, e) => IsOpen = false));
    }
}
