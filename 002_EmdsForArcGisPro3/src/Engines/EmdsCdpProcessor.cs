/*
 * Runs decision models loaded from model files through the CDPNet engine and turns the results
 * into tables, result dictionaries and a new geodatabase feature class. Most public entry points
 * wrap a worker in try/catch and return a Dictionary whose keys, such as Status, Success,
 * TableData or ErrorMsg, tell the caller what happened. For scoring, CalculateCdpAsync or
 * CalculateClassicCdpAsync calls BuildOutputDataSetAsync. That method parses a field-mapping
 * string into engine parameters, runs the model against an input DataTable, adds contribution
 * columns, copies the source feature class and writes the scores into it. Recalculation,
 * sensitivity and trade-off calls share RecalculateForPrioritizationViewAsync. Progress text goes
 * to a status file.
 */
using ArcGIS.Core.Data;
using ArcGIS.Desktop.Core.Geoprocessing;
using ArcGIS.Desktop.Framework.Threading.Tasks;

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace EmdsForArcGisPro3.Engines;

/// <summary>
/// Main processor routines
/// </summary>
public partial class EmdsCdpProcessor
{
    public string ClientUniqueId;
    /// <summary>
    /// Path under the user's Documents folder. The trailing backslash lets a file name be appended
    /// by plain string concatenation.
    /// </summary>
    public string OgrDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\Emds9_Projects\logs\";
    /// <summary>
    /// UpdateInformation appends status.txt to this path by concatenation, so the trailing
    /// backslash is needed for the result to name a file inside the folder.
    /// </summary>
    public string StatusDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\Emds9_Projects\status\";



    /// <summary>
    /// Contructor establishes core directories used for processing and temp files
    /// </summary>
    public EmdsCdpProcessor()
    {
        // Sets both the culture and the UI culture of the constructing thread to en-US. Formatting
        // and culture-sensitive calls such as ToLower(CultureInfo.CurrentCulture) made later on
        // that thread then follow en-US rules, whatever the machine is set to.
        CultureInfo cult;
        cult = CultureInfo.CreateSpecificCulture("en-us");
        Thread.CurrentThread.CurrentCulture = cult;
        Thread.CurrentThread.CurrentUICulture = cult;

        AppendToLog("EMDSCdpProcessor - Constructor: initializing");
        // PID is static, so every instance logs the same value, and it reads 0 until some code
        // assigns it.
        AppendToLog("EMDSCdpProcessor - Constructor: Start Data Processor with PID:" + PID);
        // Each instance gets its own data processor. RetrieveCDPModelAsync and
        // RetrieveCDPMetadataByNumbersAsync delegate to it.
        DataProcessor = new EmdsForArcGisPro3.DatabaseServices.EmdsDataProcessor();
    }

    /// <summary>
    /// BuildOutputDataSetAsync returns this value under ShapeType on success. That method reads it
    /// but never assigns it, so whatever was set beforehand is what the caller sees.
    /// </summary>
    public string newShapeType
    {
        get;
        set;
    }

    /// <summary>
    /// Returned under tableGeometries on a successful build. Like newShapeType, the build reads it
    /// but does not set it.
    /// </summary>
    public string tableShapeName
    {
        get;
        set;
    }

    /// <summary>
    /// Process ID shared by all instances. KillDataProcessor terminates whichever process currently
    /// has this ID.
    /// </summary>
    public static int PID
    {
        get;
        set;
    }

    public EmdsForArcGisPro3.DatabaseServices.EmdsDataProcessor DataProcessor
    {
        get;
        set;
    }

    /// <summary>
    /// Geodatabase that receives the output feature class. The write step inside QueuedTask.Run
    /// reads this property, not its method parameter, so it has to be assigned before that lambda
    /// runs. CalculateCdpAsync and BuildOutputDataSetAsync both assign it first.
    /// </summary>
    public Geodatabase MasterWorkspace
    {
        get;
        set;
    }

    #region Cdp Related

    /*
         *  Cdp Block
         */

