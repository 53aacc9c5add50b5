// Stand-in for DevExpress.Xpf.Bars.ItemClickEventArgs and ItemClickEventHandler: the click of a bar item.
using System.Windows;

namespace DevExpress.Xpf.Bars;

public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

public class ItemClickEventArgs : RoutedEventArgs
{
}
