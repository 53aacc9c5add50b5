/*
 * Wraps a single WDObj engine instance so callers can load a decision model and then run it, set
 * its inputs and read its result tables. A model can come from a file path, an XmlDocument or a
 * stream, and each constructor records in IsModelLoaded whether the engine reported a loaded model
 * at that moment. Errors are not thrown but left in the engine's shared error object, which the
 * Error property exposes directly, so callers check Error.ErrorNumber after a call. The Retrieve
 * methods refuse to call the engine unless a model was loaded at construction, and write the
 * engine's model-not-loaded error into that shared object instead. ConvertParametersToMappingTable
 * turns the caller-supplied EMDS parameter list into a thirteen-column mapping table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Xml;
using WDObjNet;

// ReSharper disable once CheckNamespace
namespace CDPNet
{
    public class WdObjectLibrary
    {
        /// <summary>
        /// Built by ConvertParametersToMappingTable and replaced by an empty table in
        /// UpdateEmdsParameters; nothing in this class reads it back.
        /// </summary>
        private DataTable _dtMappingTable;

        /// <summary>
        /// Kept from the constructors that take a list; it is not handed to the engine, whose
        /// Parameters list each constructor sets to a new empty list instead.
        /// </summary>
        public List<EMDSParameter_CDP> EmdsParameters;

        public string HierarchyName => Engine.HierarchyName;

        public string HierarchyNote => Engine.HierarchyNote;

        /// <summary>
        /// Get-only, so it is fixed once construction ends: a later load or unload inside Engine
        /// does not change it, and every Retrieve method keys off this stored value.
        /// </summary>
        public bool IsModelLoaded { get; }
        
        public string GetWdObjVersion()
        {
            return Engine.App.AppName + " " + Engine.App.Version;
        }
        /// <summary>
        /// Field initializers run before any constructor body, so Engine already exists when the
        /// constructors call UnLoadModel or LoadModel on it.
        /// </summary>
        public WDObj Engine = new WDObj();

        /// <summary>
        /// Loads no model, so IsModelLoaded stays false for the object's lifetime; for example,
        /// RetrieveResults on such an instance returns an empty table and sets the model-not-loaded
        /// error.
        /// </summary>
        public WdObjectLibrary(List<EMDSParameter_CDP> emdsParameters)
        {
            EmdsParameters = emdsParameters;
            Engine.Parameters = new List<EMDSParameter_CDP>();
            // The Error setter only rejects null and keeps nothing, so this assignment has no
            // effect beyond that check; Error always reads Engine.error.
            Error = Engine.error;
            IsModelLoaded = false;
        }

        #region Constructor functions

        public WdObjectLibrary(string fileName)
        {
            IsModelLoaded = false;
            Engine.Parameters = new List<EMDSParameter_CDP>();
            // Any previous model is unloaded first; if that reports a non-zero error number,
            // LoadModel is skipped and the error stays in Engine.error.
            Engine.UnLoadModel();
            if (Engine.error.ErrorNumber != 0) Error = Engine.error;
            else
            {
                Engine.LoadModel(fileName);
                if (Engine.error.ErrorNumber != 0) Error = Engine.error;
            }
            // Reads the engine's own flag, so a load that failed without raising an error number
            // still leaves IsModelLoaded false.
            IsModelLoaded = Engine.IsModelLoaded;
        }

        public WdObjectLibrary(XmlDocument model, string modelName)
        {
            IsModelLoaded = false;
            Engine.Parameters = new List<EMDSParameter_CDP>();
            Engine.UnLoadModel();
            if (Engine.error.ErrorNumber != 0) Error = Engine.error;
            else
            {
                // Same unload-then-load sequence as the file constructor, but the model comes from
                // an already parsed XmlDocument named by modelName.
                Engine.LoadModel(model, modelName);
                if (Engine.error.ErrorNumber != 0) Error = Engine.error;
            }
            IsModelLoaded = Engine.IsModelLoaded;
        }
        public WdObjectLibrary(string fileName, List<EMDSParameter_CDP> emdsParameters)
        {
            EmdsParameters = emdsParameters;
            IsModelLoaded = false;
            Engine.Parameters = new List<EMDSParameter_CDP>();
            Engine.UnLoadModel();
            if (Engine.error.ErrorNumber != 0) Error = Engine.error;
            else
            {
                Engine.LoadModel(fileName);
                if (Engine.error.ErrorNumber != 0) Error = Engine.error;
            }
            IsModelLoaded = Engine.IsModelLoaded;
        }

        /// <summary>
        /// Reading returns the engine's live error object, so the Retrieve and Execute methods
        /// below that write Error.ErrorNumber and Error.ErrorDescription are changing Engine.error
        /// itself.
        /// </summary>
        public EMDSErrorInfo Error
        {
            get => Engine.error;
            set
            {
                if (value == null) throw new ArgumentNullException("value");
            }
        }

        /// <summary>
        /// Unlike the other loading constructors, this one does not call UnLoadModel first and does
        /// not inspect Engine.error after loading.
        /// </summary>
        public WdObjectLibrary(Stream stream, List<EMDSParameter_CDP> emdsParameters)
        {
            EmdsParameters = emdsParameters;
            Engine.Parameters = new List<EMDSParameter_CDP>();
            try
            {
                MemoryStream buffer = new MemoryStream();
                // CopyTo reads from the stream's current position to its end, and the source
                // stream is left open for the caller to dispose.
                stream.CopyTo(buffer);
                // Rewinds the copy so LoadModel reads the buffered model from its first byte
                // rather than from the end the copy left it at.
                buffer.Position = 0;
                Engine.LoadModel(string.Empty, buffer);
            }
            catch (Exception)
            {
            }
            IsModelLoaded = Engine.IsModelLoaded;
        }

        #endregion

        #region Model Parameter functions

        public List<EMDSParameter> RetrieveModelParameters()
        {
            return Engine.RetrieveModelParameters();
        }

        #endregion

        #region EMDS mapping functions

        public DataTable GetEmptyMappingTable()
        {
            return Engine.MappingTableEmpty;
        }

        /// <summary>
        /// Success needs both the engine's return value and a zero error number: if the engine
        /// returns true but leaves error number 3, this returns false.
        /// </summary>
        public bool SetModelParameters(Dictionary<string, string> parameters)
        {
            bool bSuccess = Engine.SetModelParameters(parameters);
            Debug.WriteLine(bSuccess.ToString());
            if (Engine.error.ErrorNumber == 0)
            {
                return bSuccess;
            }
            else
            {
                Error = Engine.error;
                return false;
            }
        }

        #region Set values

        public bool SetValue(string modelDataLinkName, object inputValue)
        {
            return Engine.SetValue(modelDataLinkName, inputValue);
        }

        #endregion

        #endregion

        #region WDObj calculation functions

        /// <summary>
        /// Passes the flag straight through and returns the engine's error object; the loaded check
        /// used by the Retrieve methods is not applied here.
        /// </summary>
        public EMDSErrorInfo Execute(bool useExternalDataTable = false)
        {
            return Engine.Execute(useExternalDataTable);
        }

        #region ConvertModelParametersIntoMappingTable function

        /// <summary>
        /// Builds one row per entry in EmdsParameters, so it throws NullReferenceException when the
        /// object was built without a list; rows are filled by column position, so the column order
        /// below must match the row[n] indexes.
        /// </summary>
        public void ConvertParametersToMappingTable(string primaryKey)
        {
            _dtMappingTable = new DataTable();
            // The first column takes its name from the caller's primaryKey and is filled from
            // modelTopicID, so with primaryKey "ID" each row's "ID" holds that parameter's topic
            // id.
            _dtMappingTable.Columns.Add(new DataColumn(primaryKey, Type.GetType("System.Int32")));
            _dtMappingTable.Columns.Add(new DataColumn("SourceTableName", Type.GetType("System.String")));
            _dtMappingTable.Columns.Add(new DataColumn("ModelFieldName", Type.GetType("System.String")));
            _dtMappingTable.Columns.Add(new DataColumn("ModelFieldID", Type.GetType("System.Int32")));
            _dtMappingTable.Columns.Add(new DataColumn("Misc", Type.GetType("System.String")));
            _dtMappingTable.Columns.Add(new DataColumn("IsNetWeaverAlias", Type.GetType("System.Boolean")));
            _dtMappingTable.Columns.Add(new DataColumn("IsKeyField", Type.GetType("System.Boolean")));
            _dtMappingTable.Columns.Add(new DataColumn("IsDisplayField", Type.GetType("System.Boolean")));
            _dtMappingTable.Columns.Add(new DataColumn("DefaultValue", Type.GetType("System.String")));
            _dtMappingTable.Columns.Add(new DataColumn("DatabaseTypes", Type.GetType("System.Int32")));
            _dtMappingTable.Columns.Add(new DataColumn("DataSourcesFieldNames", Type.GetType("System.String")));
            _dtMappingTable.Columns.Add(new DataColumn("DataRequirements", Type.GetType("System.String")));
            _dtMappingTable.Columns.Add(new DataColumn("WorkflowTaskID", Type.GetType("System.Int32")));

            foreach (var param in EmdsParameters)
            {
                DataRow row = _dtMappingTable.NewRow();
                row[0] = param.modelTopicID;
                row[1] = param.ColumnName;
                row[2] = param.modelTopicName;
                row[3] = param.HBlockID;
                // Misc, IsNetWeaverAlias, DefaultValue and DataRequirements get fixed values,
                // while ColumnName fills both SourceTableName and DataSourcesFieldNames.
                row[4] = string.Empty;
                row[5] = false;
                row[6] = param.IsKeyField;
                row[7] = param.IsDisplayField;
                row[8] = string.Empty;
                // DatabaseTypes is set to the same constant 1 for every row.
                row[9] = 1;
                row[10] = param.ColumnName;
                row[11] = string.Empty;
                row[12] = param.WorkflowTaskID;
                _dtMappingTable.Rows.Add(row);
            }
        }

        #endregion

        #region UpdateParameters function

        public bool UpdateEmdsParameters(List<EMDSParameter_CDP> emdsparams)
        {
            // Replaces any mapping table built earlier with an empty one before the engine update
            // is tried, whatever its outcome.
            _dtMappingTable = new DataTable();
            //Update Emds Parameters
            try
            {
                Engine.UpdateEMDSParameters(emdsparams);
                // Two failure routes both give false: an error number set by the engine is
                // reported to Debug output, while a thrown exception is written to the console.
                if (Engine.error.ErrorNumber != 0)
                {
                    Error = Engine.error;
                    Debug.WriteLine("An handled error occurred updating parameters: " + Engine.error.ErrorDescription);
                    return false;
                }
            }
            catch (Exception e)
            {
                Console.Write("An unhandled Error updating parameters: " + e.Message);
                return false;
            }
            return true;
        }

        #endregion

        #region ExecuteAgainstDataTable functions

        /// <summary>
        /// When no model was loaded this returns null, whereas the Retrieve methods below return an
        /// empty table in that case; callers need a null check here.
        /// </summary>
        public DataTable ExecuteAgainstDataTable(DataTable emdsDataTable)
        {
            if (IsModelLoaded)
                return Engine.ExecuteAgainstDataTable(emdsDataTable);

            //No model loaded
            Error.ErrorNumber = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorNumber;
            Error.ErrorDescription = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorDescription;
            return null;
        }

        /// <summary>
        /// Same as the overload above, but passes an explicit mapping table to the engine instead
        /// of letting it use its own.
        /// </summary>
        public DataTable ExecuteAgainstDataTable(DataTable emdsDataTable, DataTable mappingTable)
        {
            if (IsModelLoaded)
                return Engine.ExecuteAgainstDataTable(emdsDataTable, mappingTable);

            Error.ErrorNumber = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorNumber;
            Error.ErrorDescription = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorDescription;
            return null;
        }

        public DataTable RetrieveResults()
        {
            // Starts as an empty, column-less table, which is what callers get back when no model
            // is loaded.
            DataTable dtResults = new DataTable();
            if (IsModelLoaded)
            {
                dtResults = Engine.RetrieveResults();
                // The engine's result is returned even when null; the only reaction here is a
                // Debug message carrying Engine.error's description.
                if (dtResults == null)
                    Debug.WriteLine("An error occurred retrieving Results from hierarchy : " + Engine.error.ErrorDescription);
            }
            else
            {
                Error.ErrorNumber = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorNumber;
                Error.ErrorDescription = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorDescription;
            }
            return dtResults;
        }

        public DataTable RetrieveContributions(ref int targetBlock, ref int targetLevel)
        {
            DataTable dtContributions = new DataTable();
            if (IsModelLoaded)
            {
                // The target block and level are passed by reference straight to the engine, so
                // any values it writes into them reach the caller.
                dtContributions = Engine.RetrieveContributions(ref targetBlock, ref targetLevel);
                if (dtContributions == null)
                    Debug.WriteLine("An error occurred retrieving Results from hierarchy : " + Engine.error.ErrorDescription);
            }
            else
            {
                Error.ErrorNumber = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorNumber;
                Error.ErrorDescription = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorDescription;
            }
            return dtContributions;
        }

        public DataTable RetrieveTradeOffs(ref int refBlockId)
        {
            DataTable dtTradeoffs = new DataTable();
            if (IsModelLoaded)
            {
                dtTradeoffs = Engine.RetrieveTradeOffs(ref refBlockId);
                // Unlike the null checks in RetrieveResults and the other list methods, this one
                // detects failure by a non-zero error number and returns whatever table the engine
                // produced.
                if (Engine.error.ErrorNumber != 0)
                {
                    Error = Engine.error;
                    Debug.WriteLine("An error occurred retrieving Tradeoffs of lowest criteria : " + Engine.error.ErrorDescription);
                }
            }
            else
            {
                Error.ErrorNumber = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorNumber;
                Error.ErrorDescription = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorDescription;
            }
            return dtTradeoffs;
        }

        public DataTable RetrieveSensitivity(int focusAltRank)
        {
            DataTable dtSensitivity = new DataTable();
            if (IsModelLoaded)
            {
                // Failure is again detected through the error number, and focusAltRank is passed
                // to the engine unchanged without any range check here.
                dtSensitivity = Engine.RetrieveSensitivity(focusAltRank);
                if (Engine.error.ErrorNumber != 0)
                {
                    Error = Engine.error;
                    Debug.WriteLine("An error occurred retrieving Sensitivity by Weights results : " + Engine.error.ErrorDescription);
                }
            }
            else
            {
                Error.ErrorNumber = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorNumber;
                Error.ErrorDescription = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorDescription;
            }
            return dtSensitivity;
        }
        
        public DataTable RetrieveLevels()
        {
            DataTable dtLevels = new DataTable();

            if (IsModelLoaded)
            {
                // A null from the engine is returned to the caller as null, so callers must handle
                // an empty table when no model is loaded and null when the engine fails.
                dtLevels = Engine.RetrieveLevels();

                if (dtLevels == null)
                    Debug.WriteLine("An error occurred : " + Engine.error.ErrorDescription);
            }
            else
            {
                Error.ErrorNumber = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorNumber;
                Error.ErrorDescription = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorDescription;
            }
            return dtLevels;
        }
        
        public DataTable RetrieveLowestCriteria()
        {
            DataTable dtLlCriteria = new DataTable();

            if (IsModelLoaded)
            {
                dtLlCriteria = Engine.RetrieveLowestCriteria();

                if (dtLlCriteria == null)
                    Debug.WriteLine("An error occurred retrieving lowest criteria : " + Engine.error.ErrorDescription);
            }
            else
            {
                Error.ErrorNumber = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorNumber;
                Error.ErrorDescription = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorDescription;
            }
            return dtLlCriteria;
        }
        
        /// <summary>
        /// suppressPhantoms defaults to true, and iLevelIndex is passed unchecked to the engine,
        /// which decides what an out-of-range level gives.
        /// </summary>
        public DataTable RetrieveAllCriteria(int iLevelIndex, bool suppressPhantoms = true)
        {
            DataTable dtAllCriteria = new DataTable();

            if (IsModelLoaded)
            {
                dtAllCriteria = Engine.RetrieveAllCriteria(iLevelIndex, suppressPhantoms);

                if (dtAllCriteria == null)
                    Debug.WriteLine("An error occurred retrieving all criteria : " + Engine.error.ErrorDescription);
            }
            else
            {
                Error.ErrorNumber = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorNumber;
                Error.ErrorDescription = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorDescription;
            }
            return dtAllCriteria;
        }
        
        public DataTable RetrieveLlCriteria()
        {
            DataTable dtLlCriteria = new DataTable();

            if (IsModelLoaded)
            {
                // Calls the engine's RetrieveLLCriteria, a separate engine method from the
                // RetrieveLowestCriteria call used above.
                dtLlCriteria = Engine.RetrieveLLCriteria();

                if (dtLlCriteria == null)
                    Debug.WriteLine("An error occurred retrieving all Lowest Level criteria : " + Engine.error.ErrorDescription);
            }
            else
            {
                Error.ErrorNumber = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorNumber;
                Error.ErrorDescription = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorDescription;
            }
            return dtLlCriteria;
        }

        /// <summary>
        /// The flag defaults to false and is passed unchanged to the engine's raw-ratings query.
        /// </summary>
        public DataTable RetrieveAltRawRatings(bool showuserprimaryscaleratings = false)
        {
            DataTable dtAltRatings = new DataTable();

            if (IsModelLoaded)
            {
                dtAltRatings = Engine.RetrieveAltRawRatings(showuserprimaryscaleratings);

                if (dtAltRatings == null)
                    Debug.WriteLine("An error occurred retrieving raw ratings from all internal alternatives : " + Engine.error.ErrorDescription);
            }
            else
            {
                Error.ErrorNumber = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorNumber;
                Error.ErrorDescription = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorDescription;
            }
            return dtAltRatings;
        }
        
        public DataTable RetrieveAlternatives()
        {
            DataTable dtAlts = new DataTable();

            if (IsModelLoaded)
            {
                dtAlts = Engine.RetrieveAlternatives();

                if (dtAlts == null)
                    Debug.WriteLine("An error occurred retrieving Alternatives from hierarchy : " + Engine.error.ErrorDescription);
            }
            else
            {
                Error.ErrorNumber = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorNumber;
                Error.ErrorDescription = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorDescription;
            }
            return dtAlts;
        }
        
        /// <summary>
        /// Follows the same pattern as the other list methods: engine table or null when loaded,
        /// empty table plus the model-not-loaded error otherwise.
        /// </summary>
        public DataTable RetrieveWeights()
        {
            DataTable dtWeights = new DataTable();
            if (IsModelLoaded)
            {
                dtWeights = Engine.RetrieveWeights();

                if (dtWeights == null)
                    Debug.WriteLine("An error occurred retrieving weights from hierarchy : " + Engine.error.ErrorDescription);
            }
            else
            {
                Error.ErrorNumber = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorNumber;
                Error.ErrorDescription = Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorDescription;
            }
            return dtWeights;
        }
        #endregion

        #endregion
    }
}
