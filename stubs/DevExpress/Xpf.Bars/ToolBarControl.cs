// Stand-in for DevExpress.Xpf.Bars.ToolBarControl: a WPF ToolBar.
using System.Windows.Controls;

namespace DevExpress.Xpf.Bars;

public class ToolBarControl : ToolBar
{
    // The stand-in has no customization menu; the flag is only kept.
    public bool AllowCustomizationMenu { get; set; } = true;

    // Without the drag widget (the grip) the toolbar is locked in place.
    public bool ShowDragWidget
    {
        get => !ToolBarTray.GetIsLocked(this);
        set => ToolBarTray.SetIsLocked(this, !value);
    }
}
