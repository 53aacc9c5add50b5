/*
 * Compares a numeric field across two to five workflow task tables and shows the per-feature
 * differences as a grid or as histograms. The user builds an ordered selection through the table
 * and field combo boxes. FieldsList and ListSelectedCombo are kept in step, so index i refers to
 * the same pick in both. BuildOutputTable turns the selection into DtOutput1: two picks or fewer
 * go through GenereateDifferenceTable and EmdsServices.ReturnDifferenceTable, while more picks
 * chain GenereateDifferenceTableAsync over each consecutive pair. IsDirty records that the
 * selection has changed since DtOutput1 was built, and the display handlers rebuild the table
 * before reading it.
 */
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using DevExpress.Xpf.Bars;
using EmdsForArcGisPro3.Engines;
using EmdsForArcGisPro3.Models;
using EmdsForArcGisPro3.ResultsForm;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;
using Window = System.Windows.Window;

namespace EmdsForArcGisPro3.Wizards;

public partial class RunCriticalDifferences : Window
{
	#region Public Properties

	/// <summary>
	/// Workflow tasks are matched by TaskName against combo text and pick names to get the task,
	/// provenance and assessment Guids that the retrieval services need.
	/// </summary>
	public List<TaskParentTask> tasks { get; set; }
	public Guid projectId { get; set; }
	/// <summary>
	/// Overwritten with the matching task's assessment Guid, both by the table combo handler and by
	/// GenereateDifferenceTableAsync.
	/// </summary>
	public Guid assessmentOid { get; set; }
	public Guid analysisOid { get; set; }
	public Guid workflowTaskOid { get; set; }
	public string AnalysisName { get; set; }
	public string AssessmentName { get; set; }
	public string ScenarioName { get; set; }
	public string DatabaseName { get; set; }
	public EmdsServices Service { get; set; }
	public DataTable DtInput1 { get; set; }
	public DataTable DtInput2 { get; set; }
	/// <summary>
	/// Set whenever the selection changes. The histogram handler rebuilds DtOutput1 only when this
	/// flag is set or an overall column is missing.
	/// </summary>
	public bool IsDirty { get; set; }
	/// <summary>
	/// Result of the last BuildOutputTable run, read by the grid and histogram displays. Each
	/// rebuild replaces it rather than merging into it.
	/// </summary>
	public DataTable DtOutput1 { get; set; }
	public string EmdsProjectsDirectory { get; set; }
	public FeatureClass FeatureClass2 { get; set; }
	public FeatureLayer FeatureLayer2 { get; set; }
	/// <summary>
	/// Ordered picks. Entry i matches item i of ListSelectedCombo, and consecutive entries form the
	/// compared pairs.
	/// </summary>
	public List<ComparisonModel> FieldsList { get; set; }
	public bool IsSpatialLite { get; set; }
	public bool IsSqlExpress { get; set; }
	public bool IsSqlLocalDb { get; set; }
	public string MasterGeodatabaseSdeFile { get; set; }
	/// <summary>
	/// Geodatabase whose path and instance are handed to the table retrieval and difference
	/// services.
	/// </summary>
	public Geodatabase MasterWorkspace { get; set; }
	public string MergedTable1 { get; set; }
	public string MergedTable2 { get; set; }
	public Guid MyUniqueGuid { get; set; }
	public string ViewNameToUse { get; set; }
	/// <summary>
	/// Maps the table combo's selected value to a comma-separated list of its field names; for
	/// example, "A,B" fills the field combo with A and B.
	/// </summary>
	public Dictionary<string, string> FeatureFieldsDictionary { get; set; }
	public List<string> FeaturesList { get; set; } = new List<string>();
	public List<string> Fields { get; set; } = new List<string>();

	#endregion Public Properties

	#region Constructor

	public RunCriticalDifferences()
	{
		InitializeComponent();

		// Created here because GenereateDifferenceTableAsync uses it without a null check.
		Service = new EmdsServices();

		// Initialize the new list of ComparisonModel.
		FieldsList = new List<ComparisonModel>();

		IsDirty = false;
	}

	#endregion Constructor

	#region Methods

