using System.Data;
using EmdsForArcGisPro3.DatabaseServices;
using EmdsForArcGisPro3.Services.Portfolio;
using Xunit;

namespace EmdsForArcGisPro3.Tests;

// CreateNewPortfolio's route without a funding category walks the answer's keys in order: "results" (the table) then
// "LayerName" (it copies the input feature class under the view's name and writes row i's Selected to its i-th feature).
public class PortfolioWizardTests
{
    [Fact]
    public async Task AnswersTheTableBeforeItsLayerInTheInputOrder()
    {
        var stands = new DataTable("stands");
        stands.Columns.Add("id", typeof(int));
        stands.Columns.Add("benefit", typeof(double));
        stands.Columns.Add("cost", typeof(double));
        stands.Rows.Add(1, 10.0, 5.0);
        stands.Rows.Add(2, 9.0, 1.0);
        stands.Rows.Add(3, 4.0, 4.0);
        stands.Rows.Add(4, 6.0, 2.0);

        // The table has no category column, and "_____" names none of its fields. A budget of 8
        // selects stands 1, 2 and 4.
        var response = await new EmdsPortfolioProcessor().LpaProcessPortfolio1(stands, "id", "benefit", "_____", "cost", "_", 8.0, Guid.Empty, Guid.Empty,
            Guid.Empty, Guid.Empty, "Portfolio_1", string.Empty, "acres", "$", false, false, false, false, false, false, null);

        var keys = response.Keys.ToList();
        // The caller walks the keys in order, so the table has to come before the layer.
        Assert.True(keys.IndexOf("results") < keys.IndexOf("LayerName"));
        Assert.Equal("Portfolio_1", response["LayerName"]);
        var table = await EmdsDataProcessor.ConvertXmlStringToDataTable((string)response["results"], null);
        // Rows keep the input order because the caller writes row i's Selected to feature i.
        Assert.Equal(new[] { 1, 2, 3, 4 }, table.Rows.Cast<DataRow>().Select(r => (int)r["id"]));
        Assert.Equal(new[] { 1, 1, 0, 1 }, table.Rows.Cast<DataRow>().Select(r => (int)r["Selected"]));
    }
}
