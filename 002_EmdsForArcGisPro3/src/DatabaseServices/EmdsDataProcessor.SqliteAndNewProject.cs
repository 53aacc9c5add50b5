/*
 * Runs raw SQL against SQLite database files and reads and writes project metadata (projects,
 * assessments and workflow tasks) through an Entity Framework context. Each SQL helper builds its
 * connection string by putting the database name in place of the %INFORMATION% token in
 * ProtoConnectionString, turns on extension loading and tries to load mod_spatialite; a failed
 * load is only written to debug output. The metadata methods share the Context and EMDSProject
 * fields: CheckContext(projectId, false) is called first so that EMDSProject holds the requested
 * project, and afterwards the connection is closed and Context is set to null, so the next call
 * builds it again. Progress text is sent through UpdateInformation as "message --- percent", and
 * only when a progress object is passed.
 */
using System;
using ArcGIS.Core.Data;
using Microsoft.Data.Sqlite;
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Linq;
using Serilog;
using System.Threading.Tasks;
using System.Collections.Generic;
using static EmdsForArcGisPro3.DatabaseServices.SqliteSupportServices;

namespace EmdsForArcGisPro3.DatabaseServices
{
  public partial class EmdsDataProcessor
  {
    /// <summary>
    /// Runs one scalar query and returns its result as text, or "-1" when the command fails, for
    /// example on bad SQL.
    /// </summary>
    private async Task<string> ExecuteScalarQueryAgainstSqliteAsync(string DatabaseName, string SqlCommandString)
    {
      string connString = ProtoConnectionString.Replace("%INFORMATION%", DatabaseName);
      SqliteConnection conn = new(connString);
      conn.Open();
      // Extension loading must be on before LoadExtension is called; if spatialite is missing, the
      // query still runs, but spatial SQL functions will fail.
      conn.EnableExtensions(true);
      try
      {
        conn.LoadExtension("mod_spatialite");
      }
      catch (Exception ex)
      {
        System.Diagnostics.Debug.WriteLine(ex.Message);
      }

      SqliteCommand cmd = new();
      cmd.Connection = conn;

      // Stays "-1" unless the scalar call and its conversion both succeed.
      string returnstring = "-1";

      try
      {
        SqliteCommand command = new(SqlCommandString, conn);
        object results = await command.ExecuteScalarAsync().ConfigureAwait(false);
        // A string result passes through unchanged; any other result goes through Convert.ToInt64.
        if (results != null && results.GetType().FullName == typeof(string).FullName)
        {
          string intermed = Convert.ToString(results, CultureInfo.InvariantCulture);
          returnstring = Convert.ToString(intermed, CultureInfo.CurrentCulture);
        }
        else
        {
          // A null result (no rows) converts to 0 and so returns "0". A floating value such as 3.7
          // is rounded and returns "4". A non-numeric blob throws and leaves "-1".
          long intermed = Convert.ToInt64(results, CultureInfo.InvariantCulture);
          returnstring = Convert.ToString(intermed, CultureInfo.CurrentCulture);
        }
        command.Dispose();
      }
      catch (Exception ex)
      {
        System.Diagnostics.Debug.WriteLine(ex.Message);
        AppendToErrorLog("EMDSDataProcessor- Error in ExecteScalarQueryAgainstSqliteAsync: " + ex.Message);
      }
      // The connection is closed and disposed by hand because it is not declared with using; two
      // full garbage collections follow.
      conn.Close();
      conn.Dispose();
      GC.Collect();
      GC.Collect();
      try
      {
        // Also closes and drops any open metadata context, so the next metadata call must recreate
        // it through CheckContext.
        if (Context != null)
        {
          Context.Database.CloseConnection();
          Context = null;
        }
      }
      catch (Exception)
      {

      }
      return returnstring;
    }

