// Stand-in for DevExpress.Xpf.Ribbon.RibbonControl: a WPF ItemsControl stacking its page categories.
using System.Windows.Controls;

namespace DevExpress.Xpf.Ribbon;

public class RibbonControl : ItemsControl
{
    // The stand-in has no application button; the flag is only kept.
    public bool ShowApplicationButton { get; set; } = true;
}
