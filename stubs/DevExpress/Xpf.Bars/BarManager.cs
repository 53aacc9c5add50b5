// Stand-in for DevExpress.Xpf.Bars.BarManager's attached DXContextMenu: the PopupMenu becomes the element's ContextMenu.
using System.Windows;

namespace DevExpress.Xpf.Bars;

/// <summary>
/// Setting DXContextMenu makes the menu a FrameworkElement's ContextMenu; any other object ignores
/// it.
/// </summary>
public class BarManager
{
    public static readonly DependencyProperty DXContextMenuProperty = DependencyProperty.RegisterAttached("DXContextMenu", typeof(PopupMenu), typeof(BarManager),
        new PropertyMetadata(null, (d, e) =>
        {
            if (d is FrameworkElement element) element.ContextMenu = e.NewValue as PopupMenu;
        }));

    public static PopupMenu GetDXContextMenu(DependencyObject element) => (PopupMenu)element.GetValue(DXContextMenuProperty);

    public static void SetDXContextMenu(DependencyObject element, PopupMenu value) => element.SetValue(DXContextMenuProperty, value);
}
