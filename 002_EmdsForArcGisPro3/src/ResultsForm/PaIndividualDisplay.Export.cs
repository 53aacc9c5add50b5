using System;
using System.Collections.Generic;
using System.Windows;
using EmdsForArcGisPro3.Engines;
using Microsoft.Win32;

namespace EmdsForArcGisPro3.ResultsForm;

/// <summary>
/// The CDP exports of the task shown: its contributions (the source and target levels chosen on the Contributions tab)
/// and its trade-offs (the lowest criterion chosen on the Trade-offs tab).
/// </summary>
public partial class PaIndividualDisplay
{
    private static string AskExportFile(string fileName)
    {
        SaveFileDialog saveFileDialog = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = fileName
        };
        return saveFileDialog.ShowDialog() == true ? saveFileDialog.FileName : null;
    }

    private static void ReportExport(Dictionary<string, object> response)
    {
        MessageBox.Show(response.ContainsKey("ErrorMsg") ? "Error exporting: " + response["ErrorMsg"] : "Exported to " + response["Files"]);
    }

    private void ExportContributions_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
    {
        string fileName = AskExportFile(PrioritizationName + "_contributions.csv");
        if (fileName == null)
            return;
        string targetLevel = "0";
        if (!string.IsNullOrEmpty(TargetInformation.SelectedItem?.ToString()))
            targetLevel = TargetInformation.SelectedItem.ToString().Split(':')[0].Replace('L', ' ').Trim();
        // with no level chosen, the level the tab shows first (DisplayContributions: source level 1)
        string sourceLevel = Convert.ToString(SourceInformation.SelectedIndex < 0 ? 1 : SourceInformation.SelectedIndex);
        ReportExport(EmdsServices.ExportCDPContributions(ProjectOid, Convert.ToString(AssessmentOid), Convert.ToString(ProvenanceOid), Convert.ToString(TaskOid),
            sourceLevel, targetLevel, fileName, true, true));
    }

    private void ExportTradeOffs_ItemClick(object sender, DevExpress.Xpf.Bars.ItemClickEventArgs e)
    {
        string fileName = AskExportFile(PrioritizationName + "_tradeoffs.csv");
        if (fileName == null || LowestCriteriaName.SelectedItem == null)
            return;
        ReportExport(EmdsServices.ExportCDPTradeoffs(ProjectOid, Convert.ToString(AssessmentOid), Convert.ToString(ProvenanceOid), Convert.ToString(TaskOid),
            Convert.ToString(LowestCriteriaName.SelectedItem), fileName, true, true));
    }
}
