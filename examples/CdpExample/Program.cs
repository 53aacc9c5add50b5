using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using CDPNet;
using WDObjNet;

// Scores a CDP model: its own alternatives, or the rows of a CSV file whose first column is a key,
// second column a name and the other columns are named after the model's lowest criteria.
if (args.Length < 1)
{
    Console.Error.WriteLine("usage: CdpExample <model.xml> [alternatives.csv]");
    return 1;
}

TextWriter stdout = Console.Out;
Console.SetOut(TextWriter.Null); // the engine writes progress notes to the console

var cdp = new WdObjectLibrary(args[0]);
if (!cdp.IsModelLoaded)
    return Fail(stdout, cdp.Error);

DataTable results;
if (args.Length < 2)
{
    cdp.SetModelParameters(new Dictionary<string, string> { { "Results_UseExternalAlts", "false" } });
    EMDSErrorInfo error = cdp.Execute();
    if (error.ErrorNumber != 0)
        return Fail(stdout, error);
    results = cdp.RetrieveResults();
}
else
{
    string[] lines = File.ReadAllLines(args[1]).Where(l => l.Trim().Length > 0).ToArray();
    string[] header = lines[0].Split(',').Select(h => h.Trim()).ToArray();

    var alternatives = new DataTable("alternatives");
    foreach (string column in header)
        alternatives.Columns.Add(column, typeof(string));
    foreach (string line in lines.Skip(1))
        alternatives.Rows.Add(line.Split(',').Select(v => (object)v.Trim()).ToArray());

    var parameters = new List<EMDSParameter_CDP>
    {
        new EMDSParameter_CDP(0, header[0], header[0], 0, true, false, 0),
        new EMDSParameter_CDP(1, header[1], header[1], 0, false, true, 0)
    };
    foreach (DataRow criterion in cdp.RetrieveLowestCriteria().Rows)
    {
        string name = criterion["Name"].ToString(); // the engine finds its column in any case
        parameters.Add(new EMDSParameter_CDP(parameters.Count, name, name, (int)criterion["HBlockID"], false, false, 0));
    }

    cdp.UpdateEmdsParameters(parameters);
    cdp.ExecuteAgainstDataTable(alternatives);
    if (cdp.Error.ErrorNumber != 0)
        return Fail(stdout, cdp.Error);
    results = cdp.RetrieveResults();
}

Console.SetOut(stdout);
Console.WriteLine(cdp.HierarchyName);
foreach (DataRow row in results.Rows)
    Console.WriteLine($"{row["Name"],-24} {row["DecisionScore"]}");
return 0;

static int Fail(TextWriter stdout, EMDSErrorInfo error)
{
    Console.SetOut(stdout);
    Console.Error.WriteLine($"error {error.ErrorNumber}: {error.ErrorDescription}");
    return 1;
}
