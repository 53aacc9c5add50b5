/*
 * Ranks the rows of a DataTable by one score and greedily selects them in that order while the
 * running cost stays within budget. The three public methods only gather arguments, and for
 * LpaProcessPortfolioWithPortfolio also per-category budgets, before calling BuildPortfolio.
 * BuildPortfolio clones the input schema and adds rank, cumulative-cost and selected columns. It
 * writes one output row per input row, in input order, and returns the table as schema-bearing XML
 * under several keys.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace EmdsForArcGisPro3.Services.Portfolio;

/// <summary>
/// Builds a portfolio: ranks the rows of a table by cost, benefit, benefit/cost, prioritization score or
/// prioritization score/cost and selects them in that order while the budget (overall, and per funding
/// category where budgets are given) holds.
/// </summary>
public class EmdsPortfolioProcessor
{
    /// <summary>
    /// Forwards with no category budgets, so only the overall limit constrains the selection.
    /// </summary>
    public Task<Dictionary<string, object>> LpaProcessPortfolio1(DataTable inputTable, string uniqueFieldName, string benefitsFieldName,
        string fundingCategoryFieldName, string costFieldName, string priortizationFieldName, double overallBudgetLimit, Guid projectId,
        Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, string portfolioName, string portfolioDescription, string benefitsUnits,
        string costUnits, bool isCost, bool isBenefit, bool isCostBenefit, bool isPrioritization, bool isPrioritizationCost, bool isAscending,
        IProgress<string> progress)
    {
        return Task.FromResult(BuildPortfolio(inputTable, uniqueFieldName, benefitsFieldName, fundingCategoryFieldName, costFieldName,
            priortizationFieldName, overallBudgetLimit, portfolioName, isCost, isBenefit, isCostBenefit, isPrioritization, isPrioritizationCost,
            isAscending, null));
    }

    public Task<Dictionary<string, object>> LpaProcessPortfolioSimple1(string uniqueFieldName, string benefitsFieldName, string fundingCategoryFieldName,
        string costFieldName, string priortizationFieldName, double overallBudgetLimit, DataTable inputTable, string tableName, string portfolioName,
        string portfolioDescription, string benefitsUnits, string costUnits, bool isCost, bool isBenefit, bool isCostBenefit, bool isPrioritization,
        bool isPrioritizationCost, bool isAscending)
    {
        // Renames the caller's own DataTable object. The output table's name is then set from
        // portfolioName in BuildPortfolio.
        inputTable.TableName = tableName;
        return Task.FromResult(BuildPortfolio(inputTable, uniqueFieldName, benefitsFieldName, fundingCategoryFieldName, costFieldName,
            priortizationFieldName, overallBudgetLimit, portfolioName, isCost, isBenefit, isCostBenefit, isPrioritization, isPrioritizationCost,
            isAscending, null));
    }

    /// <param name="funding">JSON table of the funding categories.</param>
    /// <param name="silos">JSON table of budgets as CreateNewPortfolio sends it: one row, Budget1-3 the budgets of the funding category field's
    /// first three values in the input's row order (the values its budget boxes are labelled with).</param>
    public Task<Dictionary<string, object>> LpaProcessPortfolioWithPortfolio(DataTable inputTable, string uniqueFieldName, string benefitsFieldName,
        string fundingCategoryFieldName, string costFieldName, double overallBudgetLimit, Guid projectId, Guid spatialReferenceId,
        Guid provenanceId, Guid workflowTaskId, string portfolioName, string portfolioDescription, string benefitsUnits, string costUnits,
        bool isCost, bool isBenefit, bool isCostBenefit, bool isAscending, string funding, string silos, IProgress<string> progress)
    {
        // Category budgets are matched case-insensitively against each row's category when rows
        // are selected.
        var categoryBudgets = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var budgetTable = string.IsNullOrEmpty(silos) ? null : JsonConvert.DeserializeObject<DataTable>(silos);
        // Distinct keeps first-appearance order, so the values "A", "B", "A", "C" give A, B, C.
        // Budget column i then goes to the i-th of these.
        var categories = inputTable.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[fundingCategoryFieldName], CultureInfo.InvariantCulture)).Distinct().ToList();
        // Pairs columns with categories only up to the shorter of the two lists. "$" and "," are
        // stripped first, so "$1,500" parses as 1500. A value that does not parse leaves that
        // category with no budget of its own, and only the overall limit applies to it.
        if (budgetTable != null && budgetTable.Rows.Count > 0)
            for (int i = 0; i < Math.Min(budgetTable.Columns.Count, categories.Count); i++)
                if (double.TryParse(Convert.ToString(budgetTable.Rows[0][i], CultureInfo.InvariantCulture)?.Replace("$", "").Replace(",", ""),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var budget))
                    categoryBudgets[categories[i]] = budget;

        // The prioritization modes are forced off, so the score comes from cost, benefit or
        // benefit/cost, or from benefit when no flag is set.
        return Task.FromResult(BuildPortfolio(inputTable, uniqueFieldName, benefitsFieldName, fundingCategoryFieldName, costFieldName,
            null, overallBudgetLimit, portfolioName, isCost, isBenefit, isCostBenefit, false, false, isAscending, categoryBudgets));
    }

    private static double Number(DataRow row, string fieldName)
    {
        if (string.IsNullOrEmpty(fieldName) || !row.Table.Columns.Contains(fieldName) || row[fieldName] == DBNull.Value) return 0;
        return Convert.ToDouble(row[fieldName], CultureInfo.InvariantCulture);
    }

    private static Dictionary<string, object> BuildPortfolio(DataTable inputTable, string uniqueFieldName, string benefitsFieldName,
        string fundingCategoryFieldName, string costFieldName, string priortizationFieldName, double overallBudgetLimit, string portfolioName,
        bool isCost, bool isBenefit, bool isCostBenefit, bool isPrioritization, bool isPrioritizationCost, bool isAscending,
        Dictionary<string, double> categoryBudgets)
    {
        // The flags are tested in this order and the first true one wins. For the ratio modes,
        // benefit 50 and cost 10 give 5, and a zero cost scores double.MaxValue so it ranks first
        // when sorting descending.
        Func<DataRow, double> score = row =>
        {
            double cost = Number(row, costFieldName);
            if (isCost) return cost;
            if (isBenefit) return Number(row, benefitsFieldName);
            if (isCostBenefit) return cost == 0 ? double.MaxValue : Number(row, benefitsFieldName) / cost;
            if (isPrioritization) return Number(row, priortizationFieldName);
            if (isPrioritizationCost) return cost == 0 ? double.MaxValue : Number(row, priortizationFieldName) / cost;
            return Number(row, benefitsFieldName);
        };

        // LINQ ordering is stable, so rows with equal scores keep their input order.
        var ordered = isAscending
            ? inputTable.Rows.Cast<DataRow>().OrderBy(score).ToList()
            : inputTable.Rows.Cast<DataRow>().OrderByDescending(score).ToList();

        // Clone copies only the columns and constraints, not the rows.
        var output = inputTable.Clone();
        output.TableName = string.IsNullOrEmpty(portfolioName) ? "portfolio" : portfolioName;
        output.Columns.Add("PortfolioRank", typeof(int));
        output.Columns.Add("CumulativeCost", typeof(double));
        output.Columns.Add("Selected", typeof(int));

        // Selection is greedy: a row that does not fit is skipped, but later rows are still tried.
        // With a budget of 100 and costs 60, 50, 30 in ranked order, 60 is selected (spent 60), 50
        // is rejected (110 > 100), and 30 is selected (spent 90).
        double spent = 0;
        var spentByCategory = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var added = new Dictionary<DataRow, object[]>();
        int rank = 0;
        foreach (var row in ordered)
        {
            double cost = Number(row, costFieldName);
            // With no usable category field, every row falls into the empty-string category, which
            // has no category budget.
            string category = string.IsNullOrEmpty(fundingCategoryFieldName) || !inputTable.Columns.Contains(fundingCategoryFieldName)
                ? string.Empty
                : Convert.ToString(row[fundingCategoryFieldName], CultureInfo.InvariantCulture) ?? string.Empty;
            spentByCategory.TryGetValue(category, out var categorySpent);

            bool fits = spent + cost <= overallBudgetLimit;
            // The overall limit always applies. A category limit applies only when that category
            // has an entry in categoryBudgets.
            if (categoryBudgets != null && categoryBudgets.TryGetValue(category, out var categoryBudget))
                fits = fits && categorySpent + cost <= categoryBudget;
            if (fits)
            {
                spent += cost;
                spentByCategory[category] = categorySpent + cost;
            }

            // Every row gets a rank, selected or not. CumulativeCost is the total spent after this
            // row, so in the example above the ranks 1, 2, 3 carry 60, 60, 90 and Selected 1, 0,
            // 1.
            added[row] = new object[] { ++rank, spent, fits ? 1 : 0 };
        }

        // In the input's row order: the wizard writes row i's selection to the i-th feature of the copied feature class.
        foreach (DataRow row in inputTable.Rows)
            output.Rows.Add(row.ItemArray.Concat(added[row]).ToArray());

        // Setting the primary key enforces uniqueness, so duplicate values in that column make the
        // assignment throw.
        if (!string.IsNullOrEmpty(uniqueFieldName) && output.Columns.Contains(uniqueFieldName))
            output.PrimaryKey = new[] { output.Columns[uniqueFieldName] };

        var writer = new StringWriter();
        // Writing the schema with the data lets a reader rebuild the column types, including the
        // added ones.
        output.WriteXml(writer, XmlWriteMode.WriteSchema);
        var xml = writer.ToString();
        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "outputTable", xml },
            { "ViewName", output.TableName },
            // CreateNewPortfolio reads the table (results) before it writes it under the view's name (LayerName).
            { "results", xml },
            { "LayerName", output.TableName },
            { "tableGeometries", string.Empty },
            { "serverDatabaseName", string.Empty },
            { "TotalCost", spent }
        };
    }
}
