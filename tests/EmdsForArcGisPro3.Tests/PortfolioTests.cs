/*
 * Runs EmdsPortfolioProcessor over small stand tables, first with one overall budget and then with
 * a separate budget for each funding category. Each test decodes the processor's XML outputTable
 * back into a DataTable. It then checks each stand's PortfolioRank and Selected flag by id.
 */
using System.Data;
using EmdsForArcGisPro3.DatabaseServices;
using EmdsForArcGisPro3.Services.Portfolio;
using Newtonsoft.Json;
using Xunit;

namespace EmdsForArcGisPro3.Tests;

public class PortfolioTests
{
    /// <summary>
    /// Four stands. Their benefit/cost ratios are id 1 = 2, id 2 = 9, id 3 = 1 and id 4 = 3.
    /// </summary>
    private static DataTable Projects()
    {
        var table = new DataTable("stands");
        table.Columns.Add("id", typeof(int));
        table.Columns.Add("benefit", typeof(double));
        table.Columns.Add("cost", typeof(double));
        table.Columns.Add("fund", typeof(string));
        table.Rows.Add(1, 10.0, 5.0, "state");
        table.Rows.Add(2, 9.0, 1.0, "federal");
        table.Rows.Add(3, 4.0, 4.0, "state");
        table.Rows.Add(4, 6.0, 2.0, "state");
        return table;
    }

    private static Dictionary<int, (int Rank, int Selected)> Read(Dictionary<string, object> response)
    {
        // Blocks on .Result; the tests await everything else.
        var table = EmdsDataProcessor.ConvertXmlStringToDataTable((string)response["outputTable"], null).Result;
        // Keys by id so the assertions do not depend on the output's row order.
        return table.Rows.Cast<DataRow>().ToDictionary(r => (int)r["id"], r => ((int)r["PortfolioRank"], (int)r["Selected"]));
    }

    [Fact]
    public async Task SelectsByBenefitCostRatioWhileTheBudgetHolds()
    {
        var response = await new EmdsPortfolioProcessor().LpaProcessPortfolio1(Projects(), "id", "benefit", "fund", "cost", "_", 8.0, Guid.Empty,
            Guid.Empty, Guid.Empty, Guid.Empty, "plan", string.Empty, "acres", "$", false, false, true, false, false, false, null);

        var rows = Read(response);
        // By ratio the rank order is id 2, 4, 1, 3. Cumulative cost is 1, then 3, then 8, which
        // fits the budget of 8. Id 3 would bring it to 12, so it ranks 4th but is not selected,
        // and TotalCost is 8.
        Assert.Equal((1, 1), rows[2]);
        Assert.Equal((2, 1), rows[4]);
        Assert.Equal((3, 1), rows[1]);
        Assert.Equal((4, 0), rows[3]);
        Assert.Equal(8.0, (double)response["TotalCost"]);
    }

    [Fact]
    public async Task FundingCategoryBudgetsLimitTheirOwnRows()
    {
        // As CreateNewPortfolio sends them: Budget1-3 for the category field's values in row order (state, federal).
        var budgets = new DataTable();
        budgets.Columns.Add("Budget1", typeof(double));
        budgets.Columns.Add("Budget2", typeof(double));
        budgets.Columns.Add("Budget3", typeof(double));
        budgets.Rows.Add(6.0, 94.0, 0.0);

        var response = await new EmdsPortfolioProcessor().LpaProcessPortfolioWithPortfolio(Projects(), "id", "benefit", "fund", "cost", 100.0,
            Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, "plan", string.Empty, "acres", "$", false, true, false, false, string.Empty,
            JsonConvert.SerializeObject(budgets), null);

        var rows = Read(response);
        // The federal budget of 94 covers id 2 (cost 1). In the state budget of 6, id 1 (cost 5)
        // is taken. Neither id 4 (cost 2, total 7) nor id 3 (cost 4, total 9) then fits.
        Assert.Equal(1, rows[1].Selected);
        Assert.Equal(1, rows[2].Selected);
        Assert.Equal(0, rows[4].Selected);
        Assert.Equal(0, rows[3].Selected);
    }

    [Fact]
    public async Task ThreeFundingCategoriesEachSpendWithinTheirOwnBudget()
    {
        // A, B and C with the budgets CreateNewPortfolio sends from the boxes labelled A, B and C (its "budget" table and empty funding table).
        var stands = Projects();
        // Keeps the schema from Projects but replaces its rows with seven stands in categories A,
        // B and C.
        stands.Rows.Clear();
        foreach (var row in new object[][] { new object[] { 1, 10.0, 4.0, "A" }, new object[] { 2, 8.0, 3.0, "B" }, new object[] { 3, 9.0, 5.0, "C" },
                     new object[] { 4, 6.0, 2.0, "A" }, new object[] { 5, 7.0, 4.0, "B" }, new object[] { 6, 5.0, 1.0, "C" }, new object[] { 7, 3.0, 3.0, "A" } })
            stands.Rows.Add(row);
        var budgets = new DataTable("budget");
        budgets.Columns.Add("Budget1", typeof(double));
        budgets.Columns.Add("Budget2", typeof(double));
        budgets.Columns.Add("Budget3", typeof(double));
        budgets.Rows.Add(6.0, 4.0, 5.0);

        var response = await new EmdsPortfolioProcessor().LpaProcessPortfolioWithPortfolio(stands, "id", "benefit", "fund", "cost", 15.0, Guid.Empty, Guid.Empty,
            Guid.Empty, Guid.Empty, "plan", string.Empty, "acres", "$", false, false, true, false, JsonConvert.SerializeObject(new DataTable("funding")),
            JsonConvert.SerializeObject(budgets), null);

        var rows = Read(response);
        // The flags match taking each category's rows by falling ratio until its budget is spent.
        // In A (budget 6), id 4 (cost 2) and id 1 (cost 4) make 6, and id 7 would reach 9. In B
        // (budget 4), id 2 (cost 3) is taken, and id 5 would reach 7. In C (budget 5), id 6 (cost
        // 1) is taken, and id 3 would reach 6.
        Assert.Equal(new[] { 1, 1, 0, 1, 0, 1, 0 }, Enumerable.Range(1, 7).Select(id => rows[id].Selected));
    }
}
