// Part of the DevExpress ribbon stand-in: a horizontal row of the given elements.
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace DevExpress.Xpf.Ribbon;

internal static class RibbonRow
{
    internal static ItemsControl Of(IEnumerable items)
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        return new ItemsControl { ItemsSource = items, ItemsPanel = new ItemsPanelTemplate(panel) };
    }
}
