// Stand-in for DevExpress.Xpf.Core.SvgImageSourceExtension: an SVG file as a WPF ImageSource.
using System;
using System.Windows;
using System.Windows.Markup;
using DevExpress.Xpf.Core.Native;

namespace DevExpress.Xpf.Core;

public class SvgImageSourceExtension : MarkupExtension
{
    public Uri Uri { get; set; }

    public Size Size { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        return WpfSvgRenderer.CreateImageSource(Uri, null, Size);
    }
}
