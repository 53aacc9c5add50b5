/*
 * Wizard window that runs a NetWeaver model over an assessment's overlay. Browsing for a .nw2 file
 * loads its topics into AvailableTopics. The add and remove buttons keep TopicNames and
 * SelectedTopics in step. Finish checks the inputs, names the output table, and maps each input
 * variable of the chosen topics to an overlay column. It then calls CalculateNetweaverAsync and
 * closes with DialogResult true on success. The caller sets ProjectOid, AssessmentName,
 * OverlayName and the database properties before showing the window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using EmdsForArcGisPro3.DatabaseServices;
using EmdsForArcGisPro3.Engines;
using Microsoft.Win32;

namespace EmdsForArcGisPro3.Wizards
{
    /// <summary>
    /// Interaction logic for CreateNewNetWeaverAnalysis.xaml: picks a NetWeaver model and its topics,
    /// then runs the model over the assessment's overlay into OutputTable.
    /// </summary>
    public partial class CreateNewNetWeaverAnalysis : Window
    {
        /// <summary>
        /// One processor instance is held per window and used only for the calculation. Topic and
        /// variable retrieval go through static methods.
        /// </summary>
        private readonly EmdsNwProcessor nwServices = new EmdsNwProcessor();

        public string ProjectName { get; set; }
        public Guid ProjectOid { get; set; }
        public bool IsSqlExpress { get; set; }
        public bool IsSqlServer { get; set; }
        public bool IsSpatialite { get; set; }
        public bool IsSqlLocalDb { get; set; }
        public bool IsLargeDataSet { get; set; }
        public long LargestFeatureCount { get; set; }
        public string AssessmentName { get; set; }
        public string OverlayName { get; set; }
        public string OutputTable { get; set; }
        public string IgnoreString { get; set; } = string.Empty;
        public string AliasString { get; set; } = string.Empty;
        public List<DbMapping> OutputAliasTable { get; set; } = new List<DbMapping>();
        public DataSet DsOutput { get; set; }
        public List<string> TopicNames { get; set; } = new List<string>();
        public int LevelId { get; set; } = 1;

        public CreateNewNetWeaverAnalysis()
        {
            InitializeComponent();
        }

        private async void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog
            {
                Filter = "Netweaver 2 Files (*.nw2)|*.nw2"
            };
            if (ofd.ShowDialog() != true)
                return;
            TxtNetWeaverFileName.Text = ofd.FileName;
            AvailableTopics.Items.Clear();
            SelectedTopics.Items.Clear();
            // Topics chosen from a previous model are cleared along with both lists, so TopicNames
            // matches the newly chosen file.
            TopicNames.Clear();
            // The Progress object is created on the UI thread, so its status updates are posted
            // back to that thread and can set LblStatus.
            Progress<string> progress = new Progress<string>(s => LblStatus.Text = s);
            Dictionary<string, object> response = await EmdsNwProcessor.RetrieveTopicsAsync(ofd.FileName, true, progress);
            // Topics arrive as one string separated by "---", and empty pieces are dropped. A
            // response with no "topics" key leaves the list empty.
            if (response.ContainsKey("topics"))
                foreach (string topic in Convert.ToString(response["topics"]).Split(new[] { "---" }, StringSplitOptions.RemoveEmptyEntries))
                    AvailableTopics.Items.Add(topic);
        }

        private void BtnAddTopic_Click(object sender, RoutedEventArgs e)
        {
            // A topic already in TopicNames is not added a second time.
            if (AvailableTopics.SelectedItem is string topic && !TopicNames.Contains(topic))
            {
                TopicNames.Add(topic);
                SelectedTopics.Items.Add(new TreeViewItem { Header = topic });
            }
        }

        private void BtnRemoveTopic_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedTopics.SelectedItem is TreeViewItem item)
            {
                // The tree item's Header holds the topic name, so removing by name keeps
                // TopicNames in step with the tree.
                TopicNames.Remove(Convert.ToString(item.Header));
                SelectedTopics.Items.Remove(item);
            }
        }

        private async void BtnFinish_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(TxtAnalysisName.Text) || string.IsNullOrEmpty(TxtNetWeaverFileName.Text) || TopicNames.Count == 0)
            {
                MessageBox.Show("Please enter an analysis name, a NetWeaver model and at least one topic.");
                return;
            }
            // For example, assessment "North Fork" and analysis "Run 1" give
            // North_Fork_Run_1__results. A null assessment name gives Default_Run_1__results.
            OutputTable = $"{(AssessmentName ?? "Default").Replace(" ", "_")}_{TxtAnalysisName.Text.Replace(" ", "_")}__results";
            // Disabling the button keeps the user from starting a second run while the awaits
            // below are in progress.
            BtnFinish.IsEnabled = false;
            Progress<string> progress = new Progress<string>(s => LblStatus.Text = s);
            // Each input variable of the chosen topics reads the overlay field of its name (spaces as _); one without such a field stays unmapped.
            DataTable overlay = await SqliteSupportServices.RetrieveSqliteDataTableAsync(EmdsMainView.MasterGeodatabaseFileName, OverlayName ?? string.Empty, progress, false);
            StringBuilder aliasBuilder = new StringBuilder();
            // Each variable adds "variable---column----" to the string. For example, "Soil Depth"
            // with an overlay column Soil_Depth gives "Soil Depth---Soil_Depth----". A variable
            // with no matching column gets "********" in place of a column name.
            foreach (string variable in await EmdsNwProcessor.RetrieveVarsAsync(TxtNetWeaverFileName.Text, TopicNames, progress))
                aliasBuilder.Append($"{variable}---{overlay.Columns[variable.Replace(' ', '_')]?.ColumnName ?? "********"}----");
            AliasString = aliasBuilder.ToString();
            // The chosen topics are joined with "---", the same separator the topic list uses.
            // LevelId is 1 unless the caller sets it.
            Dictionary<string, object> response = await nwServices.CalculateNetweaverAsync(AliasString, TxtNetWeaverFileName.Text, TxtNetWeaverFileName.Text,
                ProjectOid, TxtAnalysisName.Text, AssessmentName ?? string.Empty, overlay, OverlayName ?? string.Empty,
                EmdsMainView.MasterGeodatabaseFileName, string.Join("---", TopicNames), LevelId, string.Empty, null, OutputTable, EmdsMainView.IsAssessmentRaster, progress);
            BtnFinish.IsEnabled = true;
            // On failure the error is shown and the window stays open, so the user can change the
            // inputs and try again.
            if (response.ContainsKey("ErrorMsg"))
            {
                MessageBox.Show("Error calculating NetWeaver: " + response["ErrorMsg"]);
                return;
            }
            // A true DialogResult tells the caller that the analysis was calculated.
            DialogResult = true;
            Close();
        }
    }
}
