/*
 * A tabbed wizard window collects the settings for a portfolio run: unique field, cost, benefit or
 * prioritization fields with their units, a total budget, and optional funding categories with up
 * to three budget buckets. FundingNext_Click sends InputTable and these settings to a static
 * EmdsServices method and parses the returned string map. It then copies the selected feature
 * class inside MasterWorkspace and writes result columns into the copy's rows by position.
 * OutputTable, ReportText, ResultTableName and OutputTableName carry the outcome to the report and
 * table viewers. Callers set the workspace, feature class, tables and identifiers, and call
 * InitMe, before the user reaches the funding step.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using DevExpress.Xpf.Editors;
using EmdsForArcGisPro3.Models;
using EmdsForArcGisPro3.ResultsForm;
using Newtonsoft.Json;
using DevExpress.Xpf.RichEdit;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using EmdsForArcGisPro3.Engines;
using Serilog;

namespace EmdsForArcGisPro3.Wizards;

public partial class CreateNewPortfolio
{
    public List<string> SymbologyColors { get; set; }
    public Guid AnalysisId { get; set; }
    public string ShapeType { get; set; }
    public Guid AssessmentId { get; set; }
    /// <summary>
    /// Cleared to an empty string by the budget-bucket route; nothing shown reads it afterwards.
    /// </summary>
    public string BudgetTable { get; set; }
    /// <summary>
    /// Filled only by the budget-bucket route, when the service answer has a "results" key, by
    /// deserializing that key's JSON into a DataTable.
    /// </summary>
    public DataTable? DtResults { get; set; }
    /// <summary>
    /// Geodatabase whose local path is both the target folder of the feature class copies and the
    /// place where the copies are looked up again by name through GetDefinitions.
    /// </summary>
    public Geodatabase? MasterWorkspace { get; set; }
    /// <summary>
    /// Set to an empty string at the start of the budget-bucket route, just like BudgetTable.
    /// </summary>
    public string? FundingTable { get; set; }
    public Geodatabase? CurrrentDataBase { get; set; }
    public string? InputTableName { get; set; }
    /// <summary>
    /// Rebuilt on every budget-bucket run as a single-row table with columns Budget1 to Budget3,
    /// then serialized to JSON for the service.
    /// </summary>
    private DataTable? _dtBudgetTable;
    /// <summary>
    /// Attribute table passed unchanged to every EmdsServices portfolio call. The unique, cost,
    /// benefit, prioritization and funding field names chosen in the combo boxes refer to its
    /// columns.
    /// </summary>
    public DataTable? InputTable { get; set; }
    /// <summary>
    /// Named "funding" and serialized to JSON for the budget-bucket service call. The shown code
    /// adds no columns or rows to it.
    /// </summary>
    private readonly DataTable _dtFundingTable = new();
    /// <summary>
    /// Result table of the last run. Depending on the route it comes from XML parsed by
    /// ConvertXmlStringToDataTable or from JSON, and ShowTable_Click hands it to the grid viewer.
    /// </summary>
    public DataTable? OutputTable { get; set; }
    /// <summary>
    /// Folder or file path combined with the result table name to build the layer Uri in the final
    /// route; its ".sqlite" text is swapped for ".gdb" for a second Uri.
    /// </summary>
    public string? MasterGeoDatabaseFileName { get; set; }
    /// <summary>
    /// Source feature class for both geoprocessing copies: FeatureClassToFeatureClass in the
    /// empty-category route and management.Copy in the final route.
    /// </summary>
    public FeatureClass selectedFeatureClass { get; set; }

    public string MyUniqueGuid { get; set; }
    public Guid ProjectId { get; set; }
    public Envelope initialExtent { get; set; }
    /// <summary>
    /// Read by the funding-category handler to find the distinct values of the chosen column, so it
    /// must be filled before the user picks a category.
    /// </summary>
    public DataTable dtInputTable;
    /// <summary>
    /// Backing source of the funding grid, with one text column and at most three rows, one per
    /// distinct category value. Its visible row count in the grid decides which processing route
    /// FundingNext_Click takes.
    /// </summary>
    private readonly DataTable _dtFundingGridTable = new() { Columns = { "FundingCategory" } };
    /// <summary>
    /// Holds the service's AliasName when a "layername" key was seen, otherwise its ViewName. The
    /// final route uses it as the name of the copied feature class.
    /// </summary>
    public string ResultTableName { get; set; }
    /// <summary>
    /// Used as the output name of the FeatureClassToFeatureClass copy, then overwritten with the
    /// service's ViewName once that copy step ends.
    /// </summary>
    public string OutputTableName { get; set; }
    /// <summary>
    /// Report text shown by ShowReport_Click. The budget-bucket route also passes its current value
    /// to the service as the comment text.
    /// </summary>
    public string ReportText { get; set; }
    public Guid ScenarioId { get; set; }

    public EmdsServices Services = new();
    public CreateNewPortfolio()
    {
        InitializeComponent();
    }
    public void InitMe()
    {
        // The category handler is attached here instead of in the constructor, so selecting a
        // funding category has no effect until a caller runs InitMe.
        CmbFundingCategory.SelectedIndexChanged += cmbFundingCategory_SelectedIndexChanged;
    }
    private void selectionItems_SelectedItemChanged(object sender, DevExpress.Xpf.Accordion.AccordionSelectedItemChangedEventArgs e)
    {
    }

    /// <summary>
    /// First wizard step: it only lets the user advance when a unique field name has been entered,
    /// and it unlocks the costs panel on the way.
    /// </summary>
    private void WelcomeNext_Click(object sender, RoutedEventArgs e)
    {

        if (string.IsNullOrEmpty(CmbUniqueFieldName.Text))
        {
            MessageBox.Show("You must enter in the unique field name before proceeding.");
        }
        else
        {
            // Switching the tab alone is not enough; the costs and benefits panel stays disabled
            // until this step passes validation.
            TcNewPrioritization.SelectTabItem(TabCostsBenefits);
            SpCostsAndBenefits.IsEnabled = true;
        }
    }
    private void WelcomeCancel_Click(object sender, RoutedEventArgs e)
    {
        // A false DialogResult tells the caller that no portfolio was produced.
        DialogResult = false;
        Close();
    }
    /// <summary>
    /// Checks run in a fixed order and the first failure shows its message and stops. Example:
    /// benefit field "B", prioritization field empty, cost field "C", cost units "$" and benefit
    /// units empty passes the first three checks and stops at the benefit-units message.
    /// </summary>
    private void CostNext_Click(object sender, RoutedEventArgs e)
    {
        // At least one of the two scoring fields is required; either one alone is accepted.
        if (string.IsNullOrEmpty(CmbBenefitsField.Text) && string.IsNullOrEmpty(CmbPrioritizationField.Text))
        {
            MessageBox.Show("You must either have a benefits field or a prioritization field name specified before continuing");
        }
        else if (string.IsNullOrEmpty(CmbCostsField.Text))
        {
            MessageBox.Show("You must specify a cost field before continuing");
        }
        else if (string.IsNullOrEmpty(TxtCostsUnits.Text))
        {
            MessageBox.Show("You must specify the cost units before continuing");
        }
        else if (string.IsNullOrEmpty(TxtBenefitUnits.Text) && !string.IsNullOrEmpty(CmbBenefitsField.Text) && string.IsNullOrEmpty(CmbPrioritizationField.Text))
        {
            MessageBox.Show("You must have specify units for benefits before continuing");
        }
        else if (string.IsNullOrEmpty(TxtPrioritizationUnits.Text) && !string.IsNullOrEmpty(CmbPrioritizationField.Text) && string.IsNullOrEmpty(CmbBenefitsField.Text))
        {
            MessageBox.Show("You must have specify units for the prioritization before continuing");
        }
        else
        {
            // Passing every check opens the budgets tab and enables its panel.
            TcNewPrioritization.SelectTabItem(TabBudgets);
            SpDefineBudget.IsEnabled = true;
        }
    }
    private void CostPrevious_Click(object sender, RoutedEventArgs e)
    {
        TcNewPrioritization.SelectTabItem(WelcomePage);
    }
    private void BudgetPrevious_Click(object sender, RoutedEventArgs e)
    {
        TcNewPrioritization.SelectTabItem(TabCostsBenefits);
    }
    /// <summary>
    /// Budget entry is not validated here; the total budget text is parsed only when
    /// FundingNext_Click runs.
    /// </summary>
    private void BudgetNext_Click(object sender, RoutedEventArgs e)
    {
        TcNewPrioritization.SelectTabItem(TabFunding);
    }

    /// <summary>
    /// Rebuilds the funding grid and the three budget label and text box pairs from the distinct
    /// values of the chosen column in dtInputTable. Only the first three distinct values get a
    /// bucket.
    /// </summary>
    private void cmbFundingCategory_SelectedIndexChanged(object sender, RoutedEventArgs e)
    {
        // An empty or null selection hides every bucket control and empties the grid.
        // FundingNext_Click then sees zero visible rows and takes the final route alone.
        if (string.IsNullOrEmpty(CmbFundingCategory.EditValue?.ToString()))
        {
            LblShowFundingCategroies.Visibility = Visibility.Hidden;
            LblBudget1.Visibility = Visibility.Hidden;
            LblBudget2.Visibility = Visibility.Hidden;
            LblBudget3.Visibility = Visibility.Hidden;
            TxtBudget1.Visibility = Visibility.Hidden;
            TxtBudget2.Visibility = Visibility.Hidden;
            TxtBudget3.Visibility = Visibility.Hidden;
            // Emptying the grid rows here is what makes a cleared category drop all earlier bucket
            // rows.
            _dtFundingGridTable.Rows.Clear();
        }
        else
        {
            // A category is chosen, so the first bucket is shown at once; buckets two and three
            // stay hidden until enough distinct values are found below.
            LblShowFundingCategroies.Visibility = Visibility.Visible;
            LblBudget1.Visibility = Visibility.Visible;
            LblBudget2.Visibility = Visibility.Hidden;
            LblBudget3.Visibility = Visibility.Hidden;
            LblShowFundingCategroies.Visibility = Visibility.Visible;
            TxtBudget1.Visibility = Visibility.Visible;
            TxtBudget2.Visibility = Visibility.Hidden;
            TxtBudget3.Visibility = Visibility.Hidden;
            // The grid is cleared before refilling so that picking another column never mixes its
            // values with the previous one's.
            _dtFundingGridTable.Rows.Clear();
            try
            {
                string columnName = CmbFundingCategory.EditValue.ToString();
                // Field<string> needs a text column, and other column types throw here, where the
                // catch shows the message. Example: values A, B, A, C, D give the list A, B, C, D
                // with cnt 4; the fourth value gets no bucket.
                var uniques = dtInputTable.AsEnumerable().Select(p => p.Field<string>(columnName)).Distinct().ToList();
                int cnt = uniques.Count;
                // With no rows in dtInputTable the list is empty, so only the first bucket stays
                // visible and the grid gets no rows.
                if (cnt > 0)
                {
                    DataRow dr = _dtFundingGridTable.NewRow();
                    // The first distinct value becomes both the label of bucket one and the first
                    // grid row.
                    dr[0] = uniques[0];
                    LblBudget1.Content = uniques[0];
                    _dtFundingGridTable.Rows.Add(dr);

                    // Two or more distinct values reveal bucket two.
                    if (cnt >= 2)
                    {
                        LblBudget2.Visibility = Visibility.Visible;
                        LblBudget2.Content = uniques[1];
                        TxtBudget2.Visibility = Visibility.Visible;
                        dr = _dtFundingGridTable.NewRow();
                        dr[0] = uniques[1];
                        _dtFundingGridTable.Rows.Add(dr);
                    }

                    // Three or more distinct values reveal bucket three, since cnt > 2 means at
                    // least three.
                    if (cnt > 2)
                    {
                        LblBudget3.Visibility = Visibility.Visible;
                        TxtBudget3.Visibility = Visibility.Visible;
                        LblBudget3.Content = uniques[2];
                        dr = _dtFundingGridTable.NewRow();
                        dr[0] = uniques[2];
                        _dtFundingGridTable.Rows.Add(dr);
                    }


                }

                // The grid is rebound to the same table object each time, so it reflects the rows
                // just added.
                SpFundingCategory.ItemsSource = _dtFundingGridTable;
            }
            catch (Exception ex)
            {
                // Failures while reading the column, such as a missing or non-text column, are
                // shown to the user; rows added before the failure stay in the grid.
                MessageBox.Show(ex.Message);
            }
        }
    }
    /// <summary>
    /// Parses an XML string into a DataTable and gives it a primary key when the XML defines none.
    /// It first tries the first constraint's column, then the first column. Every failure is
    /// written to debug output and the table built so far is returned, so callers always get a
    /// non-null table, possibly empty.
    /// </summary>
    public static DataTable ConvertXmlStringToDataTable(string s)
    {
        XmlReader xmlReader = XmlReader.Create(new StringReader(s));
        DataTable dt = new DataTable();

        try
        {
            // DataTable.ReadXml takes its columns from a schema in the XML, so the service output
            // must carry one; if reading throws, the outer catch returns the still-empty table.
            dt.ReadXml(xmlReader);

            bool isPkSet = false;
            // A key already defined by the XML schema is kept as it is.
            if (dt.PrimaryKey.Length < 1)
            {
                try
                {
                    if (dt.Constraints.Count > 0)
                    {
                        // The cast succeeds only when the first constraint is a UniqueConstraint;
                        // a foreign-key constraint throws InvalidCastException, which leaves
                        // isPkSet false and falls through to the first-column default.
                        dt.PrimaryKey = new DataColumn[] { ((UniqueConstraint)dt.Constraints[0]).Columns[0] };
                        isPkSet = true;
                    }
                }
                catch (Exception ex)
                {
                    isPkSet = false;
                    System.Diagnostics.Debug.WriteLine("Error setting pk via constraint: " + ex.Message);
                }

                try
                {
                    // The fallback runs when the constraint path found nothing or failed.
                    if (!isPkSet)
                    {
                        // Setting a key on a column with duplicate or null values throws; the
                        // catch then leaves the table without a primary key rather than failing.
                        dt.PrimaryKey = new DataColumn[] { dt.Columns[0] }; // just default with first column
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("Unable to set pk via first column, " + ex.Message);
                }
            }
        }
        catch (Exception ex1)
        {
            System.Diagnostics.Debug.WriteLine(ex1.Message);
        }

        return dt;
    }
    /// <summary>
    /// Runs the portfolio analysis when the user leaves the funding step. Empty text in the grid's
    /// first category cell selects the single-budget service route; any other category selects the
    /// budget-bucket route. With no funding rows, or once a route has filled the response map, the
    /// final block also runs. It calls the service only if no answer exists yet, then copies the
    /// feature class and writes InPortfolioSort. The handler is async void, so its awaits keep the
    /// window responsive while geoprocessing runs.
    /// </summary>
    private async void FundingNext_Click(object sender, RoutedEventArgs e)
    {
        // The finish tab is shown first so the progress bar and status text are visible while the
        // service and geoprocessing work.
        TcNewPrioritization.SelectTabItem(FinishPage);
        Cursor = Cursors.Arrow;
        StatusProgressBar.Visibility = Visibility.Visible;
        ProgressInformation.Content = "Processing portfolio";

        // Both maps ignore key case, so later lookups such as "ViewName" or "tableGeometries"
        // match whatever casing the service returns.
        Dictionary<string, string> response = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, object> response2a = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // A visible funding row means a category column was chosen and had at least one value in
        // dtInputTable.
        if (SpFundingCategory.VisibleRowCount > 0)
        {
            DevExpress.Xpf.Grid.GridColumn grdC = SpFundingCategory.Columns[0];

            // Reads the category text of the first visible row. When that text is empty, the run
            // uses the single-budget service call even though funding rows exist.
            var r1 = SpFundingCategory.GetCellValue(SpFundingCategory.GetRowHandleByVisibleIndex(0), grdC);
            if (string.IsNullOrEmpty(Convert.ToString(r1.ToString())))
            {
                try
                {
                    // An empty prioritization field is sent as "_". The budget text loses "$", ","
                    // and outer spaces and is parsed with the invariant culture, so
                    // "$1,250,000.50" becomes 1250000.5. Spaces in the analysis name become
                    // underscores, so "North Zone" is sent as "North_Zone".
                    response2a = EmdsServices.LpaProcessPortfolio1(InputTable, CmbUniqueFieldName.Text, CmbBenefitsField.Text, CmbFundingCategory.Text, CmbCostsField.Text, (string.IsNullOrEmpty(CmbPrioritizationField.Text) ? "_" : CmbPrioritizationField.Text),
                   Convert.ToDouble(TxtBudgetLevel.Text.Replace("$", "").Replace(",", "").Trim(), System.Globalization.CultureInfo.InvariantCulture), ProjectId, AssessmentId, AnalysisId, ScenarioId, TxtAnalysisName.Text.Replace(" ", "_"), TxtComments.RtfText,
                   TxtBenefitUnits.Text, TxtCostsUnits.Text, Convert.ToBoolean(Cost.IsChecked), Convert.ToBoolean(Benefit.IsChecked), Convert.ToBoolean(BenefitCostRatio.IsChecked), Convert.ToBoolean(Prioritization.IsChecked), Convert.ToBoolean(PrioritizationCostRatio.IsChecked), Convert.ToBoolean(Ascending.IsChecked));
                }
                catch (Exception exception)
                {
                    // A failed service call is logged, the status display is reset and the handler
                    // returns. The Finish item is left disabled.
                    Log.Error("Error LPAProcessPortfolio: {Error}.", exception.Message);
                    ProgressInformation.Content = "Status";
                    StatusProgressBar.Visibility = Visibility.Hidden;
                    return;
                }
                // A string copy of the answer, formatted with the invariant culture, drives the
                // key loop below, while response2a keeps the raw objects for the direct lookups.
                response = response2a.ToDictionary(x => x.Key, x => Convert.ToString(x.Value, System.Globalization.CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase);
                // The geometry and server entries are only written to debug output; nothing else
                // in this route reads them.
                string geoTypes = Convert.ToString(response2a["tableGeometries"]);
                System.Diagnostics.Debug.WriteLine(geoTypes);
                string serverName = Convert.ToString(response2a["serverDatabaseName"]);
                System.Diagnostics.Debug.WriteLine(serverName);

                OutputTable = new DataTable();
                // The "outputTable" entry is XML, and its columns decide which fields get added to
                // the copied feature class further down.
                OutputTable = ConvertXmlStringToDataTable(Convert.ToString(response2a["outputTable"]));

                // "---" is the delimiter between the sections of the report text.
                string[] seps = new string[] { "---" };

                // ViewName is the name used to find the copied feature class in the workspace, so
                // the lookup below works only when it equals OutputTableName, ignoring case.
                string outputTable = Convert.ToString(response2a["ViewName"]);
                FeatureClass outputFC = null;

                try
                {
                    // Parameter arrays for geoprocessing are built on the ArcGIS worker thread:
                    // the source feature class, the workspace path as output location and
                    // OutputTableName as output name.
                    IReadOnlyList<string> gpParams = await QueuedTask.Run(() =>
                    {
                        string out_feature_class = string.Empty;
                        out_feature_class = Path.Combine(MasterWorkspace.GetPath().LocalPath, OutputTableName);
                     
                        Console.WriteLine(out_feature_class);
                        IReadOnlyList<string> parts = Geoprocessing.MakeValueArray(selectedFeatureClass, MasterWorkspace.GetPath().LocalPath, OutputTableName);
                        return parts;
                    });
                    IReadOnlyList<string> parts2 = gpParams;
                    // One QueuedTask runs the copy, adds the result fields, then writes the
                    // values, so the fields exist before any row is updated.
                    string sr = await QueuedTask.Run(async () =>
                    {
                        ProgressDialog progDlg = new ArcGIS.Desktop.Framework.Threading.Tasks.ProgressDialog("feature Class to Feature Class...", "Cancel", 100, true);
                        // The feature class copy is awaited before the workspace definitions are
                        // listed, so the new feature class is present when it is looked up by
                        // name.
                        IGPResult myResult = await Geoprocessing.ExecuteToolAsync("FeatureClassToFeatureClass_conversion", parts2, null, new System.Threading.CancellationTokenSource().Token, null, GPExecuteToolFlags.AddToHistory);
                        Console.WriteLine(myResult.ReturnValue);
                        var fcd = MasterWorkspace.GetDefinitions<FeatureClassDefinition>();
                        List<string> featureclassList = fcd.Select(x => x.GetName()).ToList();
                        // Names are compared in lower case, and the last matching definition
                        // opened wins.
                        foreach (string featureclass in featureclassList)
                        {
                            if (featureclass.ToLower() == outputTable.ToLower())
                                outputFC = MasterWorkspace.OpenDataset<FeatureClass>(featureclass);
                        }
                      
                        // firstField marks the first result column to copy. It starts at 1, which
                        // skips column 0 when no match is found, and moves to the first column
                        // whose name starts with "c2_".
                        int firstField = 1;
                        int columnCount = OutputTable.Columns.Count;
                        int levelID = 2;
                        // Example: columns id, name, c1_x, c2_a, c2_b, PriorityScores give
                        // firstField 3, so c2_a, c2_b and PriorityScores are added; with no "c2_"
                        // column every column from index 1 on is added.
                        for (int i = 0; i < columnCount; i++)
                            if (OutputTable.Columns[i].ColumnName.StartsWith("c" + levelID + "_"))
                            {
                                firstField = i;
                                break;
                            }
                     
                        // Each result column gets a matching field type: double becomes Double,
                        // string becomes Text and Int32 becomes Long Integer. Columns of other
                        // types are skipped.
                        for (int i = firstField; i < OutputTable.Columns.Count; i++)
                        {
                            try
                            {
                                if (OutputTable.Columns[i].DataType == typeof(double))
                                {
                                    IReadOnlyList<string> props = Geoprocessing.MakeValueArray(outputFC, OutputTable.Columns[i].ColumnName, "Double", 9);
                                    var myResult2 = await Geoprocessing.ExecuteToolAsync("AddField_management", props, null, new System.Threading.CancellationTokenSource().Token, null, GPExecuteToolFlags.AddOutputsToMap | GPExecuteToolFlags.RefreshProjectItems);
                                }
                                if (OutputTable.Columns[i].DataType == typeof(string))
                                {
                                    IReadOnlyList<string> props = Geoprocessing.MakeValueArray(outputFC, OutputTable.Columns[i].ColumnName, "Text", 255);
                                    var myResult2 = await Geoprocessing.ExecuteToolAsync("AddField_management", props, null, new System.Threading.CancellationTokenSource().Token, null, GPExecuteToolFlags.AddOutputsToMap | GPExecuteToolFlags.RefreshProjectItems);
                                }
                                if (OutputTable.Columns[i].DataType == typeof(Int32))
                                {
                                    IReadOnlyList<string> props = Geoprocessing.MakeValueArray(outputFC, OutputTable.Columns[i].ColumnName, "Long Integer", 0);
                                    var myResult2 = await Geoprocessing.ExecuteToolAsync("AddField_management", props, null, new System.Threading.CancellationTokenSource().Token, null, GPExecuteToolFlags.AddOutputsToMap | GPExecuteToolFlags.RefreshProjectItems);
                                }
                            }
                            catch (Exception ex)
                            {
                               
                                Debug.WriteLine(ex.Message);
                            }
                        }
                        // PriorityScores is added on its own even if the loop above already added
                        // it; a failure here is caught by the outer catch of this route.
                        IReadOnlyList<string> parts3 =  Geoprocessing.MakeValueArray(outputFC, "PriorityScores", "Double", 9);
                        IGPResult myResult3 = await Geoprocessing.ExecuteToolAsync("AddField_management", parts3, null, new System.Threading.CancellationTokenSource().Token, null, GPExecuteToolFlags.AddOutputsToMap | GPExecuteToolFlags.RefreshProjectItems);
                        // The "1=1" clause selects every row of the copied feature class.
                        QueryFilter queryFilter = new QueryFilter { WhereClause = "1=1" };

                        var def = outputFC.GetDefinition();
                        IReadOnlyList<ArcGIS.Core.Data.Field> newTableColumnsList = def.GetFields();

                       
                        List<long> oidSet = new List<long>();
                        int offset = 0;

                        // Maps each field alias to its real field name, so a result column can be
                        // written through a field whose alias matches the column name.
                        Dictionary<string, string> aliasFieldLookupTable = new Dictionary<string, string>();

                        foreach (ArcGIS.Core.Data.Field column in newTableColumnsList)
                        {
                            try
                            {
                                string fieldName = column.Name;
                                bool fieldExists = newTableColumnsList.Any(f => f.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));

                                // Dictionary.Add throws on a repeated alias; the catch keeps the
                                // first field for that alias and logs the rest.
                                if (fieldExists)
                                    aliasFieldLookupTable.Add(
                                         column.AliasName,
                                         column.Name);
                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine(ex.Message);
                            }
                          
                        }
                        // A non-recycling cursor returns a separate Row object for each feature,
                        // so each one can be changed and stored.
                        using (RowCursor rowCursor = outputFC.Search(queryFilter, false))
                        {
                            while (rowCursor.MoveNext())
                            {
                                Row item = rowCursor.Current;
                                for (int i = firstField; i < OutputTable.Columns.Count; i++)
                                {
                                    try
                                    {
                                        // Only result columns whose name is a known field alias
                                        // are copied. The value is written to the field named like
                                        // the column and to the field the alias maps to.
                                        if (aliasFieldLookupTable.ContainsKey(OutputTable.Columns[i].ColumnName))
                                        {
                                            item[aliasFieldLookupTable[OutputTable.Columns[i].ColumnName]] =
                                                item[OutputTable.Columns[i].ColumnName] =
                                                    OutputTable.Rows[offset][OutputTable.Columns[i].ColumnName];
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Debug.WriteLine(ex.Message);
                                    }
                                    
                                }
                                
                                // The priority score is copied separately, so a missing
                                // PriorityScores column or field only skips this value.
                                try
                                {
                                    item["PriorityScores"] = OutputTable.Rows[offset]["PriorityScores"];
                                }
                                catch (Exception ex)
                                {

                                    Debug.WriteLine(ex.Message);
                                }
                                // Store is outside any inner try, so one failed store ends the
                                // whole update and is reported by the outer catch.
                                item.Store();
                                offset++;
                            }
                            // Any non-null string marks success for the check after the await.
                            return "hello";
                        }
                    });

                    if (sr is null)
                        System.Diagnostics.Debug.WriteLine("Error occdured");
                }
                catch (Exception ex)
                {
                    // Geoprocessing and update failures are only logged; parsing of the service
                    // answer below continues either way.
                    System.Diagnostics.Debug.WriteLine("Something went wrong with the gp here: " + ex.Message);
                }

                // From here on OutputTableName is the ViewName from the service, which later
                // routes and callers see.
                OutputTableName = outputTable;
                foreach (KeyValuePair<string, string> s in response)
                {
                    try
                    {
                        // A "layername" key switches the name used for the results to the
                        // AliasName entry. A missing AliasName is logged and leaves the ViewName.
                        if (s.Key.ToLower() == "layername")
                        {

                            try
                            {
                                var newTableName = response["AliasName"];
                                outputTable = newTableName;
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Debug.WriteLine("Error syncingformsqlite with error message = {Error}.", ex.Message);
                            }
                        }
                        if (s.Key.ToLower() == "report")
                        {
                            System.Diagnostics.Debug.WriteLine("Setting report text.");
                            // The report keeps only the second "---" section. Example:
                            // "head---body---tail" gives "body". With fewer than two sections the
                            // index throws and the outer catch logs it, leaving ReportText as it
                            // was.
                            ReportText = s.Value.Split(seps, StringSplitOptions.RemoveEmptyEntries)[1];
                            System.Diagnostics.Debug.WriteLine("Set Report Text.");
                        }

                        if (s.Key.ToLower() == "results")
                        {
                            System.Diagnostics.Debug.WriteLine("Get results table.");
                            // The JSON "results" entry replaces the XML-built OutputTable, and
                            // ResultTableName takes whichever name outputTable holds at that
                            // moment in the loop.
                            OutputTable = JsonConvert.DeserializeObject<DataTable>(s.Value);
                            System.Diagnostics.Debug.WriteLine("Got results table.");
                            ResultTableName = outputTable;
                        }
                    }
                    catch (Exception ex)
                    {

                        System.Diagnostics.Debug.WriteLine("General error part 1: {Error}.", ex.Message);
                    }
                }
            }
            else
            {
                // An empty first bucket is filled from the total budget, so a run with a category
                // but no bucket amounts puts the whole budget in bucket one.
                if ((string.IsNullOrEmpty(Convert.ToString(TxtBudget1.Text))))
                {
                    // Without a total budget there is nothing to copy into bucket one, so the user
                    // is told and the handler returns.
                    if ((string.IsNullOrEmpty(TxtBudgetLevel.Text)))
                    {
                        MessageBox.Show("You should enter a maximum budget amount at least for the first budget bucket.");
                        Cursor = Cursors.Arrow;
                        return;
                    }
                    TxtBudget1.Text = TxtBudgetLevel.Text;
                }

                //two budget buckets
                bool continueMe = false;
                try
                {

                    // Each bucket is parsed with the current culture, and a text that fails to
                    // parse counts as 0. Only the total has "$" and "," removed.
                    double.TryParse(TxtBudget1.Text, out var BudgetBucket1Value);
                    double.TryParse(TxtBudget2.Text, out var BudgetBucket2Value);
                    double.TryParse(TxtBudget3.Text, out var BudgetBucket3Value);
                    double.TryParse(TxtBudgetLevel.Text.Replace("$", "").Replace(",", "").Trim(), out var totalOne);
                    // The buckets must add up to the total within 0.01. Example: total
                    // "$1,000,000" with buckets 600000, 300000 and 100000 passes, while 600000 and
                    // 300000 with the third empty give 900000 and show the message.
                    if ((Math.Abs((BudgetBucket1Value + BudgetBucket2Value + BudgetBucket3Value) - totalOne) < 0.01))
                        continueMe = true;
                    if (!continueMe)
                    {
                        MessageBox.Show("You budget buckets must add up to equal " + TxtBudgetLevel.Text);
                        Cursor = Cursors.Arrow;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("general error =" + ex.Message + Environment.NewLine);
                }
                // Both table-name properties are reset before the new funding and budget JSON is
                // built.
                FundingTable = string.Empty;
                BudgetTable = string.Empty;
                _dtFundingTable.TableName = "funding";
                // Newtonsoft serializes a DataTable as a JSON array of row objects.
                string dtFunding = JsonConvert.SerializeObject(_dtFundingTable);

                try
                {
                    // One row holds the three bucket amounts; buckets two and three default to 0
                    // and are read only when their labels report IsVisible.
                    _dtBudgetTable = new DataTable();
                    _dtBudgetTable.TableName = "budget";
                    _dtBudgetTable.Columns.Add(new DataColumn("Budget1", Type.GetType("System.Double")));
                    _dtBudgetTable.Columns.Add(new DataColumn("Budget2", Type.GetType("System.Double")));
                    _dtBudgetTable.Columns.Add(new DataColumn("Budget3", Type.GetType("System.Double")));
                    DataRow dtBudgeting = _dtBudgetTable.NewRow();
                    try
                    {
                        // An amount that fails invariant parsing is logged, and that cell keeps
                        // whatever was set before the failure.
                        dtBudgeting[0] = Convert.ToDouble(TxtBudget1.Text, System.Globalization.CultureInfo.InvariantCulture);
                        dtBudgeting[1] = 0;
                        dtBudgeting[2] = 0;
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("error in adding dtBudgeting[0] with " + TxtBudget1.Text + " with an error :" + ex.Message + Environment.NewLine);
                    }
                    try
                    {
                        if (LblBudget2.IsVisible)
                            dtBudgeting[1] = Convert.ToDouble(TxtBudget2.Text, System.Globalization.CultureInfo.InvariantCulture);

                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("error in adding dtBudgeting[1] with " + TxtBudget2.Text + " with an error :" + ex.Message + Environment.NewLine);
                    }
                    try
                    {
                        if (LblBudget3.IsVisible)
                            dtBudgeting[2] = Convert.ToDouble(TxtBudget3.Text, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("error in adding dtBudgeting[2] with " + TxtBudget3.Text + " with an error :" + ex.Message + Environment.NewLine);
                    }
                    // The row is added even when some conversions failed.
                    _dtBudgetTable.Rows.Add(dtBudgeting);

                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("general error: " + ex.Message + Environment.NewLine);
                }
                string dtBudget = JsonConvert.SerializeObject(_dtBudgetTable);

                // The budget-bucket service call gets the funding and budget tables as JSON, and
                // the current ReportText in place of the comments. It has no prioritization field
                // or ratio flags.
                response2a = EmdsServices.LpaProcessPortfolioWithPortfolio(InputTable, CmbUniqueFieldName.Text, CmbBenefitsField.Text, CmbFundingCategory.Text, CmbCostsField.Text, Convert.ToDouble(TxtBudgetLevel.Text.Replace("$", "").Replace(",", "").Trim(), System.Globalization.CultureInfo.InvariantCulture), ProjectId, AssessmentId, AnalysisId,
                    ScenarioId, TxtAnalysisName.Text.Replace(" ", "_"), ReportText, TxtBenefitUnits.Text, TxtCostsUnits.Text, Convert.ToBoolean(Cost.IsChecked), Convert.ToBoolean(Benefit.IsChecked), Convert.ToBoolean(BenefitCostRatio.IsChecked), Convert.ToBoolean(Ascending.IsChecked), dtFunding, dtBudget);
                // As in the first route, the answer is turned into strings with the invariant
                // culture for the key loop below.
                response = response2a.ToDictionary(x => x.Key, x => Convert.ToString(x.Value, System.Globalization.CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase);
                System.Diagnostics.Debug.WriteLine("Inside LPAProcessPortfolioWithPortfolio.");

                // An answer with fewer than three keys is only logged; no results, report or names
                // are taken from it.
                if (response.Count < 3)
                {
                    System.Diagnostics.Debug.WriteLine("not supposed to have fewer than 3 keys");
                }
                else
                {
                    // ViewName is the default result name. A "layername" key replaces it with
                    // AliasName when that entry exists.
                    string geoTypes = response["tableGeometries"];
                    string[] seps = new string[] { "---" };
                    var outputTable = response["ViewName"];
                    foreach (KeyValuePair<string, string> s in response)
                    {

                        try
                        {
                            if (s.Key.ToLower() == "layername")
                            {
                                try
                                {
                                    var newTableName = response["AliasName"];
                                    outputTable = newTableName;
                                }
                                catch (Exception ex)
                                {
                                    System.Diagnostics.Debug.WriteLine(ex.Message);
                                }

                                // The result name is recorded here before any layer styling is
                                // attempted, so it stays set even if styling throws.
                                ResultTableName = outputTable;
                                Camera camera = new Camera();

                                FeatureLayer resultLayer = null;
                                if (ShapeType == "Line")
                                {
                                    CIMStroke outline = SymbolFactory.Instance.ConstructStroke(
                                        ColorFactory.Instance.BlackRGB, 0.5,
                                        SimpleLineStyle.Solid);

                                    // When borders are turned off, the outline is rebuilt with
                                    // zero width.
                                    if (!Convert.ToBoolean(ChkDrawBorders.IsChecked))
                                    {
                                        outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB,
                                            0.0, SimpleLineStyle.Solid);
                                    }
                                    // Two defined-interval breaks on PriorityScores: values from 0
                                    // up to 0.8 get the red symbol and values above 0.8 up to 2
                                    // get the blue one, both at alpha 100.
                                    List<CIMClassBreak> listClassBreaks = new()
                                    {
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance
                                                .ConstructLineSymbol(ColorFactory.Instance.CreateRGBColor(255, 0, 0, 100))
                                                .MakeSymbolReference(),
                                            UpperBound = 0.8
                                        },
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance
                                                .ConstructLineSymbol(ColorFactory.Instance.CreateRGBColor(0, 0, 255, 100))
                                                .MakeSymbolReference(),
                                            UpperBound = 2
                                        },
                                    };
                                    await QueuedTask.Run(() =>
                                    {
                                        CIMClassBreaksRenderer cIMClassBreaksRenderer = new CIMClassBreaksRenderer
                                        {
                                            ClassBreakType = ClassBreakType.GraduatedColor,
                                            ClassificationMethod = ClassificationMethod.DefinedInterval,
                                            Field = "PriorityScores",
                                            MinimumBreak = 0,
                                            Breaks = listClassBreaks.ToArray()
                                        };
                                        resultLayer.SetRenderer(cIMClassBreaksRenderer);
                                    });
                                }
                                else if (ShapeType == "Point")
                                {
                                    CIMStroke outline = SymbolFactory.Instance.ConstructStroke(
                                        ColorFactory.Instance.BlackRGB, 0.5,
                                        SimpleLineStyle.Solid);

                                    if (!Convert.ToBoolean(ChkDrawBorders.IsChecked))
                                    {
                                        outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB,
                                            0.0, SimpleLineStyle.Solid);
                                    }
                                    // Same break layout as the line case, using hexagon markers of
                                    // size 2.
                                    List<CIMClassBreak> listClassBreaks = new()
                                    {
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance
                                                .ConstructPointSymbol(ColorFactory.Instance.CreateRGBColor(255, 0, 0, 100), 2,
                                                    SimpleMarkerStyle.Hexagon)
                                                .MakeSymbolReference(),
                                            UpperBound = 0.8
                                        },
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance
                                                .ConstructPointSymbol(ColorFactory.Instance.CreateRGBColor(0, 0, 255, 100), 2,
                                                    SimpleMarkerStyle.Hexagon)
                                                .MakeSymbolReference(),
                                            UpperBound = 2
                                        },
                                    };
                                    await QueuedTask.Run(() =>
                                    {
                                        CIMClassBreaksRenderer cIMClassBreaksRenderer = new CIMClassBreaksRenderer
                                        {
                                            ClassBreakType = ClassBreakType.GraduatedColor,
                                            ClassificationMethod = ClassificationMethod.DefinedInterval,
                                            Field = "PriorityScores",
                                            MinimumBreak = 0,
                                            Breaks = listClassBreaks.ToArray()
                                        }; resultLayer.SetRenderer(cIMClassBreaksRenderer);
                                    });


                                }
                                else
                                {
                                    //polygon
                                    CIMStroke outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB, 0.5,
                                        SimpleLineStyle.Solid);

                                    if (!Convert.ToBoolean(ChkDrawBorders.IsChecked))
                                    {
                                        outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB,
                                            0.0, SimpleLineStyle.Solid);
                                    }
                                    // Polygon breaks reuse the outline above, so the draw-borders
                                    // option affects the fill symbols' edges.
                                    List<CIMClassBreak> listClassBreaks = new()
                                    {
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.CreateRGBColor(255, 0, 0, 100),
                                                SimpleFillStyle.Solid, outline).MakeSymbolReference(),
                                            UpperBound = .8
                                        },
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.CreateRGBColor(0, 0, 255, 100),
                                                SimpleFillStyle.Solid, outline).MakeSymbolReference(),
                                            UpperBound = 2
                                        },
                                    };
                                    await QueuedTask.Run(() =>
                                    {
                                        CIMClassBreaksRenderer cIMClassBreaksRenderer = new CIMClassBreaksRenderer
                                        {
                                            ClassBreakType = ClassBreakType.GraduatedColor,
                                            ClassificationMethod = ClassificationMethod.DefinedInterval,
                                            Field = "PriorityScores",
                                            MinimumBreak = 0,
                                            Breaks = listClassBreaks.ToArray()
                                        };
                                        resultLayer.SetRenderer(cIMClassBreaksRenderer);
                                    });
                                    SymbologyDefinition symbologyDefinition = new SymbologyDefinition
                                    {
                                        Color = "255,0,0,0",
                                        StartValue = -0.1,
                                        EndValue = 0.8,
                                        Name = "In Portfolio",
                                        LineStyle = "Solid",
                                        LineWidth = "1.0"
                                    };
                                    SymbologyDefinition symbologyDefinition2 = new SymbologyDefinition
                                    {
                                        Color = "255,0,0,0",
                                        StartValue = .9,
                                        EndValue = 2.1,
                                        Name = "Not In Portfolio",
                                        LineStyle = "Solid",
                                        LineWidth = "1.0"
                                    };

                                    List<SymbologyDefinition> symbologyDefinitions = new()
                                    {
                                        symbologyDefinition,
                                        symbologyDefinition2
                                    };
                                }

                            }
                            // The report is cut to its second "---" section. The second split
                            // finds no delimiter left, so the single piece is appended with a line
                            // break. Example: "a---b---c" gives "b" followed by a newline.
                            if (s.Key.ToLower() == "report")
                            {
                                string[] seps2 = new string[] { "---" };
                                var initString1 = s.Value.Split(seps, StringSplitOptions.RemoveEmptyEntries)[1].Split(seps2, StringSplitOptions.RemoveEmptyEntries);
                                var finalString = string.Empty;
                                var finalBuilder = new StringBuilder();
                                foreach (var sInfo in initString1)
                                    finalBuilder.AppendLine(sInfo);
                                finalString = finalBuilder.ToString();

                                ReportText = finalString;
                            }
                            if (s.Key.ToLower() == "results")
                            {
                                // Results from this route go into DtResults, not OutputTable.
                                DtResults = JsonConvert.DeserializeObject<DataTable>(s.Value);
                                ResultTableName = outputTable;
                            }
                        }
                        catch (Exception exception)
                        {
                            System.Diagnostics.Debug.WriteLine(exception.Message);
                        }
                    }
                }

            }
        }
        // without a funding category, or with the answer (response) of a route above: the table is written below
        if (SpFundingCategory.VisibleRowCount == 0 || response.Count > 0)
        {
            if (string.IsNullOrEmpty(string.Empty))
            {
                var testme = CmbFundingCategory.Text;
                // A run with no funding category sends "_____" as the category field.
                if (string.IsNullOrEmpty(testme))
                    testme = "_____";
                System.Diagnostics.Debug.WriteLine("Going final route.");

                try
                {
                    // The service is called only when no earlier route produced an answer, and
                    // benefit units fall back to prioritization units when benefit units are
                    // empty.
                    if (response.Count == 0)
                    response2a = EmdsServices.LpaProcessPortfolio1(InputTable, CmbUniqueFieldName.Text, CmbBenefitsField.Text, testme, CmbCostsField.Text, string.IsNullOrEmpty(CmbPrioritizationField.Text) ? "_" : CmbPrioritizationField.Text, System.Convert.ToDouble(TxtBudgetLevel.Text.Replace("$", "").Replace(",", "").Trim(), System.Globalization.CultureInfo.InvariantCulture), ProjectId, AssessmentId, AnalysisId, ScenarioId, TxtAnalysisName.Text.Replace(" ", "_"), TxtComments.RtfText,
                   (string.IsNullOrEmpty(TxtBenefitUnits.Text) ? TxtPrioritizationUnits.Text : TxtBenefitUnits.Text), TxtCostsUnits.Text, Convert.ToBoolean(Cost.IsChecked), Convert.ToBoolean(Benefit.IsChecked), Convert.ToBoolean(BenefitCostRatio.IsChecked), Convert.ToBoolean(Prioritization.IsChecked), Convert.ToBoolean(PrioritizationCostRatio.IsChecked), Convert.ToBoolean(Ascending.IsChecked));
                    response = response2a.ToDictionary(x => x.Key, x => Convert.ToString(x.Value, System.Globalization.CultureInfo.InvariantCulture), StringComparer.OrdinalIgnoreCase);

                }
                catch (Exception ex)
                {

                    // A failed call resets the status display and ends the handler before anything
                    // is copied.
                    Debug.WriteLine("Error in calculation: {Error}.", ex.Message);
                    ProgressInformation.Content = "Status";
                    StatusProgressBar.Visibility = Visibility.Hidden;
                    return;
                }

                Debug.WriteLine("Called portfolio.");
                Debug.WriteLine("Get Properties (2).");
                string[] seps = new string[] { "---" };
                try
                {
                    Debug.WriteLine(response["ViewName"]);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
                // Both names start as the ViewName; the "layername" step below sets outputTable
                // back to ViewName after copying.
                var outputTable = response["ViewName"];
                var Actualoutputtablename = response["ViewName"];
                Debug.WriteLine("Get ViewName (2).");
                foreach (KeyValuePair<string, string> s in response)
                {
                    try
                    {
                        Debug.WriteLine("For each.");
                        // For a "layername" key, the selected feature class is copied under
                        // ResultTableName into the workspace, InPortfolioSort is added and the
                        // "Selected" column of OutputTable is written into it.
                        if (s.Key.ToLower() == "layername")
                        {
                            // The copy is named after ResultTableName as it stands now, which a
                            // "results" key handled in an earlier route may already have set.
                            var newOutTableName = ResultTableName;

                            string out_feature_class = string.Empty;
                            try
                            {
                                FeatureClass outputFC = null;
                                try
                                {
                                    IReadOnlyList<string> gpParams = await QueuedTask.Run(() =>
                                    {
                                        // out_feature_class is combined from
                                        // MasterGeoDatabaseFileName and is used only for the layer
                                        // Uri further down.
                                        out_feature_class = Path.Combine(MasterGeoDatabaseFileName, newOutTableName);

                                        Console.WriteLine(out_feature_class);
                                        // The copy source is the workspace path plus the feature
                                        // class name with backslashes removed, and the target is
                                        // the workspace path plus the new name.
                                        return Geoprocessing.MakeValueArray(
                                            MasterWorkspace.GetPath().LocalPath + "\\" +
                                            selectedFeatureClass.GetName().Replace("\\", ""),

                                            MasterWorkspace.GetPath().LocalPath + "\\" + newOutTableName);
                                    });
                                    IReadOnlyList<string> parts2 = gpParams;

                                    // A snapshot of OutputTable is taken so that a "results" key
                                    // handled later in this loop cannot change the rows being
                                    // written.
                                    DataTable results = OutputTable.Copy();

                                    ProgressInformation.Content = "Now saving table to db";
                                    //Make a copy of the data into gdb table
                                    string sr = await QueuedTask.Run(async () =>
                                    {
                                        ProgressDialog progDlg =
                                            new ArcGIS.Desktop.Framework.Threading.Tasks.ProgressDialog(
                                                "feature Class to Feature Class...", "Cancel", 100, true);

                                        // The copy is awaited before the definitions are listed,
                                        // so the new feature class can be found by name.
                                        IGPResult myResult = await Geoprocessing.ExecuteToolAsync("management.Copy",
                                            parts2, null, new System.Threading.CancellationTokenSource().Token, null, GPExecuteToolFlags.AddToHistory);
                                        Console.WriteLine(myResult.ReturnValue);

                                        var fcd = MasterWorkspace.GetDefinitions<FeatureClassDefinition>();
                                        List<string> featureclassList = fcd.Select(x => x.GetName()).ToList();
                                        foreach (string featureclass in featureclassList)
                                        {
                                            // Only a definition named "main." followed by the new
                                            // name, compared case-insensitively, is opened as the
                                            // target.
                                            if (featureclass.ToLower() == "main." + newOutTableName.ToLower())
                                                outputFC = MasterWorkspace.OpenDataset<FeatureClass>(featureclass);
                                        }

                                        int columnCount = results.Columns.Count;

                                        // InPortfolioSort is added as a nullable Long Integer
                                        // field whose alias is its own name.
                                        IReadOnlyList<string> parts5 =  Geoprocessing.MakeValueArray(outputFC, "InPortfolioSort", "Long Integer", 0, 0, 0, "InPortfolioSort", true);
                                        IGPResult myResult5 = await Geoprocessing.ExecuteToolAsync("AddField_management", parts5, null, new System.Threading.CancellationTokenSource().Token, null, GPExecuteToolFlags.AddOutputsToMap | GPExecuteToolFlags.RefreshProjectItems);
                                        QueryFilter queryFilter = new QueryFilter { WhereClause = "1=1" };

                                        var def = outputFC.GetDefinition();
                                        IReadOnlyList<ArcGIS.Core.Data.Field> newTableColumnsList = def.GetFields();

                                    
                                        List<long> oidSet = new List<long>();
                                        int offset = 0;

                                        // Every feature is read with a non-recycling cursor so
                                        // that each Row can be stored.
                                        using (RowCursor rowCursor = outputFC.Search(queryFilter, false))
                                        {
                                            while (rowCursor.MoveNext())
                                            {
                                                Row item = rowCursor.Current;
                                                try
                                                {
                                                    // The n-th feature takes the "Selected" value of
                                                    // results row n - 1. A missing column or row is
                                                    // logged and the feature is stored unchanged.
                                                    item["InPortfolioSort"] = results.Rows[offset]["Selected"];
                                                }
                                                catch (Exception ex)
                                                {
                                                
                                                    System.Diagnostics.Debug.WriteLine(ex.Message);
                                                }

                                                try
                                                {
                                                    // Stores are wrapped one by one, so a failing
                                                    // feature does not stop the rest.
                                                    item.Store();
                                                }
                                                catch (Exception ex)
                                                {
                                                
                                                    System.Diagnostics.Debug.WriteLine(ex.Message);
                                                }
                                                offset++;
                                            }
                                            return "hello";
                                        }
                                    });

                                    if (sr is null)
                                        System.Diagnostics.Debug.WriteLine("Error occdured");
                                }
                                catch (Exception ex)
                                {
                                    // Copy or update failures are logged, and the handler goes on
                                    // with the layer settings below.
                                    System.Diagnostics.Debug.WriteLine("Something went wrong with the gp here: " + ex.Message);
                                }

                                System.Uri featureClassUriVisibility = new System.Uri(Path.Combine(MasterGeoDatabaseFileName.Replace(".sqlite", ".gdb"), newOutTableName));
                                var layerParamsVisibility =
                                    new FeatureLayerCreationParams(featureClassUriVisibility) { IsVisible = true };

                                System.Diagnostics.Debug.WriteLine("Sync layer: {outputTable}", outputTable);

                                var newTableName = response["ViewName"];
                                // outputTable goes back to ViewName here, so a later "results" key
                                // names the result table after the view.
                                outputTable = newTableName;

                                // A Uri needs an absolute path here; a relative
                                // MasterGeoDatabaseFileName throws, and the catch below logs it.
                                Uri featureClassUri = new Uri(out_feature_class);

                                FeatureLayerCreationParams featureLayerParams = new FeatureLayerCreationParams(featureClassUri);

                                FeatureLayer featureLayer = null;
                                if (ShapeType == "Line")
                                {
                                    CIMStroke outline = SymbolFactory.Instance.ConstructStroke(
                                        ColorFactory.Instance.BlackRGB, 0.5,
                                        SimpleLineStyle.Solid);

                                    if (!Convert.ToBoolean(ChkDrawBorders.IsChecked))
                                    {
                                        outline = SymbolFactory.Instance.ConstructStroke(
                                            ColorFactory.Instance.BlackRGB,
                                            0.0, SimpleLineStyle.Solid);
                                    }
                                    // Breaks on InPortfolioSort: a value up to 0.2, such as 0,
                                    // takes the red "Not In Portfolio" symbol, and a value up to
                                    // 1.1, such as 1, takes the blue one.
                                    List<CIMClassBreak> listClassBreaks = new()
                                    {
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance.ConstructLineSymbol(ColorFactory.Instance.CreateRGBColor(255, 0, 0, 100), 1, SimpleLineStyle.Solid).MakeSymbolReference(),
                                            UpperBound = 0.2,
                                            Label = "Not In Portfolio"
                                        },
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance
                                                .ConstructLineSymbol(ColorFactory.Instance.CreateRGBColor(0, 0, 255, 100), 1,
                                                    SimpleLineStyle.Solid)
                                                .MakeSymbolReference(),
                                            UpperBound = 1.1,
                                            Label = "InPortfolio"
                                        },
                                    };
                                    await QueuedTask.Run(() =>
                                    {
                                        CIMClassBreaksRenderer cIMClassBreaksRenderer =
                                            new CIMClassBreaksRenderer
                                            {
                                                ClassBreakType = ClassBreakType.GraduatedColor,
                                                ClassificationMethod = ClassificationMethod.DefinedInterval,
                                                Field = "InPortfolioSort",
                                                MinimumBreak = 0,
                                                Breaks = listClassBreaks.ToArray()
                                            };
                                        featureLayer.SetRenderer(cIMClassBreaksRenderer);
                                    });
                                }
                                else if (ShapeType == "Point")
                                {
                                    CIMStroke outline = SymbolFactory.Instance.ConstructStroke(
                                        ColorFactory.Instance.BlackRGB, 0.5,
                                        SimpleLineStyle.Solid);

                                    if (!Convert.ToBoolean(ChkDrawBorders.IsChecked))
                                    {
                                        outline = SymbolFactory.Instance.ConstructStroke(
                                            ColorFactory.Instance.BlackRGB,
                                            0.0, SimpleLineStyle.Solid);
                                    }
                                    // Point breaks follow the same split at 0.2 and 1.2, using
                                    // hexagon markers of size 2.
                                    List<CIMClassBreak> listClassBreaks = new()
                                    {
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance.ConstructPointSymbol(ColorFactory.Instance.CreateRGBColor(255, 0, 0, 100), 2, SimpleMarkerStyle.Hexagon).MakeSymbolReference(),
                                            UpperBound = 0.2,
                                            Label = "Not InPortfolio"
                                        },
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance
                                                .ConstructPointSymbol(ColorFactory.Instance.CreateRGBColor(0, 0, 255, 100), 2,
                                                    SimpleMarkerStyle.Hexagon)
                                                .MakeSymbolReference(),
                                            UpperBound = 1.2,
                                            Label = "In Portfolio"
                                        },
                                    };
                                    await QueuedTask.Run(() =>
                                    {
                                        CIMClassBreaksRenderer cIMClassBreaksRenderer =
                                            new CIMClassBreaksRenderer
                                            {
                                                ClassBreakType = ClassBreakType.GraduatedColor,
                                                ClassificationMethod = ClassificationMethod.DefinedInterval,
                                                Field = "InPortfolioSort",
                                                MinimumBreak = 0,
                                                Breaks = listClassBreaks.ToArray()
                                            };
                                        featureLayer.SetRenderer(cIMClassBreaksRenderer);
                                    });


                                }
                                else
                                {
                                    //polygon
                                    CIMStroke outline = SymbolFactory.Instance.ConstructStroke(
                                        ColorFactory.Instance.BlackRGB, 0.5,
                                        SimpleLineStyle.Solid);

                                    if (!Convert.ToBoolean(ChkDrawBorders.IsChecked))
                                    {
                                        outline = SymbolFactory.Instance.ConstructStroke(
                                            ColorFactory.Instance.BlackRGB,
                                            0.0, SimpleLineStyle.Solid);
                                    }
                                    // Polygon breaks end exactly at 0 and 1, so InPortfolioSort 0
                                    // takes the red symbol and 1 takes the blue one.
                                    List<CIMClassBreak> listClassBreaks = new()
                                    {
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.CreateRGBColor(255, 0, 0, 100),
                                                SimpleFillStyle.Solid, outline).MakeSymbolReference(),
                                            UpperBound = 0,
                                            Label = "Not InPortfolio"
                                        },
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.CreateRGBColor(0, 0, 255, 100),
                                                SimpleFillStyle.Solid, outline).MakeSymbolReference(),
                                            UpperBound = 1,
                                            Label = "InPortfolio"
                                        },
                                    };
                                    await QueuedTask.Run(() =>
                                    {
                                        CIMClassBreaksRenderer cIMClassBreaksRenderer = new CIMClassBreaksRenderer
                                        {
                                            ClassBreakType = ClassBreakType.GraduatedColor,
                                            ClassificationMethod = ClassificationMethod.DefinedInterval,
                                            Field = "InPortfolioSort",
                                            MinimumBreak = 0,
                                            Breaks = listClassBreaks.ToArray()
                                        };
                                        featureLayer.SetRenderer(cIMClassBreaksRenderer);

                                        List<FeatureLayer> _myLayers = new List<FeatureLayer> { featureLayer };
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine("Error syncing (2): {Error}.", ex.Message);
                            }

                            // A second styling pass on PriorityScores follows, using the same
                            // breaks at 0.8 and 2 as the budget-bucket route.
                            try
                            {
                                Camera camera = new Camera();

                                FeatureLayer resultLayer = null;
                                if (ShapeType == "Line")
                                {
                                    CIMStroke outline = SymbolFactory.Instance.ConstructStroke(
                                        ColorFactory.Instance.BlackRGB, 0.5,
                                        SimpleLineStyle.Solid);

                                    if (!Convert.ToBoolean(ChkDrawBorders.IsChecked))
                                    {
                                        outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB,
                                            0.0, SimpleLineStyle.Solid);
                                    }
                                    List<CIMClassBreak> listClassBreaks = new()
                                    {
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance
                                                .ConstructLineSymbol(ColorFactory.Instance.CreateRGBColor(255, 0, 0, 100))
                                                .MakeSymbolReference(),
                                            UpperBound = 0.8
                                        },
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance
                                                .ConstructLineSymbol(ColorFactory.Instance.CreateRGBColor(0, 0, 255, 100))
                                                .MakeSymbolReference(),
                                            UpperBound = 2
                                        },
                                    };
                                    await QueuedTask.Run(() =>
                                    {
                                        CIMClassBreaksRenderer cIMClassBreaksRenderer = new CIMClassBreaksRenderer
                                        {
                                            ClassBreakType = ClassBreakType.GraduatedColor,
                                            ClassificationMethod = ClassificationMethod.DefinedInterval,
                                            Field = "PriorityScores",
                                            MinimumBreak = 0,
                                            Breaks = listClassBreaks.ToArray()
                                        };
                                        resultLayer.SetRenderer(cIMClassBreaksRenderer);
                                    });
                                }
                                else if (ShapeType == "Point")
                                {
                                    CIMStroke outline = SymbolFactory.Instance.ConstructStroke(
                                        ColorFactory.Instance.BlackRGB, 0.5,
                                        SimpleLineStyle.Solid);

                                    if (!Convert.ToBoolean(ChkDrawBorders.IsChecked))
                                    {
                                        outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB,
                                            0.0, SimpleLineStyle.Solid);
                                    }
                                    List<CIMClassBreak> listClassBreaks = new()
                                    {
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance
                                                .ConstructPointSymbol(ColorFactory.Instance.CreateRGBColor(255, 0, 0, 100), 2,
                                                    SimpleMarkerStyle.Hexagon)
                                                .MakeSymbolReference(),
                                            UpperBound = 0.8
                                        },
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance
                                                .ConstructPointSymbol(ColorFactory.Instance.CreateRGBColor(0, 0, 255, 100), 2,
                                                    SimpleMarkerStyle.Hexagon)
                                                .MakeSymbolReference(),
                                            UpperBound = 2
                                        },
                                    };
                                    await QueuedTask.Run(() =>
                                    {
                                        CIMClassBreaksRenderer cIMClassBreaksRenderer = new CIMClassBreaksRenderer
                                        {
                                            ClassBreakType = ClassBreakType.GraduatedColor,
                                            ClassificationMethod = ClassificationMethod.DefinedInterval,
                                            Field = "PriorityScores",
                                            MinimumBreak = 0,
                                            Breaks = listClassBreaks.ToArray()
                                        }; resultLayer.SetRenderer(cIMClassBreaksRenderer);
                                    });


                                }
                                else
                                {
                                    //polygon
                                    CIMStroke outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB, 0.5,
                                        SimpleLineStyle.Solid);

                                    if (!Convert.ToBoolean(ChkDrawBorders.IsChecked))
                                    {
                                        outline = SymbolFactory.Instance.ConstructStroke(ColorFactory.Instance.BlackRGB,
                                            0.0, SimpleLineStyle.Solid);
                                    }
                                    List<CIMClassBreak> listClassBreaks = new()
                                    {
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.CreateRGBColor(255, 0, 0, 100),
                                                SimpleFillStyle.Solid, outline).MakeSymbolReference(),
                                            UpperBound = .8
                                        },
                                        new CIMClassBreak
                                        {
                                            Symbol = SymbolFactory.Instance.ConstructPolygonSymbol(ColorFactory.Instance.CreateRGBColor(0, 0, 255, 100),
                                                SimpleFillStyle.Solid, outline).MakeSymbolReference(),
                                            UpperBound = 2
                                        },
                                    };
                                    await QueuedTask.Run(() =>
                                    {
                                        CIMClassBreaksRenderer cIMClassBreaksRenderer = new CIMClassBreaksRenderer
                                        {
                                            ClassBreakType = ClassBreakType.GraduatedColor,
                                            ClassificationMethod = ClassificationMethod.DefinedInterval,
                                            Field = "PriorityScores",
                                            MinimumBreak = 0,
                                            Breaks = listClassBreaks.ToArray()
                                        };
                                        resultLayer.SetRenderer(cIMClassBreaksRenderer);
                                    });
                                    SymbologyDefinition symbologyDefinition = new SymbologyDefinition
                                    {
                                        Color = "255,0,0,0",
                                        StartValue = -0.1,
                                        EndValue = 0.8,
                                        Name = "In Portfolio",
                                        LineStyle = "Solid",
                                        LineWidth = "1.0"
                                    };
                                    SymbologyDefinition symbologyDefinition2 = new SymbologyDefinition
                                    {
                                        Color = "255,0,0,0",
                                        StartValue = .9,
                                        EndValue = 2.1,
                                        Name = "Not In Portfolio",
                                        LineStyle = "Solid",
                                        LineWidth = "1.0"
                                    };

                                    List<SymbologyDefinition> symbologyDefinitions = new()
                                    {
                                        symbologyDefinition,
                                        symbologyDefinition2
                                    };
                                }

                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine("General map error(2) with error message = {Error}.", ex.Message);
                            }
                        }
                        // In this route the report text is kept whole, without the "---" cut the
                        // earlier routes apply.
                        if (s.Key.ToLower() == "report")
                        {
                            try
                            {
                                Debug.WriteLine("Setting Report(2).");
                                ReportText = s.Value;
                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine("Error report (2) with message = {Error}.", ex.Message);
                            }

                        }
                        if (s.Key.ToLower() == "results")
                        {
                            try
                            {
                                Debug.WriteLine("Get results table(2).");
                                // The "results" entry is read as XML here, unlike the JSON read of
                                // the first two routes.
                                OutputTable = ConvertXmlStringToDataTable(s.Value);
                                Debug.WriteLine("Got Results table (2).");

                                // Both result names take outputTable, which is the ViewName once a
                                // "layername" key has been handled.
                                ResultTableName = outputTable;
                                OutputTableName = outputTable;
                            }
                            catch (Exception ex)
                            {
                                Debug.WriteLine("error with results table (2) with error message = {Error}.", ex.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("General Message Error 2 with error = {Error}.", ex.Message);
                    }

                }
            }
        }
        // Reached after every route that did not return early; this resets the status display and
        // enables the Finish item.
        TcNewPrioritization.SelectTabItem(FinishPage);
        ProgressInformation.Content = "Status";
        StatusProgressBar.Visibility = Visibility.Hidden;
        FinishedItem.IsEnabled = true;
    }
    /// <summary>
    /// Going back from funding returns to the budgets tab.
    /// </summary>
    private void FundingPrevious_Click(object sender, RoutedEventArgs e)
    {
        TcNewPrioritization.SelectTabItem(TabBudgets);
    }
    /// <summary>
    /// Going back from the finish page also opens the budgets tab, skipping the funding tab.
    /// </summary>
    private void FinishPrevious_Click(object sender, RoutedEventArgs e)
    {
        TcNewPrioritization.SelectTabItem(TabBudgets);
    }
    /// <summary>
    /// A true DialogResult tells the caller to read the result properties set by the run.
    /// </summary>
    private void FinshButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
    /// <summary>
    /// Opens a modal editor showing ReportText as RTF; it is null until a run has set a report.
    /// </summary>
    private void ShowReport_Click(object sender, RoutedEventArgs e)
    {
        var commentsEditor = new CommentsEditor
        {
            RtfString = ReportText
        };
        commentsEditor.ShowDialog();
    }
    /// <summary>
    /// InitInformation is called after Table is set and before ShowDialog, so the grid loads the
    /// current OutputTable.
    /// </summary>
    private void ShowTable_Click(object sender, RoutedEventArgs e)
    {
        DisplayGrid displayGrid = new()
        {
            Table = OutputTable
        };
        displayGrid.InitInformation();
        displayGrid.ShowDialog();
    }
    private void SelectMe_Click(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Writes a debug trace and nothing else; the same holds for the two mouse handlers below.
    /// </summary>
    private void mapControl_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Debug.WriteLine("Inside mouse down");
    }

    private void mapControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        Debug.WriteLine("Inside mouse left down");
    }

    private void mapControl_MouseUp(object sender, MouseButtonEventArgs e)
    {
        Debug.WriteLine("Inside mouse up");
    }

    private void ShowReport_Click_1(object sender, RoutedEventArgs e)
    {

    }

    private void mainMap_SelectedItemChanged(object sender, RoutedEventArgs e)
    {

    }
}
