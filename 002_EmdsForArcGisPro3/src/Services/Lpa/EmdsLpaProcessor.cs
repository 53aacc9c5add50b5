/*
 * Connects the add-in to the LPA engine executables through files in LPADirectory, and holds
 * colour and table conversion helpers. RunLPAModel writes the mapping and a JSON copy of the input
 * table, runs the engine, and reads results.txt back into a DataTable. RetrieveQuestions runs a
 * second engine and splits its results.txt into a question dictionary. Both methods delete
 * results.txt before starting, and they share fixed file names, so calls must not overlap. Both
 * also need LPADirectory, which only the constructor sets.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using EmdsForArcGisPro3.DatabaseServices;
using Newtonsoft.Json;

namespace EmdsForArcGisPro3.Services.Lpa;

/// <summary>
/// EmdsLpaProcessor is our class which handles the interaction between our GUI and
/// our data processor.
/// </summary>
public class EmdsLpaProcessor
{
    /// <summary>
    /// Unique ID of the client add-in Module
    /// </summary>
    public string ClientUniqueId;
        
    /// <summary>
    /// Path to the directory where we store log messages
    /// </summary>
    public string OgrDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) +
                            @"\Emds9_Projects\logs\";

    /// <summary>
    /// LPADirectory and PathToWrite are static but set here, so an instance must be built before
    /// the static LPA methods run. Otherwise LPADirectory is null, and string concatenation turns
    /// the paths into bare file names resolved against the working directory.
    /// </summary>
    public EmdsLpaProcessor()
    {
        // Fixes the current thread to US English formatting, so numbers written or parsed on this
        // thread use a dot as the decimal separator.
        var culture = CultureInfo.CreateSpecificCulture("en-us");
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;

        DataProcessor = new EmdsDataProcessor();
        PathToWrite = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\Emds9_Projects\log.txt";
        var thisExecutable = Assembly.GetExecutingAssembly().Location;
        string pathToDll = Path.GetDirectoryName(thisExecutable);
        // Ends with a backslash because every engine file name below is appended straight onto it.
        LPADirectory = pathToDll + "\\Engines\\LPA\\";
    }

    /// <summary>
    /// Process ID of our service side process
    /// </summary>
    public static int Pid { get; set; }

    public static string LPADirectory { get; set; }

    /// <summary>
    /// Data processor class which is to be run on the service side
    /// It handles all the database querying, table creation, etc.
    /// </summary>
    public EmdsDataProcessor DataProcessor { get; set; }

    /// <summary>
    /// Flag for logging performance, error, or trace messages in the data process class
    /// LogPerformance = Performance logs
    /// Log = Regular log messages
    /// LogError = Error Messages
    /// </summary>
    public bool EnablePerformance { get; set; }
    public bool EnableTrace { get; set; }
    public bool EnableError { get; set; }
        
    /// <summary>
    /// Path to log
    /// </summary>
    public static string PathToWrite { get; set; }

    private static DataTable Paths { get; set; }

    public static void KillDataProcessor()
    {
        try
        {
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }
    }

    #region Convert Functions

    /// <summary>
    ///     Convert HSV values to a Color
    /// </summary>
    /// <param name="h"></param>
    /// <param name="s"></param>
    /// <param name="v"></param>
    /// <param name="alpha"></param>
    /// <returns></returns>
    public static Color ColorFromHSV(double h, double s, double v, int alpha)
    {
        double r = 0;
        double g = 0;
        double b = 0;
        double hh = 0;
        // h, s and v are taken in 0..1. Zero saturation gives a grey with all three channels equal
        // to v.
        if (s == 0)
        {
            r = v;
            g = v;
            b = v;
        }
        else
        {
            // The hue is split into six sectors. For example, h=0.5, s=1, v=1 gives hue 3, i=3,
            // fraction 0, w=0, x=1 and y=0, so r=0, g=1, b=1, which is cyan. h=1 gives hue 6,
            // which is reset to 0 so it wraps to red.
            var hue = 6 * h;
            hh = hue == 6 ? 0 : hue;
            var i = (int)hh;
            var fraction = hh - Math.Floor(hh);
            var w = v * (1 - s);
            var x = v * (1 - s * fraction);
            var y = v * (1 - s * (1 - fraction));

            // An h below 0 or above 1 gives a sector outside 0..5. No case matches, and r, g and b
            // stay 0, giving black.
            switch (i)
            {
                case 0:
                    r = v;
                    g = y;
                    b = w;
                    break;

                case 1:
                    r = x;
                    g = v;
                    b = w;
                    break;

                case 2:
                    r = w;
                    g = v;
                    b = y;
                    break;

                case 3:
                    r = w;
                    g = x;
                    b = v;
                    break;

                case 4:
                    r = y;
                    g = w;
                    b = v;
                    break;

                case 5:
                    r = v;
                    g = w;
                    b = x;
                    break;
            }
        }

        //transparency
        return Color.FromArgb(alpha, (int)(r * 255), (int)(g * 255), (int)(b * 255));
    }

    /// <summary>
    ///     Convert HSL values to a Color
    /// </summary>
    /// <param name="h"></param>
    /// <param name="s"></param>
    /// <param name="l"></param>
    /// <param name="alpha"></param>
    /// <returns></returns>
    public static Color ColorFromHSL(double h, double s, double l, int alpha)
    {
        double rr;
        double gg;
        double bb;

        // Zero saturation gives a grey with every channel equal to l.
        if (s == 0)
        {
            var allVal = l;
            bb = allVal;
            gg = allVal;
            rr = allVal;
        }
        else
        {
            // For example, h=0, s=1, l=0.5 gives q=1 and p=0. Red uses t near one third and
            // returns q=1, green uses t=0 and returns 0, and blue wraps to about two thirds and
            // returns about 0, so the colour is pure red.
            var q = l < 0.5 ? l * (1 + s) : l + s - l * s;
            var p = 2 * l - q;
            // Red and blue are read one third of the hue circle ahead of green and one third
            // behind it.
            rr = HueToRgb(p, q, h + 0.3333333432674408);
            gg = HueToRgb(p, q, h);
            bb = HueToRgb(p, q, h - 0.3333333432674408);
        }

        //Transparency, 255 if you don't care
        return Color.FromArgb(alpha, (int)(rr * 255), (int)(gg * 255), (int)(bb * 255));
    }

    /// <summary>
    ///     Convert XmlString to a DataTable
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public static DataTable ConvertXmlStringToDataTable(string s)
    {
        // ReadXml failures are caught at the bottom and only written to Debug, so the caller can
        // get back an empty or partly filled table and no exception.
        var reader = XmlReader.Create(new StringReader(s));

        var dt = new DataTable();
        try
        {
            dt.ReadXml(reader);
            var primarySet = false;
            // A primary key is added only when the XML gave none. The first constraint is tried
            // first, then the first column.
            if (dt.PrimaryKey.Length < 1)
            {
                try
                {
                    if (dt.Constraints.Count > 0)
                    {
                        // If the first constraint is not a UniqueConstraint, this cast throws. The
                        // catch then leaves primarySet false, so the first-column fallback runs.
                        var dtc = (UniqueConstraint)dt.Constraints[0];
                        dt.PrimaryKey = new[] { dtc.Columns[0] };
                        primarySet = true;
                    }
                }
                catch (Exception ex)
                {
                    primarySet = false;
                    Debug.WriteLine($"Error setting pk via constraint: {ex.Message}");
                }

                try
                {
                    // Setting the first column as the key fails if that column holds duplicates or
                    // nulls, or if the table has no columns. The table is then returned with no
                    // key.
                    if (!primarySet)
                        dt.PrimaryKey = new[] { dt.Columns[0] };
                }
                catch (Exception)
                {
                    Debug.WriteLine("Unable to set pk via first column");
                }
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }

        return dt;
    }

    /// <summary>
    ///     Convert Hue
    /// </summary>
    /// <param name="p"></param>
    /// <param name="q"></param>
    /// <param name="t"></param>
    /// <returns></returns>
    private static double HueToRgb(double p, double q, double t)
    {
        // t is wrapped into 0..1 by a single add or subtract. The value rises from p to q below
        // one sixth, stays q up to one half, falls back to p by two thirds, and is p after that.
        if (t < 0) t += 1;
        if (t > 1) t -= 1;
        if (t < 0.1666666716337204) return p + (q - p) * 6 * t;
        if (t < 0.5) return q;
        return t < 0.6666666865348816 ? p + (q - p) * (0.6666666865348816 - t) * 6 : p;
    }

    /// <summary>
    ///     Convert FeatureClass to Datatable
    /// </summary>
    /// <param name="featureClass"></param>
    /// <returns></returns>
    public static async Task<DataTable> ConvertTableToDataTable(FeatureClass featureClass)
    {
        var dataTable = new DataTable();
        // Geodatabase calls must run on the QueuedTask thread. The DataTable is filled there and
        // returned after the await.
        await QueuedTask.Run(() =>
        {
            var featureClassDefinition = featureClass.GetDefinition();
            var fields = featureClassDefinition.GetFields();

            //Generate DataTable Fields
            foreach (var field in fields)
            {
                // Field types with no case here, such as geometry, get no column and so are not
                // copied. Single fields become decimal columns.
                switch (field.FieldType)
                {
                    case FieldType.SmallInteger:
                        dataTable.Columns.Add(field.Name, typeof(int));
                        break;

                    case FieldType.Integer:
                        dataTable.Columns.Add(field.Name, typeof(int));
                        break;

                    case FieldType.Single:
                        dataTable.Columns.Add(field.Name, typeof(decimal));
                        break;

                    case FieldType.Double:
                        dataTable.Columns.Add(field.Name, typeof(double));
                        break;

                    case FieldType.String:
                        dataTable.Columns.Add(field.Name, typeof(string));
                        break;

                    case FieldType.Date:
                        dataTable.Columns.Add(field.Name, typeof(DateTime));
                        break;

                    case FieldType.OID:
                        dataTable.Columns.Add(field.Name, typeof(int));
                        break;

                    case FieldType.GUID:
                        dataTable.Columns.Add(field.Name, typeof(Guid));
                        break;

                    case FieldType.GlobalID:
                        dataTable.Columns.Add(field.Name, typeof(Guid));
                        break;

                    case FieldType.BigInteger:
                        dataTable.Columns.Add(field.Name, typeof(long));
                        break;
                }
            }

            //Populate our DataTable
            using (var rowCursor = featureClass.Search(null, false))
            {
                // A null filter returns every row, and false asks for a non-recycling cursor, so
                // each Current is its own row object.
                while (rowCursor.MoveNext())
                {
                    var row = dataTable.NewRow();

                    //Go over each column for the given Feature
                    foreach (DataColumn column in dataTable.Columns) row[column] = rowCursor.Current[column.ColumnName];

                    dataTable.Rows.Add(row);
                }
            }
        }).ConfigureAwait(false);

        // Because of ConfigureAwait(false), this return can run on a thread-pool thread and not on
        // the caller's thread.
        return dataTable;
    }

    #endregion

    #region Run Model

    /// <summary>
    /// Returns a dictionary whose only key is "TableData", holding the engine's result table. This
    /// method blocks the calling thread until the engine exits, so run it off the UI thread.
    /// </summary>
    public static Dictionary<string, object> RunLPAModel(string modelFileName, DataTable InputTable, string[] mapping, IProgress<string> progress)
    {
        string m_modelName = modelFileName;
        List<string> inputs = new List<string>(mapping);
        
        // The mapping file is rebuilt each call, with one mapping entry per line in the order
        // given.
        if(File.Exists(LPADirectory + "mapping.txt"))
            File.Delete(LPADirectory + "mapping.txt");
        File.Create(LPADirectory + "mapping.txt").Dispose();
        var lines = new StringBuilder();
        
        foreach (var map1 in inputs)
            lines.AppendLine(map1);
        
        File.WriteAllText(LPADirectory + "mapping.txt", lines.ToString());
        
        // This renames the caller's own table before it is serialized to JSON for the engine.
        InputTable.TableName = "port1";
        string inputTableString = JsonConvert.SerializeObject(InputTable);
        if(File.Exists(LPADirectory + "inputTable.txt"))
            File.Delete(LPADirectory + "inputTable.txt");
        File.WriteAllText(LPADirectory + "inputTable.txt", inputTableString);
       
        var processStartInfo2 = new ProcessStartInfo(LPADirectory + "executelpa.exe")
            { RedirectStandardOutput = false, UseShellExecute = false, RedirectStandardError = false, CreateNoWindow = true };
        processStartInfo2.ArgumentList.Add("processlpa");
        processStartInfo2.ArgumentList.Add(LPADirectory + "inputTable.txt");
        processStartInfo2.ArgumentList.Add(LPADirectory + "mapping.txt");
        processStartInfo2.ArgumentList.Add(m_modelName);
       
        var proc = new Process { StartInfo = processStartInfo2 };
        // The old results file is removed first, so the existence check after the run cannot pick
        // up output from an earlier call.
        if(File.Exists(LPADirectory + "results.txt"))
            File.Delete(LPADirectory + "results.txt");
        proc.Start();
        // Polls once a second with Thread.Sleep and has no timeout, so a hung engine blocks this
        // thread for good.
        while (!proc.HasExited)
        {
            Thread.Sleep(1000);
        }

        // A non-zero exit code or a missing results file throws, so callers get an exception and
        // not an empty table.
        if (proc.ExitCode != 0 || !File.Exists(LPADirectory + "results.txt"))
            throw new InvalidOperationException("LPA model execution did not produce results. Exit code: " + proc.ExitCode);

        DataTable resultOutput = JsonConvert.DeserializeObject<DataTable>(File.ReadAllText(LPADirectory + "results.txt"));
        // A result with no table name is given the name "rTable".
        if(String.IsNullOrEmpty(resultOutput.TableName))
                resultOutput.TableName = "rTable";

        Dictionary<string, object> result = new Dictionary<string, object>
            { { "TableData", resultOutput } };
        return result;
    }

    /// <summary>
    /// Waits with Task.Delay rather than Thread.Sleep, so the caller's thread is free while the
    /// engine runs. There is still no timeout.
    /// </summary>
    public static async Task<Dictionary<string, object>>RetrieveQuestions(string modelFileName, IProgress<string> progress)
    {
        var processStartInfo2 = new ProcessStartInfo(LPADirectory + "executeLPAPortfolio.exe")
            { RedirectStandardOutput = false, UseShellExecute = false, RedirectStandardError = false, CreateNoWindow = true };
        processStartInfo2.ArgumentList.Add("getQuestions");
        processStartInfo2.ArgumentList.Add(modelFileName);
       
        var proc = new Process { StartInfo = processStartInfo2 };
        if(File.Exists(LPADirectory + "results.txt"))
            File.Delete(LPADirectory + "results.txt");
        proc.Start();
        
        while (!proc.HasExited)
        {
            //Seconds 1000 = 1
            await Task.Delay(1000).ConfigureAwait(false);
        }

        if (proc.ExitCode != 0 || !File.Exists(LPADirectory + "results.txt"))
            throw new InvalidOperationException("LPA question retrieval did not produce results. Exit code: " + proc.ExitCode);

        // The results text is split on ";;;" and empty pieces are dropped. For example, "a;;;b;;;"
        // becomes the keys "a" and "b".
        string[] stringSeparators = new string[] {";;;"};
        var itemsReturned = File.ReadAllText(LPADirectory + "results.txt")
            .Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries);
           
        var questionsToAnswer = new Dictionary<string, object>();

        foreach (string item in itemsReturned)
        {
            // Each question is stored as both key and value. Add throws ArgumentException if the
            // same question text comes back twice.
            questionsToAnswer.Add(item, item);
        }

        return questionsToAnswer;
    }

    #endregion

    public delegate void RowCountUpdaterEventHandler(object sender, string status);
}
