// Stand-in for DevExpress.Xpf.Core.DXTabControl: a WPF TabControl.
using System.Windows.Controls;

namespace DevExpress.Xpf.Core;

public class DXTabControl : TabControl
{
    public void SelectPrev()
    {
        if (SelectedIndex > 0) SelectedIndex--;
    }

    public void SelectTabItem(DXTabItem item)
    {
        SelectedItem = item;
    }
}
