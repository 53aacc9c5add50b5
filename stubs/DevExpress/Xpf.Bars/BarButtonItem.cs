// Stand-in for DevExpress.Xpf.Bars.BarButtonItem: a WPF Button that raises ItemClick and can show a glyph before its content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace DevExpress.Xpf.Bars;

/// <summary>
/// Setting Glyph replaces ContentTemplate with a horizontal panel of a 16-wide image and the bound
/// content, so a template set earlier is lost.
/// </summary>
public class BarButtonItem : Button
{
    private ImageSource _glyph;

    public event ItemClickEventHandler ItemClick;

    public ImageSource Glyph
    {
        get => _glyph;
        set
        {
            _glyph = value;
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetValue(Image.SourceProperty, value);
            image.SetValue(Image.WidthProperty, 16.0);
            panel.AppendChild(image);
            var text = new FrameworkElementFactory(typeof(ContentPresenter));
            text.SetBinding(ContentPresenter.ContentProperty, new Binding());
            panel.AppendChild(text);
            ContentTemplate = new DataTemplate { VisualTree = panel };
        }
    }

    protected override void OnClick()
    {
        base.OnClick();
        ItemClick?.Invoke(this, new ItemClickEventArgs());
    }
}