    /// <summary>
    /// Runs SQL inside a transaction and returns the first column of the first row as a string. The
    /// result is empty when nothing comes back, the value is null, or any step fails.
    /// </summary>
    public async Task<string> ExecuteSqlAgainstSqliteScalarAsync(string DatabaseName, string SqlCommandString, IProgress<string> progress)
    {
      string connString = ProtoConnectionString.Replace("%INFORMATION%", DatabaseName);
      using SqliteConnection conn = new(connString);
      string myValue = string.Empty;

      try
      {
        // The progress object is only checked for null; the message itself goes out through
        // UpdateInformation.
        if (progress != null) UpdateInformation("Connecting to table --- 10");

        conn.Open();
        conn.EnableExtensions(true);
        try
        {
          conn.LoadExtension("mod_spatialite");
        }
        catch (Exception ex)
        {
          Debug.WriteLine(ex.Message);
        }

        var cmd = conn.CreateCommand();
        SqliteTransaction trans = null;

        try
        {
          trans = conn.BeginTransaction(IsolationLevel.ReadCommitted);
          try
          {
            if (progress != null) UpdateInformation("Executing sql command --- 30");
            cmd = new SqliteCommand(SqlCommandString, conn, trans);
            // Disposes the command when this try block ends, without returning to the captured
            // context.
            await using var ignored = cmd.ConfigureAwait(false);
            try
            {
              if(!DebugDump) AppendToLog("Server side: About to execute scalar");
              // Convert.ToString turns a null scalar into an empty string, so "no row" and
              // "failure" look the same to the caller.
              myValue = Convert.ToString(await cmd.ExecuteScalarAsync().ConfigureAwait(false));
              if (progress != null) UpdateInformation("Successful --- 80");
              if (!DebugDump) AppendToLog("Server side: execute scalar worked");
            }
            catch (Exception ex)
            {
              // An execution error is logged here and not rethrown, so the commit below still runs
              // on the empty transaction.
              AppendToErrorLog("Server side: error in execute scalar : " + ex.Message);
            }

            trans.Commit();
            trans.Dispose();
          }
          catch (Exception ex)
          {
            Debug.WriteLine("Error in committing transaction in ExecuteSqlAgainstSqlite at " +
            DateTime.Now.ToString(CultureInfo.CurrentCulture) + " because " + ex.Message);
          }
        }
        catch (Exception ex)
        {
          // Reached only when BeginTransaction or something outside the inner try throws; the
          // rollback is tried only if a transaction was created.
          if (trans != null)
          {
            try
            {
              trans.Rollback();
              trans.Dispose();
            }
            catch (Exception ex2)
            {
              Debug.WriteLine("Error in rolling back a transaction in ExecuteSqlAgainstSqlite at " +
              DateTime.Now.ToString(CultureInfo.CurrentCulture) + " because " + ex2.Message);
            }
            if (progress != null) UpdateInformation("Error Occurred --- 90");
            Debug.WriteLine(ex.Message);
          }
        }
      }
      catch (Exception ex)
      {
        Debug.WriteLine("Error in opening a connection in ExecuteSqlAgainstSqliteScalar at " +
        DateTime.Now.ToString(CultureInfo.CurrentCulture) + " because " + ex.Message);
      }

      if (progress != null) UpdateInformation("Done --- 100");

      // The connection is disposed on return by the using declaration.
      return myValue;
    }
    /// <summary>
    /// Returns the non-empty first column entries in the results of the Sql, stored as a dictionary keyed by uniqueId__ and an incremented number
    /// </summary>
    private async Task<Dictionary<string, object>> RetrieveUniqueColumnValues(string DatabaseName, string SqlCommandString, IProgress<string> progress)
    {
      // Reads every row of the query and keeps the first column as text. Keys are numbered from
      // the count of entries kept so far, so they stay sequential even when rows are skipped.
      string connString = ProtoConnectionString.Replace("%INFORMATION%", DatabaseName);
      using SqliteConnection conn = new(connString);

      Dictionary<string, object> results = new Dictionary<string, object>();

      if (progress != null) UpdateInformation("Opening connection --- 10");

      try
      {
        
        conn.Open();
        conn.EnableExtensions(true);

        try
        {
          conn.LoadExtension("mod_spatialite");
        }
        catch (Exception ex)
        {
          Debug.WriteLine(ex.Message);
        }

        var cmd = conn.CreateCommand();
        SqliteTransaction trans = null;

        try
        {
          trans = conn.BeginTransaction(IsolationLevel.ReadCommitted);
          try
          {
            if (progress != null) UpdateInformation("Executing Sql Call --- 30");

            cmd = new SqliteCommand(SqlCommandString, conn, trans);
            await using var ignored = cmd.ConfigureAwait(false);
            try
            {
              // DataTable.Load reads the whole result set into memory before the loop, so the
              // reader is used up by this point.
              SqliteDataReader dr = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
              DataTable dtInfo = new DataTable();
              dtInfo.Load(dr);
              foreach (DataRow drItem in dtInfo.Rows)
              {
                // Rows whose first column is null or empty are skipped. For example, rows "a",
                // null, "b" give uniqueId__0 = "a" and uniqueId__1 = "b". Repeated values are kept
                // as separate entries.
                if(!String.IsNullOrEmpty(Convert.ToString(drItem[0]))) results.Add("uniqueId__" + Convert.ToString(results.Count),Convert.ToString(drItem[0]) );
              }
            }
            catch (Exception ex)
            {
              // On a read error, the transaction is rolled back, the connection is closed, and the
              // method returns early. It returns whatever entries were gathered before the error.
              trans.Rollback();
              trans.Dispose();
              conn.Close();

              Debug.WriteLine("Error in executing sql in ExecuteSqlAgainstSqlite at " +
                  DateTime.Now.ToString(CultureInfo.CurrentCulture) + " because " + ex.Message);

              AppendToErrorLog("Error in executing sql in ExecuteSqlAgainstSqlite because " + ex.Message);

              return results;
            }
            
            // The query only reads data, so committing just ends the transaction.
            trans.Commit();
            trans.Dispose();
            if (progress != null) UpdateInformation("Executed sql against sqlite --- 80");
          }
          catch (Exception ex)
          {
            Debug.WriteLine("Error in committing transaction in ExecuteSqlAgainstSqlite at " +
                DateTime.Now.ToString(CultureInfo.CurrentCulture) + " because " + ex.Message);

            AppendToErrorLog("Error in committing transaction in ExecuteSqlAgainstSqlite because " + ex.Message);
          }
        }
        catch (Exception ex)
        {
          if (trans != null)
          {
            try
            {
              trans.Rollback();
              trans.Dispose();
            }
            catch (Exception ex2)
            {
              Debug.WriteLine("Error in rolling back a transaction in ExecuteSqlAgainstSqlite at " +
                  DateTime.Now.ToString(CultureInfo.CurrentCulture) + " because " + ex2.Message);

              AppendToErrorLog("Error in rolling back a transaction in ExecuteSqlAgainstSqlite because " + ex2.Message);
            }
          }

          if (progress != null) UpdateInformation("Execute Sql Against Sqlite failed --- 80");
          Debug.WriteLine(ex.Message);
        }
      }
      catch (Exception ex)
      {
        Debug.WriteLine("Error in opening a connection in ExecuteSqlAgainstSqlite at " +
           DateTime.Now.ToString(CultureInfo.CurrentCulture) + " because " + ex.Message);
      }

      if (progress != null) UpdateInformation("Done --- 100");

      return results;
    }

