/*
 * A WPF window that shows three Word (.docx) documents as plain text in three rich text boxes, and
 * can print itself. Construction only loads the XAML. The boxes are filled when initDocument is
 * called with the three file paths. initDocument reads each file with the Open XML SDK, reduces it
 * to paragraph text, and replaces each box's document with a single paragraph holding that text.
 * Formatting, images and other non-text content of the source files are not carried over.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using DocumentFormat.OpenXml.Packaging;

namespace EmdsForArcGisPro3.InformationForms
{
    public partial class WhatsNew : Window
    {
        public WhatsNew()
        {
            InitializeComponent();
        }

        public void initDocument(string whatsnewdoc, string historydoc, string projectplandoc)
        {
            // All three files are read before any box is changed, so an exception from an
            // unreadable file leaves every box as it was.
            string whatsnewText = ReadDocxContent(whatsnewdoc);
            string historyText = ReadDocxContent(historydoc);
            string changesText = ReadDocxContent(projectplandoc);

            // Clear any contents in the RichTextBox
            WhatsNewRichTextBox.Document.Blocks.Clear();

            // Create a new FlowDocument
            WhatsNewRichTextBox.Document = new FlowDocument();

            // Add a new paragraph
            WhatsNewRichTextBox.Document.Blocks.Add(new Paragraph(new Run(whatsnewText)));

            // Clear any contents in the RichTextBox
            HistoryRichTextbox.Document.Blocks.Clear();

            // Create a new FlowDocument
            HistoryRichTextbox.Document = new FlowDocument();

            // Add a new paragraph
            HistoryRichTextbox.Document.Blocks.Add(new Paragraph(new Run(historyText)));

            // Clear any contents in the RichTextBox
            ChangesRichTextBox.Document.Blocks.Clear();

            // Create a new FlowDocument
            ChangesRichTextBox.Document = new FlowDocument();

            // Add a new paragraph
            ChangesRichTextBox.Document.Blocks.Add(new Paragraph(new Run(changesText)));
        }

        /// <summary>
        /// Opens the package read-only (second argument false) and joins the InnerText of every
        /// Wordprocessing paragraph, including those inside tables, with line breaks. For
        /// paragraphs "A" and "B" the result is "A", a newline, then "B". The Paragraph type is
        /// fully qualified because System.Windows.Documents also defines Paragraph.
        /// </summary>
        public string ReadDocxContent(string filePath)
        {
            using (WordprocessingDocument wordDoc = WordprocessingDocument.Open(filePath, false))
            {
                // Access the document's Body
                var body = wordDoc.MainDocumentPart.Document.Body;

                // Return all text in the document, one paragraph per line
                return string.Join(Environment.NewLine,
                    body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText));
            }
        }

        private void PrintButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                PrintDialog printDialog = new PrintDialog();
                if (printDialog.ShowDialog() == true)
                {
                    // PrintVisual prints this window as it is rendered on screen, so document text
                    // scrolled out of view in a box is not printed.
                    printDialog.PrintVisual(this, "What's New Document");
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error printing: {ex.Message}");
                MessageBox.Show($"Error printing document: {ex.Message}", "Print Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SubmitNewItems_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageBox.Show("Submit functionality would be implemented here.", "Submit", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error submitting: {ex.Message}");
                MessageBox.Show($"Error submitting: {ex.Message}", "Submit Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
