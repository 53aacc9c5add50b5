// Stand-in for DevExpress.Xpf.Bars.BarCheckItem: a WPF ToggleButton that raises ItemClick.
using System.Windows.Controls.Primitives;

namespace DevExpress.Xpf.Bars;

public class BarCheckItem : ToggleButton
{
    public event ItemClickEventHandler ItemClick;

    protected override void OnClick()
    {
        base.OnClick();
        ItemClick?.Invoke(this, new ItemClickEventArgs());
    }
}