    /// <summary>
    /// Runs a non-query SQL statement inside a transaction. It returns false when opening the
    /// connection, executing the statement or committing fails.
    /// </summary>
    public async Task<bool> ExecuteSqlAgainstSqliteAsync(string DatabaseName, string SqlCommandString, IProgress<string> progress)
    {
      string connString = ProtoConnectionString.Replace("%INFORMATION%", DatabaseName);
      using SqliteConnection conn = new(connString);

      if (progress != null) UpdateInformation("Opening connection --- 10");

      try
      {
        conn.Open();
        conn.EnableExtensions(true);

        try
        {
          conn.LoadExtension("mod_spatialite");
        }
        catch (Exception ex)
        {
          Debug.WriteLine(ex.Message);
        }
        var cmd = conn.CreateCommand();
        SqliteTransaction trans = null;

        try
        {
          trans = conn.BeginTransaction(IsolationLevel.ReadCommitted);
          try
          {
            if (progress != null) UpdateInformation("Executing Sql Call --- 30");

            cmd = new SqliteCommand(SqlCommandString, conn, trans);
            await using var ignored = cmd.ConfigureAwait(false);
            try
            {
              // The affected-row count is ignored; only whether the statement threw decides the
              // result.
              await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
              // Rolls back so a half-applied statement does not persist, then closes the
              // connection before returning false.
              trans.Rollback();
              trans.Dispose();
              conn.Close();

              Debug.WriteLine("Error in executing sql in ExecuteSqlAgainstSqlite at " +
                  DateTime.Now.ToString(CultureInfo.CurrentCulture) + " because " + ex.Message);

              AppendToErrorLog("Error in executing sql in ExecuteSqlAgainstSqlite because " + ex.Message);

              return false;
            }
            
            trans.Commit();
            trans.Dispose();
            if (progress != null) UpdateInformation("Executed sql against sqlite --- 80");
          }
          catch (Exception ex)
          {
            Debug.WriteLine("Error in committing transaction in ExecuteSqlAgainstSqlite at " +
                DateTime.Now.ToString(CultureInfo.CurrentCulture) + " because " + ex.Message);

            AppendToErrorLog("Error in committing transaction in ExecuteSqlAgainstSqlite at because " + ex.Message);
            // A commit failure also returns false, even though the statement itself ran.
            return false;
          }
        }
        catch (Exception ex)
        {
          if (trans != null)
          {
            try
            {
              trans.Rollback();
              trans.Dispose();
            }
            catch (Exception ex2)
            {
              Debug.WriteLine("Error in rolling back a transaction in ExecuteSqlAgainstSqlite at " +
                  DateTime.Now.ToString(CultureInfo.CurrentCulture) + " because " + ex2.Message);

              AppendToErrorLog("Error in rolling back a transaction in ExecuteSqlAgainstSqlite because " + ex2.Message);
            }
          }

          if (progress != null) UpdateInformation("Execute Sql Against Sqlite failed --- 80");
          Debug.WriteLine(ex.Message);
        }
      }
      catch (Exception ex)
      {
        Debug.WriteLine("Error in opening a connection in ExecuteSqlAgainstSqlite at " +
           DateTime.Now.ToString(CultureInfo.CurrentCulture) + " because " + ex.Message);
        // Opening the connection can fail, for example when the file path in the connection string
        // is not valid; this also returns false.
        return false;
      }

      if (progress != null) UpdateInformation("Done --- 100");

      // Reached when no handler above returned early.
      bool success = true;
      return success;
    }

