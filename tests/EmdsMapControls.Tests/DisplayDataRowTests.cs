/*
 * Checks that the DisplayDataRow form, once given a column-to-value dictionary and InitScreen is
 * called, shows exactly one grid headed Column Name and Value, with one row per pair in the order
 * the pairs were added.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using EmdsMapControls;
using Xunit;

namespace EmdsMapControls.Tests
{
    public class DisplayDataRowTests
    {
        [Fact]
        public void InitScreen_ShowsEachPairAsARowUnderTheHeaders()
        {
            using (var form = new DisplayDataRow())
            {
                form.ColumnNameToDisplayName = new Dictionary<string, string>
                {
                    { "STAND_ID", "1042" },
                    { "Owner", "USFS" },
                    { "Acres", "37.5" }
                };
                form.InitScreen();

                var grid = form.Controls.OfType<DataGridView>().Single();
                Assert.Equal(new[] { "Column Name", "Value" }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
                // The placeholder new row that a DataGridView adds when users may add rows is
                // filtered out, so only the three filled rows are compared.
                var rows = grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow)
                    .Select(r => r.Cells[0].Value + "=" + r.Cells[1].Value);
                Assert.Equal(new[] { "STAND_ID=1042", "Owner=USFS", "Acres=37.5" }, rows);
            }
        }
    }
}