	/// <summary>
	/// Fills the field combo for the table already selected, so CmbSelectedTable must have a
	/// SelectedValue that is a key of FeatureFieldsDictionary. Both selection handlers are detached
	/// while the lists change and reattached at the end, which also stops repeated calls from
	/// subscribing them twice. Fields is appended to here, not cleared.
	/// </summary>
	public async void InitDialog()
	{
		CmbSelectedTable ??= new System.Windows.Controls.ComboBox();
		CmbSelectedTable.SelectionChanged -= CmbSelectedTable_OnSelectionChanged;
		CmbSelectedTable.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
		var fields = FeatureFieldsDictionary[CmbSelectedTable.SelectedValue.ToString()];
		var fieldsArray = fields.Split(',');
		CmbSelectedField.SelectionChanged -= CmbSelectedField_OnSelectionChanged;
		CmbSelectedField.Items.Clear();
		foreach (var field in fieldsArray)
		{ Fields.Add(field); CmbSelectedField.Items.Add(field); }
		CmbSelectedField.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
		// Split always yields at least one entry, so index 0 exists and the field combo never
		// starts without a selection.
		CmbSelectedField.SelectedIndex = 0;
		CmbSelectedField.SelectionChanged += CmbSelectedField_OnSelectionChanged;

		CmbSelectedTable.SelectionChanged += CmbSelectedTable_OnSelectionChanged;
	}

	public void CmbSelectedField_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
	{

	}

	/// <summary>
	/// Requires at least two picks. It rebuilds DtOutput1 every time, because IsDirty is set just
	/// before the check, then shows the table in a modal DisplayGrid.
	/// </summary>
	private async void btnDisplayTable_Click(object sender, RoutedEventArgs e)
	{

		if (ListSelectedCombo.Items.Count < 2)
		{
			MessageBox.Show("You must select at least two fields to compare");
			return;
		}
		IsDirty = true;
		if (IsDirty)
			await BuildOutputTable();

		// Cleared after the build so the histogram handler can reuse this table while the
		// selection stays unchanged.
		IsDirty = false;
		var dsp = new DisplayGrid
		{
			Table = DtOutput1
		};
		dsp.InitInformation();
		dsp.ShowDialog();
		return;

	}

	/// <summary>
	/// Handles the two-pick case. Each ListSelectedCombo label is split on " - " into a task name
	/// (part 0) and a field name (part 1); for example, "Year1 - Volume" gives task Year1 and field
	/// Volume. Task names that match nothing leave their Guids empty. An exception inside the try
	/// is written to debug output, and the empty table created at the start is returned instead.
	/// </summary>
	private DataTable GenereateDifferenceTable(string databaseName)
	{
		var dt = new DataTable();
		Guid workflowTaskIDOrig = Guid.Empty;
		Guid workflowTaskIDChg = Guid.Empty;
		Guid assessmentIDOrig = Guid.Empty;
		Guid assessmentIDChg = Guid.Empty;

		Guid provenanceIDOrig = Guid.Empty;
		Guid provenanceIDChg = Guid.Empty;

		string[] delimiters = { " - " };
		// If several tasks share a name, the last match wins.
		foreach (var item in tasks)
		{
			if (item.TaskName == ListSelectedCombo.Items[0].ToString().Split(delimiters, StringSplitOptions.RemoveEmptyEntries)[0])
			{
				workflowTaskIDOrig = item.TaskOid;
				provenanceIDOrig = item.ProvenanceOid;
				assessmentIDOrig = item.AssessmentOid;
			}

			if (item.TaskName == ListSelectedCombo.Items[1].ToString().Split(delimiters, StringSplitOptions.RemoveEmptyEntries)[0])
			{
				workflowTaskIDChg = item.TaskOid;
				provenanceIDChg = item.ProvenanceOid;
				assessmentIDChg = item.AssessmentOid;
			}
		}

		try
		{
			var result = new EmdsServices();
			// Looks up the stored table name of each task from its project, assessment, provenance
			// and task Guids.
			var resultOrig = Convert.ToString(result.RetrieveTableNameByNumbers(projectId, assessmentIDOrig, provenanceIDOrig, workflowTaskIDOrig, "", "", false, false)["TableName"]);
			var resultChg = Convert.ToString(result.RetrieveTableNameByNumbers(projectId, assessmentIDChg, provenanceIDChg, workflowTaskIDChg, "", "", false, false)["TableName"]);

			dt = EmdsServices.ReturnDifferenceTable(MasterWorkspace, resultOrig,
				ListSelectedCombo.Items[0].ToString().Split(delimiters, StringSplitOptions.RemoveEmptyEntries)[1],
				resultChg,
				ListSelectedCombo.Items[1].ToString().Split(delimiters, StringSplitOptions.RemoveEmptyEntries)[1], false);
		}
		catch (Exception ex)
		{
			System.Diagnostics.Debug.WriteLine("Error in generating difference table with message: {Error}.", ex.Message);
		}

		return dt;
	}

