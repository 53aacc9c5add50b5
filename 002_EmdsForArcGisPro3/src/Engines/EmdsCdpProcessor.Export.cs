/*
 * Exports CDP contribution or tradeoff tables as comma-separated text. Each public method parses
 * its id and level or criterion lists and passes a callback to ExportCdpTablesAsync. That method
 * loops over the task ids, reads each task's knowledge base to find its model file, and calls the
 * callback with the model file and the task's index. It then writes the table either to one file
 * per task or to one combined file. The result lists the written files joined by semicolons.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using EmdsForArcGisPro3.DatabaseServices;

namespace EmdsForArcGisPro3.Engines;

public partial class EmdsCdpProcessor
{
    /// <summary>
    /// Splits on commas or semicolons, trims each entry and drops empty ones, so "a, b;;c" gives
    /// "a", "b" and "c".
    /// </summary>
    private static string[] SplitIds(string ids) => ids.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Writes one table per CDP task (the ids are parallel lists) as comma-separated text: into saveFileName when singleFile,
    /// otherwise into one file per task named after saveFileName and the task.
    /// </summary>
    private static async Task<Dictionary<string, object>> ExportCdpTablesAsync(Guid projectId, string spatialReferenceIds, string provenanceIds,
        string workflowTaskDetailIds, string saveFileName, bool singleFile, Func<string, int, Task<DataTable>> retrieve)
    {
        var assessments = SplitIds(spatialReferenceIds);
        var provenances = SplitIds(provenanceIds);
        var tasks = SplitIds(workflowTaskDetailIds);
        var files = new List<string>();
        var single = new StringBuilder();
        // The task list sets the count, and index i reads all three lists, so the assessment and
        // provenance lists need at least as many entries as there are tasks.
        for (int i = 0; i < tasks.Length; i++)
        {
            var knowledgeBase = await new EmdsDataProcessor().RetrieveKnowledgeBase(projectId, Guid.Parse(assessments[i]), Guid.Parse(provenances[i]), Guid.Parse(tasks[i])).ConfigureAwait(false);
            // The callback gets the model file name from the task's knowledge base together with
            // the task's index.
            var table = await retrieve(Convert.ToString(knowledgeBase["ModelFileName"], CultureInfo.InvariantCulture), i).ConfigureAwait(false);
            var text = new StringBuilder();
            // A header line of column names comes first, then one line per row; values use the
            // invariant culture, so 0.5 is written as "0.5".
            text.AppendLine(string.Join(",", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
            foreach (DataRow row in table.Rows)
                text.AppendLine(string.Join(",", row.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
            if (singleFile)
            {
                // In a single file, each table is preceded by its task id line and followed by a
                // blank line.
                single.AppendLine(tasks[i]).Append(text).AppendLine();
                continue;
            }
            // Each task's file is named from saveFileName with the task id appended, so
            // "C:\out\cdp.csv" and task "abc" give "C:\out\cdp_abc.csv".
            var fileName = Path.Combine(Path.GetDirectoryName(saveFileName) ?? string.Empty,
                Path.GetFileNameWithoutExtension(saveFileName) + "_" + tasks[i] + Path.GetExtension(saveFileName));
            await File.WriteAllTextAsync(fileName, text.ToString()).ConfigureAwait(false);
            files.Add(fileName);
        }
        // The combined file is written once after the loop; with no tasks it is written empty.
        if (singleFile)
        {
            await File.WriteAllTextAsync(saveFileName, single.ToString()).ConfigureAwait(false);
            files.Add(saveFileName);
        }
        // Status is "success" whenever this line is reached; a failure in any step throws out of
        // the method instead.
        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "Status", "success" }, { "Files", string.Join(";", files) } };
    }

    public Task<Dictionary<string, object>> ExportCDPContributionsAsync(Guid projectId, string spatialReferenceIds, string provenanceIds,
        string workflowTaskDetailIds, string sourceLevels, string destLevels, string saveFileName, bool singleFile, bool singleWorksheet,
        IProgress<string> progress)
    {
        // Only the first entries of the level lists are required; a task past the end of a list
        // uses its last entry, so with destLevels "3" every task uses level 3.
        var sources = SplitIds(sourceLevels);
        var targets = SplitIds(destLevels);
        // The ids are parsed as GUIDs before the export starts.
        var assessments = SplitIds(spatialReferenceIds).Select(Guid.Parse).ToArray();
        var provenances = SplitIds(provenanceIds).Select(Guid.Parse).ToArray();
        var tasks = SplitIds(workflowTaskDetailIds).Select(Guid.Parse).ToArray();
        return ExportCdpTablesAsync(projectId, spatialReferenceIds, provenanceIds, workflowTaskDetailIds, saveFileName, singleFile,
            async (modelFileName, i) =>
            {
                // the task's input and field mapping as the hotlink viewer reads them, run through the model as its Contributions tab does
                var input = await DataProcessor.RetrieveTableByNumbersAsync(EmdsMainView.MasterGeodatabaseFileName, projectId, assessments[i], provenances[i], tasks[i],
                    string.Empty, string.Empty, true, false, false, progress, EmdsMainView.MasterWorkspace).ConfigureAwait(false);
                var aliases = await DataProcessor.RetrieveAliasTableByNumbers(projectId, assessments[i], provenances[i], tasks[i], true).ConfigureAwait(false);
                // The callback passes the task id as text and the input's TableData, followed by
                // the destination level and then the source level.
                var contributions = await RecalculateCdp2Async(Convert.ToString(tasks[i]), modelFileName, (DataTable)input["TableData"], 0, aliases["TableData"], projectId,
                    assessments[i], provenances[i], tasks[i], int.Parse(targets[Math.Min(i, targets.Length - 1)], CultureInfo.InvariantCulture),
                    int.Parse(sources[Math.Min(i, sources.Length - 1)], CultureInfo.InvariantCulture), progress).ConfigureAwait(false);
                // Only the TableData of the recalculated result is exported.
                return (DataTable)contributions["TableData"];
            });
    }

    public Task<Dictionary<string, object>> ExportCDPTradeoffsAsync(Guid projectId, string spatialReferenceIds, string provenanceIds,
        string workflowTaskDetailIds, string criteriaNames, string saveFileName, bool singleFile, bool singleWorksheet, IProgress<string> progress)
    {
        // As with the levels, a task past the end of the criteria list uses its last criterion.
        var criteria = SplitIds(criteriaNames);
        return ExportCdpTablesAsync(projectId, spatialReferenceIds, provenanceIds, workflowTaskDetailIds, saveFileName, singleFile,
            (modelFileName, i) =>
            {
                var library = new CDPNet.WdObjectLibrary(modelFileName);
                var lowest = library.RetrieveLowestCriteria();
                var criterion = criteria[Math.Min(i, criteria.Length - 1)];
                // Takes the HBlockID of the first lowest-criteria row that has a cell whose text
                // equals the criterion exactly; First throws when no row matches.
                int blockId = lowest.Rows.Cast<DataRow>().Where(r => lowest.Columns.Cast<DataColumn>().Any(c => Convert.ToString(r[c]) == criterion))
                    .Select(r => Convert.ToInt32(r["HBlockID"], CultureInfo.InvariantCulture)).First();
                // The tradeoff table is built synchronously and returned as a finished task.
                return Task.FromResult(library.RetrieveTradeOffs(ref blockId));
            });
    }
}
