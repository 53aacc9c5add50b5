/*
 * Edits comments in a rich-text window. The caller sets RtfString, shows the window as a dialog,
 * and reads RtfString back after Save returns true.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;

namespace EmdsForArcGisPro3.Wizards
{
    /// <summary>
    /// Interaction logic for CommentsEditor.xaml
    /// </summary>
    public partial class CommentsEditor : Window
    {
        public CommentsEditor()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The getter returns the control's RTF. The setter loads the text as RTF when it begins
        /// with "{\rtf" after leading whitespace, and otherwise as plain text. A null value loads
        /// as an empty document.
        /// </summary>
        public string RtfString
        {
            get => TxtComments.RtfText;
            set
            {
                TextRange document = new TextRange(TxtComments.Document.ContentStart, TxtComments.Document.ContentEnd);
                string text = value ?? string.Empty;
                using (MemoryStream stream = new MemoryStream(Encoding.ASCII.GetBytes(text)))
                    document.Load(stream, text.TrimStart().StartsWith(@"{\rtf") ? DataFormats.Rtf : DataFormats.Text);
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to true lets the caller of ShowDialog tell Save apart from
            // closing the window.
            DialogResult = true;
            Close();
        }
    }
}
