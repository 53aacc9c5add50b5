#if ARCGISPRO

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ArcGIS.Core.Data;
using Microsoft.Data.Sqlite;
using Color = System.Drawing.Color;
using EmdsForArcGisPro3.Models;
using System.Reflection.Metadata;
using static EmdsForArcGisPro3.DatabaseServices.SqliteSupportServices;


namespace EmdsForArcGisPro3.DatabaseServices
{
    public partial class EmdsDataProcessor
    {
        public static DataTable ReturnDifferenceTable(Geodatabase DatabaseName, string SrcTable, string SrcField, 
            string DestTable, string DestField, bool returnShapeAsText)
        {
            DataTable tempTable = new DataTable();
            tempTable.Columns.Add(new DataColumn("OBJECTID", System.Type.GetType("System.String")));
            tempTable.Columns.Add(new DataColumn("original",         System.Type.GetType("System.Double")));
            tempTable.Columns.Add(new DataColumn("secondary",         System.Type.GetType("System.Double")));
            tempTable.Columns.Add(new DataColumn("difference",         System.Type.GetType("System.Double")));

            if (returnShapeAsText)
                tempTable.Columns.Add(new DataColumn("shape", System.Type.GetType("System.String")));

            try
            {
                using var tempConnection = new SqliteConnection($"Data Source={DatabaseName.GetPath().LocalPath}");
                tempConnection.Open();
                tempConnection.EnableExtensions(true);
                tempConnection.LoadExtension("mod_spatialite");


                var strSql = string.Empty;
                strSql = $"Select f1.OBJECTID, f1.{QuoteSqliteIdentifier(SrcField)} as \"original\" , f2.{QuoteSqliteIdentifier(DestField)} as \"secondary\", (f1.{QuoteSqliteIdentifier(SrcField)} - f2.{QuoteSqliteIdentifier(DestField)}) as \"difference\"{(returnShapeAsText ? ", ST_AsText(f1.\"shape\") as \"shape\"" : string.Empty)} from {QuoteSqliteIdentifier(SrcTable)} f1 join {QuoteSqliteIdentifier(DestTable)} f2 on f1.OBJECTID = f2.OBJECTID";
                using var tempcmd = new SqliteCommand(strSql, tempConnection);
                using var dr = tempcmd.ExecuteReader();
                while (dr.Read())
                {
                    var row = tempTable.NewRow();
                    var columnCount = 0;
                    foreach (DataColumn column in tempTable.Columns)
                    {
                        try
                        {
                            if (!dr.IsDBNull(columnCount))
                            {
                                switch (column.DataType.FullName)
                                {
                                    case "System.Int32":
                                        row[column.ColumnName] = dr.IsDBNull(columnCount) ? null : dr.GetInt32(columnCount);
                                        break;
                                    case "System.Int64":
                                        row[column.ColumnName] = dr.IsDBNull(columnCount) ? null : dr.GetInt64(columnCount);
                                        break;
                                    case "System.Int16":
                                        row[column.ColumnName] = dr.IsDBNull(columnCount) ? null : dr.GetInt16(columnCount);
                                        break;
                                    case "System.String":
                                        row[column.ColumnName] = dr.IsDBNull(columnCount) ? "" : dr.GetString(columnCount);
                                        break;
                                    case "System.Double":
                                        row[column.ColumnName] = dr.IsDBNull(columnCount) ? null : dr.GetDouble(columnCount);
                                        break;
                                    case "System.Decimal":
                                        row[column.ColumnName] = dr.IsDBNull(columnCount) ? null : dr.GetDecimal(columnCount);
                                        break;
                                    case "System.Float":
                                        row[column.ColumnName] = dr.IsDBNull(columnCount) ? null : dr.GetFloat(columnCount);
                                        break;
                                    case "System.Boolean":
                                        row[column.ColumnName] = dr.IsDBNull(columnCount) ? null : dr.GetBoolean(columnCount);
                                        break;
                                    case "System.Char":
                                        row[column.ColumnName] = dr.GetChar(columnCount);
                                        break;
                                    case "System.DateTime":
                                        row[column.ColumnName] = dr.GetDateTime(columnCount);
                                        break;
                                    case "System.Guid":
                                        row[column.ColumnName] = dr.GetGuid(columnCount);
                                        break;
                                    case "System.Blob":
                                        row[column.ColumnName] = GetBytes(dr, columnCount);
                                        break;
                                    case "System.Byte[]":
                                        row[column.ColumnName] = GetBytes(dr, columnCount);
                                        break;
                                }
                            }


                        }

                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }

                        columnCount++;

                    }

                    tempTable.Rows.Add(row);

                }



            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }



            return tempTable;

        }

        public bool ExecuteSQLScript(string DatabasePath, string Database, string sqlScript)
        {
            var successful = true;

            try
            {
                var tempConnectionString = ProtoConnectionString.Replace("%INFORMATION%",DatabasePath);
                using (var tempDapper = new SqliteConnection(tempConnectionString))
                {
                    tempDapper.Open();

                    try
                    {
                        using (var transaction = tempDapper.BeginTransaction(System.Data.IsolationLevel.Serializable))
                        {

                            try
                            {
                                using (var cmd = tempDapper.CreateCommand())
                                {
                                    try
                                    {
                                        cmd.Transaction = transaction;
                                        cmd.CommandText = sqlScript.Replace("go ", " ");
                                        cmd.ExecuteNonQuery();
                                        cmd.Dispose();
                                    }
                                    catch (Exception ex)
                                    {
                                        Debug.WriteLine(ex.Message);
                                        successful = false;
                                        transaction.Rollback();
                                        Thread.Sleep(250);
                                        transaction.Dispose();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Debug.Write(ex.Message);
                                successful = false;
                            }
                            finally
                            {
                                try
                                {
                                    transaction.Commit();
                                    transaction.Dispose();
                                }

                                catch (Exception ex)
                                {
                                    Debug.WriteLine($"EMDSDataProcessor - error committing transaction in ExecuteSQLScript2 at {DateTime.Now} because {ex.Message}");
                                }

                                tempDapper.Close();

                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                                GC.Collect();

                            }

                        }

                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }
                }
            }

            catch (Exception ex)
            {
                Debug.WriteLine("Unable to start transaction: " + ex.Message);
                return false;
            }

            return successful;
        }

        public Task<Dictionary<string, object>> ExecutePythonScript(string scriptText, string scriptFileName, string parameters, string versionType)
        {
            var tempResults = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                tempResults = (Convert.ToDouble(versionType, CultureInfo.InvariantCulture) > 2.9)
                    ? ExecutePython3Script(scriptText, scriptFileName, parameters).Result
                    : ExecutePython2Script(scriptText, scriptFileName, parameters).Result;

            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

            return Task.FromResult(tempResults);

        }

        public Task<Dictionary<string, object>> ExecutePython2Script(string scriptText, string scriptFileName, string parameters)
        {

            if (scriptText == "_")
                scriptText = string.Empty;

            if (scriptFileName == "_")
                scriptFileName = string.Empty;

            if (File.Exists(OgrDirectory + "python.log"))
                File.Delete(OgrDirectory + "python.log");

            File.WriteAllText(OgrDirectory + "python.log", "Starting Python Script");

            var tempResults = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                if (!string.IsNullOrEmpty(scriptText))
                {
                    // Write a file    

                    var tempPath = Path.Combine(Path.GetTempPath(), "SaveFile.py");

                    try
                    {
                        if (File.Exists(tempPath)) File.Delete(tempPath);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }

                    File.WriteAllText(tempPath, scriptText);
                    scriptFileName = tempPath;
                }

                var containsArcPy = false;

                if (string.IsNullOrEmpty(scriptText.Trim()))
                {
                    var tempText = File.ReadAllText(scriptFileName);
                    if (tempText.Contains("import arcpy")) containsArcPy = true;

                }

                if (scriptText.ToLower().Contains("import arcpy", StringComparison.OrdinalIgnoreCase)) containsArcPy = true;

                Debug.WriteLine($"arcpy is there : {containsArcPy}");


                var tempArgs = "\"" + scriptFileName + "\" " + parameters;

                // first in C:\python27
                var tempProcessor = "C:\\python27\\python.exe";
                var tempList = new List<string>();

                tempList = DirSearchGeneral("C:\\python27", "python.exe");

                if (tempList.Count > 0)
                {
                    var tempBoolean = false;
                    foreach (var tempFile in tempList)
                    {
                        var tempDir = Path.GetDirectoryName(tempFile);
                        if (tempDir.ToLower().Contains("c:\\python27\\arcgis", StringComparison.OrdinalIgnoreCase))
                        {
                            tempBoolean = true;
                            tempProcessor = tempFile;
                            break;
                        }
                    }

                    if (!tempBoolean) tempProcessor = tempList[0];
                }
                else
                {
                    // then in program files x86
                    var tempProgramFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86);
                    var tempCharcs = tempProgramFilesX86.Split('\\');

                    tempList = DirSearchGeneral(tempCharcs[0], "python.exe");

                    if (tempList.Count > 0)
                    {
                        var tempBoolean = false;
                        foreach (var tempFile in tempList)
                        {
                            var tempDir = Path.GetDirectoryName(tempFile);
                            if (tempDir.ToLower().Contains("c:\\python27\\arcgis", StringComparison.OrdinalIgnoreCase))
                            {
                                tempBoolean = true;
                                tempProcessor = tempFile;
                                break;
                            }
                        }

                        if (!tempBoolean) tempProcessor = tempList[0];

                    }

                }


                var start = new ProcessStartInfo(tempProcessor + " ", tempArgs)
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                var tempMsg = string.Empty;

                try
                {
                    var process = new Process { StartInfo = start, };
                    process.Start();
                    process.EnableRaisingEvents = true;

                    var tempOutput = new StringBuilder();
                    DataReceivedEventHandler collectOutput = (s, e) => { if (e.Data != null) lock (tempOutput) tempOutput.AppendLine(e.Data); };
                    process.OutputDataReceived += Process_OutputDataReceived;
                    process.ErrorDataReceived += Proc_ErrorDataReceived;
                    process.OutputDataReceived += collectOutput;
                    process.ErrorDataReceived += collectOutput;

                    process.BeginErrorReadLine();
                    process.BeginOutputReadLine();

                    process.WaitForExit();

                    lock (tempOutput) tempMsg = tempOutput.ToString();

                    if (String.IsNullOrEmpty(tempMsg))
                        tempMsg = "made it";

                    tempResults.Add("Results", tempMsg);

                    if (process != null)
                        process.Dispose();


                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }

                if (tempMsg.Contains("Error", StringComparison.OrdinalIgnoreCase))
                {
                    tempResults.Add("ErrorMsg", "Error running the python script: " + tempMsg);
                    return Task.FromResult(tempResults);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

            return Task.FromResult(tempResults);
        }

        private void Proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            Debug.WriteLine("Error in python: " + e.Data);
        }

        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!DebugDump) return;

            Debug.WriteLine(e.Data);

            try
            {
                File.AppendAllText(OgrDirectory + "python.log", e.Data + Environment.NewLine);

                AppendToLog("Python Output: " + e.Data);

            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        private static List<string> DirSearchGeneral(string sDir, string fileToFind)
        {
            var tempList = new List<string>();

            try
            {
                try
                {
                    tempList.Clear();
                }
                catch (Exception ex)
                {
                }

                foreach (var f in Directory.GetFiles(sDir, fileToFind, SearchOption.AllDirectories))
                    tempList.Add(f);
            }
            catch (Exception excpt)
            {
                Debug.WriteLine("Error in permissions: " + excpt.Message);
            }

            return tempList;
        }

        public static Task<Dictionary<string, object>> ExecutePython3Script(string scriptText, string scriptFileName, string parameters)
        {
            if (scriptText == "_")
                scriptText = string.Empty;

            if (scriptFileName == "_")
                scriptFileName = string.Empty;

            var tempResults = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var containsArcPy = false;
               if (scriptText.ToLower().Contains("import arcpy")) containsArcPy = true;

                Debug.WriteLine($"arcpy is there : {containsArcPy}");


                if (!string.IsNullOrEmpty(scriptText))
                {
                    // Write a file    

                    var tempPath = Path.Combine(Path.GetTempPath(), "SaveFile.py");

                    try
                    {
                        if (File.Exists(tempPath)) File.Delete(tempPath);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }

                    File.WriteAllText(tempPath, scriptText);
                    scriptFileName = tempPath;
                }

                var tempArgs = "\"" + scriptFileName + "\" " + parameters;

                var tempProcessor = string.Empty;
                // then in program files
                var tempProgramFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                var tempCharcs = tempProgramFilesX86.Split('\\');

                List<string> tempList;
                // check if python is in the C: folder somewhere
                if (!File.Exists("C:\\python.exe"))
                {
                    tempList = DirSearchGeneral(@"C:\Program Files", "python.exe");

                    if (tempList.Count > 0)
                    {
                        tempProcessor = tempList.Contains(@"C:\Program Files\ArcGIS\Pro\bin\Python\envs\arcgispro-py3\python.exe")  ? 
                            @"C:\Program Files\ArcGIS\Pro\bin\Python\envs\arcgispro-py3\python.exe" : tempList[0];
                    }
                    else
                    {
                        DirSearchGeneral(tempCharcs[0], "python.exe");
                        if (tempList.Count > 0)
                        {
                            tempProcessor = tempList.Contains(@"C:\Program Files\ArcGIS\Pro\bin\Python\envs\arcgispro-py3\")
                                ? @"C:\Program Files\ArcGIS\Pro\bin\Python\envs\arcgispro-py3\python.exe"
                                : @"C:\Program Files\ArcGIS\Pro\bin\Python\envs\arcgispro-py3\python.exe";
                        }
                        else
                        {
                            if (File.Exists(@"C:\Program Files\ArcGIS\Pro\bin\Python\envs\arcgispro-py3\python.exe"))
                            {
                                tempProcessor = @"C:\Program Files\ArcGIS\Pro\bin\Python\envs\arcgispro-py3\python.exe";
                            }
                            else
                            {
                                tempResults.Add("ErrorMsg",
                                    "Unable to run script, python is not installed on the C drive");
                                return Task.FromResult(tempResults);
                            }
                        }
                    }
                }
                else
                {
                    tempProcessor = "C:\\python.exe";
                }


                var start = new ProcessStartInfo(tempProcessor + " ", tempArgs)
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                var tempMsg = string.Empty;
                try
                {
                    var process = new Process { StartInfo = start, };
                    process.Start();
                    var stdOutput = process.StandardOutput;
                    var stdError = process.StandardError;
                    var outputTask = stdOutput.ReadToEndAsync();
                    var errorTask = stdError.ReadToEndAsync();
                  
                    // Wait until process have finished running.
                    process.WaitForExit();

                    tempMsg = outputTask.Result;
                    var error2 = errorTask.Result;

                    if (String.IsNullOrEmpty(tempMsg))
                        tempMsg = error2;

                    tempResults.Add("Results", tempMsg);
                    process.Dispose();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }

                if (tempMsg.Contains("Error", StringComparison.OrdinalIgnoreCase))
                {
                    tempResults.Add("ErrorMsg", "Error running the python script: " + tempMsg);
                    return Task.FromResult(tempResults);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

            return Task.FromResult(tempResults);
        }

        public bool ExecuteSQLScriptLineByLine(string DatabasePath, string Database, List<string> sqlScript)
        {

            var successful = false;

            try
            {
                var tempConnectionString = ProtoConnectionString.Replace("%INFORMATION%", DatabasePath + "\\" + Database);
                var tempConnection = new SqliteConnection(tempConnectionString);
                tempConnection.Open();

                var tempCommand = new SqliteCommand { Connection = tempConnection };
                try
                {
                    foreach (var tempLine in sqlScript)
                    {
                        tempCommand = new SqliteCommand(tempLine.Replace("go ", " "), tempConnection);
                        tempCommand.ExecuteNonQuery();
                        tempCommand.Dispose();
                    }
                    successful = true;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }

                tempConnection.Close();
                tempConnection.Dispose();

                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }


            return successful;
        }

        public async Task<bool> SaveLayerInformationForEmdsItem(Guid ProjectId, Guid EmdsItemId, string LayerName, bool IsTask, bool IsAssessment)
        {

            if (Context is null) Context = new EMDSDataContext();
   
            var newLayer = new Layer()
            {
                ProjectId = ProjectId,
                TaskDetailId = EmdsItemId,
                LayerName = LayerName,
                IsTask = IsTask,
                IsAssessment = IsAssessment,
            };

            Context.Layers.Add(newLayer);
            var results = await Context.SaveChangesAsync().ConfigureAwait(false);

            return results > 0;
        }

        public Task<Dictionary<string, object>> RetrieveLayerInformationForEmdsItem(Guid ProjectId, Guid EmdsItemId)
        {
            if (Context is null) Context = new EMDSDataContext();
          
            var tempItems = Context.Layers.Where(c => c.TaskDetailId == EmdsItemId);

            var tempResults = new Dictionary<string, object>();

            if (tempItems.Any())
                tempResults.Add("ItemCount", tempItems.Count().ToString());

            foreach (var item in tempItems)
                tempResults.Add(item.Id.ToString(), $"{item.LayerName}-----{item.TaskDetailId}-----{item.IsTask}-----{item.IsAssessment}");


            return Task.FromResult(tempResults);

        }

        public static void FixTableNames(string databaseName, string currentTableName, string newTableName, bool needTemp)
        {
            var tempConnection = new SqliteConnection("Data Source=" + databaseName);
            tempConnection.Open();

            try
            {
                var tempCommand = tempConnection.CreateCommand();
                if (needTemp)
                {
                    tempCommand.CommandText = $"ALTER TABLE {QuoteSqliteIdentifier(currentTableName)} RENAME TO {QuoteSqliteIdentifier(newTableName + "_temp")}";
                    tempCommand.ExecuteNonQuery();

                    tempCommand.CommandText = $"ALTER TABLE {QuoteSqliteIdentifier(newTableName + "_temp")} RENAME TO {QuoteSqliteIdentifier(newTableName)}";
                    tempCommand.ExecuteNonQuery();
                }
                else
                {
                    tempCommand.CommandText = $"ALTER TABLE {QuoteSqliteIdentifier(currentTableName)} RENAME TO {QuoteSqliteIdentifier(newTableName)}";
                    tempCommand.ExecuteNonQuery();
                }


            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

            tempConnection.Close();
            tempConnection.Dispose();
        }

        public static void DeleteTableIfExists(string databaseName, string tableName)
        {
            var tempConnection = new SqliteConnection("Data Source=" + databaseName);
            tempConnection.Open();

            try
            {
                var tempCommand = tempConnection.CreateCommand();
                tempCommand.CommandText = $"DROP TABLE IF EXISTS {QuoteSqliteIdentifier(tableName)}";
                tempCommand.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

            tempConnection.Close();

        }

        public async Task<string> CopyPortfolioAndAddYearField(string databaseName, string tableName, object aliasTableName)
        {
            var sqlConnection = new SqliteConnection("Data Source=" + databaseName.Replace(".gdb", ".sqlite"));

            var progress = new Progress<string>();

            if (tableName.Length > Convert.ToString(aliasTableName).Length)
                await CopyOneTableToAnotherSqliteAsync(databaseName, tableName, $"master__{tableName}", progress).ConfigureAwait(false);
            else
                await CopyOneTableToAnotherSqliteAsync(databaseName, Convert.ToString(aliasTableName), $"master__{Convert.ToString(aliasTableName)}", progress).ConfigureAwait(false);


            if (sqlConnection.State != ConnectionState.Open)
                sqlConnection.Open();

            try
            {
                var sqlCommand = sqlConnection.CreateCommand();
                sqlCommand.CommandText = tableName.Length > Convert.ToString(aliasTableName).Length
                    ? $"Alter table {QuoteSqliteIdentifier("master__" + tableName)} Add Column Year Integer" : $"Alter table {QuoteSqliteIdentifier("master__" + Convert.ToString(aliasTableName))} Add Column Year Integer";
                sqlCommand.ExecuteNonQuery();

                sqlCommand.CommandText = tableName.Length > Convert.ToString(aliasTableName).Length
                    ? $"Update {QuoteSqliteIdentifier("master__" + tableName)} set Year=1 where InPortfolioSort =1" : $"Update {QuoteSqliteIdentifier("master__" + Convert.ToString(aliasTableName))} set Year=1 where InPortfolioSort =1";

                sqlCommand.ExecuteNonQuery();

                sqlCommand.CommandText = tableName.Length > Convert.ToString(aliasTableName).Length
                    ? $"Alter table {QuoteSqliteIdentifier(tableName)} Add Column YearCompleted Integer" : $"Alter table {QuoteSqliteIdentifier(Convert.ToString(aliasTableName))} Add Column YearCompleted Integer";
                sqlCommand.ExecuteNonQuery();

                sqlCommand.CommandText = tableName.Length > Convert.ToString(aliasTableName).Length
                    ? $"Update {QuoteSqliteIdentifier(tableName)} set YearCompleted=1 where InPortfolioSort =1" : $"Update {QuoteSqliteIdentifier(Convert.ToString(aliasTableName))} set YearCompleted=1 where InPortfolioSort =1";
                sqlCommand.ExecuteNonQuery();

            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

            sqlConnection.Close();

            return "success";

        }

        private static string QuoteSqliteIdentifier(string identifier)
        {
            return "\"" + (identifier ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }
    }
}
#endif
