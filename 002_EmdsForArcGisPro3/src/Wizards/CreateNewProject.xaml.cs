/*
 * Dialog that collects a new project's name and rich-text comments. The comment button clears the
 * external dataset lists, workspace path, RTF string and raster flag. It then passes the current
 * TxtComments content as RTF to a CommentsEditor, shows that editor modally, and loads the
 * returned RTF back into TxtComments and RtfCommentString. OK requires a non-empty name, builds
 * the project folder path and, if that folder exists, asks whether to delete it recursively before
 * closing with DialogResult true. Cancel closes with DialogResult false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;


namespace EmdsForArcGisPro3.Wizards
{
    public partial class CreateNewProject : ThemedWindow
    {
        public CreateNewProject()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Nothing in this class assigns myProjectForm, ProjectName or IsChecked.
        /// </summary>
        public EmdsMainView myProjectForm { get; set; }
        public string ProjectName { get; set; }
        public bool IsChecked { get; set; } = false;
        public List<Dataset> AllExternalItems;
        public List<string> AllExternalWorkspacePath;
        public string DefaultLocalWorkspacePath;
        public string EmdsProjectsDirectory;
        public bool IsProjectRaster;
        public string RtfCommentString;





        private void btnLaunchCommentEditor_Click(object sender, RoutedEventArgs e)
        {
            var editor = new CommentsEditor();
            try
            {
                editor.Title = "Comments Editor for New Project";
                // These are reset on every launch of the comment editor, so any earlier values are
                // discarded each time.
                AllExternalItems = new List<Dataset>();
                AllExternalWorkspacePath = new List<string>();
                DefaultLocalWorkspacePath = string.Empty;
                RtfCommentString = string.Empty;
                IsProjectRaster = false;
            }

            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }

            RichTextBox rtfBox = new RichTextBox();
            new FlowDocument();
            FlowDocument document = TxtComments.Document;

            TextRange range = new TextRange(document.ContentStart, document.ContentEnd);
            // Whitespace-only content counts as empty, so the editor then opens without preset
            // RTF.
            bool isRTFEmpty = String.IsNullOrWhiteSpace(range.Text);
            if (!isRTFEmpty)
            {
                TextRange textRange = new TextRange(document.ContentStart, document.ContentEnd);
                string result;
                using (MemoryStream stream = new MemoryStream())
                {
                    textRange.Save(stream, DataFormats.Rtf);
                    // Saving leaves the position at the end, so without rewinding, ReadToEnd would
                    // return an empty string.
                    stream.Seek(0, SeekOrigin.Begin);
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        result = reader.ReadToEnd();
                    }
                }

                editor.RtfString = result;
            }

            // ShowDialog blocks until the editor closes, and RtfString is then read back however
            // the editor was closed.
            editor.ShowDialog();
            string resultString = editor.RtfString;


            // Convert the RTF string to a MemoryStream
            using (MemoryStream stream = new MemoryStream())
            {
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.Write(resultString);
                    writer.Flush();
                    // Flush moves the buffered characters into the stream and the rewind lets Load
                    // read from the first byte, and Load replaces the whole document content.
                    stream.Seek(0, SeekOrigin.Begin);

                    // Load the RTF string into the RichTextBox
                    TextRange textRange = new TextRange(TxtComments.Document.ContentStart, TxtComments.Document.ContentEnd);
                    textRange.Load(stream, DataFormats.Rtf);
                }
            }

            RtfCommentString = resultString;

        }



        /// <summary>
        /// The wait cursor and disabled button stop repeat clicks, and every early return restores
        /// both.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;
            BtnOk.IsEnabled = false;

            // IsNullOrEmpty lets a name of only spaces through.
            if (string.IsNullOrEmpty(TxtProjectName.Text))
            {
                System.Windows.MessageBox.Show("You need to specify a project name before continuing");
                Cursor = Cursors.Arrow;
                BtnOk.IsEnabled = true;
                return;
            }

            // check that directory doesn't exist already (named as NewProjectButton_OnClick makes it)
            string projectDirectory = EmdsMainView.EmdsProjectsDirectory + TxtProjectName.Text.Replace(" ", "_").Trim();
            // The folder name replaces spaces with underscores, so "Plan A" maps to "Plan_A" under
            // the projects directory.
            try
            {
                if (Directory.Exists(projectDirectory))
                {
                    if (System.Windows.MessageBox.Show($"There is a project directory with that name, do you wish to overwrite?", "Overwrite Existing Directory", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        // The recursive delete removes the old folder and everything in it right
                        // here, before the dialog returns.
                        Directory.Delete(projectDirectory, true);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("You must enter in a different name for the project");
                        Cursor = Cursors.Arrow;
                        BtnOk.IsEnabled = true;
                        return;
                    }
                }
            }



            catch (System.Exception ex)
            {
                // A failure in Exists or Delete is reported and keeps the dialog open so the name
                // can be changed.
                System.Diagnostics.Debug.WriteLine(ex.Message);
                System.Windows.MessageBox.Show($"The existing project directory could not be removed: {ex.Message}");
                Cursor = Cursors.Arrow;
                BtnOk.IsEnabled = true;
                return;
            }

            Cursor = Cursors.Arrow;
            BtnOk.IsEnabled = true;
            // On a modal window, setting DialogResult already closes it.
            DialogResult = true;
            this.Close();


        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void btnExpander_Click(object sender, RoutedEventArgs e)
        {
            // Toggle expand state
            Expander.IsExpanded = !Expander.IsExpanded;
        }

    }
}