    /// <summary>
    /// Looks up an assessment (spatial reference) by name in the loaded project and reports whether
    /// it has a raster overlay. For the matching analysis (provenance) and parent task, it also
    /// returns that task's input and output field aliases as delimited strings.
    /// </summary>
    public Task<System.Collections.Generic.Dictionary<string, object>> IsAssessmentARasterAsync(Guid projectId, string assessmentName, string databaseName, string overlayName, Guid analysisId, Guid parentTask, IProgress<string> progress)
    {
      if (progress != null) UpdateInformation("Getting project info --- 10");
      // Loads EMDSProject for projectId, which the loops below read from.
      CheckContext(projectId, false);

      bool isRaster = false;
      string rasterFileName = string.Empty;
      int spatialReferenceIndex = 0;
      int provenanceIndex = 0;

      string inputAliasString = string.Empty;
      string outputAliasString = string.Empty;

      // Keys are compared case-insensitively, so callers may read "israster" or "IsRaster".
      Dictionary<string, object> returnObject = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

      if (progress != null) UpdateInformation("Locating assessment --- 60");
      
      // The names are compared after lowercasing and trimming both sides, so "  Basin " matches
      // "basin".
      foreach (SpatialReference spatialReference in EMDSProject.SpatialReferences)
      {
        if (spatialReference.SpatialReferenceName.ToLower().Trim() == assessmentName.ToLower().Trim())
        {
          // A raster assessment is one with a non-empty RasterOverlayFileName; the search stops at
          // the first match that has one.
          if (!string.IsNullOrEmpty(spatialReference.RasterOverlayFileName))
          {
            isRaster = true;
            rasterFileName = spatialReference.RasterOverlayFileName;
            // spatialReferenceIndex counts the loop passes, so this indexes the same spatial
            // reference that matched.
            foreach (Provenance provenance in EMDSProject.SpatialReferences[spatialReferenceIndex].Provenances)
            {
              if (provenance.Id == analysisId)
              {
                foreach (TaskDetails taskDetail in provenance.TaskDetails)
                {
                  if (taskDetail.Id == parentTask)
                  {
                    // Each alias is written as model field, "-----", source field, then "*****".
                    // For example, aliases A→x and B→y give "A-----x*****B-----y*****".
                    foreach(Alias alias in taskDetail.Aliases) inputAliasString = inputAliasString + alias.ModelFieldName + "-----" + alias.DataSourceFieldName + "*****";
                    foreach (OutputAlias alias in taskDetail.OutputAliases) outputAliasString = outputAliasString + alias.ModelFieldName + "-----" + alias.DataSourceFieldNames + "*****";

                    // Alias keys are added only when the matching provenance and task exist and
                    // have aliases, so callers must check that the key is there.
                    if(!string.IsNullOrEmpty(inputAliasString)) returnObject.Add("inputAliasString", inputAliasString);
                    if (!string.IsNullOrEmpty(outputAliasString)) returnObject.Add("outputAliasString", outputAliasString);
                    break;
                  }
                }
                break;
              }
              provenanceIndex++;
            }
            break;
          }
          assessmentName = assessmentName + 1;
        }
        spatialReferenceIndex++;
      }

      if (progress != null) UpdateInformation("Done --- 100");
      // IsRaster is stored as the text "True" or "False".
      returnObject.Add("IsRaster", Convert.ToString(isRaster, CultureInfo.CurrentCulture));
      if (!string.IsNullOrEmpty(rasterFileName)) returnObject.Add("rasterFileName", rasterFileName);
      // The dictionary is built here with no Status key, so "success" is added whether or not a
      // match was found.
      if (returnObject == null || !returnObject.ContainsKey("Status")) returnObject.Add("Status", "success");
      try
      {
        // Closes and drops the context, so the next metadata call reloads it.
        Context.Database.CloseConnection();
        Context = null;
      }
      catch (Exception)
      {

      }
      return System.Threading.Tasks.Task.FromResult(returnObject);
    }

