// Stand-in for DevExpress.Xpf.Editors.ListBoxEdit: a WPF ListBox; with CheckedListBoxEditStyleSettings each item carries a check box that selects it,
// showing the item's DisplayMember (set before the style settings, as XAML sets attributes before property elements).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DevExpress.Xpf.Editors;

public class ListBoxEdit : ListBox
{
    private CheckedListBoxEditStyleSettings _styleSettings;

    public string DisplayMember { get; set; }

    public CheckedListBoxEditStyleSettings StyleSettings
    {
        get => _styleSettings;
        set
        {
            _styleSettings = value;
            SelectionMode = SelectionMode.Multiple;
            var check = new FrameworkElementFactory(typeof(CheckBox));
            check.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(ListBoxItem.IsSelected))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1)
            });
            // DisplayMember counts only here, unlike DevExpress, which shows it whatever the
            // style.
            check.SetBinding(ContentControl.ContentProperty, string.IsNullOrEmpty(DisplayMember) ? new Binding() : new Binding(DisplayMember));
            ItemTemplate = new DataTemplate { VisualTree = check };
        }
    }
}

public class CheckedListBoxEditStyleSettings
{
}
