/*
 * Runs a SMILE model file through the SmilEMDS Engine against tabular input and turns its per-row
 * outcome probabilities into a results table saved through EmdsDataProcessor. ExecuteSMILE
 * deserializes JSON input and mapping tables and builds a working table whose columns come from
 * the model's parameters. It evaluates the engine once per row, then widens a copy of the input
 * with one Double column per node and outcome and hands that table's JSON to SaveDataSetAsync.
 * RetrieveSmileModelParameters exposes the parameter list as JSON, and ConvertXmlStringToDataTable
 * reads an XML table and tries to give it a primary key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using EmdsForArcGisPro3.DatabaseServices;
using Newtonsoft.Json;
using SmilEMDS;

namespace EmdsForArcGisPro3.Engines;

public class EmdsSmileProcessor
{
    public EmdsSmileProcessor()
    {
        var cultureInfo = CultureInfo.CreateSpecificCulture("en-us");
        System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
        System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;
        // Each processor gets its own EmdsDataProcessor, which ExecuteSMILE uses to persist the
        // output table.
        DataProcessor = new EmdsDataProcessor();
    }

    public EmdsDataProcessor DataProcessor { get; set; }

    public List<string> OutputMappingList { get; set; }

    public bool EnablePerformance { get; set; }

    public bool EnableTrace { get; set; }

    public bool EnableError { get; set; }

    public async Task<Dictionary<string, object>> ExecuteSMILE(string filename, string dataTable, string mappingTable, string taskName, IProgress<string> progress)
    {
        // Loads the model from filename; the parameter list, fetched with an empty Guid, decides
        // which columns the working table gets.
        var engine = new Engine(filename);
        var rasterFilename = string.Empty;
        var emdsParameters = engine.RetrieveModelParameters(Guid.Empty);
        var inputTable = JsonConvert.DeserializeObject<DataTable>(dataTable);
        var outputMapping = JsonConvert.DeserializeObject<DataTable>(mappingTable);
        var resultIdList = new List<string>();
        // The first cell is taken as a file path for a table named rasterInput and also for any
        // one-row input; for a one-row attribute table the value is read, but the attribute branch
        // below is still the one that runs.
        if (inputTable.TableName == "rasterInput" || inputTable.Rows.Count == 1)
            rasterFilename = Convert.ToString(inputTable.Rows[0][0]);

        var outputAliases = new Dictionary<string, string>();
        var dataSet = new DataSet();
        // Maps each DatabaseFieldName to its TopicName; a null name becomes an empty key, and a
        // repeated name makes Dictionary.Add throw, which is not caught and ends the call.
        foreach (DataRow row in outputMapping.Rows)
            outputAliases.Add(Convert.ToString(row["DatabaseFieldName"]) ?? string.Empty, Convert.ToString(row["TopicName"], CultureInfo.CurrentCulture));

        var resultsList = new Dictionary<string, string>();

        // Initialize return Dictionary
        var returnValue = new Dictionary<string, object>();

        // Raster input reads only the first line of the file as a header: the first column is
        // String, every later column is Double, and one column per model parameter is appended
        // after them.
        if (inputTable.TableName == "rasterInput")
        {
            var localTable = new DataTable("bf");
            var createHeader = true;
            var isString = true;
            var stepCount = 0;
            var resultOutcomeList = new List<string>();
            if (rasterFilename != null)
                using (var sr = new StreamReader(rasterFilename))
                {
                    var line = sr.ReadLine();
                    if (createHeader)
                    {
                        if (line != null)
                        {
                            var rasterLine = line.Split(",");
                            foreach (var s in rasterLine)
                            {
                                resultOutcomeList.Add(s);
                                if (isString)
                                    localTable.Columns.Add(new DataColumn(s, Type.GetType("System.String")));
                                else
                                    localTable.Columns.Add(new DataColumn(s, Type.GetType("System.Double")));

                                isString = false;
                            }
                        }

                        foreach (var emdsParameter in emdsParameters)
                        {
                            var rasterValueColumn = new DataColumn(emdsParameter.modelDataLinkName, Type.GetType("System." + emdsParameter.modelDataLinkType));
                            localTable.Columns.Add(rasterValueColumn);
                        }

                        try
                        {
                        }
                        catch (Exception error)
                        {
                            Debug.WriteLine(error.Message);
                        }
                    }
                    else
                    {
                        var resultOutcomes = new List<string>();

                        localTable.Rows.Clear();
                        var dataRow = localTable.NewRow();

                        try
                        {
                            var lineParams = line.Split(",");
                            var i = 0;

                            foreach (var s in lineParams)
                            {
                                if (i > 0)
                                    dataRow[i] = Convert.ToDouble(s);
                                else
                                    dataRow[i] = Convert.ToString(s);
                                i++;
                            }

                            var rasterFilenameDir = Path.GetDirectoryName(rasterFilename);
                            var outputTempTxtFileName = rasterFilenameDir!.EndsWith("\\") ? rasterFilenameDir + taskName + stepCount + ".txt" : rasterFilenameDir + "\\" + taskName + stepCount + ".txt";
                            dataSet.DataSetName = "results";
                            var resultsJson = JsonConvert.SerializeObject(dataSet);
                            File.WriteAllText(outputTempTxtFileName, resultsJson);
                            stepCount++;
                        }
                        catch (Exception error)
                        {
                            Debug.WriteLine(error.Message);
                        }
                    }
                }
        }
        else
        {
            // For attribute input, the working table has exactly the model's parameter columns,
            // typed from modelDataLinkType, so input columns with other names are not carried into
            // evaluation.
            var localTable = new DataTable("bf");
            foreach (var emdsParameter in emdsParameters)
            {
                var rasterValueColumn = new DataColumn(emdsParameter.modelDataLinkName, Type.GetType("System." + emdsParameter.modelDataLinkType));
                localTable.Columns.Add(rasterValueColumn);
            }

            // Determine primary key column.
            var primaryKeyColumn = "OBJECTID";
            // Uses the first primary-key column of the deserialized table; when there is no key,
            // PrimaryKey[0] throws, the error is logged and OBJECTID stays as the default.
            try
            {
                primaryKeyColumn = inputTable.PrimaryKey[0].ColumnName;
            }
            catch (Exception error)
            {
                Debug.WriteLine(error.Message);
            }

            var executeErrorMessages = new List<string>();
            var count = 0;
            // Copies each input row into the working table by parameter name and records its key
            // in input order; a parameter with no matching input column fails for that cell only,
            // leaving it unset and adding an "Error item n" message with the zero-based row count.
            foreach (DataRow inputRow in inputTable.Rows)
            {
                resultIdList.Add(Convert.ToString(inputRow[primaryKeyColumn], CultureInfo.CurrentCulture));
                var dataRow = localTable.NewRow();
                foreach (DataColumn dColumn in localTable.Columns)
                    try
                    {
                        dataRow[dColumn.ColumnName] = inputRow[dColumn.ColumnName];
                    }
                    catch (Exception error)
                    {
                        Debug.WriteLine(error.Message);
                        executeErrorMessages.Add("Error item " + count + " :  : " + error.Message);
                    }

                localTable.Rows.Add(dataRow);

                count++;
            }

            // Evaluates the engine once per working row, passing every value as a string keyed by
            // column name.
            foreach (DataRow dataRow in localTable.Rows)
            {
                Console.WriteLine("Calling ExecuteAgainstDataRow...");

                try
                {
                    var paramList = new Dictionary<string, string>();
                    foreach (DataColumn column in localTable.Columns)
                        paramList.Add(column.ColumnName, Convert.ToString(dataRow[column.ColumnName]));

                    dataSet.Tables.Add(engine.ExecuteAgainstDataRow(Guid.Empty, paramList));
                }
                catch (Exception error)
                {
                    Debug.WriteLine(error.Message);
                    executeErrorMessages.Add("Error item " + localTable.Rows.IndexOf(dataRow) + " :  : " + error.Message);
                    // An empty table is added on failure so dataSet.Tables stays one-to-one with
                    // the input rows; the output loop reads table n for input row n and would
                    // misalign without it.
                    dataSet.Tables.Add(new DataTable());
                }
            }

            // The first evaluation that returned rows defines the output columns; if every row
            // failed or returned nothing, the call reports the comma-joined error messages
            // instead.
            var firstResults = dataSet.Tables.Cast<DataTable>().FirstOrDefault(t => t.Rows.Count > 0);
            if (firstResults != null)
            {
                resultsList.Add("success", "true");

                var outputTable = new DataTable(taskName.Replace(' ', '_'));
                foreach (DataColumn inputColumn in inputTable.Columns) outputTable.Columns.Add(new DataColumn(inputColumn.ColumnName, inputColumn.DataType));

                // Adds one Double column per result row, named by node and outcome joined with two
                // underscores; for example, node Risk with outcome High gives Risk__High.
                foreach (DataRow dataRowResults in firstResults.Rows)
                    outputTable.Columns.Add(new DataColumn(Convert.ToString(dataRowResults["Node"], CultureInfo.CurrentCulture) + "__" + Convert.ToString(dataRowResults["Outcome"], CultureInfo.CurrentCulture), Type.GetType("System" +
                        ".Double")));

                var temporary = 0;
                foreach (DataRow inputRow in inputTable.Rows)
                {
                    var dataRow = outputTable.NewRow();
                    foreach (DataColumn inputColumn in inputTable.Columns)
                        try
                        {
                            dataRow[inputColumn.ColumnName] = inputRow[inputColumn.ColumnName];
                        }
                        catch (Exception error)
                        {
                            Console.WriteLine(error.Message);
                        }

                    // Relies on the one-table-per-row alignment kept above; for a failed row this
                    // table is empty, so only the input columns are filled.
                    var results = dataSet.Tables[temporary];

                    foreach (DataRow dataRowResults in results.Rows)
                        try
                        {
                            // Probabilities are parsed with the invariant culture; a node and
                            // outcome pair missing from the first result's columns throws here and
                            // is only logged.
                            dataRow[Convert.ToString(dataRowResults["Node"], CultureInfo.CurrentCulture) + "__" + Convert.ToString(dataRowResults["Outcome"], CultureInfo.CurrentCulture)] = Convert.ToDouble(dataRowResults["Probability"],
                                CultureInfo.InvariantCulture);
                        }
                        catch (Exception error)
                        {
                            Debug.WriteLine(error.Message);
                        }

                    outputTable.Rows.Add(dataRow);
                    temporary++;
                }

                var tableJson = JsonConvert.SerializeObject(outputTable);

                var finalJson = tableJson;
                // Saves under tmp plus the task name with spaces replaced, so task "Fire Risk"
                // becomes tmpFire_Risk, keyed on the detected primary-key column.
                var saved = await DataProcessor.SaveDataSetAsync(filename, "tmp" + taskName.Replace(' ', '_'), finalJson, false, false, false, progress,
                    primaryKeyColumn, true);

                if (saved.ContainsKey("ErrorMsg"))
                {
                    resultsList.Add("ErrorMsg", Convert.ToString(saved["ErrorMsg"]));
                }
                else
                {
                    // Dictionary keys are case-sensitive, so this Success entry sits beside the
                    // lowercase success added earlier, and a caller may check either one.
                    resultsList.Add("Success", "true");
                    resultsList.Add("ResultsTableName", "tmp" + taskName.Replace(' ', '_'));
                }
            }
            else
            {
                // Something failed.
                resultsList.Add("ErrorMsg", string.Join(",", executeErrorMessages));
            }
        }

        // Copies the string results into the object-valued dictionary that the method returns.
        foreach (var keyVal in resultsList) returnValue.Add(keyVal.Key, keyVal.Value);

        return returnValue;
    }

    /// <summary>
    /// Contains no await, so it completes synchronously; it returns success plus the engine's
    /// parameter list serialized as indented JSON.
    /// </summary>
    public static async Task<Dictionary<string, string>> RetrieveSmileModelParameters(string filename, IProgress<string> progress)
    {
        var engine = new Engine(filename);
        var parameters = engine.RetrieveModelParameters(Guid.Empty);
        var result = new Dictionary<string, string>
        {
            { "success", "true" }, { "ParametersList", JsonConvert.SerializeObject(parameters, Newtonsoft.Json.Formatting.Indented) }
        };

        return result;
    }

    /// <summary>
    /// Reads a table from XML text and sets a primary key where it can, first from the table's
    /// first constraint if that is a UniqueConstraint and otherwise from the first column. Every
    /// failure is logged rather than thrown, so a caller may get an empty table or one without a
    /// key.
    /// </summary>
    public static DataTable ConvertXmlStringToDataTable(string s)
    {
        var xmlReader = XmlReader.Create(new StringReader(s));
        var dt = new DataTable();
        try
        {
            dt.ReadXml(xmlReader);
            var keySetSuccessfully = false;
            if (dt.PrimaryKey.Length < 1)
            {
                try
                {
                    if (dt.Constraints.Count > 0)
                    {
                        // The cast throws if the first constraint is not a UniqueConstraint, for
                        // instance a foreign key; the catch leaves keySetSuccessfully false so the
                        // first-column fallback runs.
                        dt.PrimaryKey = new DataColumn[] { ((UniqueConstraint)dt.Constraints[0]).Columns[0] };
                        keySetSuccessfully = true;
                    }
                }
                catch (Exception error)
                {
                    keySetSuccessfully = false;
                    Debug.WriteLine("Error setting pk via constraint: " + error.Message);
                }

                try
                {
                    // This fails if the table has no columns or the first column holds nulls or
                    // duplicate values; the table is still returned, just without a key.
                    if (!keySetSuccessfully)
                        dt.PrimaryKey = new DataColumn[] { dt.Columns[0] };
                }
                catch (Exception error)
                {
                    Debug.WriteLine("Unable to set pk via first column: " + error.Message);
                }
            }
        }
        catch (Exception error)
        {
            Debug.WriteLine(error.Message);
        }

        return dt;
    }
}
