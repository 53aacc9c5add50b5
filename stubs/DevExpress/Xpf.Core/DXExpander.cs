// Stand-in for DevExpress.Xpf.Core.DXExpander: a ContentControl that shows its content only while expanded.
using System.Windows;
using System.Windows.Controls;

namespace DevExpress.Xpf.Core;

public enum HorizontalExpandMode { None, FromRightToLeft }

public enum VerticalExpandMode { None }

public class DXExpander : ContentControl
{
    public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
        nameof(IsExpanded), typeof(bool), typeof(DXExpander), new PropertyMetadata(true, (d, e) => ((DXExpander)d).Apply()));

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public HorizontalExpandMode HorizontalExpand { get; set; }

    public VerticalExpandMode VerticalExpand { get; set; }

    // Collapsing shrinks the width when the expander opens sideways, otherwise it hides the whole control.
    private void Apply()
    {
        if (HorizontalExpand != HorizontalExpandMode.None)
            MaxWidth = IsExpanded ? double.PositiveInfinity : 0;
        else
            Visibility = IsExpanded ? Visibility.Visible : Visibility.Collapsed;
    }
}
