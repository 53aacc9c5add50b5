// Stand-in for DevExpress.Xpf.Core.DXTabItem: a WPF TabItem.
using System.Windows.Controls;

namespace DevExpress.Xpf.Core;

public class DXTabItem : TabItem
{
    // The stand-in tab control has no header menu; the flag is only kept.
    public bool VisibleInHeaderMenu { get; set; } = true;
}