	private async Task BuildOutputTable()
	{
		// More than two picks use the chained per-pair path. Two or fewer fall to the else branch.
		if (ListSelectedCombo.Items.Count > 2)
		{
			DtOutput1 = new DataTable();
			DtOutput1.Columns.Add("OBJECTID", typeof(int));
			// Adds one double column per pick, named by its Label, so values can later be written
			// under row[Label].
			foreach (var item in FieldsList)
				DtOutput1.Columns.Add(item.Label, typeof(double));

			// For picks A, B and C: i=1 compares A to B into Difference_1, and i=2 compares B to C
			// into Difference_2. The result is one wide row per OBJECTID.
			for (int i = 1; i < FieldsList.Count; i++)
			{
				DataTable dt = await GenereateDifferenceTableAsync(DatabaseName, FieldsList[i - 1].LayerTableName, FieldsList[i - 1].FieldName, FieldsList[i].LayerTableName, FieldsList[i].FieldName);

				foreach (DataRow row in dt.Rows)
				{
					var objectid = row["OBJECTID"];
					var difference = row["Difference"];

					var origfieldname = FieldsList[i - 1].Label;
					// row[Label] only resolves when Label equals the column name built by
					// GenereateDifferenceTableAsync: the table name, then " - ", then the field
					// name.
					var origfieldvalue = row[origfieldname];
					var fieldname = FieldsList[i].Label;
					var fieldvalue = row[fieldname];

					string DifferenceColumnName = "Difference_" + i.ToString();
					if (!DtOutput1.Columns.Contains(DifferenceColumnName))
						DtOutput1.Columns.Add(DifferenceColumnName, typeof(double));

					// Searches the rows linearly for each incoming row. The (int) unboxing
					// requires OBJECTID to arrive as an int.
					var existingRow = DtOutput1.AsEnumerable().FirstOrDefault(r => r.Field<int>("OBJECTID") == (int)objectid);

					// An object seen for the first time gets both values. A row already present
					// received its earlier value from the previous pair, so only the later value
					// and the difference are written. An object missing from an earlier pair keeps
					// nulls in those columns.
					if (existingRow == null)
					{
						// Add a new row to the output datatable.
						DataRow newRow = DtOutput1.NewRow();

						newRow["OBJECTID"] = objectid;
						newRow[origfieldname] = origfieldvalue;
						newRow[fieldname] = fieldvalue;
						newRow[DifferenceColumnName] = difference;
						DtOutput1.Rows.Add(newRow);
					}
					else
					{
						// Update the existing row.
						existingRow[fieldname] = fieldvalue;
						existingRow[DifferenceColumnName] = difference;
					}
				}
			}

			// Adds a first-to-last comparison in OverallDifference, for example A to C for three
			// picks. Rows that already exist receive only the difference, since both values were
			// written by the pair loop.
			if (ChkIncludeFinalAcross.IsChecked.GetValueOrDefault())
			{
				DtOutput1.Columns.Add("OverallDifference", typeof(double));
				DataTable dt = await GenereateDifferenceTableAsync(DatabaseName, FieldsList[0].LayerTableName, FieldsList[0].FieldName, FieldsList[FieldsList.Count - 1].LayerTableName, FieldsList[FieldsList.Count - 1].FieldName);

				foreach (DataRow row in dt.Rows)
				{
					var objectid = row["OBJECTID"];
					var difference = row["Difference"];

					var origfieldname = FieldsList[0].Label;
					var origfieldvalue = row[origfieldname];
					var fieldname = FieldsList[FieldsList.Count - 1].Label;
					var fieldvalue = row[fieldname];

					string DifferenceColumnName = "OverallDifference";
					if (!DtOutput1.Columns.Contains(DifferenceColumnName))
						DtOutput1.Columns.Add(DifferenceColumnName, typeof(double));

					var existingRow = DtOutput1.AsEnumerable().FirstOrDefault(r => r.Field<int>("OBJECTID") == (int)objectid);

					if (existingRow == null)
					{
						// Add a new row to the output datatable.
						DataRow newRow = DtOutput1.NewRow();

						newRow["OBJECTID"] = objectid;
						newRow[origfieldname] = origfieldvalue;
						newRow[fieldname] = fieldvalue;
						newRow[DifferenceColumnName] = difference;
						DtOutput1.Rows.Add(newRow);
					}
					else
					{
						// Update the existing row.
						existingRow[DifferenceColumnName] = difference;
					}
				}
			}
		}
		else
		{
			// With two picks or fewer, the labels in ListSelectedCombo are parsed directly instead
			// of reading FieldsList.
			DtOutput1 = GenereateDifferenceTable(DatabaseName);
		}
	}

