// Stand-in for DevExpress.Xpf.RichEdit.RichEditControl: a WPF RichTextBox whose document reads as plain text or as RTF.
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DevExpress.Xpf.RichEdit;

public class RichEditControl : RichTextBox
{
    public string Text => Whole.Text;

    public string RtfText
    {
        get
        {
            using var stream = new MemoryStream();
            Whole.Save(stream, DataFormats.Rtf);
            return Encoding.ASCII.GetString(stream.ToArray());
        }
    }

    private TextRange Whole => new TextRange(Document.ContentStart, Document.ContentEnd);
}