    /// <summary>
    /// Adds a new assessment (spatial reference) to the current project and returns its new id and
    /// name, or an ErrorMsg entry.
    /// </summary>
    public Task<Dictionary<string, object>> SaveNewAssessment(Guid projectId, string spatialReferenceName, string creationUserName, DateTime creationDate, string modificationUserName, DateTime modificationDate, string overLayerName, 
      string layers, string originalSourceTablesNames, string originalSourceTablesDbConnectionStrings, string originalSourceTablesDbTypes, 
      string originalRasterSourceFileNames, string originalRasterSourceTableNames, string rasterOverlayName, 
      string comments, string misc)
    {
      // Sets EMDSProject to the project with projectId, which the new record links to through
      // Project and ProjectId.
      CheckContext(projectId, false);
      AppendToLog("Server Side: got context");
      // Each new assessment gets a fresh Guid and starts as version 1, current and not deleted;
      // the project id is taken from EMDSProject, not from the projectId argument.
      SpatialReference spatialReference = new SpatialReference
      {
        Id = Guid.NewGuid(),
        Comments = comments,
        SpatialReferenceName = spatialReferenceName,
        CreationDateTime = creationDate,
        ModificationDate = modificationDate,
        CreationUserNames = creationUserName,
        ModificationUserName = modificationUserName,
        Layers = layers,
        Misc = misc,
        OriginalSourceTablesDBConnectionStrings = originalSourceTablesDbConnectionStrings,
        OriginalSourceTablesDBTypes = originalSourceTablesDbTypes,
        OriginalSourceTablesNames = originalSourceTablesNames,
        OriginalSourceRasterFileNames = originalRasterSourceFileNames,
        OriginalSourceRasterTableNames = originalRasterSourceTableNames,
        RasterOverlayFileName = rasterOverlayName,
        OverlayLayerName = overLayerName,
        VersionID = 1,
        IsDeleted = false,
        IsCurrent = true,
        Project = EMDSProject,
        ProjectId = EMDSProject.Id
      };

      string saveError = null;
      try
      {
        // The insert and the reload both run inside the try block, so a failed reload is reported
        // through ErrorMsg in the same way as a failed insert.
        Context.SpatialReferences.Add(spatialReference);
        Context.SaveChanges();
        // Reloads the project so EMDSProject.SpatialReferences includes the new record.
        RetrieveProject(EMDSProject.Id);
      }
      catch (Exception e)
      {
        AppendToErrorLog("Server Side: error in saving: " + e.Message);
        saveError = e.Message;
      }

      Dictionary<string, object> returnInformation = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      try
      {
        // The result holds either an ErrorMsg entry or both SpatialReferenceID and AssessmentName,
        // never a mix.
        if (saveError != null)
          returnInformation.Add("ErrorMsg", saveError);
        else
        {
          returnInformation.Add("SpatialReferenceID", Convert.ToString(spatialReference.Id));
          returnInformation.Add("AssessmentName", spatialReference.SpatialReferenceName);
        }
        try
        {
          Context.Database.CloseConnection();
          Context = null;
        }
        catch (Exception)
        {

        }
      }
      catch (Exception e)
      {
        Debug.WriteLine(e.Message);
      }

      return System.Threading.Tasks.Task.FromResult(returnInformation);
    }
    /// <summary>
    /// Creates a new project record by calling SaveNewProjectAsync and copying its entries into a
    /// case-insensitive dictionary. Several file and database arguments are accepted but not passed
    /// on, and the raster file names are saved as empty.
    /// </summary>
    public async Task<Dictionary<string, object>> NewEmdsProject(string projectName, string creationUserName, DateTime creationDate,
        string modificationUserName, DateTime modificationDate, string workspacePaths,
        string baseLayerNames, string geoDatabaseNames, string geoDatabaseConnectionStrings,
        string geoDatabaseTypes, string sdeConnectionFileNames, string EMDSDatabaseName, string symbology, string comments, string misc, string mapDocumentName,
        string createdByEmdsVersion, string ExistingMxd, string TempSqliteDBName,
        string NewSqliteDBName, string DestinationMXD, IProgress<string> progress)
    {
      Dictionary<string, object> response = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

      try
      {
        // Blocks on .Result, which returns at once because SaveNewProjectAsync always hands back a
        // completed task.
        Dictionary<string, object> results = this.SaveNewProjectAsync(projectName, creationUserName, creationDate,
                           modificationUserName, modificationDate, workspacePaths,
                           baseLayerNames, geoDatabaseNames, geoDatabaseConnectionStrings,
                           geoDatabaseTypes, 
                           EMDSDatabaseName, string.Empty, symbology, comments, misc, 
                           mapDocumentName, createdByEmdsVersion, progress).Result;

        // Copies the save results key by key; an empty result gives an empty response.
        foreach (var info in results)
        {
          response.Add(info.Key, info.Value);
        }
      }
      catch (Exception ex)
      {
        // An exception from the save is reported under ErrorMsg and is not rethrown.
        response.Add("ErrorMsg", ex.Message);
      }

      return response;
    }
    /// <summary>
    /// Saves a new project.
    /// </summary>
    /// <returns>a dictionary of the project id and project name, or error information (string)</returns>
    public Task<Dictionary<string, object>> SaveNewProjectAsync(string ProjectName, string CreationUserName, DateTime CreationDate,
        string ModificationUserName, DateTime ModificationDate, string WorkspacePaths,
        string BaseLayerNames, string GeoDatabaseNames, string GeoDatabaseConnectionStrings,
        string GeoDatabaseTypes, string emdsDatabaseName, string emdsRasterFileNames, string Symbology, string Comments, string Misc, string MapDocumentName,
        string CreatedByEMDSVersion, IProgress<string> progress)
    {
      // Creates the metadata context if none is open, because SaveNewProject writes through it.
      if (Context == null)
      {
        Context = new EMDSDataContext();
      }

      // The new project gets a fresh Guid and starts as version 1, current and not deleted.
      Project myProject = new Project
      {
        Id = Guid.NewGuid(),
        ProjectName = ProjectName,
        CreationDateTime = CreationDate,
        CreationUserNames = CreationUserName,
        CreatedByEMDSVersion = CreatedByEMDSVersion,
        ModificationDate = ModificationDate,
        ModificationUserName = ModificationUserName,
        WorkspacePaths = WorkspacePaths,
        BaseLayerNames = BaseLayerNames,
        GeoDatabaseName = GeoDatabaseNames,
        GeoDatabaseConnectionString = GeoDatabaseConnectionStrings,
        GeoDatabaseType = GeoDatabaseTypes,
        EMDSDatabaseName = emdsDatabaseName,
        EMDSRasterFileNames = emdsRasterFileNames,
        Symbology = Symbology,
        Comments = Comments,
        Misc = Misc,
        MapDocumentName = MapDocumentName,
        VersionID = 1,
        IsDeleted = false,
        IsCurrent = true
      };
      Dictionary<string, object> returnVals = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      try
      {
        // SaveNewProject stores the record and makes it the EMDSProject, so the values below come
        // from the saved project.
        SaveNewProject(myProject);
        AppendToLog("Server: Save Success");
        returnVals.Add("ProjectID", Convert.ToString(EMDSProject.Id, CultureInfo.CurrentCulture));
        returnVals.Add("ProjectName", EMDSProject.ProjectName);

  
      }
      catch (Exception ex)
      {
        AppendToErrorLog("Server: Save failed: " + ex.Message + " with stack trace of " + ex.StackTrace);
        // After a failed save, the result gets an ErrorMsg entry only when there is an inner
        // exception; that entry joins the two messages with ";;;;". Otherwise the dictionary comes
        // back empty.
        if(ex.InnerException != null) returnVals.Add("ErrorMsg", ex.Message + ";;;;" + ex.InnerException.Message);
      }
      return System.Threading.Tasks.Task.FromResult(returnVals);
    }