	/// <summary>
	/// Loads both task tables and inner-joins them on OBJECTID, so objects present in only one
	/// table are dropped. The output columns are OBJECTID, one "table - field" column per input,
	/// and Difference as changed minus original; for example, 10 then 14 gives 4. Also sets
	/// assessmentOid to the last matching task.
	/// </summary>
	public async Task<DataTable> GenereateDifferenceTableAsync(string DatabaseName, string OrigTableName, string OrigFieldName, string ChangedTableName, string ChangedFieldName)
	{
		var OrigOid = Guid.Empty;
		var ChangeOid = Guid.Empty;
		var workflowTaskIDOrig = Guid.Empty;
		var provenanceIDOrig = Guid.Empty;
		var assessmentIDOrig = Guid.Empty;

		var workflowTaskIDChg = Guid.Empty;
		var provenanceIDChg = Guid.Empty;
		var assessmentIDChg = Guid.Empty;

		foreach (var item in tasks)
		{
			if (item.TaskName == OrigTableName)
			{
				OrigOid = item.TaskOid;
				workflowTaskIDOrig = item.TaskOid;
				provenanceIDOrig = item.ProvenanceOid;
				assessmentIDOrig = item.AssessmentOid;

				assessmentOid = assessmentIDOrig;
			}

			if (item.TaskName == ChangedTableName)
			{
				ChangeOid = item.TaskOid;
				workflowTaskIDChg = item.TaskOid;
				provenanceIDChg = item.ProvenanceOid;
				assessmentIDChg = item.AssessmentOid;

				assessmentOid = assessmentIDChg;
			}
		}

		// Determine if inputs are the same.
		bool areTablesSame = OrigTableName.Equals(ChangedTableName, StringComparison.OrdinalIgnoreCase);

		// Load the input data.
		var input1 = new DataTable();
		var input2 = new DataTable();

		if (areTablesSame)
		{
			var response = new Dictionary<string, object>();
			// QueuedTask.Run performs the retrieval on the ArcGIS Pro worker thread used for
			// geodatabase access. The table comes back under the response's "TableData" key.
			await QueuedTask.Run(() => response = Service.RetrieveTableByNumbers(MasterWorkspace.GetPath().AbsolutePath, projectId, assessmentIDOrig, provenanceIDOrig, workflowTaskIDOrig, String.Empty, String.Empty, false, false, false, this.MasterWorkspace));
			input1 = response["TableData"] as DataTable;
			await QueuedTask.Run(() => response = Service.RetrieveTableByNumbers(MasterWorkspace.GetPath().AbsolutePath, projectId, assessmentIDChg, provenanceIDChg, workflowTaskIDChg, String.Empty, String.Empty, false, false, false, this.MasterWorkspace));
			input2 = response["TableData"] as DataTable;
		}
		else
		{
			var response = new Dictionary<string, object>();
			await QueuedTask.Run(() => response = Service.RetrieveTableByNumbers(MasterWorkspace.GetPath().AbsolutePath, projectId, assessmentIDOrig, provenanceIDOrig, workflowTaskIDOrig, String.Empty, String.Empty, false, false, false, this.MasterWorkspace));
			input1 = response["TableData"] as DataTable;
			await QueuedTask.Run(() => response = Service.RetrieveTableByNumbers(MasterWorkspace.GetPath().AbsolutePath, projectId, assessmentIDChg, provenanceIDChg, workflowTaskIDChg, String.Empty, String.Empty, false, false, false, this.MasterWorkspace));
			input2 = response["TableData"] as DataTable;
		}

		// Create the output DataTable.
		var outputDt = new DataTable();
		outputDt.Columns.Add("OBJECTID", typeof(int)); // The OID
		outputDt.Columns.Add(OrigTableName + " - " + OrigFieldName, typeof(double)); // OrigField values.
		outputDt.Columns.Add(ChangedTableName + " - " + ChangedFieldName, typeof(double)); // Changed field values.
		outputDt.Columns.Add("Difference", typeof(double)); // Difference calculation.

		// Join the two DataTables on OBJECTID and create the new table.
		var result = from row1 in input1.AsEnumerable()
					 join row2 in input2.AsEnumerable()
					 on row1.Field<int>("OBJECTID") equals row2.Field<int>("OBJECTID")
					 select new
					 {
						 // Field<double> and Field<int> cast directly, so both compared fields
						 // must hold non-null doubles and OBJECTID must hold an int.
						 OBJECTID = row1.Field<int>("OBJECTID"),
						 OrigFieldName = row1.Field<double>(OrigFieldName),
						 ChangedFieldName = row2.Field<double>(ChangedFieldName),
						 Difference = row2.Field<double>(ChangedFieldName) - row1.Field<double>(OrigFieldName)
					 };

		foreach (var item in result)
			outputDt.Rows.Add(item.OBJECTID, item.OrigFieldName, item.ChangedFieldName, item.Difference);

		return outputDt;
	}

