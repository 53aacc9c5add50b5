/*
 * Modal prompt for an output folder: Browse opens a folder picker and writes the chosen path into
 * TxtDirectory, while OK and Cancel close the window with a true or false dialog result.
 */
using System.Windows;

namespace EmdsForArcGisPro3.InformationForms
{
    /// <summary>
    /// Interaction logic for SelectOutputDirectory.xaml
    /// </summary>
    public partial class SelectOutputDirectory : Window
    {
        public SelectOutputDirectory()
        {
            InitializeComponent();
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowser = new System.Windows.Forms.FolderBrowserDialog();
            // Only an OK result copies the path; cancelling the picker leaves any typed or earlier
            // text in place.
            var result = folderBrowser.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK)
                TxtDirectory.Text = folderBrowser.SelectedPath;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