    /// <summary>
    /// Wraps RetrieveAssessmentOverlayNames and returns its overlay layer name under OverlayName,
    /// or the exception text under ErrorMsg.
    /// </summary>
    public Task<Dictionary<string, object>> RetrieveAssessmentOverlayName(Guid projectId, Guid spatialReferenceId)
    {
      Dictionary<string, object> returnVals = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      try
      {
        
        string overlayName = RetrieveAssessmentOverlayNames(projectId, spatialReferenceId);

        returnVals.Add("OverlayName", overlayName);
      }
      catch (Exception ex)
      {
        returnVals.Add("ErrorMsg", ex.Message);
      }
      return System.Threading.Tasks.Task.FromResult(returnVals);
    }
    /// <summary>
    /// Returns the overlay layer name of the assessment with SpatialReferenceID in the project
    /// ProjectID, or an empty string when no assessment has that id.
    /// </summary>
    public string RetrieveAssessmentOverlayNames(Guid ProjectID, Guid SpatialReferenceID)
    {
      string overlayLayerName = String.Empty;

      // Loads the project into EMDSProject before searching its assessments.
      CheckContext(ProjectID, false);

      foreach (SpatialReference spatialReferences in EMDSProject.SpatialReferences)
      {
        if (spatialReferences.Id == SpatialReferenceID)
        {
          overlayLayerName = spatialReferences.OverlayLayerName;
          break;
        }
      }
      try
      {
        Context.Database.CloseConnection();
        Context = null;
      }
      catch (Exception)
      {

      }
      return overlayLayerName;
    }

