// Stand-in for DevExpress.Xpf.Editors.ComboBoxEdit: a WPF ComboBox whose edit value is its selected item.
using System.Windows;
using System.Windows.Controls;

namespace DevExpress.Xpf.Editors;

public class ComboBoxEdit : ComboBox
{
    public event RoutedEventHandler SelectedIndexChanged;

    public bool IsTextEditable
    {
        get => IsEditable;
        set => IsEditable = value;
    }

    public object EditValue
    {
        get => SelectedItem;
        set => SelectedItem = value;
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        SelectedIndexChanged?.Invoke(this, e);
    }
}
