/*
 * Lists the projects that EmdsServices returns and deletes the selected one after the user
 * confirms. A successful delete is reported to EmdsMainView before the list is reloaded, so the
 * list always shows the remaining projects.
 */
using System;
using System.Linq;
using System.Windows;
using EmdsForArcGisPro3.Engines;

namespace EmdsForArcGisPro3.Wizards
{
    /// <summary>
    /// Interaction logic for SampleWindow.xaml: lists the projects (id, name) and deletes the one chosen.
    /// </summary>
    public partial class SampleWindow : Window
    {
        private readonly EmdsServices _services = new EmdsServices();

        public SampleWindow()
        {
            InitializeComponent();
            LoadProjects();
        }

        private void LoadProjects()
        {
            // The list is materialized, so the binding holds a snapshot that is replaced on each
            // reload.
            LstProjects.ItemsSource = _services.RetrieveProjectList().ToList();
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Items are key/value pairs: the key is the project's Guid as text and the value is
            // its name. A selection of any other kind does nothing.
            if (LstProjects.SelectedItem is not System.Collections.Generic.KeyValuePair<string, string> project)
                return;
            if (MessageBox.Show("Delete project " + project.Value + "?", "Confirmation", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            System.Collections.Generic.Dictionary<string, object> answer = _services.DeleteProject(Guid.Parse(project.Key));
            // The delete counts as failed if the answer holds an ErrorMsg or if Status is false.
            // In the second case error is null and the message ends after "not deleted.".
            if (answer.TryGetValue("ErrorMsg", out object error) || !Convert.ToBoolean(answer["Status"]))
            {
                MessageBox.Show("Project " + project.Value + " was not deleted. " + error);
                return;
            }
            // The main view is told first, then the list is rebuilt from the service.
            EmdsMainView.OnProjectDeleted(Guid.Parse(project.Key));
            LoadProjects();
        }
    }
}