    /// <summary>
    /// Returns a table with at most one row per matching task, holding the stored details of the
    /// task found under the given assessment and provenance ids. If no task matches, the table has
    /// columns but no rows.
    /// </summary>
    public Task<DataTable> RetrieveWorkflowTableAsync(Guid ProjectID, Guid? SpatialReferenceID, Guid? ProvenanceID, Guid? TaskID, Geodatabase databaseName, IProgress<string> progress)
    {
      DataTable dtResults = new DataTable();
      // The thirteen text columns are filled by position below, so their order here must match the
      // indexes 0 to 12.
      dtResults.Columns.Add(new DataColumn("Id", Type.GetType("System.String")));
      dtResults.Columns.Add(new DataColumn("TaskDetailName", Type.GetType("System.String")));
      dtResults.Columns.Add(new DataColumn("Comments", Type.GetType("System.String")));
      dtResults.Columns.Add(new DataColumn("TaskStepsPerformed", Type.GetType("System.String")));
      dtResults.Columns.Add(new DataColumn("ModelFileName", Type.GetType("System.String")));
      dtResults.Columns.Add(new DataColumn("EngineType", Type.GetType("System.String")));
      dtResults.Columns.Add(new DataColumn("DatabaseName", Type.GetType("System.String")));
      dtResults.Columns.Add(new DataColumn("DatabaseConnectionString", Type.GetType("System.String")));
      dtResults.Columns.Add(new DataColumn("Misc", Type.GetType("System.String")));
      dtResults.Columns.Add(new DataColumn("InputTablesName", Type.GetType("System.String")));
      dtResults.Columns.Add(new DataColumn("ResultsTablesName", Type.GetType("System.String")));
      dtResults.Columns.Add(new DataColumn("AliasResultsTableName", Type.GetType("System.String")));
      dtResults.Columns.Add(new DataColumn("ParentId", Type.GetType("System.String")));

      if (progress != null) UpdateInformation("Checking project metadata --- 20");

      // Loads the project into EMDSProject before the nested search.
      CheckContext(ProjectID, false);

      foreach (SpatialReference spatialReferences in EMDSProject.SpatialReferences)
      {
        // A null id never equals a Guid, so passing null for any of the three ids gives an empty
        // table.
        if (spatialReferences.Id == SpatialReferenceID)
        {
          foreach (Provenance provenance in spatialReferences.Provenances)
          {
            if (provenance.Id == ProvenanceID)
            {
              foreach (TaskDetails taskDetail in provenance.TaskDetails)
              {
                if (taskDetail.Id == TaskID)
                {
                  if (progress != null) UpdateInformation("Found task information --- 60");

                  // Guid values are stored as text to fit the string columns; ParentTaskID goes
                  // through ToString as well.
                  DataRow newWorkflowItem = dtResults.NewRow();
                  newWorkflowItem[0] = taskDetail.Id.ToString();
                  newWorkflowItem[1] = taskDetail.TaskDetailName;
                  newWorkflowItem[2] = taskDetail.Comments;
                  newWorkflowItem[3] = taskDetail.TaskStepsPerformed;
                  newWorkflowItem[4] = taskDetail.ModelFilename;
                  newWorkflowItem[5] = taskDetail.EngineType;
                  newWorkflowItem[6] = taskDetail.DatabaseNames;
                  newWorkflowItem[7] = taskDetail.DatabaseConnectionString;
                  newWorkflowItem[8] = taskDetail.Misc;
                  newWorkflowItem[9] = taskDetail.InputTables;
                  newWorkflowItem[10] = taskDetail.ResultsTables;
                  newWorkflowItem[11] = taskDetail.ResultsAliasTables;
                  newWorkflowItem[12] = taskDetail.ParentTaskID.ToString();
                  dtResults.Rows.Add(newWorkflowItem);

                  if (progress != null) UpdateInformation("Retrieved task information --- 80");
                }
              }
            }
          }
        }
      }
      // The context is closed after the search, so the returned table is detached from the
      // database.
      try
      {
        Context.Database.CloseConnection();
        Context = null;
      }
      catch (Exception)
      {

      }

      if (progress != null) UpdateInformation("Done --- 100");

      return System.Threading.Tasks.Task.FromResult(dtResults);
    }
  
    /// <summary>
    /// Inserts the project, makes it the current EMDSProject, then closes and drops the context.
    /// </summary>
    public void SaveNewProject(Project project)
    {
      if (Context == null)
      {
        Context = new EMDSDataContext();
      }
      // EMDSProject holds an empty Project while the save runs. If SaveChanges throws, the
      // exception reaches the caller and EMDSProject stays empty.
      EMDSProject = new Project();
      Context.Projects.Add(project);
      Context.SaveChanges();
      // From here on, EMDSProject is the same object that was saved, including its generated Id.
      EMDSProject = project;
      try
      {
        // Setting Context to null makes the next caller build a fresh context through CheckContext
        // or the null checks.
        Context.Database.CloseConnection();
        Context = null;
      }
      catch (Exception)
      {

      }
    }

    /// <summary>
    /// Replaces the current project with an empty Project; nothing is written to the database.
    /// </summary>
    public void InitNewProject()
    {
      EMDSProject = new Project();
    }

  }
}
