// Stand-in for DevExpress.Xpf.Accordion.AccordionControl: a WPF ListBox of AccordionItems that reports the selected item.
using System;
using System.Windows.Controls;

namespace DevExpress.Xpf.Accordion;

public class AccordionControl : ListBox
{
    public event EventHandler<AccordionSelectedItemChangedEventArgs> SelectedItemChanged;

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        SelectedItemChanged?.Invoke(this, new AccordionSelectedItemChangedEventArgs());
    }
}

public class AccordionSelectedItemChangedEventArgs : EventArgs
{
}
