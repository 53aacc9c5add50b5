/*
 * Runs a multi-page dialog that creates or edits a prioritization by collecting a name, a decision
 * model file, a mapping from the model's lowest criteria to columns of InputDataSet, validation
 * choices, rules and weights. Each Next handler checks its page, loads data for the next tab,
 * enables that tab's header and swaps the tutorial text; each Previous handler only switches tabs.
 * InputDataSet, IsNew, ProjectOid and, when editing, MappingTable must be set before the dialog is
 * shown. DtFieldMappings is built when leaving the model page and edited through the add and
 * remove buttons. The finish handler copies it into MappingTable, encodes it into AliasString and
 * closes the dialog with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using ArcGIS.Core.Data;
using DevExpress.Xpf.Grid;
using Microsoft.Win32;
using EmdsForArcGisPro3.Engines;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using ArcGIS.Desktop.Core;

namespace EmdsForArcGisPro3.Wizards
{
    public partial class CreateNewPrioritization
    {
        /// <summary>
        /// Starts the dialog on the welcome page with the first tutorial text showing and no model
        /// file chosen yet.
        /// </summary>
        public CreateNewPrioritization()
        {
            InitializeComponent();
            // Defaults to false here; the caller can set it after construction.
            IsNewInputDataSet = false;
            CdpFileToUse = String.Empty;
            TutorialText.Text = tutorialTextContent;

            // The service calls in this class go through static EmdsServices methods, keyed by
            // ProjectOid and the model path in TxtCdpName.
            Services = new EmdsServices();
        }

        public string DefaultLocalWorkspacePath = string.Empty;
        /// <summary>
        /// The public fields below are shared with the code that opens the dialog. Some are filled
        /// in before it opens, and some are read back after it closes with DialogResult true.
        /// </summary>
        public string RtfCommentString;
        /// <summary>
        /// Starts as an empty string, set by the constructor.
        /// </summary>
        public string CdpFileToUse;
        /// <summary>
        /// Mapping rows shown in the DecisionModelMapping grid, with columns ModelWeight,
        /// ModelFieldName, DatabaseFieldName, ScaleName and MappingID in that order. Code elsewhere
        /// in this class writes to these rows by position, so the order matters.
        /// </summary>
        public DataTable DtFieldMappings;
        /// <summary>
        /// The three Validation values are list indexes used to preselect the Unknown, Unrated and
        /// Off-Scale choices when an existing prioritization is edited (IsNew false).
        /// </summary>
        public int ValidationUnknown;
        public int ValidationUnrated;
        public int ValidationOffScale;
        public bool IsLargeDataSet;
        /// <summary>
        /// Built by the finish handler as a run of "----"-terminated entries, each with five
        /// "---"-separated parts.
        /// </summary>
        public string AliasString;
        public Guid MyUniqueGuid;
        public string MapDocumentName;
        public string MasterGeodatabaseFileName;
        public string LayerName;

        /// <summary>
        /// Tutorial texts one through seven belong, in order, to the welcome, model selection,
        /// field mapping, data validation, rules, cross-wise pairs and finish pages. Each
        /// navigation handler sets the text for the page it opens.
        /// </summary>
        private readonly string tutorialTextContent =
            "This wizard will allow you to create a new prioritization for your project.\n\n" +
            "Step 1: Enter the Prioritization Name.\n\n" +
            "Step 2: Add a comment/description (optional).\n" +
            "*   The comment/description is a rich text field that allows you to add formatted text, images, and hyperlinks.\n" +
            "For editing and creating complex comments, click the \"Launch Comment Editor\" button.\n\n";
        private readonly string tutorialTextContent2 =
            "This screen is to select the Prioritization Model made in CDP.\n\n" +
            "Step 1: Enter the Model Name or search for it by pressing the 'Browse' button.\n\n";
        private readonly string tutorialTextContent3 =
            "This page will allow the user to map the model's lowest criteria to a database field.\n\n" +
            "*   You need to select all critria to be mapped before continuing on the next screen.\n" +
            "*   You need to specify a unique column as the display column on this screen.";
        private readonly string tutorialTextContent4 =
            "This screen will allow the user to override the default handling for conditions in the database.\n\n";
        private readonly string tutorialTextContent5 =
            "This page will user to see any rules that are contained within the model.\n\n";
        private readonly string tutorialTextContent6 =
            "This page will allow the user to map cross-wise pairs within the model.\n\n";
        private readonly string tutorialTextContent7 =
            "This is the final page of the wizard.  You will see a summary of the wizrd on this screen.\n\n";

        /// <summary>
        /// Moves back one tab from the model selection page. The other Previous handlers name their
        /// target tab directly.
        /// </summary>
        private void ModelPrevious_OnClick(object sender, RoutedEventArgs e)
        {
            TcNewPrioritization.SelectPrev();
        }

        /// <summary>
        /// The table whose column names fill the database field lists and whose column types decide
        /// the display field choices. It must be set before the model page's Next is pressed.
        /// </summary>
        public DataTable InputDataSet { get; set; }

        /// <summary>
        /// Chooses the branch in FillOutDatabaseMappingFields: true matches criteria to columns
        /// automatically, false restores the mappings saved in MappingTable.
        /// </summary>
        public bool IsPrioritizationAnalysis { get; set; }

        public string LevelId { get; set; }
        /// <summary>
        /// On input, when editing, this must hold a table with CDPCriteria, LinkTableField,
        /// MappingID and IsDisplayField columns. On finish it is replaced by a new DataSet that
        /// holds a copy of DtFieldMappings.
        /// </summary>
        public DataSet MappingTable { get; set; }

        public string InputTableName { get; set; }

        /// <summary>
        /// Passed as the first argument to every service call that retrieves model criteria, rules,
        /// weights or notes.
        /// </summary>
        public Guid ProjectOid { get; set; }

        public bool IsNewInputDataSet { get; set; }

        public bool UseBorders { get; set; }

        public bool IsNew { get; set; }

        public string CurrentSymbology { get; set; }

        public string OutputResults { get; set; }

        public Geodatabase MasterWorkspace { get; set; }
        /// <summary>
        /// If this is empty when Finish is pressed, it is set to "OBJECTID" before the alias string
        /// is built.
        /// </summary>
        public string PrimaryKey { get; set; }
        private EmdsServices Services { get; set; }

        /// <summary>
        /// Leaves the mapping page only when a display field is chosen and the grid rows it checks
        /// all have a value in the second column. It then preselects the three validation lists and
        /// opens the validation page.
        /// </summary>
        private void MappingNext_Click(object sender, RoutedEventArgs e)
        {
            #region Validation
            if (String.IsNullOrEmpty(DbFieldNameAsDisplayField.Text))
            {
                MessageBox.Show("You must specify a value for the Display Field. Please enter one now.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Each cell read is wrapped so that a failed read skips that row instead of stopping
            // the check. Only an empty value stops navigation.
            var x = 1;
            while (x < DecisionModelMapping.VisibleRowCount)
            {
                try
                {
                    var cellValue = DecisionModelMapping.GetCellValue(x, DecisionModelMapping.Columns[1]);
                    if (String.IsNullOrEmpty(Convert.ToString(cellValue)))
                    {
                        MessageBox.Show("You must fill in all mappings in the table before continuing!");
                        return;
                    }
                }
                catch (Exception)
                {
                }

                x++;
            }

            #endregion

            TutorialText.Text = tutorialTextContent4;
            // A new prioritization starts all three lists at index 2. An edited one restores the
            // saved indexes, and any exception resets all three lists to index 2.
            if (IsNew)
            {
                LstUnknown.SelectedIndex = 2;
                LstUnrated.SelectedIndex = 2;
                LstOffScale.SelectedIndex = 2;
            }
            else
            {
                try
                {
                    LstUnrated.SelectedIndex = Convert.ToInt32(ValidationUnrated);
                    LstOffScale.SelectedIndex = Convert.ToInt32(ValidationOffScale);
                    LstUnknown.SelectedIndex = Convert.ToInt32(ValidationUnknown);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error in after switch pages : " + ex.Message);
                    LstUnknown.SelectedIndex = 2;
                    LstUnrated.SelectedIndex = 2;
                    LstOffScale.SelectedIndex = 2;
                }
            }
            // The validation tab header is enabled only here, so the user cannot reach it by
            // clicking tabs before the mapping check has passed.
            TcNewPrioritization.SelectTabItem(DataValidation);
            DataValidationItem.IsEnabled = true;
        }

        #region show opened criterion from old rules
        /// <summary>
        /// Loads the model's rules into the rules page. Column 1 of each rule row gives the name
        /// shown in the combo box, and column 2 of the first row gives the text shown in the
        /// details box.
        /// </summary>
        private async void DVNext_Click(object sender, RoutedEventArgs e)
        {
            // Assumes the response holds a DataTable under "Rules". The combo box and the details
            // document are cleared first, so coming back to this page does not pile up entries.
            var response = EmdsServices.RetrieveCdpRules(ProjectOid, TxtCdpName.Text);
            var rules = response["Rules"] as DataTable;

            var ruleCount = rules.Rows.Count;
            RulesSelectionComboBox.Items.Clear();
            RulesDetails.Document.Blocks.Clear();

            // Awaiting the queued UI work makes the combo box and details box fill before the
            // tutorial text changes and the tab switches.
            await Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ruleCount > 0)
                {
                    for (var x = 0; x < ruleCount; x++)
                    {
                        // Items.Add returns the new item's index, so the check below is true only
                        // for the first rule. Only that rule's text is put in the details box,
                        // which is then made editable.
                        var result = RulesSelectionComboBox.Items.Add(Convert.ToString(rules.Rows[x][1]));
                        if (result == 0)
                        {
                            RulesDetails.Document.Blocks.Add(new Paragraph(new Run(Convert.ToString(rules.Rows[0][2]))));
                            RulesDetails.IsReadOnly = false;
                        }
                    }

                    if (RulesSelectionComboBox.Items.Count < 1)
                    {
                        RulesSelectionComboBox.Items.Add("No rules have been defined");
                        RulesDetails.IsReadOnly = true;
                    }
                }
                else
                {
                    RulesDetails.Document.Blocks.Clear();
                    RulesSelectionComboBox.Items.Add("No rules have been defined");
                }

                // Selects the first entry, either the first rule or the "No rules have been
                // defined" placeholder, so the combo box never opens empty.
                if (RulesSelectionComboBox.Items.Count > 0) RulesSelectionComboBox.SelectedIndex = 0;
            }));

            TutorialText.Text = tutorialTextContent5;
            RulesItem.IsEnabled = true;
            TcNewPrioritization.SelectTabItem(RulesPage);
        }
        #endregion
        #region Button Click Events

        private void DVPrevious_Click(object sender, RoutedEventArgs e)
        {
            TcNewPrioritization.SelectTabItem(DataMappingPage);
            TutorialText.Text = tutorialTextContent3;
        }

        /// <summary>
        /// Fills the weights grid before the cross-wise pairs page opens, so the page shows the
        /// current model's weights.
        /// </summary>
        private void RulesNext_Click(object sender, RoutedEventArgs e)
        {
            CdpWeightsFill();
            TcNewPrioritization.SelectTabItem(TabCrosswisePairs);
            TutorialText.Text = tutorialTextContent6;
            PairWiseItem.IsEnabled = true;
        }

        private void RulesPrevious_Click(object sender, RoutedEventArgs e)
        {
            TcNewPrioritization.SelectTabItem(DataValidation);
            TutorialText.Text = tutorialTextContent4;
        }

        private void FinishPrevious_Click(object sender, RoutedEventArgs e)
        {
            TcNewPrioritization.SelectTabItem(TabCrosswisePairs);
            TutorialText.Text = tutorialTextContent6;
        }

        /// <summary>
        /// Encodes every mapping row, then the primary key and the display field, into AliasString,
        /// and closes with DialogResult true. Nothing is written back to the database here.
        /// </summary>
        private void FinshButton_Click(object sender, RoutedEventArgs e)
        {
            StatusProgressBar.Visibility = Visibility.Visible;

            ProgressInformation.Content = "Please wait";
            // Any MappingTable supplied by the caller is replaced, so after finishing, the caller
            // sees the DtFieldMappings column layout rather than the one used for editing.
            MappingTable = new DataSet();
            MappingTable.Tables.Add(DtFieldMappings.Copy());
            AliasString = String.Empty;
            var sb = new StringBuilder();
            // Each row becomes "Model---Db---1---MappingID---Scale----". For example, Slope mapped
            // to SLOPE_PCT with MappingID 3 and scale Pct gives
            // "Slope---SLOPE_PCT---1---3---Pct----". An empty database field is written as
            // ********, and so is an empty model field name when the database field is set.
            foreach (DataRow dr in MappingTable.Tables[0].Rows)
            {
                if (String.IsNullOrEmpty(Convert.ToString(dr["DatabaseFieldName"])))
                {
                    sb.Append(Convert.ToString(dr["ModelFieldName"]) + "---********---" + 
                              "1---" + dr["MappingID"] + "---" + dr["ScaleName"] + "----");
                }
                else if (!String.IsNullOrEmpty(Convert.ToString(dr["ModelFieldName"])))
                    sb.Append(Convert.ToString(dr["ModelFieldName"]) + "---" + 
                              Convert.ToString(dr["DatabaseFieldName"]) + "---" + 
                              "1---" + dr["MappingID"] + "---" + dr["ScaleName"] + "----");
                else
                    sb.Append("********---" + Convert.ToString(dr["DatabaseFieldName"]) + "---" + 
                              "1---" + dr["MappingID"] + "---" + dr["ScaleName"] + "----");
            }

            AliasString += sb.ToString();
            if (String.IsNullOrEmpty(PrimaryKey)) PrimaryKey = "OBJECTID";
            // The key and display entries carry true/false in the two slots a mapping row uses for
            // MappingID and scale. The key entry has true first, the display entry has true
            // second. With defaults this gives "OBJECTID---OBJECTID---1---true---false----".
            AliasString += PrimaryKey + "---" + PrimaryKey + "---1---true---false----";
            AliasString += Convert.ToString(DbFieldNameAsDisplayField.Text) + "---" + Convert.ToString(DbFieldNameAsDisplayField.Text) + "---1---false---true----";

            #region ScaleAlias code

            ProgressInformation.Content = "Please wait, retrieved levels";
            Cursor = System.Windows.Input.Cursors.Arrow;

            #endregion
            ProgressInformation.Content = "Finished";
            StatusProgressBar.Visibility = Visibility.Hidden;
            // Setting DialogResult on a window shown as a dialog closes it, and the caller sees
            // true. Cancel handlers set false instead.
            DialogResult = true;
            Close();
        }

        private void PairWisePrevious_Click(object sender, RoutedEventArgs e)
        {
            TcNewPrioritization.SelectTabItem(RulesPage);
            TutorialText.Text = tutorialTextContent5;
        }

        #region CreateAliasString/Next_Button_Click

        /// <summary>
        /// Builds the plain-text summary shown on the finish page from the model path, the model
        /// description box, the model's hierarchy note, the rules box text and the three validation
        /// choices.
        /// </summary>
        private async void PairWiseNext_Click(object sender, RoutedEventArgs e)
        {
            PaModelSettingsConfirmationBox.Document.Blocks.Clear();
            var sb = new StringBuilder();
            sb.AppendLine("Model Filename: " + TxtCdpName.Text);
            sb.AppendLine("Model Notes:" + TxtModelDescription.Text);
            // Assumes the response holds a "Note" entry. A missing key would throw before the try
            // below, which only guards the append.
            var response = EmdsServices.RetrieveCdpHierarchyNote(ProjectOid, TxtCdpName.Text);
            var infoNotes = response["Note"];
            try { sb.AppendLine("Model Hierachy Notes: " + infoNotes); }
            catch (Exception ex4)
            {
                Debug.WriteLine("error in setting model hierarchy notes: " + ex4.Message);
            }

            // Reads whatever the rules details box holds when this page is left, including any
            // user edits, not the rule table itself.
            var textRange = new TextRange(
                RulesDetails.Document.ContentStart,
                RulesDetails.Document.ContentEnd
            );
            var myRules = textRange.Text;
            if (!String.IsNullOrEmpty(myRules))
                sb.AppendLine("Rules Defined : " + myRules);
            else
                sb.AppendLine("Rules Defined : none ");
            // Uses the lists' displayed text, not their indexes, so the summary shows the wording
            // the user chose.
            sb.AppendLine("Validation Rules - ");
            sb.AppendLine(" Unrated Data Items: " + LstUnrated.Text);
            sb.AppendLine(" Off-Scale Data Items: " + LstOffScale.Text);
            sb.AppendLine(" Unknown Data Items:" + LstUnknown.Text);

            // The summary box is cleared at the start of this handler, so going back and forward
            // again replaces the summary instead of appending to it.
            await Dispatcher.BeginInvoke(new Action(() => { PaModelSettingsConfirmationBox.Document.Blocks.Add(new Paragraph(new Run(sb.ToString()))); }));
            TcNewPrioritization.SelectTabItem(FinishPage);
            TutorialText.Text = tutorialTextContent7;
            FinishedItem.IsEnabled = true;
        }

        #endregion

        #region CreateNewPriotization/Cancel_Button_Click

        /// <summary>
        /// Closes the wizard with DialogResult false. AliasString and MappingTable keep whatever
        /// they held before.
        /// </summary>
        private void PairWiseCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        #endregion

        #endregion

        /// <summary>
        /// Moves the highlighted available field into the focused mapping row. Any field already in
        /// that row goes back to the available list, so each column stays in exactly one of the two
        /// places.
        /// </summary>
        private void AddDatabaseField_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With nothing highlighted, SelectedItem is null and ToString throws. The outer
                // catch turns that into the "highlight an item" message.
                var mustRemove = AvailableDatabaseFields.SelectedItem.ToString();
                AvailableDatabaseFields.Items.Remove(mustRemove);
                var oldValue = string.Empty;
                if (!String.IsNullOrEmpty(Convert.ToString(DecisionModelMapping.GetFocusedRowCellValue("DatabaseFieldName"))))
                    oldValue = Convert.ToString(DecisionModelMapping.GetFocusedRowCellValue("DatabaseFieldName"));
                // For example, if the focused row held AREA and ELEV is added, ELEV leaves the
                // list, AREA returns to it, and focus moves down one row so the next click fills
                // the next criterion.
                DecisionModelMapping.SetFocusedRowCellValue("DatabaseFieldName", mustRemove);
                if (!String.IsNullOrEmpty(oldValue))
                    AvailableDatabaseFields.Items.Add(oldValue);
                //advance to the next field
                try { DecisionModelMapping.View.MoveNextRow(); }
                catch (Exception ex) { Debug.WriteLine(ex.Message); }
            }
            catch (Exception)
            {
                MessageBox.Show("You must highlight an item before adding it.");
            }
        }

        /// <summary>
        /// Clears the focused row's database field and returns its value to the available list. If
        /// the cell was already empty, an empty entry is added.
        /// </summary>
        private void RemoveDatabaseField_Click(object sender, RoutedEventArgs e)
        {
            var mustAdd = Convert.ToString(DecisionModelMapping.GetFocusedRowCellValue("DatabaseFieldName"));
            DecisionModelMapping.SetFocusedRowCellValue("DatabaseFieldName", string.Empty);
            AvailableDatabaseFields.Items.Add(mustAdd);
        }
        #region Form Load Button Clicks

        private void MappingPrevious_Click(object sender, RoutedEventArgs e)
        {
            TcNewPrioritization.SelectTabItem(ModelSelectionPage);
            TutorialText.Text = tutorialTextContent2;
        }

        /// <summary>
        /// Lets the user pick a model file. An older .cdp file is converted first and the resulting
        /// .cdpx path is used, for example "model.cdp" becomes "model.cdpx".
        /// </summary>
        private void BrowseForModel_Click(object sender, RoutedEventArgs e)
        {
            var ofd = new System.Windows.Forms.OpenFileDialog { Filter = @"CDPX File For CDP5|*.cdpx|CDP File(*.cdp)|*.cdp", DefaultExt = ".cdpx", Title = @"Please select a cdp file" };
            try
            {
                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The lower-case check means ".CDP" is converted too. The converted file is
                    // written beside the original, with an x appended to the name.
                    if (ofd.FileName.ToLower().EndsWith(".cdp"))
                    {
                        WdObjUtilityFunctions.ConvertFile(ofd.FileName, ofd.FileName + "x");
                        TxtCdpName.Text = ofd.FileName + "x";
                    }
                    else
                    {
                        TxtCdpName.Text = ofd.FileName;
                    }

                    try
                    {
                        if (ofd.FileName.EndsWith(".cdp"))
                        {
                        }
                    }
                    catch (Exception ex2)
                    {
                        if (ex2.InnerException == null || String.IsNullOrEmpty(ex2.InnerException.Message))
                            MessageBox.Show("Error loading wdobj model : " + ex2.Message + " \\r\\n with a trace of " + ex2.StackTrace);
                        else
                            MessageBox.Show("Error loading wdobj model : " + ex2.Message + " \\r\\n with a trace of " + ex2.StackTrace + " \\r\\n with an innerexcpetion of : " + ex2.InnerException.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the dialog or the conversion is reported here, and the model path
                // box keeps its previous text.
                MessageBox.Show("Error getting text : " + ex.Message);

            }
        }

        /// <summary>
        /// Needs a model path. It then waits for the mapping grid and field lists to be built
        /// before showing the mapping page, so the page never opens half-filled.
        /// </summary>
        private async void ModelNext_Click(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(TxtCdpName.Text))
            {
                MessageBox.Show("You must enter a valid model name before continuing", "Problem", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            TutorialText.Text = tutorialTextContent3;
            await FillOutDatabaseMappingFields(TxtCdpName.Text, IsNew);
            TcNewPrioritization.SelectTabItem(DataMappingPage);
            DataMappingItem.IsEnabled = true;
        }

        /// <summary>
        /// The only check on the welcome page is that the name is not empty. Whitespace-only names
        /// pass.
        /// </summary>
        private void WelcomeNext_Click(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(TxtAnalysisName.Text))
            {
                MessageBox.Show("You must give a valid prioritization name", "Problem", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                TutorialText.Text = tutorialTextContent2;
                TcNewPrioritization.SelectTabItem(ModelSelectionPage);
                SelectCdpModelItem.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens the current model file in its desktop program. The program is found first through
        /// the registry's open command for cdpFile, then by searching a fixed install folder for
        /// two executable names. If none is found, the user can open the program's download
        /// website.
        /// </summary>
        private void LoadModelIntoCDP_Click(object sender, RoutedEventArgs e)
        {
            bool regFound = false;
            string regValue = String.Empty;
            try
            {
                RegistryKey rKey = Registry.ClassesRoot.OpenSubKey(@"cdpFile\shell\open\command");
                if (rKey != null)
                {
                    object regObj = rKey.GetValue(null);
                    regValue = Convert.ToString(regObj);
                    // Removes the arguments from the registry command. A quoted value such as
                    // "\"D:\Tools\app.exe\" \"%1\"" gives D:\Tools\app.exe, and an unquoted
                    // "D:\Tools\app.exe %1" is cut before " %".
                    if (regValue.StartsWith("\""))
                        regValue = regValue.Substring(1, regValue.IndexOf('"', 1) - 1);
                    else if (regValue.Contains(" %"))
                        regValue = regValue.Substring(0, regValue.IndexOf(" %"));
                    regFound = true;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error in finding registry key to open CDP, can ignore. " + ex.Message);
            }

            // The fallbacks run only when the registry lookup found no key or threw. An empty
            // DirSearch result leaves regFound false, so the next name is tried.
            if (!regFound)
            {
                regValue = DirSearch("C:\\Program Files (x86)\\InfoHarvest\\Criterium DecisionPlus", "Cdplus40.exe");
                if (!string.IsNullOrEmpty(regValue)) regFound = true;
            }

            if (!regFound)
            {
                regValue = DirSearch("C:\\Program Files (x86)\\InfoHarvest\\Criterium DecisionPlus", "Cdplus30.exe");
                if (!string.IsNullOrEmpty(regValue)) regFound = true;
            }

            if (regFound)
            {
                // Quotes the model path so that paths with spaces reach the program as a single
                // argument.
                var psi = new ProcessStartInfo
                {
                    FileName = regValue,
                    Arguments = "\"" + TxtCdpName.Text + "\""
                };
                Process.Start(psi);
            }
            else
            {
                var msgResponse = MessageBox.Show(@"You will need to download CDP from InfoHarvest.  Press OK to goto that webstie.", @"CDP Not Installed", MessageBoxButton.OKCancel);

                if (msgResponse == MessageBoxResult.OK)
                {
                    // UseShellExecute is needed so the system opens the link in the default
                    // browser rather than trying to run it as a program.
                    var psi = new ProcessStartInfo
                    {
                        FileName = "http://www.infoharvest.com/",
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }
            }
        }

        /// <summary>
        /// Toggles the expander's open state each time the button is pressed.
        /// </summary>
        private void btnExpander_Click(object sender, RoutedEventArgs e)
        {
            Expander.IsExpanded = !Expander.IsExpanded;
        }

        /// <summary>
        /// Same as the cancel on the pairs page: closes with DialogResult false.
        /// </summary>
        private void WelcomeCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        #endregion

        /// <summary>
        /// Binds the model weights table to the weights grid, letting the grid add a column for
        /// each field in the table. Errors are only traced, so the grid keeps its previous content.
        /// </summary>
        private void CdpWeightsFill()
        {
            try
            {
                var response = EmdsServices.RetrieveCdpWeights(ProjectOid, TxtCdpName.Text);
                var cdpWeights = response["TableData"] as DataTable;
                CdpModelWeightsGrid.AutoGenerateColumns = AutoGenerateColumnsMode.AddNew;
                CdpModelWeightsGrid.ItemsSource = cdpWeights;
            }
            catch (Exception ex1) { Trace.WriteLine("Error in PAManager - CDPWeightsFill " + ex1.Message); }
        }

        /// <summary>
        /// Depth-first search for the first file matching the pattern. At each level it checks a
        /// subfolder's files before going down into it, and it does not look at the files of the
        /// starting folder itself.
        /// </summary>
        public static string DirSearch(string dir, string pattern)
        {
            var result = string.Empty;
            try
            {
                // For example, with folders A and B under dir and the exe only in B\bin, A and
                // everything under A are searched first, then B, then B\bin, which returns the
                // path.
                foreach (var d in Directory.GetDirectories(dir))
                {
                    var files = Directory.GetFiles(d, pattern);
                    if (files.Length > 0)
                        return files[0];

                    // A match found anywhere under d ends the whole search at once. An empty
                    // result moves on to the next sibling folder.
                    result = DirSearch(d, pattern);
                    if (!string.IsNullOrEmpty(result))
                        return result;
                }
            }
            catch (System.Exception excpt)
            {
                // A missing or unreadable folder stops the loop at that level. Since matches
                // return early, the result here is empty, and the caller goes on to its next
                // fallback.
                Console.WriteLine($"Something unexpected happened: {excpt}");
            }

            return result;
        }


        #region Call from loader code 

        /// <summary>
        /// Builds DtFieldMappings and fills the available and display field lists for the mapping
        /// page. A new prioritization guesses each criterion's column by name, and an edited one
        /// copies the saved links from MappingTable.
        /// </summary>
        private async Task<string> FillOutDatabaseMappingFields(string cdpFileName, bool isNew)
        {
            var response = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
            if (isNew)
            {
                // If the criteria call fails, this empty table is kept, the error is shown, and
                // the grid ends up with no rows.
                DataTable criteriaValues = new DataTable();
                try
                {
                    response = EmdsServices.RetrieveCdpLowestCriteria(ProjectOid, TxtCdpName.Text);
                    criteriaValues = response["TableData"] as DataTable;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error setting CriteriaValues from LoadCriteriaInformation with filename - " + cdpFileName
                         + " with an error of " + ex.Message);
                }

                List<string> validDisplayColumns = new List<string> { };
                // A null InputDataSet is reported but not stopped. The column lists stay empty,
                // and the display list gets nothing because the generator returns an empty list
                // for a null table.
                if (InputDataSet == null) MessageBox.Show("Error with input dataset");
                try { validDisplayColumns = GenerateUniqueColumnsForDisplay(InputDataSet); }
                catch (Exception ex2) { Debug.WriteLine("Error with GenerateUniqueColumnsForDisplay with an error " + ex2.Message); }

                AvailableDatabaseFields.Items.Clear();
                DbFieldNameAsDisplayField.Items.Clear();
                await Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (InputDataSet != null)
                    {
                        for (var c = 0; c < InputDataSet.Columns.Count; c++)
                        {
                            try
                            {
                                // Columns whose names contain "__dd" are never offered. The
                                // Contains check keeps each name listed once.
                                if (!AvailableDatabaseFields.Items.Contains(InputDataSet.Columns[c].ColumnName) && !InputDataSet.Columns[c].ColumnName.Contains("__dd"))
                                    AvailableDatabaseFields.Items.Add(InputDataSet.Columns[c].ColumnName);
                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine(ex.Message);
                            }
                        }
                    }

                    foreach (var colName in validDisplayColumns)
                    {
                        DbFieldNameAsDisplayField.Items.Add(colName);
                    }
                }));

                // The five columns are added in the order the positional writes dr[0] to dr[4]
                // below depend on.
                DtFieldMappings = new DataTable("DataMapping");
                DtFieldMappings.Columns.Add(new DataColumn("ModelWeight", Type.GetType("System.Double")));
                DtFieldMappings.Columns.Add(new DataColumn("ModelFieldName", Type.GetType("System.String")));
                DtFieldMappings.Columns.Add(new DataColumn("DatabaseFieldName", Type.GetType("System.String")));
                DtFieldMappings.Columns.Add(new DataColumn("ScaleName", Type.GetType("System.String")));
                DtFieldMappings.Columns.Add(new DataColumn("MappingID", Type.GetType("System.Int32")));
                foreach (DataRow drC in criteriaValues.Rows)
                {
                    try
                    {
                        var dr = DtFieldMappings.NewRow();
                        // The criteria table must supply ModelWeights, Name, XID, PrimaryScaleName
                        // and HBlockID columns. A missing one throws, and that criterion is
                        // reported and skipped.
                        dr[0] = drC["ModelWeights"]; dr[1] = drC["Name"];

                        var foundIt = false; var foundIt2 = false;
                        var foundName = string.Empty;
                        var info = string.Empty;
                        // A non-empty XID is taken as the database field directly, with no name
                        // matching.
                        info = Convert.ToString(drC["XID"]);
                        if (string.IsNullOrEmpty(info))
                        {
                            // The fields are tried in list order, and the first field that passes
                            // any of the tests below wins, even if a later field would match
                            // exactly. With criterion "Slope" and fields SLOPE_MEAN then Slope,
                            // SLOPE_MEAN wins by the contains test before Slope is reached.
                            foreach (string fieldName in AvailableDatabaseFields.Items)
                            {
                                // All tests trim and lower-case both names. An empty criterion
                                // name matches the first field, because every string contains and
                                // starts with the empty string.
                                if (fieldName.Trim().ToLower() == Convert.ToString(drC["Name"]).Trim().ToLower())
                                {
                                    foundIt = true;
                                    foundName = fieldName;
                                    break;
                                }

                                // Treats spaces and underscores as equal, so criterion "Slope Pct"
                                // matches field "slope_pct".
                                if (!foundIt && fieldName.Trim().ToLower().Replace(' ', '_') ==
                                    Convert.ToString(drC["Name"]).Trim().ToLower().Replace(' ', '_'))
                                {
                                    foundIt2 = true;
                                    foundName = fieldName;
                                    break;
                                }

                                if (!foundIt && !foundIt2 && fieldName.Trim().ToLower().Contains(Convert.ToString(drC["Name"]).Trim().ToLower()))
                                {
                                    foundIt2 = true;
                                    foundName = fieldName;
                                    break;
                                }

                                try
                                {
                                    if (!foundIt && !foundIt2 && fieldName.Trim().ToLower().Contains(Convert.ToString(drC["Name"]).Trim().ToLower()))
                                    {
                                        foundIt2 = true;
                                        foundName = fieldName;
                                        break;
                                    }
                                }
                                catch (Exception) { }

                                try
                                {
                                    if (!foundIt && !foundIt2 && fieldName.Trim().ToLower().StartsWith(Convert.ToString(drC["Name"]).Trim().ToLower()))
                                    {
                                        foundIt2 = true;
                                        foundName = fieldName;
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Debug.WriteLine(ex.Message);
                                }

                                try
                                {
                                    // The reverse prefix test lets a short column name match a
                                    // longer criterion, for example field "ELEV" for criterion
                                    // "Elevation Mean".
                                    if (!foundIt && !foundIt2 && Convert.ToString(drC["Name"]).Trim().ToLower().StartsWith(fieldName.Trim().ToLower()))
                                    {
                                        foundIt2 = true;
                                        foundName = fieldName;
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Debug.WriteLine(ex.Message);
                                }
                            }

                            // The matched field is removed only after the loop over Items has
                            // ended, so the list is not changed while it is being enumerated.
                            // Removing it stops later criteria from taking the same column.
                            await Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (foundIt | foundIt2)
                                {
                                    dr[2] = foundName;
                                    AvailableDatabaseFields.Items.Remove(foundName);
                                }

                                // HBlockID is stored as the MappingID, which goes into the alias
                                // string at finish.
                                dr[3] = drC["PrimaryScaleName"]; dr[4] = drC["HBlockID"];
                                DtFieldMappings.Rows.Add(dr);
                            }));
                        }
                        else
                        {
                            foundName = info;
                            dr[2] = foundName;
                            await Dispatcher.BeginInvoke(new Action(() =>
                            {
                                AvailableDatabaseFields.Items.Remove(foundName);
                                dr[3] = drC["PrimaryScaleName"]; dr[4] = drC["HBlockID"];
                                DtFieldMappings.Rows.Add(dr);
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Create Prioritization Wizard, error setting : " + ex.Message);
                    }
                }

                // Binding after all rows are added lets the grid show the full table at once. The
                // add and remove buttons then edit these rows in place.
                DecisionModelMapping.ItemsSource = DtFieldMappings;
            }
            else
            {
                // Editing path. Each criterion row takes its database field and MappingID from
                // MappingTable rows whose CDPCriteria equals the criterion name. If several rows
                // match, the last one wins.
                response = EmdsServices.RetrieveCdpLowestCriteria(ProjectOid, TxtCdpName.Text);
                DataTable criteriaValues = response["TableData"] as DataTable;
                DtFieldMappings = new DataTable("DataMapping");
                DtFieldMappings.Columns.Add(new DataColumn("ModelWeight", Type.GetType("System.Double")));
                DtFieldMappings.Columns.Add(new DataColumn("ModelFieldName", Type.GetType("System.String")));
                DtFieldMappings.Columns.Add(new DataColumn("DatabaseFieldName", Type.GetType("System.String")));
                DtFieldMappings.Columns.Add(new DataColumn("ScaleName", Type.GetType("System.String")));
                DtFieldMappings.Columns.Add(new DataColumn("MappingID", Type.GetType("System.Int32")));
                foreach (DataRow drC in criteriaValues.Rows)
                {
                    try
                    {
                        // A row whose lookups fail is dropped without a message.
                        var dr = DtFieldMappings.NewRow();
                        dr[0] = drC["ModelWeights"]; dr[1] = drC["Name"];

                        //get mapped fields
                        var mappedFields = MappingTable.Tables[0].AsEnumerable().Where(c1 => c1.Field<string>("CDPCriteria") == Convert.ToString(drC["Name"])).Select(c1 => c1.Field<string>("LinkTableField"));
                        foreach (var mappedName in mappedFields)
                            dr[2] = (mappedName);

                        //get mapping Ids
                        var mappingID = MappingTable.Tables[0].AsEnumerable().Where(c1 => c1.Field<string>("CDPCriteria") == Convert.ToString(drC["Name"])).Select(c1 => c1.Field<int>("MappingID"));
                        foreach (var mappingId in mappingID)
                            dr[4] = (mappingId);

                        DtFieldMappings.Rows.Add(dr);
                    }
                    catch (Exception) { }

                    // The list refresh below happens inside the criteria loop. Each pass clears
                    // both lists and rebuilds them from the full InputDataSet and the rows added
                    // so far.
                    var validDisplayColumns = new List<string> { };
                    try { validDisplayColumns = GenerateUniqueColumnsForDisplay(InputDataSet); }
                    catch (Exception err3)
                    {
                        MessageBox.Show("Error Generate Unique Columns 2 with error : " + err3.Message);
                    }

                    DecisionModelMapping.ItemsSource = DtFieldMappings;
                    await Dispatcher.BeginInvoke(new Action(() => { AvailableDatabaseFields.Items.Clear(); DbFieldNameAsDisplayField.Items.Clear(); }));
                    await Dispatcher.BeginInvoke(new Action(() =>
                    {
                        foreach (DataColumn col in InputDataSet.Columns)
                        {
                            // A column stays out of the available list while any mapping row
                            // already uses it, so a field cannot be offered twice.
                            if (!AvailableDatabaseFields.Items.Contains(col.ColumnName))
                            {
                                var keepIt = false;
                                foreach (DataRow row2 in DtFieldMappings.Rows)
                                {
                                    if (col.ColumnName == Convert.ToString(row2[2])) { keepIt = true; break; }
                                }

                                if (!keepIt) AvailableDatabaseFields.Items.Add(col.ColumnName);
                            }
                            // The display list gets every column name here, and the type-filtered
                            // names are appended after them below.
                            DbFieldNameAsDisplayField.Items.Add(col.ColumnName);
                        }
                    }));
                    await Dispatcher.BeginInvoke(new Action(() =>
                    {
                        foreach (var colName in validDisplayColumns)
                        {
                            DbFieldNameAsDisplayField.Items.Add(colName);
                        }
                    }));

                    try
                    {
                        //get display field
                        var lookupDisplayName = MappingTable.Tables[0].AsEnumerable().Where(c1 => c1.Field<bool>("IsDisplayField")).Select(c1 => c1.Field<string>("LinkTableField"));
                        // The last MappingTable row flagged IsDisplayField decides the choice.
                        // IndexOf returns the first matching position, or -1, which leaves nothing
                        // selected.
                        var displayColumnName = string.Empty;
                        foreach (var mappedName in lookupDisplayName)
                            displayColumnName = mappedName;
                        await Dispatcher.BeginInvoke(new Action(() => { DbFieldNameAsDisplayField.SelectedIndex = DbFieldNameAsDisplayField.Items.IndexOf(displayColumnName); }));
                    }
                    catch (Exception err3)
                    {
                        MessageBox.Show(@"Error with display 2 : " + err3.Message);
                    }

                }
            }

            // The returned text is fixed. Callers await this method only so that they run after
            // all queued UI updates have finished.
            return ("done");
        }
        #endregion

        private void DBFieldNameAsDisplayField_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// This method generates a list of the columns that can be used as the display column
        /// </summary>
        /// <returns></returns>
        private static List<string> GenerateUniqueColumnsForDisplay(DataTable inputTable)
        {
            // Keeps the columns whose type is String, Int32, Int64, Decimal, Single or Double.
            // Other types, such as DateTime or Boolean, are left out. The values are not checked,
            // so a listed column is not guaranteed to hold unique values.
            var validDisplayColumns = new List<string> { };
            try
            {
                // A null table throws on reading Columns. The outer catch logs it and an empty
                // list is returned.
                foreach (DataColumn row in inputTable.Columns)
                {
                    try
                    {
                        if (row.DataType.Name.ToLower() == "string")
                            validDisplayColumns.Add(row.ColumnName);
                        if (row.DataType.Name.ToLower() == "int32")
                            validDisplayColumns.Add(row.ColumnName);
                        if (row.DataType.Name.ToLower() == "int64")
                            validDisplayColumns.Add(row.ColumnName);
                        if (row.DataType.Name.ToLower() == "decimal")
                            validDisplayColumns.Add(row.ColumnName);
                        if (row.DataType.Name.ToLower() == "single")
                            validDisplayColumns.Add(row.ColumnName);
                        if (row.DataType.Name.ToLower() == "double")
                            validDisplayColumns.Add(row.ColumnName);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception err2) { Debug.WriteLine("Error in GenerateUniqueColumnsForDisplay : " + err2.Message); }
            return validDisplayColumns;
        }
    }
}