	#endregion Methods

	#region Wpf Event Methods

	/// <summary>
	/// Starts a rebuild without awaiting it and leaves IsDirty set, so the next histogram click
	/// rebuilds again.
	/// </summary>
	private void BtnHistogram_OnClick(object sender, RoutedEventArgs e)
	{
		if (IsDirty)
			_ = BuildOutputTable();
	}

	private void BtnClose_OnClick(object sender, RoutedEventArgs e)
	{
		Close();
	}

	/// <summary>
	/// Caps the selection at five picks, which matches the four pair slots in the histogram
	/// handler. A repeat of the same table and field is ignored, but IsDirty is still set.
	/// </summary>
	private void AddButton_Click(object sender, RoutedEventArgs e)
	{
		if (ListSelectedCombo.Items.Count == 5)
		{
			MessageBox.Show("You can have a maximum of 5 items to compare");
			return;
		}
		var newModel = new ComparisonModel
		{
			LayerTableName = CmbSelectedTable.Text,
			FieldName = CmbSelectedField.Text
		};

		if (!FieldsList.Any(f => f.LayerTableName == newModel.LayerTableName && f.FieldName == newModel.FieldName))
		{
			FieldsList.Add(newModel);
			ListSelectedCombo.Items.Add(newModel.Label);
		}

		IsDirty = true;
	}

	/// <summary>
	/// Removes the pick from FieldsList and ListSelectedCombo at the same selected index so the two
	/// stay aligned.
	/// </summary>
	private void RemoveButton_OnClick(object sender, RoutedEventArgs e)
	{
		if (ListSelectedCombo.Items.Count > 0 && ListSelectedCombo.SelectedIndex > -1)
		{
			if (ListSelectedCombo.SelectedIndex < FieldsList.Count)
				FieldsList.RemoveAt(ListSelectedCombo.SelectedIndex);
			ListSelectedCombo.Items.Remove(ListSelectedCombo.SelectedItem);
		}
		IsDirty = true;
	}

	/// <summary>
	/// Records the chosen task's provenance and assessment Guids in analysisOid and assessmentOid.
	/// It then refills the field combo and Fields from FeatureFieldsDictionary while the field
	/// handler is detached.
	/// </summary>
	private void CmbSelectedTable_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		CmbSelectedField.Items.Clear();
		Guid OrigOid = Guid.Empty;
		Guid ChangeOid = Guid.Empty;
		Guid assessmentId = Guid.Empty;
		foreach (var item in tasks)
			if (item.TaskName == CmbSelectedTable.Text)
			{
				OrigOid = item.TaskOid;
				analysisOid = item.ProvenanceOid;
				assessmentId = item.AssessmentOid;
				ChangeOid = analysisOid;
				assessmentOid = assessmentId;
			}

