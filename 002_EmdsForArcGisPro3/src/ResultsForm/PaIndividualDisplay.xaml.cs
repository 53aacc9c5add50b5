/*
 * Shows the results of one prioritization run in a window with tabs for the input table,
 * calculations and priorities, contributions, sensitivity and trade-offs. The caller sets the data
 * tables, the alias settings, the model file name and the IDs, then calls InitItems. InitItems
 * asks EmdsServices to initialise and recalculate, then fills each tab in a fixed order, because
 * each step reads names and tables that the step before it stored in fields. Several service calls
 * share the _response dictionary, and each call overwrites it. After a grid is sorted, its chart
 * is rebuilt. Picking a new source or target recalculates the contributions. The ribbon handlers
 * print or export the grid of the selected tab.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DevExpress.Xpf.Charts;
using EmdsForArcGisPro3.Controls;
using EmdsForArcGisPro3.Engines;
using EmdsForArcGisPro3.Models;
using Microsoft.Win32;

namespace EmdsForArcGisPro3.ResultsForm;

/// <summary>
///   Interaction logic for PaIndividualDisplay.xaml
/// </summary>
public partial class PaIndividualDisplay : Window
{
    /// <summary>
    /// Names of criteria whose AccumulatedWeights value is above zero, collected on the first
    /// contributions pass and rebuilt from scratch each time that pass runs.
    /// </summary>
    private List<string>? _criteriaList;
    /// <summary>
    /// Holds, in order, the input table copy, the priority scores copy and the recalculated
    /// contribution table. DisplayContributions reads index 2 whenever ContributionsData is null or
    /// has no rows. The target-change handler replaces it with a set holding only
    /// ContributionsData.
    /// </summary>
    private DataSet _contributionsDataSet = new();
    /// <summary>
    /// Set by DisplayCalculations from the AliasTable row flagged IsDisplayNameField. It is reset
    /// to empty at the start of each of its runs, like the two fields below.
    /// </summary>
    private string _dbFieldNameAsDisplayField = string.Empty;
    /// <summary>
    /// Stays empty unless the display field's database name, lower-cased, equals LookupName.
    /// GenerateMergedTable falls back to it as the key column and reads each row's value in it,
    /// treating -1 as a row to skip.
    /// </summary>
    private string _dbFieldNameAsUniqueField = string.Empty;
    private string _modelFieldNameAsDisplayField = string.Empty;
    /// <summary>
    /// Reused for every service call. Each caller overwrites it and reads the DataTable under the
    /// TableData key, so its contents belong to whichever call ran last.
    /// </summary>
    private Dictionary<string, object> _response;
    /// <summary>
    /// The merged set of key, display, score and criteria columns built by GenerateMergedTable, or
    /// a copy of MergedDs on later passes.
    /// </summary>
    private DataSet? _showCompleteInformation;
    public string? AliasData { get; set; }
    public string? PrioritizationName { get; set; }
    public DataTable? AliasTable { get; set; }
    public string? AliasTableString { get; set; }
    public Guid AssessmentOid { get; set; }
    public string? CdpModelFileName { get; set; }
    public string? CdpModelName { get; set; }
    public DataTable? CdpOutput { get; set; }
    public DataTable? ContributionsData { get; set; }
    public bool ContributionsFirstRunThrough { get; set; }
    public EmdsTreeViewItem? CurrentNode { get; set; }
    public string? DisplayColumnName { get; set; }
    public string? DisplayFieldName { get; set; }
    public string? DisplayName { get; set; }

    public string? InputTableName { get; set; }

    public int MaxRowCount { get; set; } = 3;
    public int MaxColCount { get; set; } = 4;
    public DataTable? InputTable { get; set; }
    public DataTable? ResultsTable { get; set; }
    public string? EmdsDatabaseName { get; set; }
    public string? EmdsDatabaseType { get; set; }
    public DataTable? InputDataTable { get; set; }
    public string? KeyColumnName { get; set; }
    public string? LookupName { get; set; }
    public DataSet? MergedDs { get; set; }
    public Guid MyUniqueGuid { get; set; }
    public Guid ProjectOid { get; set; }
    public string? PrioritiesColumnName { get; set; }
    public DataTable? PrioritiesScores { get; set; }
    public bool PriorityFirstRunThrough { get; set; }
    public DataTable? PriorityScoresDataTable { get; set; }
    public string? PriorityValueNames { get; set; }
    public Guid ProvenanceOid { get; set; }
    public DataTable? SensitivityTable { get; set; }
    public Guid TaskOid { get; set; }
    public int TopNumberOfRecordsToShow { get; set; }
    public bool TradeoffsFirstRunThrough { get; set; }
    public DataTable? TradeOffsTable { get; set; }
    public int Unknown { get; set; }
    public int Unrated { get; set; }
    public int Validation { get; set; }
    public List<string>? ValidPaManagerItems { get; set; }

    public PaIndividualDisplay()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Recomputes the contributions tab for the chosen target and source. The target level comes
    /// from the TargetInformation text and the source is the SourceInformation index. Any failure,
    /// including level text that isn't an integer, is written to the console and leaves the
    /// contributions grid and chart as they were.
    /// </summary>
    private async void SourceInformation_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Get Target Index
        var targetIndexName = string.Empty;
        Debug.WriteLine(targetIndexName);
        // Used when no target is selected, so the recalculation then gets target 0.
        var targetOriginalLevel = "0";

        if (!string.IsNullOrEmpty(TargetInformation.SelectedItem?.ToString()))
        {
            // Items are read as text of the form level, colon, name. For "L2: Habitat" the split
            // gives "L2" and " Habitat", so the index name is "Habitat" and the level text becomes
            // "2" once the L is blanked and the result trimmed. Text without a colon is taken
            // whole as both name and level.
            var targetnames = TargetInformation.SelectedItem.ToString().Split(':');
            if (targetnames.Count() > 1)
                targetIndexName = targetnames[1].Trim();
            else
                targetIndexName = targetnames[0].Trim();

            Debug.WriteLine(targetIndexName);

            targetOriginalLevel = targetnames[0].Trim();
            targetOriginalLevel = targetOriginalLevel
                .Replace('L', ' ')
                .Replace(':', ' ')
                .Trim();
        }

        // Recalculate

        try
        {
            // Only the row count of the returned level table is used, and only for debug output.
            _response = EmdsServices.RetrieveCdpLevels(ProjectOid, CdpModelFileName);
            var inputTable = _response["TableData"] as DataTable;
            var dsInput = new DataSet();
            dsInput.Tables.Add(inputTable);
            var numberOfLevels = dsInput.Tables[0].Rows.Count;
            Debug.WriteLine(numberOfLevels);

            var aliases = new DataSet();
            aliases.Tables.Add(AliasTable.Copy());

            // Working copies, so the column removals below leave InputDataTable and
            // PrioritiesScores untouched. After the recalculation the set holds input at index 0,
            // priority scores at 1 and contributions at 2.
            var ds2 = new DataSet();
            ds2.Tables.Add(InputDataTable.Copy());
            ds2.Tables.Add(PrioritiesScores.Copy());

            // Throws FormatException for level text that isn't an integer, which ends the handler
            // in the outer catch.
            var targetId = Convert.ToInt32(targetOriginalLevel);

            // SelectedIndex is -1 when nothing is selected, and that value is passed through as
            // is.
            var sourceId = SourceInformation.SelectedIndex;

            _response = EmdsServices.RecalculateCdp2(PrioritizationName,
                CdpModelFileName, InputTable, 0, AliasData, ProjectOid,
                AssessmentOid, ProvenanceOid, TaskOid,
                targetId, sourceId);

            var dt2 = _response["TableData"] as DataTable;
            ds2.Tables.Add(dt2);

            //HBlockID
            var hBlocksToRemove = new List<string>();
            foreach (DataColumn dc1 in ds2.Tables[2].Columns)
                if (dc1.ColumnName.ToLower().Contains("hblockid"))
                    hBlocksToRemove.Add(dc1.ColumnName);

            foreach (var s in hBlocksToRemove)
                try
                {
                    ds2.Tables[0].Columns.Remove(ds2.Tables[2].Columns[s]);
                }
                catch (Exception)
                {
                    // ignored
                }

            hBlocksToRemove = new List<string>();
            // HBlock ID columns are dropped from the priority scores copy one at a time, each
            // removal in its own try so one failure doesn't stop the rest. Names are collected
            // first because removing columns while the collection is being enumerated would throw.
            foreach (DataColumn dc1 in ds2.Tables[1].Columns)
                if (dc1.ColumnName.ToLower().Contains("hblockid"))
                    hBlocksToRemove.Add(dc1.ColumnName);

            foreach (var s in hBlocksToRemove)
                try
                {
                    ds2.Tables[1].Columns.Remove(ds2.Tables[1].Columns[s]);
                }
                catch (Exception)
                {
                    // ignored
                }

            var removeMe = string.Empty;
            // Scans contribution columns up to the first one whose name starts with cdp__, and
            // every column before it whose name starts with "<" loses its angle brackets. With
            // columns "<Key>", "cdp__a__Cost", "<Other>", only "<Key>" is renamed, to "Key", and
            // the scan stops at the second column.
            foreach (DataColumn dc1 in ds2.Tables[2].Columns)
                if (dc1.ColumnName.ToLower().StartsWith("cdp__") && removeMe == string.Empty)
                {
                    removeMe = dc1.ColumnName;
                    Debug.WriteLine(removeMe);
                    break;
                }
                else if (dc1.ColumnName.ToLower().StartsWith("<")) dc1.ColumnName = dc1.ColumnName.Replace("<", string.Empty).Replace(">", string.Empty).Trim();

            hBlocksToRemove = new List<string>();
            Debug.WriteLine(hBlocksToRemove.Count);

            // Each cdp__ column is renamed to the text after its last double underscore, so
            // "cdp__Branch__Cost" becomes "Cost". A new name already used by another column makes
            // the rename throw DuplicateNameException, which skips the redraw below.
            ContributionsData = ds2.Tables[2].Copy();
            foreach (DataColumn dc in ContributionsData.Columns)
                if (dc.ColumnName.ToLower().StartsWith("cdp__"))
                {
                    var tstring = dc.ColumnName.Split(new[] { "__" }, StringSplitOptions.None);
                    dc.ColumnName = tstring[tstring.Count() - 1];
                }

            // With ContributionsData now set and non-empty, DisplayContributions(false) skips its
            // service call and table lookup and redraws grid and chart from this table.
            _contributionsDataSet = new DataSet();
            _contributionsDataSet.Tables.Add(ContributionsData);
            DisplayContributions(false);
        }
        catch (Exception MyException)
        {
            Console.WriteLine(MyException.Message);
        }

        ContributionsFirstRunThrough = true;
        ContributionsFirstRunThrough = false;
    }

    private void BarButtonItem_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
    {
    }

    /// <summary>
    /// Tab order is input table, calculations, contributions, sensitivity, trade-offs, and any
    /// other tab index prints nothing. Once DisplayPriorities has run, the calculations tab's grid
    /// shows the cleaned priority scores.
    /// </summary>
    private void PrintCurrentTable_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
    {
        var tabIndex = MainTabs.SelectedIndex;
        if (tabIndex == 0) InputTableGrid.PrintPreview();
        else if (tabIndex == 1) GrdCalculations.PrintPreview();
        else if (tabIndex == 2) ContributionsGrid.PrintPreview();
        else if (tabIndex == 3) SensitivityGrid.PrintPreview();
        else if (tabIndex == 4) TradeOffsGrid.PrintPreview();
    }

    /// <summary>
    /// Only the calculations and contributions tabs react here, each by opening the print preview
    /// of that tab's grid; every other tab does nothing.
    /// </summary>
    private void PrintCurrentChart_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
    {
        if (MainTabs.SelectedIndex == 1) GrdCalculations.PrintPreview();
        else if (MainTabs.SelectedIndex == 2) ContributionsGrid.PrintPreview();
    }

    private void ExportToExcel_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
    {
        var tabIndex = MainTabs.SelectedIndex;

        var saveFileDialog = new SaveFileDialog
        {
            Filter = "Excel files (*.xlsx)|*.xlsx|All files (*.*)|*.*",
            FileName = "ExportedData.xlsx"
        };

        // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
        // skips the export.
        if (saveFileDialog.ShowDialog() == true)
            try
            {
                // FileMode.Create overwrites an existing file. The file is created before the tab
                // is checked, so on a tab index outside 0 to 4 an empty file is left and the
                // success message still shows. Disposing the stream before the message box
                // releases the file first.
                using (var fileStream = new FileStream(saveFileDialog.FileName, FileMode.Create))
                {
                    if (tabIndex == 0)
                    {
                        InputTableGrid.View.ExportToXlsx(fileStream);
                    }
                    else if (tabIndex == 1)
                    {
                        GrdCalculations.View.ExportToXlsx(fileStream);
                    }
                    else if (tabIndex == 2)
                    {
                        ContributionsGrid.View.ExportToXlsx(fileStream);
                    }
                    else if (tabIndex == 3)
                    {
                        SensitivityGrid.View.ExportToXlsx(fileStream);
                    }
                    else if (tabIndex == 4)
                    {
                        TradeOffsGrid.View.ExportToXlsx(fileStream);
                    }
                }

                MessageBox.Show("Export completed successfully!", "Export", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Failures in creating the file or writing the sheet are reported here instead of
                // leaving the click handler as exceptions.
                MessageBox.Show("Error exporting to Excel: " + ex.Message, "Export Error", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
    }

    private void ClosePaManager_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
    {
        this.Close();
    }

    /// <summary>
    /// Fills every tab and returns false at the first step that fails, after showing that step's
    /// error. The caller must first set InputDataTable, AliasTable, AliasTableString, CdpOutput,
    /// PriorityScoresDataTable, and the model name and IDs. Order matters: calculations set
    /// LookupName, DisplayFieldName and the unique field used by the priorities merge and chart;
    /// priorities fill PrioritiesScores, used by contributions; and contributions fill
    /// ContributionsData, copied by the sensitivity step.
    /// </summary>
    public bool InitItems()
    {
        // Only checked for null; the returned value isn't used otherwise. This and the other
        // service calls in this method use EmdsMainView.ProjectOid, not this window's ProjectOid
        // property.
        var task = EmdsServices.InitializeCdp(EmdsMainView.ProjectOid, CdpModelFileName);
        if (task == null)
            return false;

        try
        {
            // A null InputDataTable makes AsDataView throw, which ends initialisation with false.
            InputTableGrid.ItemsSource = InputDataTable.AsDataView();
        }
        catch (Exception MyException)
        {
            MessageBox.Show("Error setting InputTable : " + MyException.Message);
            return false;
        }

        // A trailing ";;;" is cut off for the recalculation call, so "a;b;;;" (length 6) becomes
        // "a;b". This runs outside any try, so a null AliasTableString throws to the caller.
        // AliasData keeps the untrimmed string, and the contribution, sensitivity and trade-off
        // calls receive that.
        var myAliasTableString = AliasTableString;
        if (myAliasTableString.EndsWith(";;;"))
            myAliasTableString = myAliasTableString.Remove(AliasTableString.Length - 3);

        AliasData = AliasTableString;

        // Mode 1 recalculation under the fixed name tmpPort. Only a null result is acted on, since
        // the calculations grid is filled from CdpOutput, which the caller sets.
        var response = EmdsServices.RecalculateCdp("tmpPort", CdpModelFileName, InputDataTable, 1, myAliasTableString,
            EmdsMainView.ProjectOid, AssessmentOid, ProvenanceOid, TaskOid);

        if (response == null)
            return false;

        try
        {
            // DisplayCalculations catches its own exceptions and writes them to the console, so
            // initialisation goes on after a failure there.
            DisplayCalculations();
        }
        catch (Exception myException)
        {
            MessageBox.Show("Error setting CalculationsTable : " + myException.Message);
            return false;
        }

        // Priorities
        try
        {
            DisplayPriorities();
        }
        catch (Exception MyException)
        {
            MessageBox.Show("Error setting Priorities : " + MyException.Message);
            return false;
        }

        // Contributions
        try
        {
            DisplayContributions();
        }
        catch (Exception myException)
        {
            MessageBox.Show("Error setting Contributions : " + myException.Message);
            return false;
        }

        // Sensitivity   
        try
        {
            // DisplaySensitivities and DisplayTradeoffs also catch and show their own errors, so a
            // failed sensitivity or trade-off fetch still lets this method return true.
            DisplaySensitivities();
        }
        catch (Exception MyException)
        {
            MessageBox.Show("Error setting Sensitivities : " + MyException.Message);
            return false;
        }

        // Tradeoffs
        try
        {
            DisplayTradeoffs();
        }
        catch (Exception MyException)
        {
            MessageBox.Show("Error setting TradeOffs : " + MyException.Message);
            return false;
        }

        // DisplayTradeoffs sets the wait cursor and leaves it, so it is restored here.
        Cursor = Cursors.Arrow;

        // These tabs are removed from the tab header menu.
        TabCalculations.VisibleInHeaderMenu = false;
        TabContributions.VisibleInHeaderMenu = false;
        TabSensitivity.VisibleInHeaderMenu = false;
        TabLowestCriteria.VisibleInHeaderMenu = false;
        TabTradeOffs.VisibleInHeaderMenu = false;

        return true;
    }

    /// <summary>
    /// Reads the key and display-name flags from each AliasTable row, then binds the calculations
    /// grid to CdpOutput. When several rows carry a flag, the last one wins. Errors go to the
    /// console, so a missing flag column leaves the grid unbound instead of stopping InitItems.
    /// </summary>
    private void DisplayCalculations()
    {
        try
        {
            _dbFieldNameAsDisplayField = string.Empty;
            _dbFieldNameAsUniqueField = string.Empty;
            _modelFieldNameAsDisplayField = string.Empty;
            foreach (DataRow row in AliasTable.Rows)
            {
                // The key check runs before the display check on the same row, so a row flagged as
                // both can match itself below.
                if (Convert.ToBoolean(row["IsKeyField"]))
                {
                    var temp = Convert.ToString(row["KnowledgebaseName"]);
                    LookupName = Convert.ToString(row["DatabaseFieldName"]);
                }

                // The display field's model name is read from column index 2 of the alias row and
                // becomes DisplayFieldName.
                if (Convert.ToBoolean(row["IsDisplayNameField"]))
                {
                    _dbFieldNameAsDisplayField = Convert.ToString(row["DatabaseFieldName"]);
                    if (Convert.ToBoolean(row["IsDisplayNameField"]))
                    {
                        _modelFieldNameAsDisplayField = Convert.ToString(row[2]);
                        DisplayFieldName = _modelFieldNameAsDisplayField;
                    }

                    // Compares the lower-cased database name with LookupName as stored, so it
                    // matches only when LookupName is itself lower case. A row with
                    // DatabaseFieldName "objectid" flagged as both key and display gives
                    // "objectid" for LookupName, the unique field and DisplayFieldName. With
                    // "OBJECTID" the compare fails and the unique field stays empty.
                    if (_dbFieldNameAsDisplayField.ToLower() == LookupName)
                    {
                        _dbFieldNameAsUniqueField = LookupName;
                        DisplayFieldName = LookupName;
                    }
                }
            }

            // DisplayPriorities later rebinds this grid to the cleaned priority scores.
            GrdCalculations.ItemsSource = CdpOutput.AsDataView();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Exception in DisplayCalculations: " + ex.Message);
        }
    }

    /// <summary>
    /// Rebuilds the calculations chart after a sort in the grid. Rows are copied in the order the
    /// grid's DataView enumerates them, then one bar per row is drawn, with the label column as
    /// argument and the priority score column as value. When several columns end in priorityscores,
    /// the last one is used.
    /// </summary>
    private void GrdCalculationsView_EndSorting(object sender, EventArgs e)
    {
        PrioritiesColumnName = string.Empty;
        foreach (DataColumn col in PrioritiesScores.Columns)
            if (col.ColumnName.ToLower().EndsWith("priorityscores"))
                PrioritiesColumnName = col.ColumnName;
        var itemsSource = (DataView)GrdCalculations.ItemsSource;
        var dt = itemsSource.Table;
        var newTable = dt.Clone();
        try
        {
            // Each cell is copied in its own try, so a cell that fails keeps the column default
            // and its row is still added.
            foreach (DataRowView oldRow in (DataView)GrdCalculations.ItemsSource)
            {
                var newRow = newTable.NewRow();
                for (var c = 0; c < newTable.Columns.Count; c++)
                    try
                    {
                        newRow[c] = oldRow[c];
                    }
                    catch (Exception ex2)
                    {
                        Debug.WriteLine("Error copying row data: " + ex2.Message);
                    }

                newTable.Rows.Add(newRow);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }

        var hideColumn1 = LookupName;
        var hideColumn2 = LookupName;
        // "DisplayName" is a placeholder that DisplayContributions writes into both fields. Here
        // it is swapped for DisplayFieldName when that is set, so the label column is a real
        // field.
        if (string.IsNullOrEmpty(DisplayName)) DisplayName = DisplayFieldName;
        if (DisplayName == "DisplayName" && !string.IsNullOrEmpty(DisplayFieldName))
        {
            DisplayName = DisplayFieldName;
            DisplayColumnName = DisplayFieldName;
        }

        if (DisplayColumnName == "DisplayName" && !string.IsNullOrEmpty(DisplayFieldName))
        {
            DisplayName = DisplayFieldName;
            DisplayColumnName = DisplayFieldName;
        }

        // The label column is DisplayColumnName when set, otherwise LookupName.
        var prioritiesLabel = hideColumn1;
        if (!string.IsNullOrEmpty(DisplayColumnName))
            prioritiesLabel = DisplayColumnName;
        // Reuses the chart's 2D XY diagram when it has one, otherwise installs a new one. Old
        // series are cleared so each sort leaves a single bar series.
        if (CalculationsChart.Diagram is not XYDiagram2D diagram)
        {
            diagram = new XYDiagram2D();
            CalculationsChart.Diagram = diagram;
        }

        diagram.Series.Clear();

        var points = new SeriesPointCollection();

        // Scores are converted with the invariant culture, so text values must use a period as the
        // decimal separator.
        foreach (DataRow dr in newTable.Rows)
            points.Add(new SeriesPoint(
                Convert.ToString(dr[prioritiesLabel]),
                Convert.ToDouble(dr[PrioritiesColumnName], CultureInfo.InvariantCulture)));

        var barSibeBySide2D = new BarSideBySideSeries2D
        {
            DisplayName = PrioritiesColumnName
        };
        barSibeBySide2D.Points.AddRange(points.ToArray());
        diagram.Series.Add(barSibeBySide2D);
    }

    /// <summary>
    /// Returns, as a string, the OBJECTID at zero-based position topNumberOfRecordsToShow after
    /// sorting all IDs ascending; for IDs 5, 2, 9, 7 and position 2 it returns "7". Int32 columns
    /// are read as int and anything else as long. A duplicate ID makes SortedList.Add throw
    /// ArgumentException, and a position not less than the row count throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static string LastObjectIdOffsetByTopN(DataTable dataTable, int topNumberOfRecordsToShow)
    {
        string lastObjectIdOffsetByTopN;
        if (dataTable.Columns["OBJECTID"].DataType.Name == "Int32" ||
            dataTable.Columns["OBJECTID"].DataType.Name == "Int")
        {
            var rowIds = dataTable.AsEnumerable().Select(c1 => c1.Field<int>("OBJECTID"));
            var sortedList = new SortedList();
            foreach (var c in rowIds) sortedList.Add(c, c);

            lastObjectIdOffsetByTopN = Convert.ToString(sortedList.GetByIndex(topNumberOfRecordsToShow));
        }
        else
        {
            var rowIds = dataTable.AsEnumerable().Select(c1 => c1.Field<long>("OBJECTID"));
            var sortedList = new SortedList();
            foreach (var c in rowIds) sortedList.Add(c, c);

            lastObjectIdOffsetByTopN = Convert.ToString(sortedList.GetByIndex(topNumberOfRecordsToShow));
        }

        return lastObjectIdOffsetByTopN;
    }

    /// <summary>
    /// Fills the calculations tab with a cleaned copy of PriorityScoresDataTable, while
    /// PrioritiesGrid keeps the uncleaned table. It then builds the merged table set once and
    /// redraws the priorities chart. The copy loses hblock columns and the first decisionstest
    /// column, and cdp__ columns are renamed to their last segment.
    /// </summary>
    private void DisplayPriorities()
    {
        PrioritiesScores = new DataTable();
        PrioritiesScores = PriorityScoresDataTable.Copy();
        PrioritiesGrid.ItemsSource = PriorityScoresDataTable.AsDataView();

        // The merge runs only while MergedDs is null. Later calls reuse a copy, so changes to the
        // input or scores after the first pass don't reach it.
        if (MergedDs == null)
        {
            _showCompleteInformation = GenerateMergedTable(InputDataTable, PrioritiesScores);
            MergedDs = _showCompleteInformation.Copy();
        }
        else
        {
            _showCompleteInformation = MergedDs.Copy();
        }

        var removeMe = string.Empty;
        foreach (DataColumn dc1 in PrioritiesScores.Columns)
            if (dc1.ColumnName.ToLower().StartsWith("cdp__"))
            {
                removeMe = dc1.ColumnName;
                Debug.WriteLine(removeMe);
                break;
            }

        var columnsToRemove = new List<string>();
        // Names are gathered first and removed after the loops, because removing from Columns
        // during its enumeration would throw.
        foreach (DataColumn dataTable in PrioritiesScores.Columns)
            if (dataTable.ColumnName.ToLower().Contains("hblock"))
                columnsToRemove.Add(dataTable.ColumnName);
        // Only the first column containing decisionstest is dropped; the break ends the scan.
        foreach (DataColumn dataTable in PrioritiesScores.Columns)
            if (dataTable.ColumnName.ToLower().Contains("decisionstest"))
            {
                columnsToRemove.Add(dataTable.ColumnName);
                break;
            }

        foreach (var s in columnsToRemove) PrioritiesScores.Columns.Remove(s);

        columnsToRemove = new List<string>();
        try
        {
            foreach (DataColumn dataTable in PrioritiesScores.Columns)
                if (dataTable.ColumnName.ToLower().StartsWith("cdp__"))
                {
                    // Renaming inside the loop is allowed because it doesn't change the
                    // collection. If the last segment already names another column, the rename
                    // throws and the cdp__ column, still under its old name, is queued for
                    // removal. So "cdp__x__PRIORITYSCORES" is dropped when a "PRIORITYSCORES"
                    // column exists.
                    try
                    {
                        var tstring = dataTable.ColumnName.Split(new[] { "__" }, StringSplitOptions.None);
                        dataTable.ColumnName = tstring[tstring.Count() - 1];
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                        columnsToRemove.Add(dataTable.ColumnName);
                    }
                }
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }

        foreach (var s in columnsToRemove) PrioritiesScores.Columns.Remove(s);

        GrdCalculations.ItemsSource = PrioritiesScores.AsDataView();

        // The last column whose name ends in priorityscores, ignoring case, becomes the chart's
        // value column. With none it stays empty, and UpdatePrioritiesChart falls back to
        // PriorityValueNames.
        PrioritiesColumnName = string.Empty;
        foreach (DataColumn col in PrioritiesScores.Columns)
            if (col.ColumnName.ToLower().EndsWith("priorityscores"))
                PrioritiesColumnName = col.ColumnName;

        UpdatePrioritiesChart(PrioritiesScores, PrioritiesColumnName);
    }

    /// <summary>
    /// Builds a one-table set keyed by the key column, with the display column, PRIORITYSCORES and,
    /// for each criterion, a {P} column with its score and a {D} column with the raw input value.
    /// Rows come from prioritiesScores and are matched by position to rawNumbers. DisplayColumnName
    /// must be non-null, and so must KeyColumnName or the unique field, because they are used
    /// before the try. Errors inside the try are logged, and the set is returned without its table.
    /// </summary>
    private DataSet GenerateMergedTable(DataTable rawNumbers, DataTable prioritiesScores)
    {
        var ds = new DataSet();
        var dataTable = new DataTable();
        var hideColumn1 = string.Empty;
        // An empty KeyColumnName takes the unique field from DisplayCalculations.
        // DisplayContributions later overwrites it with the input table's key column.
        if (string.IsNullOrEmpty(KeyColumnName))
            KeyColumnName = _dbFieldNameAsUniqueField;
        hideColumn1 = KeyColumnName;
        dataTable.Columns.Add(new DataColumn(hideColumn1.ToUpper(), Type.GetType("System.String")));
        // The display column is added only when it differs from the key column, ignoring case.
        if (hideColumn1.ToUpper() != DisplayColumnName.ToUpper())
            dataTable.Columns.Add(new DataColumn(DisplayColumnName.ToUpper(), Type.GetType("System.String")));
        dataTable.Columns.Add(new DataColumn("PRIORITYSCORES", Type.GetType("System.Double")));

        try
        {
            var priorityScoreColumns = new List<string>();
            // Candidate criteria are every score column except duplicates (ignoring case),
            // PRIORITYSCORES, the key and the display column, stored upper-cased.
            foreach (DataColumn column in prioritiesScores.Columns)
            {
                var doNotUse = false;

                if (priorityScoreColumns.Count > 0)
                {
                    doNotUse = false;
                    foreach (var column1 in priorityScoreColumns)
                        if (column1.ToUpper() == column.ColumnName.ToUpper())
                        {
                            doNotUse = true;
                            break;
                        }
                }

                if (column.ColumnName.ToUpper() == "PRIORITYSCORES")
                    doNotUse = true;
                if (column.ColumnName.ToUpper() == hideColumn1.ToUpper())
                    doNotUse = true;
                if (column.ColumnName.ToUpper() == DisplayColumnName.ToUpper())
                    doNotUse = true;

                if (!doNotUse)
                    priorityScoreColumns.Add(column.ColumnName.ToUpper());
            }

            var scoreCounter = 0;
            foreach (var item in priorityScoreColumns)
            {
                // The last six candidates get no {P} or {D} column, so with 10 candidates the loop
                // stops after 4. With fewer than six, Count - 6 is negative, the counter never
                // reaches it, and all candidates get columns; with exactly six, none do.
                if (scoreCounter == priorityScoreColumns.Count - 6) break;

                scoreCounter++;
                try
                {
                    // The {P} type is taken from PriorityScoresDataTable, not from the
                    // prioritiesScores argument. A failed add is shown in a message box and the
                    // loop continues.
                    dataTable.Columns.Add(new DataColumn("{P} " + item,
                        Type.GetType(PriorityScoresDataTable.Columns[item].DataType.FullName)));
                }
                catch (Exception MyException)
                {
                    MessageBox.Show("error adding the priority scores : " + MyException.Message);
                }

                // Does linkfield name need to be used because the data is not the same as the name that was ultimately used by the pa model.
                var foundRow = from c1 in AliasTable.AsEnumerable()
                    where c1.Field<string>("KNOWLEDGEBASENAME").ToUpper()
                          == item.Replace("CDP_", "")
                    select c1.Field<string>("LinkTableField");
                var criteriaName = string.Empty;
                if (foundRow.Any())
                    foreach (var testRow in foundRow)
                    {
                        criteriaName = testRow;
                    }
                else
                    criteriaName = item;

                try
                {
                    // The {D} type comes from that field in InputDataTable. If the field isn't
                    // there, the column is skipped and later writes to it are caught and logged.
                    dataTable.Columns.Add(new DataColumn("{D} " + item,
                        Type.GetType(InputDataTable.Columns[criteriaName].DataType.FullName)));
                }
                catch (Exception ex)
                {
                    Debug.WriteLine("Error adding column, save to ignore : " + ex.Message);
                }
            }

            // currentRow tracks the matching row in rawNumbers. A score row whose unique field is
            // -1 is skipped, and the raw row is skipped with it only if that raw row is also -1,
            // keeping the two tables in step.
            var currentRow = 0;
            foreach (DataRow dr in prioritiesScores.Rows)
            {
                if (Convert.ToInt32(dr[_dbFieldNameAsUniqueField]) == -1)
                {
                    if (Convert.ToInt32(rawNumbers.Rows[currentRow][_dbFieldNameAsUniqueField]) == -1)
                        currentRow++;
                    continue;
                }

                // Every column is first set to 0 so unfilled criteria read as zero; on string
                // columns this stores "0".
                var newRow = dataTable.NewRow();
                for (var c = 0; c < dataTable.Columns.Count; c++)
                    try
                    {
                        newRow[c] = 0;
                    }
                    catch (Exception ex1)
                    {
                    }

                newRow["PRIORITYSCORES"] = dr["PRIORITYSCORES"];
                newRow[DisplayColumnName.ToUpper()] = dr[DisplayColumnName.ToUpper()];
                newRow[hideColumn1.ToUpper()] = dr[hideColumn1.ToUpper()];
                // For each criterion whose name contains none of the rule or bookkeeping names
                // below, the score goes into {P} and the raw value into {D}. The nested tries keep
                // one bad column from dropping the row.
                priorityScoreColumns.ForEach(item =>
                {
                    try
                    {
                        var doit = true;
                        try
                        {
                            if (!item.Contains("RULESDEFINED") &&
                                !item.Contains("FAILEDRULESDEFINITION") &&
                                !item.Contains("FAILEDRULESREASONS") &&
                                !item.Contains("FAILEDRULESNUMBER") &&
                                !item.Contains("Rules Results") &&
                                !item.Contains("USEINCONTRIBUTIONS") &&
                                !item.Contains("RESULTSRECORDID"))
                                newRow["{P} " + item] = dr[item];
                            else
                                doit = false;
                        }
                        catch (Exception ex2)
                        {
                            Debug.WriteLine("Error with copying the data in for the merged tables, it is ok: " +
                                            ex2.Message);
                        }

                        if (doit)
                        {
                            try
                            {
                                // Unlike the header step, this looks up the alias row by
                                // CDPCriteria, compared upper-cased with the item, and reads the
                                // raw value from its LinkTableField at currentRow.
                                var foundRow = from c1 in AliasTable.AsEnumerable()
                                    where c1.Field<string>("CDPCriteria").ToUpper()
                                          == item.ToUpper()
                                    select c1.Field<string>("LinkTableField");
                                var criteriaName = string.Empty;
                                if (foundRow.Any())
                                    foreach (var testRow in foundRow) criteriaName = testRow;
                                else
                                    criteriaName = item;
                                newRow["{D} " + item] = rawNumbers.Rows[currentRow][criteriaName];
                            }
                            catch (Exception ex4)
                            {
                                Debug.WriteLine("Error with copying the data in for the merged tables, it is ok: " +
                                                ex4.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("Error copying rows into new table : " + ex.Message);
                    }
                });

                dataTable.Rows.Add(newRow);
                currentRow++;
            }

            ds.Tables.Add(dataTable);
        }
        catch (Exception ex)
        {
            Debug.WriteLine("Error with creating the columns : " + ex.Message);
        }

        return ds;
    }

    /// <summary>
    /// Redraws the calculations chart with one bar per row, using valueNames as the value column
    /// and DisplayColumnName or LookupName as the label column. An empty valueNames falls back to
    /// the stored PriorityValueNames, and a non-empty one is stored for later calls. Rows are read
    /// by index from the DataView behind PrioritiesGrid, and any error is shown in a message box.
    /// </summary>
    private void UpdatePrioritiesChart(DataTable showCompleteInformation, string valueNames)
    {
        if (string.IsNullOrEmpty(valueNames))
            valueNames = PriorityValueNames;
        else
            PriorityValueNames = valueNames;

        var hideColumn1 = LookupName;
        var hideColumn2 = LookupName;
        if (string.IsNullOrEmpty(DisplayName)) DisplayName = DisplayFieldName;

        if (DisplayName == "DisplayName" && !string.IsNullOrEmpty(DisplayFieldName))
        {
            DisplayName = DisplayFieldName;
            DisplayColumnName = DisplayFieldName;
        }

        if (DisplayColumnName == "DisplayName" && !string.IsNullOrEmpty(DisplayFieldName))
        {
            DisplayName = DisplayFieldName;
            DisplayColumnName = DisplayFieldName;
        }

        var prioritiesLabel = hideColumn1;
        if (!string.IsNullOrEmpty(DisplayColumnName))
            prioritiesLabel = DisplayColumnName;

        var isAlreadyDifferent = false;
        // valueNames is first matched to a column, ignoring case, and takes that column's exact
        // spelling, so "PriorityScores" becomes "PRIORITYSCORES" when that column exists. Only
        // without such a match is the first column containing it, case-sensitive, used.
        foreach (DataColumn dataTable in showCompleteInformation.Columns)
        {
            if (string.Compare(valueNames, dataTable.ColumnName, StringComparison.OrdinalIgnoreCase) == 0)
            {
                valueNames = dataTable.ColumnName;
                isAlreadyDifferent = true;
            }

            if (string.Compare(hideColumn2, dataTable.ColumnName, StringComparison.OrdinalIgnoreCase) == 0)
                hideColumn2 = dataTable.ColumnName;
        }

        if (isAlreadyDifferent == false)
            foreach (DataColumn dataTable in showCompleteInformation.Columns)
                if (dataTable.ColumnName.Contains(valueNames))
                {
                    valueNames = dataTable.ColumnName;
                    break;
                }

        try
        {
            var isTheKeySame = false;
            // The key column name is kept if a column matches it ignoring case; otherwise it is
            // replaced by a column whose name contains it.
            foreach (DataColumn dataTable in showCompleteInformation.Columns)
                if (string.Compare(hideColumn1, dataTable.ColumnName, StringComparison.OrdinalIgnoreCase) == 0)
                    isTheKeySame = true;
            if (!isTheKeySame)
                foreach (DataColumn dataTable in showCompleteInformation.Columns)
                    if (dataTable.ColumnName.Contains(hideColumn1))
                        hideColumn1 = dataTable.ColumnName;

            if (CalculationsChart.Diagram is not XYDiagram2D diagram)
            {
                diagram = new XYDiagram2D();
                CalculationsChart.Diagram = diagram;
            }
            else
            {
                diagram.Series.Clear();
            }

            var newData = showCompleteInformation.Clone();
            // One row per CdpOutput row, read by the same index from the DataView behind
            // PrioritiesGrid. That view must have at least as many rows, or the index error lands
            // in the catch below.
            for (var i = 0; i < CdpOutput.Rows.Count; i++)
            {
                // Invoking an empty action at Render priority and waiting for it lets pending
                // rendering and higher-priority work run between rows.
                Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Render);

                var oldRow = (PrioritiesGrid.ItemsSource as DataView)![i].Row;
                var newRow = newData.NewRow();
                // Values are copied by column name. Columns that exist in the cleaned table but
                // not in the grid's rows throw, are logged, and stay empty.
                foreach (DataColumn item in newData.Columns)
                    try
                    {
                        newRow[item.ColumnName] = oldRow[item.ColumnName];
                    }
                    catch (Exception ex12)
                    {
                        Debug.WriteLine(ex12.Message);
                    }

                newData.Rows.Add(newRow);
            }

            var points = new List<SeriesPoint>();
            foreach (DataRow dr in newData.Rows)
            {
                points.Add(new SeriesPoint(
                    Convert.ToString(dr[prioritiesLabel]),
                    Convert.ToDouble(dr[valueNames], CultureInfo.InvariantCulture)));
            }

            var series = new BarSideBySideSeries2D
            {
                DisplayName = valueNames
            };
            series.Points.AddRange(points.ToArray());
            diagram.Series.Add(series);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error setting the series: " + ex.Message);
        }
    }

    /// <summary>
    /// Fills the contributions grid and draws one bar series per contribution column. With
    /// firstRun, it first fetches the criteria list and recalculates contributions for branch 0 and
    /// source 1; without it, it works from ContributionsData alone. DisplayName and
    /// DisplayColumnName are forced to the placeholder "DisplayName". KeyColumnName becomes the
    /// input table's first key column or, without a key, its first column.
    /// </summary>
    private void DisplayContributions(bool firstRun = true)
    {
        var ds = new DataSet();
        ds.Tables.Add(InputDataTable.Copy());

        if (firstRun)
            try
            {
                var aliases = new DataSet();
                aliases.Tables.Add(AliasTable.Copy());

                // Criteria are fetched for level -1 with the flag true. Only rows with
                // AccumulatedWeights above zero are kept, and the highest Level among them is
                // tracked.
                _response = EmdsServices.RetrieveCdpAllCriteria(EmdsMainView.ProjectOid, -1, true, CdpModelFileName);
                _criteriaList = new List<string>();
                var lowestLevel = 0;
                if (_response["TableData"] is DataTable cdpCriteria)
                {
                    foreach (DataRow row in cdpCriteria.Rows)
                        if (Convert.ToDouble(row["AccumulatedWeights"]) > 0)
                        {
                            _criteriaList.Add(row["Name"].ToString());
                            if (Convert.ToInt32(row["Level"]) > lowestLevel) lowestLevel = Convert.ToInt32(row["Level"]);
                        }
                }

                _contributionsDataSet = new DataSet();
                // If priorities haven't been shown yet, DisplayPriorities fills PrioritiesScores
                // with a cleaned copy, which the next line then replaces with an uncleaned one.
                if (PrioritiesScores == null)
                {
                    DisplayPriorities();
                    PrioritiesScores = PriorityScoresDataTable.Copy();
                }

                _contributionsDataSet.Tables.Add(InputDataTable.Copy());
                _contributionsDataSet.Tables.Add(PrioritiesScores.Copy());

                var branchIndex = 0;
                var sourceId = 1;


                var myAliasTableString = AliasTableString;
                if (myAliasTableString.EndsWith(";;;"))
                    myAliasTableString = myAliasTableString.Remove(AliasTableString.Length - 3);


                _response = EmdsServices.RecalculateCdp2(PrioritizationName,
                    CdpModelFileName, InputDataTable, 0, AliasData, EmdsMainView.ProjectOid,
                    AssessmentOid, ProvenanceOid, TaskOid,
                    branchIndex, sourceId);

                // Errors in this block are logged only. If the third table was never added, the
                // Tables[2] read below throws to the caller.
                if (_response["TableData"] is DataTable dt2) _contributionsDataSet.Tables.Add(dt2);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

        // Earlier contributions are kept; the table is reloaded from index 2 only when
        // ContributionsData is null or empty.
        if (ContributionsData == null) ContributionsData = _contributionsDataSet.Tables[2].Copy();
        if (ContributionsData.Rows.Count == 0)
            ContributionsData = _contributionsDataSet.Tables[2].Copy();

        var removeMe = string.Empty;
        foreach (DataColumn dc1 in ContributionsData.Columns)
            if (dc1.ColumnName.ToLower().StartsWith("cdp__"))
            {
                removeMe = dc1.ColumnName;
                Debug.WriteLine(removeMe);
                break;
            }

        var hBlocksToRemove = new List<string>();
        // As in DisplayPriorities, hblock columns and the first decisionstest column are dropped.
        // The names are collected first so the removals happen outside the enumeration.
        foreach (DataColumn column in ContributionsData.Columns)
            if (column.ColumnName.ToLower().Contains("hblock"))
                hBlocksToRemove.Add(column.ColumnName);
        foreach (DataColumn column in ContributionsData.Columns)
            if (column.ColumnName.ToLower().Contains("decisionstest"))
            {
                hBlocksToRemove.Add(column.ColumnName);
                break;
            }

        foreach (var s in hBlocksToRemove) ContributionsData.Columns.Remove(s);

        ContributionsGrid.ItemsSource = ContributionsData.AsDataView();

        try
        {
            if (ContributionsChart.Diagram == null)
                ContributionsChart.Diagram = new XYDiagram2D();
            var diagram = ContributionsChart.Diagram as XYDiagram2D;
            diagram!.Series.Clear();

            var count = 0;
            var displayName = string.Empty;
            // Both names are set to the placeholder "DisplayName", so chart arguments are read
            // from a column of that name. UpdatePrioritiesChart and the calculations sort handler
            // swap the placeholder for DisplayFieldName.
            DisplayName = "DisplayName";
            displayName = DisplayName;
            DisplayColumnName = displayName;
            displayName = "OBJECTID";
            Debug.WriteLine(displayName);

            // The key column is the first primary key column of the input copy. An empty
            // PrimaryKey array throws, and the first column is used instead.
            var failed = true;
            try
            {
                displayName = ds.Tables[0].PrimaryKey[0].ColumnName;
                failed = false;
            }
            catch (Exception ex1)
            {
                Debug.WriteLine(ex1.Message);
            }

            try
            {
                if (failed) displayName = ds.Tables[0].Columns[0].ColumnName;
            }
            catch (Exception ex2)
            {
                Debug.WriteLine(ex2.Message);
            }

            // Stored for later merges, which read KeyColumnName as their key column.
            KeyColumnName = displayName;

            var displayNames = new List<string>();
            foreach (DataColumn column in ContributionsData.Columns)
                {
                    // The first two columns get no series. Each later column adds a series, but it
                    // gets points only when the column isn't the key and has neither decisionscore
                    // nor HBLOCK in its name, so those columns add empty series. A row error skips
                    // that column's series.
                    if (count > 1)
                    {
                        var newSeries = new BarSideBySideSeries2D();
                        newSeries.DisplayName = column.ColumnName;
                        var series = newSeries;
                        try
                        {
                            if (column.ColumnName.ToLower() != displayName.ToLower() &&
                                !column.ColumnName.ToLower().Contains("decisionscore") && 
                                !column.ColumnName.ToUpper().Contains("HBLOCK"))
                            {
                                foreach (DataRow r in ContributionsData.Rows)
                                {
                                    if (displayNames.Count == 0) displayNames.Add(Convert.ToString(r[DisplayColumnName]));
                                    series.Points.Add(new SeriesPoint(
                                        Convert.ToString(r[DisplayColumnName], CultureInfo.InvariantCulture),
                                        Convert.ToDouble(r[column.ColumnName], CultureInfo.InvariantCulture)));
                                }
                            }

                            diagram.Series.Add(series);
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }
                    }

                    count++;
                }
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }
    }

    /// <summary>
    /// Same chart build as DisplayContributions, without the service call or column cleanup, run
    /// after a sort on the contributions grid. Rows are copied in the order the grid's DataView
    /// enumerates them, and a DecisionScoreTest column, if any, is dropped before series are built.
    /// </summary>
    private void ContributionsView_EndSorting(object sender, EventArgs e)
    {
        var itemsSource1 = (DataView)ContributionsGrid.ItemsSource;
        var dt = itemsSource1.Table;
        var newTable = dt.Clone();
        try
        {
            foreach (DataRowView oldRow in (DataView)ContributionsGrid.ItemsSource)
            {
                var newRow = newTable.NewRow();
                for (var c = 0; c < newTable.Columns.Count; c++)
                    try
                    {
                        newRow[c] = oldRow[c];
                    }
                    catch (Exception ex2)
                    {
                        Debug.WriteLine("Error copying row data: " + ex2.Message);
                    }

                newTable.Rows.Add(newRow);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }

        if (newTable.Columns.Contains("DecisionScoreTest"))
            newTable.Columns.Remove("DecisionScoreTest");

        if (ContributionsChart.Diagram == null) ContributionsChart.Diagram = new XYDiagram2D();
        var diagram = ContributionsChart.Diagram as XYDiagram2D;
        diagram!.Series.Clear();

        var count = 0;
        var displayName = string.Empty;
        DisplayName = "DisplayName";
        displayName = DisplayName;
        DisplayColumnName = displayName;
        displayName = "OBJECTID";
        Debug.WriteLine(displayName);

        var failed = true;
        try
        {
            // Clone keeps the primary key of the grid's table, so the key comes from
            // ContributionsData's key, or else its first column.
            displayName = newTable.PrimaryKey[0].ColumnName;
            failed = false;
        }
        catch (Exception ex1)
        {
            Debug.WriteLine(ex1.Message);
        }

        try
        {
            if (failed)
                displayName = newTable.Columns[0].ColumnName;
        }
        catch (Exception ex2)
        {
            Debug.WriteLine(ex2.Message);
        }

        KeyColumnName = displayName;

        var displayNames = new List<string>();
        foreach (DataColumn column in newTable.Columns)
            {
                if (count > 1)
                {
                    var newSeries = new BarSideBySideSeries2D();
                    newSeries.DisplayName = column.ColumnName;
                    var series = newSeries;
                    try
                    {
                        if (column.ColumnName.ToLower() != displayName.ToLower() &&
                            !column.ColumnName.ToLower().Contains("decisionscore") &&
                            !column.ColumnName.ToUpper().Contains("HBLOCK"))
                        {
                            foreach (DataRow r in newTable.Rows)
                            {
                                if (displayNames.Count == 0) displayNames.Add(Convert.ToString(r[DisplayColumnName]));
                                series.Points.Add(new SeriesPoint(
                                    Convert.ToString(r[DisplayColumnName], CultureInfo.InvariantCulture),
                                    Convert.ToDouble(r[column.ColumnName], CultureInfo.InvariantCulture)));
                            }
                        }

                        diagram.Series.Add(series);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }
                }

                count++;
            }
    }

    /// <summary>
    /// Fetches the sensitivity table in mode 1 under the fixed name master1 with plan code 0 and
    /// binds it to the sensitivity grid. A null ContributionsData makes the copy step throw into
    /// the catch. Errors are traced and shown, not rethrown, and the cursor returns to the arrow
    /// either way.
    /// </summary>
    private void DisplaySensitivities()
    {
        try
        {
            Cursor = Cursors.Wait;
            using (var ds = new DataSet())
            {
                ds.Tables.Add(ContributionsData.Copy());

                short planCode = 0;

                _response = EmdsServices.RetrieveCdpSensitivity("master1", InputDataTable, 1, AliasData,
                    EmdsMainView.ProjectOid, AssessmentOid, ProvenanceOid, TaskOid, planCode, CdpModelFileName);

                var dataTable = _response["TableData"] as DataTable;
                SensitivityGrid.ItemsSource = dataTable.AsDataView();
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Error in calculating sensitivity: " + ex.Message);
            MessageBox.Show("Error in calculating sensitivity : " + ex.Message);
        }

        Cursor = Cursors.Arrow;
        PriorityFirstRunThrough = false;
    }

    /// <summary>
    /// Loads the lowest-level criteria and uses the HBlockID of the first row to fetch the
    /// trade-off table under the name master, then fills the criterion list. Errors, including an
    /// empty criteria table, are traced and shown but not rethrown. The wait cursor set here is
    /// left for InitItems to reset.
    /// </summary>
    private void DisplayTradeoffs()
    {
        try
        {
            Cursor = Cursors.Wait;

            _response = EmdsServices.RetrieveCdpLowestCriteria(EmdsMainView.ProjectOid, CdpModelFileName);
            var lowestCriteriaData = _response["TableData"] as DataTable;
            var hblockId = Convert.ToInt32(lowestCriteriaData.Rows[0]["HBlockID"]);

            _response = EmdsServices.RetrieveCdpTradeOffs("master", InputDataTable, 1, AliasData,
                EmdsMainView.ProjectOid, AssessmentOid, ProvenanceOid, TaskOid, hblockId, CdpModelFileName);
            var showRows = _response["TableData"] as DataTable;

            TradeOffsGrid.ItemsSource = showRows.AsDataView();

            // Names are added once each, in row order, and the first is selected. With duplicates
            // in the table, the list is shorter than the row count.
            LowestCriteriaName.Items.Clear();
            for (var i = 0; i < lowestCriteriaData.Rows.Count; i++)
                if (!LowestCriteriaName.Items.Contains(Convert.ToString(lowestCriteriaData.Rows[i]["Name"])))
                    LowestCriteriaName.Items.Add(Convert.ToString(lowestCriteriaData.Rows[i]["Name"]));
            LowestCriteriaName.SelectedIndex = 0;

            TradeoffsFirstRunThrough = false;
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Error in calculating tradeoffs : " + ex.Message);
            MessageBox.Show("Error in calculating tradeoffs : " + ex.Message);
        }
    }
}
