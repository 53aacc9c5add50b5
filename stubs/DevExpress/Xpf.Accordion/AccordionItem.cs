// Stand-in for DevExpress.Xpf.Accordion.AccordionItem: a WPF ListBoxItem showing its header.
using System.Windows.Controls;

namespace DevExpress.Xpf.Accordion;

public class AccordionItem : ListBoxItem
{
    public object Header
    {
        get => Content;
        set => Content = value;
    }
}