		CmbSelectedField.SelectionChanged -= CmbSelectedField_OnSelectionChanged;
		CmbSelectedField.Items.Clear();
		var fields = FeatureFieldsDictionary[CmbSelectedTable.SelectedValue.ToString()];
		var fieldsArray = fields.Split(',');
		CmbSelectedField.SelectionChanged -= CmbSelectedField_OnSelectionChanged;
		Fields.Clear();
		foreach (var field in fieldsArray)
		{ Fields.Add(field); CmbSelectedField.Items.Add(field); }
		CmbSelectedField.SelectedIndex = 0;
		CmbSelectedField.SelectionChanged += CmbSelectedField_OnSelectionChanged;
	}

	/// <summary>
	/// Rebuilds when the selection has changed, or when the overall checkbox is on but the current
	/// table lacks OverallDifference. It then copies the difference columns into the histogram's
	/// pair lists.
	/// </summary>
	private async void btnDisplayHistogram_ItemClick(object sender, ItemClickEventArgs e)
	{
		bool needsOverall = ListSelectedCombo.Items.Count > 2 && ChkIncludeFinalAcross.IsChecked.GetValueOrDefault() && !(DtOutput1?.Columns.Contains("OverallDifference") ?? false);
		if ((IsDirty || needsOverall) && ListSelectedCombo.Items.Count > 1)
			await BuildOutputTable();
		//Check for null or empty table
		if (DtOutput1 == null || DtOutput1.Rows.Count == 0)
		{
			MessageBox.Show("No data available to display in histogram.", "Error",
				MessageBoxButton.OK, MessageBoxImage.Error);
			return;
		}

		var histogram = new ResultsForm.DisplayHistogram();

		//Determine the lenght of the combo item
		int len = ListSelectedCombo.Items.Count;
		switch (len)
		{
			// Reached only when a table from an earlier selection still has rows, since fewer than
			// two picks skip the rebuild.
			case < 2:
				//show message to user
				MessageBox.Show($"{"You must select at least two items to compare."}");
				return;
			// Reads the two-pick table through its Difference column. DataTable column lookup is
			// case-insensitive, so "ObjectID" finds OBJECTID.
			case 2:
				{
					var yr1 = new List<DifferenceItem>();
					foreach (DataRow row in DtOutput1.Rows)
					{
						var dataDifference = new DifferenceItem
						{
							ObjectId = Convert.ToInt32(row["ObjectID"]),
							Difference = Convert.ToDouble(row["Difference"].ToString())
						};
						yr1.Add(dataDifference);
					}
					histogram.YearCompareOneToTwo = yr1;
					histogram.InitData(len, false);
					break;
				}

			default:
				{
					// Difference_1 through Difference_(len-1) fill the pair slots in order; for
					// example, four picks fill OneToTwo, TwoToThree and ThreeToFour.
					for (var indx = 1; indx < len; indx++)
					{
						var yr = new List<DifferenceItem>();
						foreach (DataRow row in DtOutput1.Rows)
						{
							var dataDifference = new DifferenceItem
							{
								ObjectId = Convert.ToInt32(row["ObjectID"]),
								Difference = Convert.ToDouble(row["Difference_" + Convert.ToString(indx)].ToString())
							};
							yr.Add(dataDifference);
						}

						switch (indx)
						{
							case 1:
								histogram.YearCompareOneToTwo = yr;
								break;

							case 2:
								histogram.YearCompareTwoToThree = yr;
								break;

							case 3:
								histogram.YearCompareThreeToFour = yr;
								break;

							case 4:
								histogram.YearCompareFourToFive = yr;
								break;
						}
					}

					if (Convert.ToBoolean(ChkIncludeFinalAcross.IsChecked))
					{
						var over = new List<DifferenceItem>();
						foreach (DataRow row in DtOutput1.Rows)
						{
							var dataDifference = new DifferenceItem
							{
								ObjectId = Convert.ToInt32(row["ObjectID"]),
								Difference = Convert.ToDouble(row["OverallDifference"].ToString())
							};
							over.Add(dataDifference);
						}
						histogram.YearCompareOverall = over;
					}
					histogram.InitData(len, Convert.ToBoolean(ChkIncludeFinalAcross.IsChecked));
					break;
				}
		}
		histogram.Show();
	}

	/// <summary>
	/// Clears both selection lists together and leaves DtOutput1 empty, so a histogram click
	/// reports no data until new picks are added.
	/// </summary>
	private void btnReset_ItemClick(object sender, ItemClickEventArgs e)
	{
		ListSelectedCombo.Items.Clear();
		FieldsList.Clear();
		DtOutput1 = new DataTable();
	}

	#endregion Wpf Event Methods
}