    public static void KillDataProcessor()
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has this ID, for example
            // after the process has already exited. The catch only writes the message to Debug
            // output, so the method always returns normally.
            Process oldProc = Process.GetProcessById(PID);
            // Kill ends the process at once, without a chance to clean up. Errors such as access
            // denied also end up in the catch below.
            oldProc.Kill();

        }
        catch (Exception e)
        {
            System.Diagnostics.Debug.WriteLine(e.Message);
        }

        return;
    }


    /// <summary>
    /// Loads the model file and returns its hierarchy note under ModelInfo. There is no await in
    /// the body, so all work runs synchronously on the caller's thread and the returned Task is
    /// already complete.
    /// </summary>
    public async Task<Dictionary<string, object>> InitializeCdpAsync(Guid projectId, string fileName, IProgress<string> progress)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {            response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
         
            // The .cdp test lowercases first. So Model.CDP becomes Model.CDPx, and Model.cdpx is
            // left as it is. A null fileName throws here, and the catch turns that into ErrorMsg.
            if(fileName.ToLower().EndsWith(".cdp"))
                fileName = fileName + "x";

            // InitializeCdpEntryAsync catches its own exceptions and returns the message text. So
            // Status is success even when loading fails, and ModelInfo then holds an error message
            // instead of a note.
            var results = InitializeCdpEntryAsync(projectId, fileName, progress);

            response.Add("Status", "success");

            response.Add("ModelInfo", results);
           
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
        }
        // Written on both the success and the error path, after the response has been filled.
        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        return response;
    }


    /// <summary>
    /// Recalculates a prioritization against inputTable and then reads contributions from that same
    /// engine instance, by passing the resulting CdpCache to RetrieveContributionsAsync. The
    /// contributions therefore reflect this calculation rather than a freshly loaded model. Keys on
    /// success are Success and TableData; on failure only ErrorMsg.
    /// </summary>
    public async Task<Dictionary<string, object>> RecalculateCdp2Async(string prioritizationName, string cdpModelFileName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid SpatialReferenceID, Guid ProvenanceID, Guid workflowTaskID, int TargetID, int SourceID, IProgress<string> progress)
    {
        var contributions = new Dictionary<string, object>();
        // The progress object is only tested for null here and throughout the class. Messages go
        // to the status file through UpdateInformation, and Report is never called on the
        // IProgress itself.
        if (progress != null)
            this.UpdateInformation("Recalculating cdp --- 10");

        AppendToLog("EMDSCdpProcessor : Start initialize cdp entry");

        try 
        {
            // This call is synchronous despite its name and blocks until the engine has run.
            // Parsing errors, a missing lowest-criteria row or an engine failure all surface as
            // exceptions caught below.
            CdpCache cdp = this.RecalculateForPrioritizationViewAsync(projectId, prioritizationName, cdpModelFileName, inputTable, levelId, fieldMappingString, SpatialReferenceID, ProvenanceID, workflowTaskID, progress);
            if (progress != null)
                this.UpdateInformation("Finished recalculations --- 80");

            // TargetID and SourceID are passed in that order as the target and source levels. The
            // cached engine is passed last, so no second model load happens.
            DataTable dt = await RetrieveContributionsAsync(projectId, SpatialReferenceID, ProvenanceID,  workflowTaskID, cdpModelFileName, TargetID, SourceID, progress, cdp).ConfigureAwait(false);
            if (progress != null)
                this.UpdateInformation("Retrieving results --- 90");

            // If the engine throws inside RetrieveContributionsAsync, that method returns an empty
            // table. The empty table still gets this name and is reported with Success true.
            dt.TableName = "tmpCDPTable";

            contributions.Add("Success", "true");
            contributions.Add("TableData", dt);
            if (progress != null)
                this.UpdateInformation("Done --- 100");
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
            AppendToErrorLog("EMDSCdpProcessor - error in initialize cdp entry: " + ex.Message);
            // On failure the dictionary holds only ErrorMsg, so callers can test for the Success
            // key to tell the two outcomes apart.
            contributions.Add("ErrorMsg", "Error in retrieving contributions:" + ex.Message);
        }

        AppendToLog("EMDSCdpProcessor finished.");
        return contributions;
    }


    /// <summary>
    /// Reads contributions from a newly loaded model, without running any calculation first, unlike
    /// RecalculateCdp2Async. It then wraps the table under TableData with Success set to true.
    /// </summary>
    public async Task<Dictionary<string, object>> RetrieveCDPContributionsAsync(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid  workflowTaskID, string modelFileName, int targetID, int srcID,  IProgress<string> progress)
    {
        var contributions = new Dictionary<string, object>();
        AppendToLog("EMDSCdpProcessor : In RetrieveCDPContributionsAsync");

        AppendToLog("EMDSCdpProcessor : Start initialize cdp entry");


        try
        {
            if (progress != null)
                UpdateInformation("Retrieving contributions --- 10"); ;

            // No CdpCache is passed, so RetrieveContributionsAsync builds its own from
            // modelFileName.
            var dt = await RetrieveContributionsAsync(projectId, spatialReferenceId, provenanceId, workflowTaskID, modelFileName, targetID, srcID, progress).ConfigureAwait(false);

            if (progress != null)
                UpdateInformation("Writing output --- 60");

            dt.TableName = "tmpCDPTable";

            contributions.Add("Success", "true");
            contributions.Add("TableData", dt);
            if (progress != null)
                UpdateInformation("Done --- 100"); ;
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
            AppendToErrorLog("EMDSCdpProcessor : error in RetrieveCDP Contributions entry: " + ex.Message);
            contributions.Add("ErrorMsg", "Error in retrieving contributions:" + ex.Message);
        }
        AppendToLog("EMDSCdpProcessor finished RetrieveCDPContributionsAsync.");
        return contributions;
    }

    /// <summary>
    /// Initializes the cdp entry async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="fileName">Name of the CDP model file.</param>
    /// <param name="progress"></param>
    /// <returns></returns>

    public string InitializeCdpEntryAsync(Guid projectId, string fileName, IProgress<string> progress)
    {

        // Synchronous despite its name. It returns a string in every case: the model's hierarchy
        // note on success, or the exception message on failure. Callers cannot tell the two apart
        // by type.
        AppendToLog("EMDSCdpProcessor : Start initialize cdp entry");

        try
        {
            if (progress != null)
                UpdateInformation("Retrieving model --- 20");

            // Creating the library loads the model from fileName. Any exception raised while
            // loading is handled by the catch below.
            CDPNet.WdObjectLibrary tmpWD = new CDPNet.WdObjectLibrary(fileName);

            if (progress != null)
                UpdateInformation("Initialized cdp entry --- 60");

            if (tmpWD == null)
                return "error in initializing info";

            AppendToLog("EMDSCdpProcessor finished InitializeCdpEntryAsync");

            if (progress != null)
                UpdateInformation("Done --- 100"); ;

            // The note is read from the library object itself. RetrieveHierarchyNoteAsync reads it
            // through the library's Engine instead.
            return tmpWD.HierarchyNote;

        }
        catch (Exception ex)
        {
            // The status file still ends at Done --- 100 when an error occurs. The failure is
            // visible only in the error log and in the returned text.
            if (progress != null)
                UpdateInformation("Done --- 100"); ;
            Debug.WriteLine(ex.Message);
            AppendToErrorLog("EMDSCdpProcessor : error in initialize cdp entry async getting note: " + ex.Message);

            return ex.Message;
        }
    }

    /// <summary>
    /// Returns true without touching any model, cache or file.
    /// </summary>
    public static async Task<bool> RemoveCDPInstanceAsync(Guid projectId, string fileName, IProgress<string> progress)
    {
        try
        {
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Entry point for the classic path. It awaits BuildClassicOutputDataSetAsync and copies its
    /// entries into a case-insensitive dictionary. Exceptions raised before the feature-class
    /// write, such as a malformed mapping string or an engine failure, propagate to the catch below
    /// and become ErrorMsg. Errors during the write are handled inside the build and appear as
    /// Success false instead.
    /// </summary>
    public async Task<Dictionary<string, object>> CalculateClassicCdpAsync(Geodatabase gdb, Guid projectId, string prioritizationName, string cdpModelFileName, string inputTableName, DataTable inputTable, int levelId, string fieldMappingString, string FieldGroupNames, string CategoryNames, string OtherFields, Guid spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, bool IsClassical, IProgress<string> progress)
    {
        AppendToLog("EMDSCdpProcessor : Start calculate classic cdp async");

        Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // results.Count in the log line below is the number of keys in the returned
            // dictionary, not a row count.
            var results = await this.BuildClassicOutputDataSetAsync(gdb, projectId, prioritizationName, cdpModelFileName, inputTableName, inputTable, levelId, fieldMappingString, FieldGroupNames, CategoryNames, OtherFields, spatialReferenceId, provenanceId, workflowTaskId, IsClassical, progress).ConfigureAwait(false);
            AppendToLog("Finished Build Classic Ouptut DataSet with results.Count = " + results.Count);

            // The target dictionary ignores case and the source does not. TryAdd keeps the first
            // of any keys that differ only in case, instead of throwing.
            foreach (var item in results)
                response.TryAdd(item.Key, item.Value);

        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
            AppendToErrorLog("EMDSCdpProcessor - Error in CalculateClassicCdpAsync:" + ex.Message);
        }

        AppendToLog("EMDSCdpProcessor finished  CalculateClassicCDPAsync.");
        return response;
    }


    /// <summary>
    /// Appends to log.
    /// </summary>
    /// <param name="text">The text.</param>
    public static void AppendToLog(string text)
    {
        try
        {
            // Trims the ending to a single period where it can. done.. becomes done., and done
            // becomes done. But done... loses only one character and stays done.., because it
            // already ends with a period.
            if (text.EndsWith(".."))
                text = text.Remove(text.Length - 1);
            if (!text.EndsWith("."))
                text += ".";

            // Writes through the static logger on EmdsMainView. A null text or an unset logger
            // throws, and the catch only echoes the message to Debug output, so logging never
            // interrupts processing.
            EmdsMainView.Log.Information(text);
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }
    }

    /// <summary>
    /// Appends to error log.
    /// </summary>
    /// <param name="text">The text.</param>
    public static void AppendToErrorLog(string text)
    {
        try
        {
            // Applies the same period handling as AppendToLog, so both logs end their messages the
            // same way.
            if (text.EndsWith(".."))
                text = text.Remove(text.Length - 1);
            if (!text.EndsWith("."))
                text += ".";

            // Goes to the error level of the same logger. As with AppendToLog, any exception is
            // kept out of the calling code.
            EmdsMainView.Log.Error(text);
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }
    }


    /// <summary>
    /// Writes information out to the file
    /// </summary>
    /// <param name="text"></param>
    public void UpdateInformation(string text)
    {
        try
        {
            // Creates the status folder on first use. CreateDirectory also creates any missing
            // parent folders, such as Emds9_Projects.
            if (!System.IO.Directory.Exists(StatusDirectory))
            {
                System.IO.Directory.CreateDirectory(StatusDirectory);
            }
            // WriteAllText replaces the file on each call, so status.txt only ever holds the
            // latest message. Messages follow a label --- percent pattern, such as Retrieving
            // model --- 20, sometimes with a task count added. A write failure, for example an
            // IOException while another process holds the file, is only echoed to Debug output.
            System.IO.File.WriteAllText(StatusDirectory + "status.txt", text);
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }
    }

    /// <summary>
    /// Standard scoring entry point. It stores the geodatabase, runs BuildOutputDataSetAsync and
    /// copies the entries into a case-insensitive dictionary. Failures before the write step arrive
    /// here as ErrorMsg. Failures during the write are handled inside and show up as Success false
    /// with tableNames empty.
    /// </summary>
    public async Task<Dictionary<string, object>> CalculateCdpAsync(Geodatabase geodatabase, Guid projectId, string prioritizationName, string cdpModelFileName, string inputTableName, DataTable inputTable, int levelId, string fieldMappingString, Guid spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, bool IsClassical, bool IsRaster, IProgress<string> progress)
    {
        AppendToLog("EMDSCdpProcessor : Start calculate cdp async");

        Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Also assigned at the start of BuildOutputDataSetAsync. The write step reads the
            // property rather than its parameter.
            MasterWorkspace = geodatabase;
            // call task that runs on the worker thread. 
            var results = await this.BuildOutputDataSetAsync(geodatabase, projectId, prioritizationName, cdpModelFileName, inputTableName, inputTable, levelId, fieldMappingString, spatialReferenceId, provenanceId, workflowTaskId, IsClassical, IsRaster, progress).ConfigureAwait(false);

            foreach (var item in results)
                response.TryAdd(item.Key, item.Value);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
            AppendToErrorLog("EMDSCdpProcessor - Error in CalculateCdpAsync:" + ex.Message);
        }
        AppendToLog("EMDSCdpProcessor finished CalculateCdpAsync.");
        return response;
    }


    /// <summary>
    /// Loads the model into a CdpCache and writes two status messages. It then hands scoring and
    /// writing to BuildOutputDataSetAsync with IsRaster set to false, and returns that method's
    /// dictionary unchanged.
    /// </summary>
    public async Task<Dictionary<string, object>> BuildClassicOutputDataSetAsync(Geodatabase gdb, Guid projectId, string prioritizationName, string cdpModelFileName, string inputTableName, DataTable inputTable, int levelId, string fieldMappingString, string FieldNames, string CategoryName, string OtherFieldnames, Guid spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, bool IsClassical, IProgress<string> progress)
    {
        AppendToLog("EMDSCdpProcessor : Starting BuildClassicOutputDataSetAsync");
        var selectedItem = new CdpCache()
        {
            CDPFileName = cdpModelFileName,
            ProjectID = projectId,
            WDObjectLibrary = new CDPNet.WdObjectLibrary(cdpModelFileName)
        };
        if (selectedItem.WDObjectLibrary == null)
        {
            selectedItem = new CdpCache()
            {
                CDPFileName = cdpModelFileName,
                ProjectID = projectId,
                WDObjectLibrary = new CDPNet.WdObjectLibrary(cdpModelFileName)

            };
        }

        if (progress != null)
            UpdateInformation("Building alias table --- 10 --- Task 1 of 6");
        AppendToLog("EMDSCdpProcessor : Retrieving input table = classic__results");

        // The status file reads Done --- 100 before the real work starts. BuildOutputDataSetAsync
        // then overwrites it with its own step messages.
        if (progress != null)
            UpdateInformation("Done --- 100"); ;

        // The input table (the NetWeaver results) is scored and written as its twin does for a prioritization.
        var response = await BuildOutputDataSetAsync(gdb, projectId, prioritizationName, cdpModelFileName, inputTableName, inputTable, levelId, fieldMappingString, spatialReferenceId, provenanceId, workflowTaskId, IsClassical, false, progress).ConfigureAwait(false);

        // Forces a full garbage collection, then blocks whichever thread resumed after the await
        // for one second before returning.
        System.GC.Collect();
        Thread.Sleep(1000);

        AppendToLog("EMDSCdpProcessor : Finished build output dataset");

        return response;
    }
    /// <summary>
    /// Core scoring and write routine. It turns fieldMappingString into engine parameters and runs
    /// the model against inputTable. It then widens the result with contribution columns for each
    /// target, copies the input feature class to a new name in MasterWorkspace, adds a field for
    /// each result column and writes the values row by row. Errors before the copy propagate to the
    /// caller. Errors in the copy and write are caught and reported as Success false.
    /// </summary>
    public async Task<Dictionary<string, object>> BuildOutputDataSetAsync(Geodatabase geodatabase, Guid projectId, string prioritizationName, string cdpModelFileName, string inputTableName, DataTable inputTable, int levelId, string fieldMappingString, Guid spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, bool IsClassical, bool IsRaster, IProgress<string> progress)
    {
        MasterWorkspace = geodatabase;
        var selectedItem = new CdpCache()
        {
            CDPFileName = cdpModelFileName,
            ProjectID = projectId,
            WDObjectLibrary = new CDPNet.WdObjectLibrary(cdpModelFileName)
        };
        // Collects one original-----cdpLEVEL__name;;;;; pair for every result column. It is
        // returned under outputAliases on both the success and the failure path.
        string outputAlias = string.Empty;

        if (selectedItem.WDObjectLibrary == null)
        {
            selectedItem = new CdpCache()
            {
                CDPFileName = cdpModelFileName,
                ProjectID = projectId,
                WDObjectLibrary = new CDPNet.WdObjectLibrary(cdpModelFileName)

            };
        }

        if (progress != null)
            UpdateInformation("Building alias table --- 10 --- Task 1 of 6");
        AppendToLog("EMDSCdpProcessor : Building mappings");

        // dbPrimaryKey and dbFieldNameAsDisplayField come from the last two segments of the
        // mapping string. The other segments become mapping rows; SetupFieldMappings describes the
        // layout.
        DataTable dtFieldMappings = SetupFieldMappings(fieldMappingString, out string dbPrimaryKey, out string dbFieldNameAsDisplayField);

        if (progress != null)
            UpdateInformation("Fill in EMDS parameters info --- 30 --- Task 2 of 6");
        var emdsParams = new List<WDObjNet.EMDSParameter_CDP>();
        // counter is passed by value, so the numbering inside SetupCDPParameters does not change
        // it here.
        int counter = 0;
        // The returned table is the empty four-column alias table filled further down. emdsParams
        // is filled as a side effect through the shared list reference.
        DataTable dt = SetupCDPParameters(progress, dtFieldMappings, counter, emdsParams, dbFieldNameAsDisplayField, dbPrimaryKey, selectedItem);

        // The parameters are set on the engine before the run below, so that the run uses these
        // field mappings and options.
        selectedItem.WDObjectLibrary.UpdateEmdsParameters(emdsParams);

        if (progress != null)
            UpdateInformation("Add parameters to cdp engine --- 30 --- Task 3 of 6");
        AppendToLog("EMDSCdpProcessor : about to submit to cdp engine");

        // results is the table that is widened, written to the feature class and returned. Its
        // rows are later matched to contribution rows and to feature rows by position only.
        var results = selectedItem.WDObjectLibrary.ExecuteAgainstDataTable(inputTable);

        AppendToLog("EMDSCdpProcessor : finished to cdp engine");
        // The first column is renamed OBJECTID whatever the engine called it. The contribution
        // tables get the same rename below, so both share one key name. When dbPrimaryKey is
        // OBJECTID, the skip filters then exclude that column.
        results.Columns[0].ColumnName = "OBJECTID";

        // The number of level rows sets how many targets get contributions. Fewer than two rows
        // gives one target; otherwise exactly two targets are read, even when more levels exist.
        var inf1 = selectedItem.WDObjectLibrary.RetrieveLevels();
        int topicCount = 2;
        DataTable results2 = new DataTable();

        if (inf1.Rows.Count < 2)
            topicCount = 1;

        // Each pass adds and fills a separate set of columns. The target number in the column name
        // keeps the two passes apart.
        for (int topicID = 0; topicID < topicCount; topicID++)
        {
            int HBlockId = 0;
            int TargetID = topicID + 1;
            // HBlockId starts at 0, and TargetID at topicID plus one, so targets 1 and then 2 are
            // requested. Both are passed by ref, and the column names below use TargetID as it
            // stands after the call.
            results2 = selectedItem.WDObjectLibrary.RetrieveContributions(ref HBlockId, ref TargetID);
            results2.Columns[0].ColumnName = "OBJECTID";

            foreach (DataColumn col in results2.Columns)
            {
                // Spaces become underscores in the contribution table itself, so the later
                // Replace(' ', '_') calls on these names change nothing.
                col.ColumnName = col.ColumnName.Replace(' ', '_');

                // The key column, displayname, names beginning decisionsc, names starting with <
                // and names beginning PriorityScores are not copied. Every other column gets a
                // name built from the level, the target and the column name. For example, level 2,
                // target 1 and Soil Quality give c2_c1__Soil_Quality.
                if (string.Equals(col.ColumnName, dbPrimaryKey, StringComparison.OrdinalIgnoreCase) || (col.ColumnName.ToLower(CultureInfo.CurrentCulture) == "displayname") || (col.ColumnName.ToLower(CultureInfo.CurrentCulture).StartsWith("decisionsc", StringComparison.OrdinalIgnoreCase)) || col.ColumnName.StartsWith("<") || col.ColumnName.StartsWith("PriorityScores", StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    // An existing column with the same name is reused rather than added twice. Any
                    // failure while adding is ignored, and that column is then simply not filled.
                    if (!results.Columns.Contains("c" + levelId.ToString() + "_c" + TargetID.ToString() + "__" + col.ColumnName.Replace(' ', '_')))
                        results.Columns.Add(new DataColumn("c" + levelId.ToString() + "_c" + TargetID.ToString() + "__" + col.ColumnName.Replace(' ', '_'), col.DataType));
                }
                catch (Exception)
                {

                }
            }
            // offsetInfo1 pairs the n-th result row with the n-th contribution row, so both tables
            // have to list the same rows in the same order. If there are more result rows than
            // contribution rows, the row index throws, and the catch leaves those cells empty.
            int offsetInfo1 = 0;

            foreach (DataRow dr in results.Rows)
            {
                try
                {
                    foreach (DataColumn col in results2.Columns)
                    {
                        try
                        {
                            // This filter tests decisionscores exactly rather than by prefix. Any
                            // column the first filter skipped was never added, so the Contains
                            // check below passes over it anyway.
                            if (string.Equals(col.ColumnName, dbPrimaryKey, StringComparison.OrdinalIgnoreCase) || (col.ColumnName.ToLower(CultureInfo.CurrentCulture) == "displayname") || (col.ColumnName.ToLower(CultureInfo.CurrentCulture) == "decisionscores") || col.ColumnName.StartsWith("<", StringComparison.OrdinalIgnoreCase) || col.ColumnName.StartsWith("PriorityScores", StringComparison.OrdinalIgnoreCase))
                                continue;

                            if (results.Columns.Contains("c" + levelId.ToString() + "_c" + TargetID.ToString() + "__" + col.ColumnName.Replace(' ', '_')))
                            {
                                // Copies one cell. A conversion failure loses only that cell, and
                                // the loop moves on to the next column.
                                dr["c" + levelId.ToString() + "_c" + TargetID.ToString() + "__" + col.ColumnName.Replace(' ', '_')] = results2.Rows[offsetInfo1][col.ColumnName];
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
                    Debug.WriteLine(ex.Message);
                }
                offsetInfo1++;
            }
        }

        var actualNewColumnNames = new List<string>();

        foreach (DataColumn col in results.Columns)
        {
            string newStr = col.ColumnName;

            string orig = col.ColumnName;

            actualNewColumnNames.Add(newStr.Replace(' ', '_').
                                             Replace('#', '_').
                                             Replace('*', '_').
                                             Replace('+', '_').
                                             Replace('@', '_').
                                             Replace('#', '_').
                                             Replace('?', '_').
                                             Replace(':', '_').
                                             Replace(';', '_').
                                             Replace("&", "_and_").
                                             Replace("|", "_or").
                                             Replace('/', '-').
                                             Replace('\\', '-'));
            // Each result column adds one alias-table row. ID is the running row count, so the
            // first row gets 0, then 1, and so on. Both name columns hold the column name as it
            // was before any underscore replacement.
            var drNew = dt.NewRow();
            drNew[0] = Convert.ToInt32(dt.Rows.Count, CultureInfo.InvariantCulture);
            drNew[1] = Convert.ToString(orig, CultureInfo.CurrentCulture);
            drNew[2] = Convert.ToString(orig, CultureInfo.CurrentCulture);

            string myColumnName = col.ColumnName;

            if (myColumnName.ToLower(CultureInfo.CurrentCulture) != dbPrimaryKey)
            {
                if (!myColumnName.StartsWith('c'))
                    myColumnName = "cdp" + Convert.ToString(levelId, CultureInfo.CurrentCulture) + "__" + col.ColumnName.Replace(' ', '_');

                drNew[3] = Convert.ToString(col.ColumnName, CultureInfo.CurrentCulture);
            }
            dt.Rows.Add(drNew);
            // Example: column Soil Quality at level 2 appends Soil
            // Quality-----cdp2__Soil_Quality;;;;;. The returned string is these pairs joined end
            // to end, each ending in five semicolons.
            outputAlias = outputAlias + orig + "-----" + "cdp" + Convert.ToString(levelId, CultureInfo.CurrentCulture) + "__" + col.ColumnName.Replace(' ', '_') + ";;;;;";
        }

        AppendToLog("EMDSCdpProcessor : built list of columns");

        string prefix = string.Empty;

        // The output name keeps the prefix of the input. stands__results with prioritization My
        // Plan gives stands_My_Plan__results. A name with a single underscore before results, such
        // as a_results, has no __results to replace and keeps all of its text as prefix, giving
        // a_resultsMy_Plan__results.
        if (inputTableName.ToLower().EndsWith("_results"))
            prefix = inputTableName.Replace("__results", "_");

        // Spaces in the prioritization name become underscores, but other characters are kept as
        // given in the geodatabase table name.
        string newMergedTableName = prefix + prioritizationName.Replace(' ', '_') + "__results";
        FeatureClass outputFC = null;
        // Set only by the outer catch. Together with the row count, it decides which response
        // branch is built at the end.
        bool writeFailed = false;
        try
        {
            // retrieve the parts of the original data set.
            var parts = await QueuedTask.Run(() =>
            {
                string sOutFCPath = string.Empty;
                sOutFCPath = System.IO.Path.Combine(MasterWorkspace.GetPath().LocalPath, newMergedTableName);
                Console.WriteLine(sOutFCPath);
                return Geoprocessing.MakeValueArray(MasterWorkspace.GetPath().LocalPath + "\\" + inputTableName.Replace("\\", ""), MasterWorkspace.GetPath().LocalPath, newMergedTableName);
            }).ConfigureAwait(false);

            string actualViewName = newMergedTableName;

            for (int i = 0; i < results.Columns.Count; i++)
            {
                // Replaces spaces in every result column name again, covering engine columns that
                // were never renamed. The field names and aliases used below then contain no
                // spaces.
                results.Columns[i].ColumnName = results.Columns[i].ColumnName.Replace(' ', '_');
            }

            string sr = await QueuedTask.Run(async () =>
            {
                var progDlg = new ArcGIS.Desktop.Framework.Threading.Tasks.ProgressDialog("feature Class to Feature Class...", "Cancel", 100, true);
                // Copies the source features under the new name. The tool result is only printed,
                // so a failed copy shows up later, when no matching feature class is found.
                var myResult = await Geoprocessing.ExecuteToolAsync("FeatureClassToFeatureClass_conversion", parts, null, null, null, GPExecuteToolFlags.GPThread);
                Console.WriteLine(myResult.ReturnValue);

                var fcd = MasterWorkspace.GetDefinitions<FeatureClassDefinition>();
                List<string> featureclassList = fcd.Select(x => x.GetName()).ToList();

                foreach (string featureclass in featureclassList)
                {
                    // Only a definition whose name equals main. plus the new name, ignoring case,
                    // is opened. If none matches, outputFC stays null: each AddField attempt fails
                    // inside its own catch, and the reopen below throws. The outer catch then sets
                    // writeFailed.
                    if (featureclass.ToLower() == "main." + newMergedTableName.ToLower())
                        outputFC = MasterWorkspace.OpenDataset<FeatureClass>(featureclass);

                }
                // Add a new column to the FGDB

                int firstField = 1;

                // firstField is the index of the first column whose name starts with priorit,
                // ignoring case. Without such a column it stays 1, so every column after the
                // OBJECTID column gets a field. Columns before firstField get no new field and are
                // not written.
                for (int idc = 0; idc < results.Columns.Count; idc++)
                {
                    if (results.Columns[idc].ColumnName.ToLower().StartsWith("priorit"))
                    {
                        firstField = idc;
                        break;

                    }
                }
                // Each column's field type follows its .NET type. The feature class path is
                // rebuilt from the URI by turning slashes into backslashes and %20 into spaces.
                for (int idc = firstField; idc < results.Columns.Count; idc++)
                {
                    try
                    {
                        if (results.Columns[idc].DataType == typeof(double))
                        {
                            // Double fields use precision 12, scale 5 and length 17, and names
                            // longer than 30 characters are cut to their first 30. The full column
                            // name is passed as the alias, which the lookup below uses to find the
                            // field again.
                            var props = Geoprocessing.MakeValueArray(outputFC.GetPath().AbsolutePath.Replace(@"/", @"\").Replace(@"%20", " "), results.Columns[idc].ColumnName.Length > 30 ? results.Columns[idc].ColumnName.Remove(30) : results.Columns[idc].ColumnName, "Double", 12, 5, 17, results.Columns[idc].ColumnName, true);
                            var myResults2 = await Geoprocessing.ExecuteToolAsync("AddField_management", props, null, null, null, GPExecuteToolFlags.AddOutputsToMap | GPExecuteToolFlags.AddToHistory);
                        }
                        // String columns become Text fields with length 255. Columns of any type
                        // other than double, string or int, such as long or bool, get no field and
                        // so are never written.
                        if (results.Columns[idc].DataType == typeof(string))
                        {
                            var props = Geoprocessing.MakeValueArray(outputFC.GetPath().AbsolutePath.Replace(@"/", @"\").Replace(@"%20", " "), results.Columns[idc].ColumnName, "Text", 255, 255, 255, results.Columns[idc].ColumnName, true);
                            var myResult2 = await Geoprocessing.ExecuteToolAsync("AddField_management", props, null, null, null, GPExecuteToolFlags.AddOutputsToMap | GPExecuteToolFlags.AddToHistory);
                        }
                        // Int32 columns become Long Integer fields. Each field is nullable and
                        // added with AddOutputsToMap and AddToHistory.
                        if (results.Columns[idc].DataType == typeof(int))
                        {
                            var props = Geoprocessing.MakeValueArray(outputFC.GetPath().AbsolutePath.Replace(@"/", @"\").Replace(@"%20", " "), results.Columns[idc].ColumnName, "Long Integer", 0, 0, 0, results.Columns[idc].ColumnName, true);
                            var myResult2 = await Geoprocessing.ExecuteToolAsync("AddField_management", props, null, null, null, GPExecuteToolFlags.AddOutputsToMap | GPExecuteToolFlags.AddToHistory);
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);

                    }
                }
                // 1=1 matches every row, so the cursor below visits the whole copied feature
                // class.
                var queryFilter = new QueryFilter
                {
                    WhereClause = "1=1"
                };

                // a dataset's definition is read when it is opened: open it again to see the fields AddField added
                outputFC = MasterWorkspace.OpenDataset<FeatureClass>(outputFC.GetName());
                FeatureClassDefinition defn = outputFC.GetDefinition();
                // Read from the freshly reopened definition, so the list includes the fields that
                // AddField just created.
                IReadOnlyList<Field> newTableColumnsList = defn.GetFields();
                var oidList = new List<long>();
                int offset = 0;

                // Maps each field's alias to its real name. A result column whose name is longer
                // than 30 characters then finds the field whose name was cut to 30 characters,
                // because that field's alias is the full name.
                Dictionary<string, string> aliasFieldLookupTable = new Dictionary<string, string>();

                foreach (Field column in newTableColumnsList!)
                {
                    try
                    {
                        string fieldName = column.Name;
                        bool fieldExists = newTableColumnsList.Any(f => f.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
                        if (fieldExists)
                        {
                            // A repeated alias makes Add throw. The catch keeps the first mapping
                            // and goes on with the next field.
                            aliasFieldLookupTable.Add(column.AliasName, column.Name);


                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine("Something else");
                        }

                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }
                }


                // Non-recycling cursor over every feature. The n-th feature receives the values of
                // the n-th results row, so the copy has to return features in the same order as
                // the engine's result rows.
                using (var rowCursor = outputFC.Search(queryFilter, false))
                {
                    while (rowCursor.MoveNext())
                    {
                        var item = rowCursor.Current;
                        for (int idc = firstField; idc < results.Columns.Count; idc++)
                        {
                            try
                            {
                                // Only columns whose name appears as an alias are written. A
                                // failed cell write, including running past the last results row,
                                // is ignored, and the rest of the row is still stored.
                                if (aliasFieldLookupTable.ContainsKey(results.Columns[idc].ColumnName))
                                    item[aliasFieldLookupTable[results.Columns[idc].ColumnName]] = results.Rows[offset][results.Columns[idc].ColumnName];
                            }
                            catch (Exception)
                            {
                                string aliasName = results.Columns[idc].ColumnName;
                                string tableFieldName = string.Empty;
                            }
                        }
                        // Store saves the edited row before the cursor moves on. offset then
                        // advances to keep the feature and the results row in step.
                        item.Store();
                        offset++;
                    }
                    // The returned text is not inspected. Reaching this point only means no
                    // exception escaped the lambda.
                    return "success";
                }
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any exception from the copy, the reopen or the row writes ends up here. The scores
            // in results are still returned below.
            Debug.WriteLine(ex.Message);
            writeFailed = true;
            AppendToErrorLog("EMDSCdpProcessor - Error writing output dataset: " + ex.Message);
        }

        if (progress != null)
            UpdateInformation("Writing out data --- 75  --- Task 6 of 6");

        AppendToLog("EMDSCdpProcessor : Finished processing");

        AppendToLog("EMDSCdpProcessor : retrieving shape types");

        var response = new Dictionary<string, object>();
        // Success needs at least one result row and no write failure. An empty engine result
        // therefore reports Success false even when the write did not fail.
        if (results.Rows.Count > 0 && !writeFailed)
        {
            response.Add("ShapeType", newShapeType);
            response.Add("tableNames", newMergedTableName);
            response.Add("tableGeometries", tableShapeName);
            response.Add("outputDataTable", results);
            response.Add("Success", "true");
            response.Add("outputAliases", outputAlias);
        }
        else
        {

            // On failure tableNames and tableGeometries are empty, but the aliases and the
            // in-memory results are still returned, so a caller can show scores even when nothing
            // was written.
            response.Add("tableNames", "");
            response.Add("tableGeometries", "");
            response.Add("Success", "false");
            response.Add("outputAliases", outputAlias);
            response.Add("outputDataTable", results);
        }

        if (progress != null)
            UpdateInformation("Done --- 100"); ;

        AppendToLog("EMDSCdpProcessor : Finished build output dataset");

        return response;

    }

    /// <summary>
    /// Parses the mapping string into a DataMapping table. Segments are split on ----. All but the
    /// last two are mappings of the form databaseField---modelField---scale---id; the
    /// second-to-last names the display field and the last names the key. Example:
    /// Area---A1---S1---3----Name----OBJECTID gives one row with model A1, database Area, scale S1
    /// and both IDs 3, plus display Name and key OBJECTID.
    /// </summary>
    private static DataTable SetupFieldMappings(string fieldMappingString, out string dbPrimaryKey, out string dbFieldNameAsDisplayField)
    {
        var dtFieldMappings = new DataTable("DataMapping");
        dtFieldMappings.Columns.Add(new DataColumn("ModelFieldName", Type.GetType("System.String")));
        dtFieldMappings.Columns.Add(new DataColumn("DatabaseFieldName", Type.GetType("System.String")));
        dtFieldMappings.Columns.Add(new DataColumn("ScaleName", Type.GetType("System.String")));
        dtFieldMappings.Columns.Add(new DataColumn("MappingID", Type.GetType("System.Int32")));
        dtFieldMappings.Columns.Add(new DataColumn("HBlockID", Type.GetType("System.Int32")));

        string[] separators2 = { "----" };
        string[] separators3 = { "---" };
        // RemoveEmptyEntries drops empty segments, so the display field and the key are always the
        // last two non-empty segments.
        string[] fieldMappingParts = fieldMappingString.Split(separators2, StringSplitOptions.RemoveEmptyEntries);
        dbPrimaryKey = "OBJECTID";

        // MappingID and HBlockID both take the fourth part. A segment with fewer than four parts
        // throws IndexOutOfRangeException, which reaches the caller.
        for (long kl = 0; kl < fieldMappingParts.Length - 2; kl++)
        {
            string[] items = fieldMappingParts[kl].Split(separators3, StringSplitOptions.RemoveEmptyEntries);
            var dr = dtFieldMappings.NewRow();
            dr[0] = items[1];
            dr[1] = items[0];
            dr[2] = items[2];
            dr[3] = items[3];
            dr[4] = items[3];
            dtFieldMappings.Rows.Add(dr);
        }
        // With fewer than two segments this index is negative and throws, which ends the whole
        // build before any engine call.
        dbFieldNameAsDisplayField = fieldMappingParts[fieldMappingParts.Length - 2];
        try
        {
            dbPrimaryKey = fieldMappingParts[fieldMappingParts.Length - 1];
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }
        return dtFieldMappings;
    }

    /// <summary>
    /// Fills emdsParams in place. It returns a new, empty alias table with ID, KnowledgeBaseName,
    /// KnowledgeBaseAliasName and DatabaseFieldName columns for BuildOutputDataSetAsync to fill.
    /// Parameters are added in this order: one input parameter per mapping row, then the display
    /// and key parameters, then four fixed engine and result options, and last the maximum
    /// hierarchic level taken from the model's lowest criteria.
    /// </summary>
    private DataTable SetupCDPParameters(IProgress<string> progress, DataTable dtFieldMappings, int counter, List<WDObjNet.EMDSParameter_CDP> emdsParams, string dbFieldNameAsDisplayField, string dbPrimaryKey, CdpCache selectedItem)
    {
        // first we fill in the input table
        foreach (DataRow dr in dtFieldMappings.Rows)
        {
            // Each mapping row uses up two counter values, one in the constructor call and one
            // after it. Three rows therefore get IDs 0, 2 and 4, and counter ends at 6.
            var item = new WDObjNet.EMDSParameter_CDP(counter++,
                                                              Convert.ToString(dr["DatabaseFieldName"], CultureInfo.CurrentCulture),
                                                              Convert.ToString(dr["ModelFieldName"], CultureInfo.CurrentCulture),
                                                              Convert.ToInt32(dr["HBlockID"], CultureInfo.InvariantCulture), false, false, 0)
            {
                ColumnName = Convert.ToString(dr["DatabaseFieldName"], CultureInfo.CurrentCulture),
                IsInput = true,
                IsOutput = false
            };
            counter++;
            emdsParams.Add(item);
        }
        // now we fill in the output portion of the table
        AppendToLog("EMDSCdpProcessor : Configuring parameters");

        // When the display field and the key are the same field, ignoring case, one parameter
        // serves as both. Otherwise the display field and the key each get their own parameter,
        // with separate IDs.
        if (string.Equals(dbFieldNameAsDisplayField, dbPrimaryKey, StringComparison.OrdinalIgnoreCase))
        {
            // modelTopicID is assigned after the counter++ in the constructor call, so it is one
            // higher than this parameter's own ID.
            var item = new WDObjNet.EMDSParameter_CDP(counter++,
                                                          dbFieldNameAsDisplayField,
                                                          dbFieldNameAsDisplayField,
                                                          0, true, true, 0)
            {
                ColumnName = dbFieldNameAsDisplayField,
                IsInput = true,
                IsOutput = true,
                modelTopicID = counter,
                modelTopicName = dbFieldNameAsDisplayField,
                modelTopicAlias = dbFieldNameAsDisplayField,
                WorkflowTaskID = 0
            };
            emdsParams.Add(item);
        }
        else
        {
            // must not be the default
            WDObjNet.EMDSParameter_CDP item = new WDObjNet.EMDSParameter_CDP(counter++,
                                      dbFieldNameAsDisplayField,
                                      dbFieldNameAsDisplayField,
                                      0, false, true, 0)
            {
                ColumnName = dbFieldNameAsDisplayField,
                IsDisplayField = true,
                IsKeyField = false,
                IsInput = true,
                IsOutput = true
            };
            emdsParams.Add(item);

            item = new WDObjNet.EMDSParameter_CDP(counter++,
                                      dbPrimaryKey,
                                      dbPrimaryKey,
                                      0, true, false, 0)
            {
                IsInput = true,
                WorkflowTaskID = 0,
                IsOutput = true
            };
            emdsParams.Add(item);
        }

        if (progress != null)
            UpdateInformation("EMDS parameters table completed --- 25");

        // The fixed engine and result options follow the field parameters. Their numeric arguments
        // are passed as they stand.
        WDObjNet.EMDSParameter_CDP item2 = new WDObjNet.EMDSParameter_CDP(WDObjNet.cdppt_engoptions.cdppt_enginft_option_context_sensitive, true, 2);
        emdsParams.Add(item2);
        item2 = new WDObjNet.EMDSParameter_CDP(WDObjNet.cdppt_engoptions.cdppt_enginft_option_phantoms_suppressed, true, 2);
        emdsParams.Add(item2);
        item2 = new WDObjNet.EMDSParameter_CDP(WDObjNet.cdppt_resoptions.cdppt_retft_option_block_indicators_included, -99, 1);
        emdsParams.Add(item2);
        item2 = new WDObjNet.EMDSParameter_CDP(WDObjNet.cdppt_resoptions.cdppt_retft_option_decision_scores_included, 0, -99);
        emdsParams.Add(item2);

        // The last option needs the HBlockID of the first lowest-criteria row. An empty table
        // throws on Rows[0], and the unboxing cast needs the column to hold Int32 values.
        var inf = selectedItem.WDObjectLibrary.RetrieveLowestCriteria();
        var blockId = (int)inf.Rows[0]["HBlockID"];
        item2 = new WDObjNet.EMDSParameter_CDP(WDObjNet.cdppt_resoptions.cdppt_retft_option_max_hierarchic_level, -99, blockId);
        emdsParams.Add(item2);

        var dt = new DataTable();
        dt.Columns.Add("ID", Type.GetType("System.Int32"));
        dt.Columns.Add("KnowledgeBaseName", Type.GetType("System.String"));
        dt.Columns.Add("KnowledgeBaseAliasName", Type.GetType("System.String"));
        dt.Columns.Add("DatabaseFieldName", Type.GetType("System.String"));

        return dt;
    }

    ///--- <summary>
    ///--- returns the data table from a string of xml data
    ///--- </summary>
    ///--- <param name="inputXmlDataString"></param>
    ///--- <returns></returns>
    public static Task<DataTable> ConvertXmlStringToDataTable(string inputXmlDataString, IProgress<string> progress)
    {
        // Reads an XML document into a new DataTable. DataTable.ReadXml needs a schema, either
        // inline in the XML or already on the table. A failure is only written to Debug output, so
        // the caller may get an empty or partly read table.
        var tmpODSSourceTable = new DataTable();
        var stringReader = new StringReader(inputXmlDataString);
        var oXmlReader = XmlReader.Create(stringReader);
        try
        {
            tmpODSSourceTable.ReadXml(oXmlReader);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine(ex.Message);
        }
        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        // Returns an already completed task, because all of the work above runs synchronously.
        return Task.FromResult(tmpODSSourceTable);
    }

    /// <summary>
    /// Runs the recalculation and reports only Status success. The recalculated engine is dropped
    /// when this method returns, so no scores reach the caller.
    /// </summary>
    public async Task<Dictionary<string, object>> RecalculateCdpAsync(string prioritizationName, string cdpModelFileName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, IProgress<string> progress)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            CdpCache results = this.RecalculateForPrioritizationViewAsync(projectId, prioritizationName, cdpModelFileName, inputTable, levelId, fieldMappingString, spatialReferenceId, provenanceId, workflowTaskId, progress);
            if (results == null)
                Debug.WriteLine("problem possible");
            response.Add("Status", "success");
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
        }
        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        return response;
    }

    /// <summary>
    /// Recalculates for prioritization view async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="prioritizationName">Name of the prioritization.</param>
    /// <param name="cdpModelFileName">Name of the CDP model file.</param>
    /// <param name="inputTable">The input table.</param>
    /// <param name="levelId">The level id.</param>
    /// <param name="fieldMappingString">The field mapping string.</param>
    /// <param name="spatialReferenceId"></param>
    /// <param name="provenanceId"></param>
    /// <param name="workflowTaskId"></param>
    /// <param name="progress"></param>

    public CdpCache RecalculateForPrioritizationViewAsync(Guid projectId, string prioritizationName, string cdpModelFileName, DataTable inputTable, int levelId, string fieldMappingString, Guid spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, System.IProgress<string> progress)
    {
        // Synchronous despite its name. It builds engine parameters from the mapping string, runs
        // the model against inputTable and returns the CdpCache, so callers can then read
        // contributions, sensitivity or trade-offs through its WDObjectLibrary. The table that
        // ExecuteAgainstDataTable returns is discarded.
        AppendToLog("EMDSCdpProcessor : Start recalculate for prioritization view");
        string dbPrimaryKey = "OBJECTID";

        // The model is loaded before the null check below, so a null prioritizationName still
        // costs a model load before ArgumentNullException is thrown.
        var selectedItem = new CdpCache()
        {
            CDPFileName = cdpModelFileName,
            ProjectID = projectId,
            WDObjectLibrary = new CDPNet.WdObjectLibrary(cdpModelFileName)

        };
        if (prioritizationName == null)
            throw new ArgumentNullException(nameof(prioritizationName));

        var dtFieldMappings = new DataTable("DataMapping");
        dtFieldMappings.Columns.Add(new DataColumn("ModelFieldName", Type.GetType("System.String")));
        dtFieldMappings.Columns.Add(new DataColumn("DatabaseFieldName", Type.GetType("System.String")));
        dtFieldMappings.Columns.Add(new DataColumn("ScaleName", Type.GetType("System.String")));
        dtFieldMappings.Columns.Add(new DataColumn("MappingID", Type.GetType("System.Int32")));
        dtFieldMappings.Columns.Add(new DataColumn("HBlockID", Type.GetType("System.Int32")));

        string[] separators2 = { "----" };
        string[] separators3 = { "---" };
        string[] fieldMappingParts = fieldMappingString.Split(separators2, StringSplitOptions.RemoveEmptyEntries);
        string dbFieldNameAsDisplayField;

        // The display field defaults to the first ---part of the second-to-last segment, and the
        // key defaults to OBJECTID. A flagged segment below can override either. Fewer than two
        // segments throw here.
        dbFieldNameAsDisplayField = fieldMappingParts[^2].Split(separators3, StringSplitOptions.RemoveEmptyEntries)[0];

        // Each segment here has the form modelField---databaseField---displayFlag---keyFlag---id,
        // which differs from the layout SetupFieldMappings reads. A segment needs at least five
        // parts, so shorter ones, such as a bare display-field segment, are skipped.
        for (long kl = 0; kl < fieldMappingParts.Length; kl++)
        {
            string[] items = fieldMappingParts[kl].Split(separators3, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length < 5)
                continue;

            // A key flag of true, in any letter case, makes items[1] the key. Failing that, a
            // display flag of true makes items[1] the display field. Either way the segment adds
            // no mapping row, and a later flagged segment overrides an earlier one.
            if (items[3].ToLower(CultureInfo.CurrentCulture) == "true")
            {
                dbPrimaryKey = items[1];
                continue;
            }
            else if (items[2].ToLower(CultureInfo.CurrentCulture) == "true")
            {
                dbFieldNameAsDisplayField = items[1];
                continue;
            }
            // For a plain segment such as A1---Area---false---false---3, the row holds model A1,
            // database Area, scale false (the display-flag text) and 3 for both IDs.
            var dr = dtFieldMappings.NewRow();
            dr[0] = items[0];
            dr[1] = items[1];
            try
            {
                dr[2] = items[2];
                dr[3] = Convert.ToInt32(items[4], CultureInfo.InvariantCulture);
                // A non-numeric id throws in Convert and leaves MappingID and HBlockID as DBNull,
                // but the row is still added. Its parameter then fails to convert in the next
                // loop, and that row is skipped there.
                dr[4] = Convert.ToInt32(items[4], CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            dtFieldMappings.Rows.Add(dr);
        }

        var emdsParams = new List<WDObjNet.EMDSParameter_CDP>();
        int counter = 0;

        foreach (DataRow dr in dtFieldMappings.Rows)
        {
            try
            {
                // Same two-step counter as SetupCDPParameters: each mapping uses two IDs. A row
                // whose HBlockID is DBNull throws InvalidCastException here and is left out of
                // emdsParams.
                WDObjNet.EMDSParameter_CDP item = new WDObjNet.EMDSParameter_CDP(counter++,
                                                                  Convert.ToString(dr["DatabaseFieldName"], CultureInfo.CurrentCulture),
                                                                  Convert.ToString(dr["ModelFieldName"], CultureInfo.CurrentCulture),
                                                                  Convert.ToInt32(dr["HBlockID"], CultureInfo.InvariantCulture), false, false, 0)
                {
                    ColumnName = Convert.ToString(dr["DatabaseFieldName"], CultureInfo.CurrentCulture),
                    IsInput = true,
                    IsOutput = false
                };
                counter++;
                emdsParams.Add(item);
            }
            catch(Exception ex)
            {
                Debug.WriteLine("Error in adding parameter: " + ex.Message);
            }
        }

        // now we fill in the output portion of the table
        if (string.Equals(dbFieldNameAsDisplayField, dbPrimaryKey, StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Here modelTopicID takes counter++ again. It therefore equals this parameter's ID
                // plus one and moves counter on once more.
                WDObjNet.EMDSParameter_CDP item = new WDObjNet.EMDSParameter_CDP(counter++,
                                                                  dbFieldNameAsDisplayField,
                                                                  dbFieldNameAsDisplayField,
                                                                  0, true, true, 0)
                {
                    ColumnName = dbFieldNameAsDisplayField,
                    IsInput = true,
                    IsOutput = true,
                    modelTopicID = counter++,
                    modelTopicName = dbFieldNameAsDisplayField,
                    modelTopicAlias = dbFieldNameAsDisplayField,
                    WorkflowTaskID = 0
                };
                emdsParams.Add(item);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }
        else
        {
            // must not be the default
            WDObjNet.EMDSParameter_CDP item = new WDObjNet.EMDSParameter_CDP(counter++,
                                       dbFieldNameAsDisplayField,
                                      dbFieldNameAsDisplayField,
                                       0, false, true, 0)
            {
                ColumnName = dbFieldNameAsDisplayField,
                IsDisplayField = true,
                IsKeyField = false,
                IsInput = true,
                IsOutput = true
            };
            emdsParams.Add(item);

            item = new WDObjNet.EMDSParameter_CDP(counter++,
                                      dbPrimaryKey,
                                      dbPrimaryKey,
                                      0, true, false, 0)
            {
                IsInput = true,
                WorkflowTaskID = 0,
                IsOutput = true
            };
            emdsParams.Add(item);
        }


        // The same four fixed options and the maximum hierarchic level as in SetupCDPParameters,
        // added in the same order, so both paths configure the engine alike.
        WDObjNet.EMDSParameter_CDP parameter = new WDObjNet.EMDSParameter_CDP(WDObjNet.cdppt_engoptions.cdppt_enginft_option_context_sensitive, true, 2);
        emdsParams.Add(parameter);
        parameter = new WDObjNet.EMDSParameter_CDP(WDObjNet.cdppt_engoptions.cdppt_enginft_option_phantoms_suppressed, true, 2);
        emdsParams.Add(parameter);
        parameter = new WDObjNet.EMDSParameter_CDP(WDObjNet.cdppt_resoptions.cdppt_retft_option_block_indicators_included, -99, 1);
        emdsParams.Add(parameter);
        parameter = new WDObjNet.EMDSParameter_CDP(WDObjNet.cdppt_resoptions.cdppt_retft_option_decision_scores_included, 0, -99);
        emdsParams.Add(parameter);

        // An empty lowest-criteria table, or an HBlockID that is not Int32, throws here. The
        // exception propagates to the catch of whichever method called this one.
        var inf = selectedItem.WDObjectLibrary.RetrieveLowestCriteria();
        var blockId = (int)inf.Rows[0]["HBlockID"];

        parameter = new WDObjNet.EMDSParameter_CDP(WDObjNet.cdppt_resoptions.cdppt_retft_option_max_hierarchic_level, -99, blockId);
        emdsParams.Add(parameter);

        var dt = new DataTable();
        dt.Columns.Add("ID", Type.GetType("System.Int32"));
        dt.Columns.Add("KnowledgeBaseName", Type.GetType("System.String"));
        dt.Columns.Add("KnowledgeBaseAliasName", Type.GetType("System.String"));
        dt.Columns.Add("DatabaseFieldName", Type.GetType("System.String"));
        selectedItem.WDObjectLibrary.UpdateEmdsParameters(emdsParams);

        if (progress != null)
            UpdateInformation("Performing calculations --- 80");

        // The return value is ignored. Callers then use selectedItem.WDObjectLibrary, so the
        // effect of this run reaches them only through the returned object.
        selectedItem.WDObjectLibrary.ExecuteAgainstDataTable(inputTable);

        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        if (progress != null)
            UpdateInformation("Done --- 100");

        return selectedItem;
    }

    /// <summary>
    /// Retrieves all criteria async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="levelId">The level id.</param>
    /// <param name="suppressPhantoms">if set to <c>true</c> [suppress phantoms].</param>
    /// <param name="progress"></param>
    public async Task<Dictionary<string, object>> RetrieveCdpAllCriteriaAsync(Guid projectId, int levelId, bool suppressPhantoms, string modelFileName, IProgress<string> progress)
    {
        // Pass-through with the same parameters, so both spellings return the same dictionary.
        return await RetrieveCDPAllCriteriaAsync(projectId, levelId, suppressPhantoms, modelFileName, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Retrieves all criteria async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="levelId">The level id.</param>
    /// <param name="suppressPhantoms">if set to <c>true</c> [suppress phantoms].</param>
    /// <param name="progress"></param>
    /// <returns></returns>
    public async Task<Dictionary<string, object>> RetrieveCDPAllCriteriaAsync(Guid projectId, int levelId, bool suppressPhantoms, string modelFileName, IProgress<string> progress)
    {
        // The status file moves through 20, then 50 and Done --- 10 from RetrieveAllCriteriaAsync,
        // then 60, and finally Done --- 100. That last message is written even after an error.
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            if (progress != null)
                UpdateInformation("Retrieving criteria --- 20");

            var dt = await RetrieveAllCriteriaAsync(projectId, modelFileName, levelId, suppressPhantoms, progress).ConfigureAwait(false);

            if (progress != null)
                UpdateInformation("Retrieved criteria --- 60");

            dt.TableName = "Criteria";

            response.Add("Status", "success");
            response.Add("TableData", dt);

        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
        }

        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        if (progress != null)
            UpdateInformation("Done --- 100"); ;

        return response;
    }

    /// <summary>
    /// Retrieves all criteria async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="levelId">The level id.</param>
    /// <param name="suppressPhantoms">if set to <c>true</c> [suppress phantoms].</param>
    /// <param name="progress"></param>
    /// <returns></returns>
    public async Task<DataTable> RetrieveAllCriteriaAsync(Guid projectId, string modelFileName, int levelId, bool suppressPhantoms, IProgress<string> progress)
    {
        // Each call loads the model from modelFileName into a new CdpCache. Nothing is kept
        // between calls, so repeated queries read the file again.
        var selectedItem = new CdpCache()
        {
            CDPFileName = modelFileName,
            ProjectID = projectId,
            WDObjectLibrary = new CDPNet.WdObjectLibrary(modelFileName)

        };

        if (progress != null)
            UpdateInformation("Retrieving criteria from engine --- 50");

        // levelId and suppressPhantoms go straight to the engine. Any exception propagates to
        // RetrieveCDPAllCriteriaAsync, which turns it into ErrorMsg.
        var rules = selectedItem.WDObjectLibrary.Engine.RetrieveAllCriteria(levelId, suppressPhantoms);

        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        if (progress != null)
            UpdateInformation("Done --- 10");

        return rules;
    }

    /// <summary>
    /// Retrieves lowest criteria async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="filename"></param>
    public static async Task<Dictionary<string, object>> RetrieveCdpLowestCriteriaAsync(Guid projectId, string filename, IProgress<string> progress)
    {
        // Pass-through to RetrieveCDPLowestCriteriaAsync.
        return await RetrieveCDPLowestCriteriaAsync(projectId, filename, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Retrieves lowest criteria async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="filename"></param>
    /// <returns></returns>
    public static async Task<Dictionary<string, object>> RetrieveCDPLowestCriteriaAsync(Guid projectId, string filename, IProgress<string> progress)
    {
        // Returns the lowest criteria under TableData, with the table named Weights, the same name
        // RetrieveCDPWeightsAsync uses. There is no Status key on success, only TableData.
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            DataTable dt = await RetrieveLowestCriteriaAsync(projectId, filename, progress).ConfigureAwait(false);
            dt.TableName = "Weights";
            response.Add("TableData", dt);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
        }

        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        return response;
    }

    /// <summary>
    /// Retrieves lowest criteria async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="filename"></param>
    public static async Task<DataTable> RetrieveLowestCriteriaAsync(Guid projectId, string filename, IProgress<string> progress)
    {
        // Static and synchronous. It loads a fresh model and asks its Engine for the lowest
        // criteria, without running any calculation.
        var selectedItem = new CdpCache()
        {
            CDPFileName = filename,
            ProjectID = projectId,
            WDObjectLibrary = new CDPNet.WdObjectLibrary(filename)

        };
        var rules = selectedItem.WDObjectLibrary.Engine.RetrieveLowestCriteria();


        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        return rules;
    }


    /// <summary>
    /// Retrieves the cdp sensitivity async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="fieldMappingString"></param>
    /// <param name="levelId"></param>
    /// <param name="inputTable"></param>
    /// <param name="prioritizationName"></param>
    /// <param name="ProvenanceID"></param>
    /// <param name="SpatialReferenceID"></param>
    /// <param name="targetId"></param>
    /// <param name="progress"></param>
    /// <param name="workflowTaskID"></param>
    /// <param name="modelFileName"></param>
    /// <returns>Dictionary&lt;System.String, System.Object&gt;.</returns>
    public Dictionary<string, object> RetrieveCdpSensitivityAsync(string prioritizationName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid SpatialReferenceID, Guid ProvenanceID, Guid workflowTaskID, int targetId,  string modelFileName, IProgress<string> progress)
    {
        // Pass-through to RetrieveCDPSensitivityAsync.
        return RetrieveCDPSensitivityAsync(prioritizationName, inputTable, levelId, fieldMappingString, projectId, SpatialReferenceID, ProvenanceID, workflowTaskID, targetId, modelFileName, progress);
    }

    /// <summary>
    /// Retrieves the cdp sensitivity async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="fieldMappingString"></param>
    /// <param name="levelId"></param>
    /// <param name="inputTable"></param>
    /// <param name="prioritizationName"></param>
    /// <param name="ProvenanceID"></param>
    /// <param name="SpatialReferenceID"></param>
    /// <param name="targetId"></param>
    /// <param name="progress"></param>
    /// <param name="workflowTaskID"></param>
    /// <param name="modelFileName"></param>
    /// <returns>Dictionary&lt;System.String, System.Object&gt;.</returns>
    public Dictionary<string, object> RetrieveCDPSensitivityAsync(string prioritizationName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid SpatialReferenceID, Guid ProvenanceID, Guid workflowTaskID, int targetId,  string modelFileName, IProgress<string> progress)
    {
        // Recalculates with the given inputs, then asks the same engine for the sensitivity at
        // targetId, so the table reflects that run. On success only TableData is set, with no
        // Status key.
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            if (progress != null)
                UpdateInformation("Calculating prioritization --- 20");

            CdpCache selectedItem = this.RecalculateForPrioritizationViewAsync(projectId, prioritizationName, modelFileName, inputTable, levelId, fieldMappingString, SpatialReferenceID, ProvenanceID, workflowTaskID, progress);
            if (progress != null)
                UpdateInformation("Retrieve sensitivity --- 60");

            // The model is not loaded again here. The engine state comes from the recalculation
            // just above.
            var dt = selectedItem.WDObjectLibrary.RetrieveSensitivity(targetId);

            if (progress != null)
                UpdateInformation("Saving sensitivity table --- 60");

            dt.TableName = "Sensitivity";

            response.Add("TableData", dt);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
        }

        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        if (progress != null)
            UpdateInformation("Done --- 100"); ;

        return response;
    }


    /// <summary>
    /// Retrieves the cdp trade offs async.
    /// </summary>
    /// <param name="prioritizationName">Name of the prioritization.</param>
    /// <param name="inputTable">The input table.</param>
    /// <param name="levelId">The level id.</param>
    /// <param name="fieldMappingString">The field mapping string.</param>
    /// <param name="projectId">The project id.</param>
    /// <param name="ProvenanceID"></param>
    /// <param name="SpatialReferenceID"></param>
    /// <param name="targetId"></param>
    /// <param name="progress"></param>
    /// <param name="workflowTaskID"></param>
    /// <param name="modelFileName"></param>
    /// <returns>Dictionary&lt;System.String, System.Object&gt;.</returns>
    public Dictionary<string, object> RetrieveCdpTradeOffsAsync(string prioritizationName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid SpatialReferenceID, Guid ProvenanceID, Guid workflowTaskID, int targetId, string modelFileName, IProgress<string> progress)
    {
        return RetrieveCDPTradeOffsAsync(prioritizationName, inputTable, levelId, fieldMappingString, projectId, SpatialReferenceID, ProvenanceID, workflowTaskID, targetId, modelFileName, progress);
    }


    /// <summary>
    /// Recalculates first, then reads the trade-offs from that engine. On success the table is
    /// returned under TableData, named TradeOffs.
    /// </summary>
    public Dictionary<string, object> RetrieveCDPTradeOffsAsync(string prioritizationName, DataTable inputTable, int levelId, string fieldMappingString, Guid projectId, Guid SpatialReferenceID, Guid ProvenanceID, Guid workflowTaskID, int targetId,  string modelFileName, IProgress<string> progress)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            if (progress != null)
                UpdateInformation("Calculating prioritization --- 20");

            CdpCache selectedItem = this.RecalculateForPrioritizationViewAsync(projectId, prioritizationName, modelFileName, inputTable, levelId, fieldMappingString, SpatialReferenceID, ProvenanceID, workflowTaskID, progress);
            if (progress != null)
                UpdateInformation("Retrieve tradeoffs --- 60");

            // targetId is passed by ref. Any change the engine makes to it stays in this method's
            // local copy.
            DataTable dt = selectedItem.WDObjectLibrary.RetrieveTradeOffs(ref targetId);
            if (progress != null)
                UpdateInformation("Done --- 100");

            dt.TableName = "TradeOffs";

            response.Add("TableData", dt);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
        }

        AppendToLog("EMDSCdpProcessor finished  :  "+ Environment.NewLine + DateTime.Now.ToLongTimeString());

        return response;
    }



    /// <summary>
    /// Retrieves the cdp model async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="UpdateMe">if set to <c>true</c> [update me].</param>
    /// <param name="progress"></param>
    /// <param name="provenanceId"></param>
    /// <param name="spatialReferenceId"></param>
    /// <param name="workflowTaskId"></param>
    /// <returns>Task&lt;Dictionary&lt;System.String, System.Object&gt;&gt;.</returns>
    public async Task<Dictionary<string, object>> RetrieveCdpModelAsync(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, string modelFileName, bool UpdateMe, IProgress<string> progress)
    {
        // Pass-through to RetrieveCDPModelAsync.
        return await RetrieveCDPModelAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, modelFileName, UpdateMe, progress).ConfigureAwait(false);
    }


    /// <summary>
    /// Retrieves the cdp model async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="UpdateMe">if set to <c>true</c> [update me].</param>
    /// <param name="progress"></param>
    /// <param name="provenanceId"></param>
    /// <param name="spatialReferenceId"></param>
    /// <param name="workflowTaskId"></param>
    /// <returns>Task&lt;Dictionary&lt;System.String, System.Object&gt;&gt;.</returns>
    public async Task<Dictionary<string, object>> RetrieveCDPModelAsync(Guid projectId, Guid spatialReferenceId, Guid provenanceId, Guid workflowTaskId, string modelFileName, bool UpdateMe, IProgress<string> progress)
    {
        // Delegates to the data processor and passes on only its ModelFileName entry. If the
        // result has no such key, reading it throws KeyNotFoundException, which becomes ErrorMsg.
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            Dictionary<string, Object> tmp = await DataProcessor.RetrieveCDPModelAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, modelFileName, UpdateMe, progress).ConfigureAwait(false);
            string model = Convert.ToString(tmp["ModelFileName"]);

            response.Add("Status", "success");
            response.Add("ModelFileName", model);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
        }

        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        return response;
    }

    /// <summary>
    /// Retrieves the cdp metadata by numbers async.
    /// </summary>
    /// <param name="projectId">The model configuration.</param>
    /// <param name="progress"></param>
    /// <param name="provenanceId"></param>
    /// <param name="spatialReferenceId"></param>
    /// <param name="workflowTaskId"></param>
    /// <returns>Task&lt;Dictionary&lt;System.String, System.Object&gt;&gt;.</returns>
    public async Task<Dictionary<string, object>> RetrieveCdpMetadataByNumbersAsync(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, string modelFileName, IProgress<string> progress)
    {
        return await RetrieveCDPMetadataByNumbersAsync(projectId, spatialReferenceId, provenanceId, workflowTaskId, modelFileName, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Retrieves the cdp metadata by numbers async.
    /// </summary>
    /// <param name="projectId">The model configuration.</param>
    /// <param name="progress"></param>
    /// <param name="provenanceId"></param>
    /// <param name="spatialReferenceId"></param>
    /// <param name="workflowTaskId"></param>
    /// <returns>Task&lt;Dictionary&lt;System.String, System.Object&gt;&gt;.</returns>
    public async Task<Dictionary<string, object>> RetrieveCDPMetadataByNumbersAsync(Guid projectId, Guid? spatialReferenceId, Guid? provenanceId, Guid? workflowTaskId, string modelFileName, IProgress<string> progress)
    {
        // Entries are copied with Add into a case-insensitive dictionary, so two source keys that
        // differ only in case throw ArgumentException. The catch then adds ErrorMsg next to the
        // entries already copied.
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var results = await DataProcessor.RetrieveCDPMetadataByNumbers(projectId, spatialReferenceId, provenanceId, workflowTaskId, modelFileName, progress).ConfigureAwait(false);

            foreach (var item in results)
                response.Add(item.Key, item.Value);

            // A Status key supplied by the data processor, in any letter case, is kept as it is.
            // Otherwise Status success is added.
            if (response.ContainsKey("Status") || response.ContainsKey("status"))
            { 
            }
            else
            {
                response.Add("Status", "success");
            }
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
        }

        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        return response;
    }

    /// <summary>
    /// Retrieves the cdp hierarchy note async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="filename"></param>
    /// <returns>Task&lt;Dictionary&lt;System.String, System.Object&gt;&gt;.</returns>
    public static async Task<Dictionary<string, object>> RetrieveCdpHierarchyNoteAsync(Guid projectId, string filename, IProgress<string> progress)
    {
        return await RetrieveCDPHierarchyNoteAsync(projectId, filename, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Retrieves the cdp hierarchy note async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="filename"></param>
    /// <returns>Task&lt;Dictionary&lt;System.String, System.Object&gt;&gt;.</returns>
    public static async Task<Dictionary<string, object>> RetrieveCDPHierarchyNoteAsync(Guid projectId, string filename, IProgress<string> progress)
    {
        // Returns the note under Note. On error only ErrorMsg is present.
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            string item = await RetrieveHierarchyNoteAsync(projectId, filename, progress).ConfigureAwait(false);

            response.Add("Note", item);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
        }

        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        return response;
    }

    /// <summary>
    /// Retrieves the hierarchy note async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="filename"></param>
    public static async Task<string> RetrieveHierarchyNoteAsync(Guid projectId, string filename, IProgress<string> progress)
    {
        var selectedItem = new CdpCache()
        {
            CDPFileName = filename,
            ProjectID = projectId,
            WDObjectLibrary = new CDPNet.WdObjectLibrary(filename)

        };
        // Reads the note from the Engine of a freshly loaded model. No calculation runs first.
        return selectedItem.WDObjectLibrary.Engine.HierarchyNote;
    }

    /// <summary>
    /// Retrieves the cdp rules async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="filename"></param>
    /// <returns>Task&lt;Dictionary&lt;System.String, System.Object&gt;&gt;.</returns>
    public static async Task<Dictionary<string, object>> RetrieveCdpRulesAsync(Guid projectId, string filename, IProgress<string> progress)
    {
        return await RetrieveCDPRulesAsync(projectId, filename, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Retrieves the cdp rules async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="filename"></param>
    public static async Task<Dictionary<string, object>> RetrieveCDPRulesAsync(Guid projectId, string filename, IProgress<string> progress)
    {
        // Unlike the other criteria wrappers, the table goes under the Rules key rather than
        // TableData.
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            DataTable dt = await RetrieveRulesAsync(projectId, filename, progress).ConfigureAwait(false);
            dt.TableName = "Rules";
            response.Add("Rules", dt);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
        }

        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        return response;
    }

    /// <summary>
    /// Retrieves the rules async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="cdpFileName"></param>
    public static async Task<DataTable> RetrieveRulesAsync(Guid projectId, string cdpFileName, IProgress<string> progress)
    {
        // Loads a fresh model for each call and asks its Engine for the rules. Any exception
        // reaches RetrieveCDPRulesAsync.
        var selectedItem = new CdpCache()
        {
            CDPFileName = cdpFileName,
            ProjectID = projectId,
            WDObjectLibrary = new CDPNet.WdObjectLibrary(cdpFileName)
        };
        var rules = selectedItem.WDObjectLibrary.Engine.RetrieveRules();

        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        return rules;
    }

    /// <summary>
    /// Retrieves the cdp weights async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="filename"></param>
    /// <returns>Task&lt;Dictionary&lt;System.String, System.Object&gt;&gt;.</returns>
    public static async Task<Dictionary<string, object>> RetrieveCdpWeightsAsync(Guid projectId, string filename, IProgress<string> progress)
    {
        return await RetrieveCDPWeightsAsync(projectId, filename, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Retrieves the cdp weights async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="filename"></param>
    public static async Task<Dictionary<string, object>> RetrieveCDPWeightsAsync(Guid projectId, string filename, IProgress<string> progress)
    {
        // Returns the weights table under TableData, named Weights. An exception from loading or
        // from the engine becomes ErrorMsg.
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            DataTable dt = await RetrieveWeightsAsync(projectId, filename, progress).ConfigureAwait(false);
            dt.TableName = "Weights";
            response.Add("TableData", dt);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
        }

        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        return response;
    }


    /// <summary>
    /// Retrieves the contributions async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="filename"></param>
    /// <returns>Task&lt;DataTable&gt;.</returns>
    public static async Task<DataTable> RetrieveContributionsAsync(Guid projectId, Guid spatialReferenceId, Guid provenanceID, Guid workflowTaskID, string filename, int targetLevel, int srcLevel, IProgress<string> progress, CdpCache cdp =null)
    {
        // Uses the supplied CdpCache when one is given, so contributions come from a model that
        // has already run; otherwise it loads a new one from filename. targetLevel and srcLevel
        // are passed by ref to RetrieveContributions in that order.
        var dt = new DataTable();
        var selectedItem = cdp ?? new CdpCache()
        {
            CDPFileName = filename,
            ProjectID = projectId,
            WDObjectLibrary = new CDPNet.WdObjectLibrary(filename)
        };

        try
        {
            // An engine exception is swallowed, and the empty DataTable created above is returned.
            // Callers then see an empty table rather than an error.
            dt = selectedItem.WDObjectLibrary.RetrieveContributions(ref targetLevel, ref srcLevel);
        }
        catch (Exception)
        {

        }
        

        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        return dt;
    }


    /// <summary>
    /// Retrieves the weights async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="filename"></param>
    /// <returns>Task&lt;DataTable&gt;.</returns>
    public static async Task<DataTable> RetrieveWeightsAsync(Guid projectId, string filename, IProgress<string> progress)
    {
        // Loads a fresh model for each call and asks its Engine for the weights. No calculation
        // runs first.
        var selectedItem = new CdpCache()
        {
            CDPFileName = filename,
            ProjectID = projectId,
            WDObjectLibrary = new CDPNet.WdObjectLibrary(filename)

        };
        var rules = selectedItem.WDObjectLibrary.Engine.RetrieveWeights();


        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        return rules;
    }

    /// <summary>
    /// Retrieves the levels async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="filename"></param>
    /// <returns>Task&lt;DataTable&gt;.</returns>
    public static async Task<DataTable> RetrieveLevelsAsync(Guid projectId, string filename, IProgress<string> progress)
    {

        var selectedItem = new CdpCache()
        {
            CDPFileName = filename,
            ProjectID = projectId,
            WDObjectLibrary = new CDPNet.WdObjectLibrary(filename)

        };
        // Reads the levels through the Engine of a freshly loaded model. Exceptions propagate to
        // RetrieveCDPLevelsAsync.
        var rules = selectedItem.WDObjectLibrary.Engine.RetrieveLevels();

        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());
        return rules;
    }

    /// <summary>
    /// Retrieves the cdp levels async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="filename"></param>
    /// <returns>Task&lt;Dictionary&lt;System.String, System.Object&gt;&gt;.</returns>
    public static async Task<Dictionary<string, object>> RetrieveCdpLevelsAsync(Guid projectId, string filename, IProgress<string> progress)
    {
        return await RetrieveCDPLevelsAsync(projectId, filename, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Retrieves the cdp levels async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="filename"></param>
    /// <returns>Task&lt;Dictionary&lt;System.String, System.Object&gt;&gt;.</returns>
    public static async Task<Dictionary<string, object>> RetrieveCDPLevelsAsync(Guid projectId, string filename, IProgress<string> progress)
    {
        // Returns the levels under TableData, with the table named Levels. On error only ErrorMsg
        // is present.
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            DataTable dt = await RetrieveLevelsAsync(projectId, filename, progress).ConfigureAwait(false);
            dt.TableName = "Levels";
            response.Add("TableData", dt);
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
        }

        AppendToLog("EMDSCdpProcessor finished  :  " + Environment.NewLine + DateTime.Now.ToLongTimeString());

        return response;
    }

    /// <summary>
    /// Removes the cdp instance async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="fileName"></param>
    public static async Task<bool> RemoveCdpInstanceAsync(Guid projectId, string fileName, IProgress<string> progress)
    {
        // Like RemoveCDPInstanceAsync, returns true without touching any model or cache.
        try
        {
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the cdp instance from cache async.
    /// </summary>
    /// <param name="projectId">The project id.</param>
    /// <param name="progress"></param>
    /// <param name="fileName"></param>
    public static async Task<Dictionary<string, object>> RemoveCdpInstanceFromCacheAsync(Guid projectId, string fileName, IProgress<string> progress)
    {
        var response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // RemoveCDPInstanceAsync always returns true, so this reports Status success for any
            // input.
            bool results = await RemoveCDPInstanceAsync(projectId, fileName, progress).ConfigureAwait(false);
            if (results)
                response.Add("Status", "success");
            else
                response.Add("ErrorMsg", "Unable to remove instance");
        }
        catch (Exception ex)
        {
            response.Add("ErrorMsg", ex.Message);
        }
        return response;
    }

    #endregion Cdp Related

}
