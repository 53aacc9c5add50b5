/*
 * Builds the next yearly overlay table in the SQLite copy of a geodatabase, keeps portfolio fields
 * in step, and deletes a task tree from the project store. CopyOverlayTableRemovingRows copies an
 * overlay into a table named with the next tick. It then deletes the assets that a block-id table
 * marks InPortfolioSort, and copies TotalIP and TotalEffectiveIP into that table and its tick-0
 * table. UpdatePortfolioYearField stamps the year on rows already marked InPortfolioSort = 1, and
 * DeleteProjectTaskPath removes a task and its direct children through Entity Framework. In the
 * first two methods, row errors go to debug output and the loops continue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace EmdsForArcGisPro3.DatabaseServices
{
    public partial class EmdsDataProcessor
    {

        /// <summary>
        /// Names are split on "__": tableName "a__b___tick2" gives the parts a, b and _tick2, so
        /// the tick is 2, and the returned table is the first two block-id parts plus "___tick3".
        /// Every SQLite call here uses databaseName with .gdb replaced by .sqlite.
        /// </summary>
        public async Task<string> CopyOverlayTableRemovingRows(string databaseName, string tableName, string tableNameWithInfoToRemove, string tableWithBlockIds)
        {

            var tableNameParts = tableName.Split(new[] { "__" }, StringSplitOptions.None);
            int tickNumber = 0;
            // This split runs before the ToLower below, so these parts keep their case; only the
            // row query later uses the lowered name.
            var tableNamePartsWithBlockIds = tableWithBlockIds.Split(new[] { "__" }, StringSplitOptions.RemoveEmptyEntries);



            var progress = new Progress<string>();
            tableWithBlockIds = tableWithBlockIds.ToLower();
            try
            {
                // A second part other than Overlay marks a ticked table. With only two parts,
                // index 2 throws, the catch logs it and tickNumber stays 0.
                if (tableNameParts.Length > 1 && tableNameParts[1] != "Overlay")
                {
                    tickNumber = Convert.ToInt32(tableNameParts[2].Replace("_tick", string.Empty).Trim());
                }
                else if (tableNameParts.Length > 1 && tableNameParts[1] == "Overlay")
                {
                    // An Overlay source is first copied to the tick-0 table and given an integer
                    // YearCompleted column; tickNumber stays 0, so the next copy is tick 1.
                    await CopyOneTableToAnotherSqliteAsync(databaseName.Replace(".gdb", ".sqlite"), tableName, tableNamePartsWithBlockIds[0].ToLower() + "__" + tableNamePartsWithBlockIds[1].ToLower() + "___tick0" , progress).ConfigureAwait(false);
                    await AddNewColumnAsync(databaseName.Replace(".gdb", ".sqlite"), 
                        tableNamePartsWithBlockIds[0] + "__" + tableNamePartsWithBlockIds[1].ToLower() + "___tick0", 
                        "YearCompleted", "integer", false, false, true, false, progress, "", "", ".\\").ConfigureAwait(false);
                } 
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }

            string newOverlayName;
            if (tableNameParts.Length > 1)
            {
                newOverlayName = $"{tableNamePartsWithBlockIds[0]}__" +
                    $"{tableNamePartsWithBlockIds[1]}___tick{Convert.ToString(tickNumber + 1)}";
                await CopyOneTableToAnotherSqliteAsync(databaseName.Replace(".gdb", ".sqlite"), tableName,
                    newOverlayName, progress).ConfigureAwait(false);
            }
            else
            {
                newOverlayName = tableNamePartsWithBlockIds[0] + "__" +
                    tableNamePartsWithBlockIds[1] + "___tick1";
                await CopyOneTableToAnotherSqliteAsync(databaseName.Replace(".gdb", ".sqlite"), tableName,
                    newOverlayName, progress).ConfigureAwait(false);

            }



            var itemsToRemove = await RetrieveDataTableAdvAsync(databaseName.Replace(".gdb", ".sqlite"),
    tableWithBlockIds, false, false,true, false,
    progress, "", "", ".\\").ConfigureAwait(false);
            SqliteConnection conn = new SqliteConnection("Data Source=" + databaseName.Replace(".gdb", ".sqlite"));
            SqliteCommand command;
            conn.Open();
            // Only rows whose InPortfolioSort converts to true delete their DBAssetID; each row
            // has its own try, so one failure does not stop the rest.
            foreach(DataRow dr in itemsToRemove.Rows)
            {
                try
                {
                    command = conn.CreateCommand();
                    if (Convert.ToBoolean(dr["InPortfolioSort"]))
                    {
                        command.CommandText = $"Delete from {newOverlayName} where DBAssetID = @assetId";
                        command.Parameters.AddWithValue("@assetId", Convert.ToString(dr["DBAssetID"]));
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(ex.Message);
                }
            }

            conn.Close();

            var itemsToUpdate = await RetrieveDataTableAdvAsync(databaseName.Replace(".gdb", ".sqlite"),
           tableNameWithInfoToRemove, false, false, true, false,
           progress, "", "", ".\\").ConfigureAwait(false);
            SqliteConnection conn2 = new SqliteConnection("Data Source=" + databaseName.Replace(".gdb", ".sqlite"));
            conn2.Open();
            // For "a__b___tick3", "__tick" is found at the second of the three underscores, so
            // Remove keeps "a__b_" and the result is "a__b___tick0". Without "__tick" the index is
            // -1 and Remove throws outside any catch.
            int offset1 = tableNameWithInfoToRemove.IndexOf("__tick");
            var initTableName = tableNameWithInfoToRemove.Remove(offset1) + "__tick0";
            foreach (DataRow dr in itemsToUpdate.Rows)
            {
                try
                {
                    // Changing CommandText keeps the bound parameters, so one command sends the
                    // same three values to both UPDATEs.
                    command = conn2.CreateCommand();
                    command.Parameters.AddWithValue("@totalIp", dr["totalip"]);
                    command.Parameters.AddWithValue("@totalEffectiveIp", dr["totaleffectiveip"]);
                    command.Parameters.AddWithValue("@assetId", Convert.ToString(dr["DBAssetID"]));

                    command.CommandText = $"Update {newOverlayName} Set TotalIP = @totalIp, TotalEffectiveIP = @totalEffectiveIp where DBAssetID = @assetId";
                    command.ExecuteNonQuery();
                    command.CommandText = $"Update {initTableName} Set TotalIP = @totalIp, TotalEffectiveIP = @totalEffectiveIp where DBAssetID = @assetId";
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(ex.Message);
                }
            }
            // Writes the same values into the tick-0 table again, with a new command per row.
            foreach (DataRow dr in itemsToUpdate.Rows)
            {
                try
                {
                    command = conn2.CreateCommand();
                    command.Parameters.AddWithValue("@totalIp", dr["totalip"]);
                    command.Parameters.AddWithValue("@totalEffectiveIp", dr["totaleffectiveip"]);
                    command.Parameters.AddWithValue("@assetId", Convert.ToString(dr["DBAssetID"]));
                    command.CommandText = $"Update {initTableName} Set TotalIP = @totalIp, TotalEffectiveIP = @totalEffectiveIp where DBAssetID = @assetId";
                    command.ExecuteNonQuery();
                    
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(ex.Message);
                }
            }


            conn2.Close();

            return newOverlayName;
        }


        /// <summary>
        /// Sets Year = currentYear on each row already at InPortfolioSort = 1, in whichever of
        /// tableName and aliasName is longer (a tie picks aliasName). databaseName is used as the
        /// SQLite path as given, with no .gdb replacement.
        /// </summary>
        public void UpdatePortfolioYearField(string databaseName, string masterPortfolioName, int currentYear, string tableName, string aliasName)
        {

            SqliteConnection conn = new SqliteConnection("Data Source = " + databaseName);
            conn.Open();
            var featureLayerProgress = new Progress<string>();

            // Blocks on .Result. The same length test chooses the table here and in the UPDATE, so
            // rows are written back to the table they were read from.
            DataTable opportunities = tableName.Length > aliasName.Length ? RetrieveDataTableAdvAsync(databaseName, tableName, false, false, true, false, featureLayerProgress, "", "", ".\\").Result :
                RetrieveDataTableAdvAsync(databaseName, aliasName, false, false, true, false, featureLayerProgress, "", "", ".\\").Result;
            foreach (DataRow dr in opportunities.Rows)
            {

                int inportfolioSort = Convert.ToInt32(dr["InPortfolioSort"]);

                if (inportfolioSort == 1)
                {
                    SqliteCommand command = conn.CreateCommand();

                    try
                    {
                        if (tableName.Length > aliasName.Length)
                        {
                            command.CommandText = $"Update {tableName} set InPortfolioSort = 1, Year ={currentYear} where DBAssetID = @assetId";
                            command.Parameters.AddWithValue("@assetId", Convert.ToString(dr["DBAssetID"]));
                            command.ExecuteNonQuery();
                        }
                        else
                        {
                            command.CommandText = $"Update {aliasName} set InPortfolioSort = 1, Year ={currentYear} where DBAssetID = @assetId";
                            command.Parameters.AddWithValue("@assetId", Convert.ToString(dr["DBAssetID"]));
                            command.ExecuteNonQuery();
                        }


                    }
                    catch (Exception e2)
                    {
                        System.Diagnostics.Debug.WriteLine(e2.Message);
                    }
                }

            }


            conn.Close();
        }


        /// <summary>
        /// Returns false when no project has projectOid, else true if SaveChanges changed any row.
        /// The task and its children are found by id alone, and only direct children (ParentTaskID
        /// equal to analysisId) are removed.
        /// </summary>
        public async Task<bool> DeleteProjectTaskPath(Guid projectOid, Guid analysisId)
        {
            Context = new EMDSDataContext();
            var project = await Context.Projects.FirstOrDefaultAsync(x => x.Id == projectOid).ConfigureAwait(false);
            if (project == null) return false;


            var task = await Context.TaskDetails.FirstOrDefaultAsync(x => x.Id == analysisId).ConfigureAwait(false);

            var tasks = await Context.TaskDetails.Where(x => x.ParentTaskID == analysisId).ToListAsync().ConfigureAwait(false);




            // Children and task are deleted together in the single SaveChanges below.
            Context.TaskDetails.RemoveRange(tasks);

            Context.TaskDetails.Remove(task);

            var results = await Context.SaveChangesAsync().ConfigureAwait(false);
            return results > 0;
        }

    }
}
