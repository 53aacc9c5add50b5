/*
 * Loads a hierarchical decision model from CDP XML into a set of shared collections (hierarchy,
 * levels, scales, blocks, lowest-level criteria, alternatives, notes), exposes it as DataTables
 * and runs score calculations on it. A caller first loads a model with one of the LoadModel
 * overloads, may then supply parameters through UpdateEMDSParameters or SetModelParameters, and
 * runs either Execute for the model's own alternatives or ExecuteAgainstDataTable for external
 * rows. Results are then read with RetrieveResults, RetrieveContributions, RetrieveSensitivity or
 * RetrieveTradeOffs. Outcomes are reported mainly through the error property, and most methods
 * refuse to work until IsModelLoaded is true. The UseExternalAlternatives calculation parameter
 * decides whether results come from g_XResults or g_Results.
 */
global using WDObjNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Globalization;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Xml;

namespace WDObjNet
{
    /// <summary>
    /// Holds one loaded model at a time. The g_ fields are replaced together by LoadModel and reset
    /// together by UnLoadModel, and every calculation and Retrieve method reads them, so they must
    /// describe the same model.
    /// </summary>
    public class WDObj
    {
        /// <summary>
        /// This initializer runs before the other member initializers and before the constructor
        /// body, so the error lookup is exercised as soon as an instance is created.
        /// </summary>
        private EMDSErrorInfo errorSystemKickStart = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);

        /// <summary>
        /// Set to true only after accumulated weights and model weights have both been computed.
        /// Execute recomputes them while it is false, and it is passed on to the decision score,
        /// contribution and sensitivity calculations.
        /// </summary>
        internal bool g_bIsModelReadyToCalc;
        /// <summary>
        /// During a load, the alternatives XML tag is read from the instance held here before it is
        /// replaced, so this field must never be null.
        /// </summary>
        internal ColAlternatives g_Alternatives = new ColAlternatives();
        /// <summary>
        /// Replaced as a whole by UpdateEMDSParameters and by SetModelParameters.
        /// RetrieveContributions and RetrieveTradeOffs write the targets they chose back into it,
        /// and later calls compare against those stored values.
        /// </summary>
        internal ClsCalcParameters g_CalParamaters = new ClsCalcParameters();
        internal ColHBlocks g_HBlocks = new ColHBlocks();
        internal clsHierarchy g_HRC = new clsHierarchy();
        internal colLevels g_Levels = new colLevels();
        internal colLLCriteria g_LLCriteria = new colLLCriteria();
        /// <summary>
        /// Built by UpdateEMDSParameters from the parameter list. The one-argument
        /// ExecuteAgainstDataTable depends on it; the overload that receives its own mapping table
        /// does not read it.
        /// </summary>
        internal ClsMappingTable g_MappingTable = new ClsMappingTable();
        internal colNotes g_Notes = new colNotes();
        /// <summary>
        /// Results for the alternatives stored in the model file, created at load time and filled
        /// by Execute.
        /// </summary>
        internal ColResults g_Results = new ColResults();
        internal colScales g_Scales = new colScales();
        /// <summary>
        /// Results for external alternatives. Each ExecuteAgainstDataTable call replaces it with a
        /// new collection, so it only ever reflects the most recent input table.
        /// </summary>
        internal ColResults g_XResults = new ColResults();

        /// <summary>
        /// Public and replaced by reference in UpdateEMDSParameters, so it holds whatever list the
        /// caller last passed there. RetrieveModelParameters returns its elements.
        /// </summary>
        public List<EMDSParameter_CDP> Parameters = new List<EMDSParameter_CDP>();

        /// <summary>
        /// Getter-only, so it can only be replaced inside the constructor, which does so.
        /// </summary>
        public Application App { get; } = new Application();

        /// <summary>
        /// Holds either the file path or, for the XmlDocument and stream overloads, the caller's
        /// model name. UnLoadModel resets it to empty.
        /// </summary>
        public string ModelFilename { get; private set; } = string.Empty;

        /// <summary>
        /// Leaves the instance with no model loaded, so every method that checks IsModelLoaded
        /// reports a not-loaded error until a LoadModel call succeeds.
        /// </summary>
        public WDObj()
        {
            // Replaces the instance created by the property initializer. This is allowed because a
            // getter-only auto property can be assigned in a constructor.
            App = new Application
            { AppName = "WDobjNet", CDPName = "Criterium DecisionPlus", Version = "6.0e" };
            IsModelLoaded = false;
            g_bIsModelReadyToCalc = false;
            error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            // This member is reached through the CdpErrors type name and is therefore static, so
            // creating any WDObj clears it for all instances.
            CdpErrors.ErrorSystemConstructorErrorDescription = string.Empty;
        }

        /// <summary>
        /// Status of the most recent operation. Most public methods replace it with a fresh
        /// EMDSErrorInfo at entry and overwrite it on failure, so callers should read it straight
        /// after each call.
        /// </summary>
        public EMDSErrorInfo error { get; set; }

        /// <summary>
        /// Set to true by a LoadModel overload once the model's parts have been read, and set back
        /// to false by UnLoadModel. Most public methods test it before doing any work.
        /// </summary>
        public bool IsModelLoaded { get; internal set; }

        /// <summary>
        /// Returns a fresh, empty mapping-table template each time it is read. Its columns depend
        /// on whether a model is loaded, and the returned table is a Copy, so edits to it never
        /// reach g_MappingTable.
        /// </summary>
        public DataTable MappingTableEmpty
        {
            get
            {
                ClsMappingTable mappingTable = new ClsMappingTable();

                if (IsModelLoaded)
                {
                    bool bIsDataSummaryLevel = true;
                    // Uses the blocks at level LevelCount - 2, the same level from which
                    // ExecuteAgainstDataTable builds its input columns; with LevelCount 4, for
                    // example, the blocks at level 2 are listed.
                    var lstblocksInLevel = g_HBlocks.GetList_BlocksInLevel(g_HRC, g_HRC.LevelCount - 2, bIsDataSummaryLevel, false);

                    DataTable dt = mappingTable.GetEmptyTable(lstblocksInLevel, true).Copy();

                    // The error is copied only when the template builder reports one. On success,
                    // error keeps whatever value the previous operation left there.
                    if (mappingTable.Error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                        error = mappingTable.Error;

                    return dt;
                }
                else
                {
                    List<ClsHBlock> lstblocksInLevel = new List<ClsHBlock>();
                    return mappingTable.GetEmptyTable(lstblocksInLevel, false).Copy();
                }
            }
        }

        /// <summary>
        /// Translates a broad ErrorType into the matching EMDSErrorInfo without changing the error
        /// property. Any value not listed falls through to the unknown-code entry.
        /// </summary>
        public EMDSErrorInfo errorDescribe(ErrorType et)
        {
            switch (et)
            {
                case ErrorType.eeNoError:
                    return CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
                case ErrorType.eeGeneralException:
                    return CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercUnknownError);
                case ErrorType.eeModelNotLoaded:
                    return CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1);
                default:
                    return CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercErrorCdpErrCodeUnkownS1);
            }
        }

        public string HierarchyName { get; set; }

        public string HierarchyNote { get; set; }

        /// <summary>
        /// Reads a CDP model file and rebuilds each model collection in dependency order. It
        /// returns false as soon as a collection reports an error, copying that error into the
        /// error property. Collections replaced before the failing step keep their new contents, so
        /// a failed load can leave the fields describing parts of two models.
        /// </summary>
        public bool LoadModel(string FileName)
        {
            // Clears any earlier error so that a successful load ends with a fresh EMDSErrorInfo.
            error = new EMDSErrorInfo();
            if (IsModelLoaded) { }
            XmlDocument xmlCDP = new XmlDocument();
            try
            {
                // XmlDocument.Load throws XmlException on malformed XML and other exceptions, such
                // as a missing file, for I/O problems. The two catch blocks at the end of the
                // method map these to different error codes.
                xmlCDP.Load(FileName);
                XmlNode xnApplication = xmlCDP.SelectSingleNode("//CDP/Application");
                XmlNode xnStoreHModel = xmlCDP.SelectSingleNode("//CDP/StoreHModel");
                // The hierarchy is read first because later steps need its PreferenceTechnique,
                // NoteHandle and GoalHBlockID. If the node is absent, SelectSingleNode returns
                // null and the constructor receives null.
                g_HRC = new clsHierarchy(xnStoreHModel);
                if (g_HRC.error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_HRC.error;
                    return false;
                }

                HierarchyName = g_HRC.Name;

                XmlNode xnHLevels = xmlCDP.SelectSingleNode("//CDP/HLevels");
                g_Levels = new colLevels(xnHLevels);
                if (g_Levels.error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_Levels.error;
                    return false;
                }

                // Uses the descendant axis "//", so the Scales element may sit at any depth under
                // CDP. The hierarchy and levels lookups use "/" and require a direct child.
                XmlNode xnScales = xmlCDP.SelectSingleNode("//CDP//Scales");
                g_Scales = new colScales(xnScales);
                if (g_Scales.error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_Scales.error;
                    return false;
                }

                XmlNode xnHBlocks = xmlCDP.SelectSingleNode("//CDP//HBlocks");
                // Blocks are built after the scales because their constructor receives the scales
                // collection and the hierarchy's preference technique.
                g_HBlocks = new ColHBlocks(g_HRC.PreferenceTechnique, g_Scales, xnHBlocks);
                if (g_HBlocks.Error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_HBlocks.Error;
                    return false;
                }

                XmlNode xnLLCriteria = xmlCDP.SelectSingleNode("//CDP//LLCriteria");
                g_LLCriteria = new colLLCriteria(xnLLCriteria);
                if (g_LLCriteria.error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_LLCriteria.error;
                    return false;
                }

                // The tag name is read from the current g_Alternatives, which is the field
                // initializer's instance or the previous model's, before the field is replaced on
                // the next line.
                XmlNode xnAlternatives = xmlCDP.SelectSingleNode("//CDP//" + g_Alternatives.XmltagAlternativesTag);
                // Alternatives need the blocks and the levels already loaded, which is why this
                // step comes after both.
                g_Alternatives = new ColAlternatives(xnAlternatives, g_HBlocks, g_Levels);
                if (g_Alternatives.Error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_Alternatives.Error;
                    return false;
                }

                // The notes element is looked up anywhere in the document, not only under CDP.
                XmlNode xnNotes = xmlCDP.SelectSingleNode("//CDPNotes");
                g_Notes = new colNotes(xnNotes);
                if (g_Notes.error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_Notes.error;
                    return false;
                }

                // Notes must already be loaded, because the hierarchy's note text is found through
                // its note handle.
                HierarchyNote = g_Notes.GetNote(g_HRC.NoteHandle).Note;

                ModelFilename = FileName;
                // IsModelLoaded becomes true here, before the weights are computed. If a following
                // step fails, the method returns false while IsModelLoaded stays true and
                // g_bIsModelReadyToCalc stays false, a state in which Execute retries the weight
                // calculation.
                IsModelLoaded = true;

                // Accumulated weights are computed from the goal block downwards, then
                // SetModelWeights copies them into the lowest-level criteria. The second call
                // reads the results of the first, so the order must not change.
                bool bSuccess = g_HBlocks.RecalculateAccumulatedWeights(g_HRC, false, g_HRC.GoalHBlockID);
                if (!bSuccess)
                {
                    error = g_HBlocks.Error;
                    return false;
                }

                bSuccess = g_LLCriteria.SetModelWeights(g_HBlocks);
                if (!bSuccess)
                {
                    error = g_LLCriteria.error;
                    return false;
                }

                g_bIsModelReadyToCalc = true;

                // The internal result set is created from the loaded alternatives only after the
                // weights are ready.
                g_Results = new ColResults(g_Alternatives);
                if (g_Results.Error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_Results.Error;
                    return false;
                }

                return true;
            }
            catch (XmlException excXml)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercXmlLoadXmlParseFailEx1S, excXml, FileName);
                return false;
            }
            catch (Exception exc)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercXmlLoadCdp5FileFailEx1S, exc, FileName);
                return false;
            }
        }

        /// <summary>
        /// Runs the same load sequence on a document that has already been parsed. ModelName is
        /// only a label: it goes into ModelFilename and into error messages. ModelContents is not
        /// touched.
        /// </summary>
        public bool LoadModel(XmlDocument xmlCDP, string ModelName)
        {
            error = new EMDSErrorInfo();
            if (IsModelLoaded) { }

            try
            {
                XmlNode xnApplication = xmlCDP.SelectSingleNode("//CDP/Application");
                XmlNode xnStoreHModel = xmlCDP.SelectSingleNode("//CDP/StoreHModel");
                g_HRC = new clsHierarchy(xnStoreHModel);
                if (g_HRC.error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_HRC.error;
                    return false;
                }

                HierarchyName = g_HRC.Name;

                XmlNode xnHLevels = xmlCDP.SelectSingleNode("//CDP/HLevels");
                g_Levels = new colLevels(xnHLevels);
                if (g_Levels.error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_Levels.error;
                    return false;
                }

                XmlNode xnScales = xmlCDP.SelectSingleNode("//CDP//Scales");
                g_Scales = new colScales(xnScales);
                if (g_Scales.error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_Scales.error;
                    return false;
                }

                XmlNode xnHBlocks = xmlCDP.SelectSingleNode("//CDP//HBlocks");
                g_HBlocks = new ColHBlocks(g_HRC.PreferenceTechnique, g_Scales, xnHBlocks);
                if (g_HBlocks.Error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_HBlocks.Error;
                    return false;
                }

                XmlNode xnLLCriteria = xmlCDP.SelectSingleNode("//CDP//LLCriteria");
                g_LLCriteria = new colLLCriteria(xnLLCriteria);
                if (g_LLCriteria.error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_LLCriteria.error;
                    return false;
                }

                // As in the file overload, the tag is taken from the alternatives instance held
                // before this load replaces it.
                XmlNode xnAlternatives = xmlCDP.SelectSingleNode("//CDP//" + g_Alternatives.XmltagAlternativesTag);
                g_Alternatives = new ColAlternatives(xnAlternatives, g_HBlocks, g_Levels);
                if (g_Alternatives.Error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_Alternatives.Error;
                    return false;
                }

                XmlNode xnNotes = xmlCDP.SelectSingleNode("//CDPNotes");
                g_Notes = new colNotes(xnNotes);
                if (g_Notes.error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_Notes.error;
                    return false;
                }

                HierarchyNote = g_Notes.GetNote(g_HRC.NoteHandle).Note;

                // The caller's label stands in for a file path, since nothing is read from disk
                // here.
                ModelFilename = ModelName;
                IsModelLoaded = true;

                bool bSuccess = g_HBlocks.RecalculateAccumulatedWeights(g_HRC, false, g_HRC.GoalHBlockID);
                if (!bSuccess)
                {
                    error = g_HBlocks.Error;
                    return false;
                }

                bSuccess = g_LLCriteria.SetModelWeights(g_HBlocks);
                if (!bSuccess)
                {
                    error = g_LLCriteria.error;
                    return false;
                }

                g_bIsModelReadyToCalc = true;

                g_Results = new ColResults(g_Alternatives);
                if (g_Results.Error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_Results.Error;
                    return false;
                }

                return true;
            }
            catch (XmlException excXml)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercXmlLoadXmlParseFailEx1S, excXml, ModelName);
                return false;
            }
            catch (Exception exc)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercXmlLoadCdp5FileFailEx1S, exc, ModelName);
                return false;
            }
        }

        /// <summary>
        /// Filled only by the stream overload of LoadModel, which keeps its own copy of the
        /// caller's bytes.
        /// </summary>
        public MemoryStream ModelContents { get; set; }

        /// <summary>
        /// Copies the caller's stream, parses it, and hands the parsed document to the XmlDocument
        /// overload. A null stream throws a NullReferenceException from CopyTo, outside any try
        /// block.
        /// </summary>
        public bool LoadModel(string ModelName, MemoryStream mstream)
        {
            // Each call replaces ModelContents with a new MemoryStream, so only the most recently
            // loaded stream is kept.
            ModelContents = new MemoryStream();
            // CopyTo reads from the source stream's current position, so a caller who has already
            // read part of mstream must rewind it first.
            mstream.CopyTo(ModelContents);
            // Rewinds the copy so that XmlDocument.Load parses it from the beginning.
            ModelContents.Position = 0;

            XmlDocument xmlCDP = new XmlDocument();
            try
            {
                // Only XmlException is caught here; any other exception thrown by Load reaches the
                // caller.
                xmlCDP.Load(ModelContents);
            }
            catch (XmlException excXml)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercXmlLoadXmlParseFailEx1S, excXml, ModelName);
                return false;
            }

            // The XmlDocument overload resets error and performs the full load, so its return
            // value is the result of this method.
            return LoadModel(xmlCDP, ModelName);
        }

        /// <summary>
        /// Returns true without touching error when nothing is loaded. Otherwise it replaces every
        /// model collection with an empty instance, so later Retrieve calls report a not-loaded
        /// error.
        /// </summary>
        public bool UnLoadModel()
        {
            if (!(IsModelLoaded)) { return true; }

            error = new EMDSErrorInfo();

            try
            {
                // Flags are cleared first. Parameters, g_MappingTable, HierarchyNote and
                // ModelContents are not reset and keep their values after an unload.
                IsModelLoaded = false;
                g_bIsModelReadyToCalc = false;
                g_CalParamaters = new ClsCalcParameters();
                HierarchyName = string.Empty;
                ModelFilename = string.Empty;
                g_HRC = new clsHierarchy();
                g_Levels = new colLevels();
                g_HBlocks = new ColHBlocks();
                g_LLCriteria = new colLLCriteria();
                g_Alternatives = new ColAlternatives();
                g_Scales = new colScales();
                g_Notes = new colNotes();
                g_Results = new ColResults();
                g_XResults = new ColResults();
                return true;
            }
            catch (Exception exc)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
                return false;
            }
        }

        /// <summary>
        /// Builds one row per level with the level's name, ID, block count and note text. Unlike
        /// the other Retrieve methods it neither checks IsModelLoaded nor resets error, and rows
        /// appear in the order GetList returns them.
        /// </summary>
        public DataTable RetrieveLevels()
        {
            DataTable dtLevels = new DataTable("Levels");
            DataColumn[] colsLevels =
            {
                new DataColumn("Name", typeof(string)),
                new DataColumn("LevelID", typeof(int)),
                new DataColumn("BlockCount", typeof(int)),
                new DataColumn("Note", typeof(string))
            };

            dtLevels.Columns.AddRange(colsLevels);

            // retrieve all levels from Levels collection
            List<clsLevel> lstLevels = g_Levels.GetList();
            foreach (clsLevel option in lstLevels)
            {
                DataRow firstRow = dtLevels.NewRow();
                firstRow["Name"] = option.Name;
                firstRow["LevelID"] = option.LevelID;
                firstRow["BlockCount"] = option.BlockCount;
                // Each level's note is found through its note handle in the notes collection.
                clsNote Note = g_Notes.GetNote(option.NoteHandle);
                firstRow["Note"] = Note.Note;

                dtLevels.Rows.Add(firstRow);
            }

            return dtLevels;
        }

        /// <summary>
        /// Lists the lowest criteria with their position, note, accumulated weight and primary
        /// scale. This method has no outer catch, so any exception from the block, note or scale
        /// lookups reaches the caller.
        /// </summary>
        public DataTable RetrieveLowestCriteria()
        {
            DataTable dtLCriteria = new DataTable("LCriteria");
            if (!IsModelLoaded)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "RetrieveLowestCriteria");
                return dtLCriteria;
            }

            error = new EMDSErrorInfo();
            // These three instances are created only to read their XML tag names, which become the
            // column names, so the output columns match the names used in the model file.
            ClsHBlock hBlock = new ClsHBlock();
            CELL HBlockCell = new CELL();
            clsNote Note = new clsNote();
            DataColumn[] colsLevels =
            {
                new DataColumn(hBlock.XmltagName, typeof(string)),
                new DataColumn(hBlock.XmltagHBlockId, typeof(int)),
                new DataColumn(HBlockCell.xmltag_CELL_Level, typeof(int)),
                new DataColumn(HBlockCell.xmltag_CELL_VPos, typeof(int)),
                new DataColumn(hBlock.XmltagXid, typeof(string)),
                new DataColumn(Note.xmltag_Note, typeof(string)),
                new DataColumn("ModelWeights", typeof(double)),
                new DataColumn(hBlock.XmltagLLindex, typeof(int)),
                new DataColumn(hBlock.XmltagChildCount, typeof(int)),
                new DataColumn("RatingsType", typeof(string)),
                new DataColumn("PrimaryScaleType", typeof(string)),
                new DataColumn("PrimaryScaleName", typeof(string)),
                new DataColumn("ScaleDetails", typeof(string))
            };

            dtLCriteria.Columns.AddRange(colsLevels);

            // The rows follow the order of GetList_LowestCriteria.
            List<ClsHBlock> lstHBlocks = g_HBlocks.GetList_LowestCriteria();
            foreach (ClsHBlock HBlock in lstHBlocks)
            {
                DataRow firstRow = dtLCriteria.NewRow();
                firstRow[hBlock.XmltagName] = HBlock.Name;
                firstRow[hBlock.XmltagHBlockId] = HBlock.HbLockId;
                firstRow[HBlockCell.xmltag_CELL_Level] = HBlock.HbLockCell.Level;
                firstRow[HBlockCell.xmltag_CELL_VPos] = HBlock.HbLockCell.VerticalPosition;
                firstRow[hBlock.XmltagXid] = HBlock.Xid;
                clsNote NoteC = g_Notes.GetNote(HBlock.NoteHandle);
                // An exception while reading the note text is only written to debug output, and
                // the Note cell is left at its default value.
                try
                {
                    firstRow[Note.xmltag_Note] = NoteC.Note;
                }
                catch (Exception exc)
                {
                    System.Diagnostics.Debug.WriteLine(exc.Message);
                }

                firstRow[hBlock.XmltagLLindex] = HBlock.LlIndex;
                firstRow[hBlock.XmltagChildCount] = HBlock.ChildCount;
                firstRow["RatingsType"] = HBlock.RatingsType.ToString();
                // The scale type and scale index come from the primary ratings view for the
                // block's own ratings type. The index is needed to pick the specific scale out of
                // the scales collection.
                ScalesType iScaleType = HBlock.RatingsViewsCollection().PrimaryRatingsView(HBlock.RatingsType).ScaleType;
                firstRow["PrimaryScaleType"] = iScaleType;
                int primaryScaleIndex = HBlock.RatingsViewsCollection().PrimaryRatingsView(HBlock.RatingsType).ScaleIndex;
                string scaleName = string.Empty;
                clsScale PrimaryScale = g_Scales.GetScale(iScaleType, primaryScaleIndex);
                // Failure is detected through the scales collection's error rather than through a
                // return value. Only the displayed name changes to "Not Found"; PrimaryScale is
                // still read below.
                if (g_Scales.error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    scaleName = "Not Found";
                }
                else
                {
                    scaleName = PrimaryScale.Name;
                }

                firstRow["PrimaryScaleName"] = scaleName;
                string sScaleDescription = string.Empty;
                // Builds the ScaleDetails text. A numeric scale with Min 0 and Max 100 gives "[0 -
                // 100]", formatted with the invariant culture so that the decimal separator does
                // not depend on the machine.
                if (PrimaryScale.ScaleType == ScalesType.eST_Numeric)
                {
                    sScaleDescription = $"[{PrimaryScale.Min.ToString(CultureInfo.InvariantCulture)} - {PrimaryScale.Max.ToString(CultureInfo.InvariantCulture)}]";
                }
                else if (PrimaryScale.ScaleType == ScalesType.eST_Verbal)
                {
                    foreach (clsScaleOrdinal so in PrimaryScale.ScaleItems)
                        sScaleDescription = sScaleDescription + so.Item + "|";
                    // Items are joined with a trailing "|" that is cut off here, so the items Low,
                    // Medium and High become "Low|Medium|High".
                    sScaleDescription = sScaleDescription.Substring(0, sScaleDescription.Length - 1);
                }

                // The ModelWeights column takes the block's accumulated weight, computed during
                // load or by Execute.
                firstRow["ModelWeights"] = HBlock.AccumulatedWeight;

                firstRow["ScaleDetails"] = sScaleDescription;

                dtLCriteria.Rows.Add(firstRow);
            }

            return dtLCriteria;
        }

        /// <summary>
        /// Lists criteria with the same columns as RetrieveLowestCriteria, except that it reports
        /// AccumulatedWeights. LevelIndex and SuppressPhantoms are passed unchanged to
        /// GetList_AllCriteria, and -1 is the default level value. Any exception is caught and
        /// returned as a method-failed error together with a table holding the rows built so far.
        /// </summary>
        public DataTable RetrieveAllCriteria(int LevelIndex = -1, bool SuppressPhantoms = true)
        {
            DataTable dtCriteria = new DataTable("AllCriteria");
            if (!IsModelLoaded)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "RetrieveLowestCriteria");
                return dtCriteria;
            }

            error = new EMDSErrorInfo();
            try
            {
                ClsHBlock hBlock = new ClsHBlock();
                CELL HBlockCell = new CELL();
                clsNote Note = new clsNote();
                DataColumn[] colsLevels =
                {
                    new DataColumn(hBlock.XmltagName, typeof(string)),
                    new DataColumn(hBlock.XmltagHBlockId, typeof(int)),
                    new DataColumn(HBlockCell.xmltag_CELL_Level, typeof(int)),
                    new DataColumn(HBlockCell.xmltag_CELL_VPos, typeof(int)),
                    new DataColumn(hBlock.XmltagXid, typeof(string)),
                    new DataColumn(Note.xmltag_Note, typeof(string)),
                    new DataColumn("AccumulatedWeights", typeof(double)),
                    new DataColumn(hBlock.XmltagLLindex, typeof(int)),
                    new DataColumn(hBlock.XmltagChildCount, typeof(int)),
                    new DataColumn("RatingsType", typeof(string)),
                    new DataColumn("PrimaryScaleType", typeof(string)),
                    new DataColumn("PrimaryScaleName", typeof(string)),
                    new DataColumn("ScaleDetails", typeof(string))
                };

                dtCriteria.Columns.AddRange(colsLevels);

                // The block collection's error is checked straight after the call. On failure, the
                // table is returned with its columns and no rows.
                List<ClsHBlock> lstAllHBlocks = g_HBlocks.GetList_AllCriteria(LevelIndex, g_HRC, SuppressPhantoms);
                if (g_HBlocks.Error.ErrorNumber == (int)EnCdpErrCodes.CercNoError)
                {
                    foreach (ClsHBlock HBlock in lstAllHBlocks)
                    {
                        DataRow firstRow = dtCriteria.NewRow();
                        // Phantom blocks are listed under the fixed name "(Phantom)" instead of
                        // their own name.
                        firstRow[hBlock.XmltagName] = HBlock.IsPhantom ? "(Phantom)" : HBlock.Name;
                        firstRow[hBlock.XmltagHBlockId] = HBlock.HbLockId;
                        firstRow[HBlockCell.xmltag_CELL_Level] = HBlock.HbLockCell.Level;
                        firstRow[HBlockCell.xmltag_CELL_VPos] = HBlock.HbLockCell.VerticalPosition;
                        firstRow[hBlock.XmltagXid] = HBlock.Xid;
                        clsNote NoteC = g_Notes.GetNote(HBlock.NoteHandle);
                        firstRow[Note.xmltag_Note] = NoteC.Note;
                        firstRow["AccumulatedWeights"] = HBlock.AccumulatedWeight;
                        firstRow[hBlock.XmltagLLindex] = HBlock.LlIndex;
                        firstRow[hBlock.XmltagChildCount] = HBlock.ChildCount;
                        firstRow["RatingsType"] = HBlock.RatingsType.ToString();
                        ScalesType iScaleType = HBlock.RatingsViewsCollection().PrimaryRatingsView(HBlock.RatingsType).ScaleType;
                        firstRow["PrimaryScaleType"] = iScaleType;
                        int primaryScaleIndex = HBlock.RatingsViewsCollection().PrimaryRatingsView(HBlock.RatingsType).ScaleIndex;
                        string scaleName = string.Empty;
                        string sScaleDescription = string.Empty;
                        // Pairwise scales are not looked up in the scales collection. Their row
                        // shows "(pairwise)" as the scale name and an empty ScaleDetails.
                        if (iScaleType == ScalesType.eST_Pairwise)
                        {
                            firstRow["PrimaryScaleName"] = "(pairwise)";
                        }
                        else
                        {
                            clsScale PrimaryScale = g_Scales.GetScale(iScaleType, primaryScaleIndex);
                            if (g_Scales.error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                            {
                                scaleName = "Not Found";
                            }
                            else
                            {
                                scaleName = PrimaryScale.Name;
                            }
                            firstRow["PrimaryScaleName"] = scaleName;

                            if (PrimaryScale.ScaleType == ScalesType.eST_Numeric)
                            {
                                sScaleDescription = $"[{PrimaryScale.Min.ToString(CultureInfo.InvariantCulture)} - {PrimaryScale.Max.ToString(CultureInfo.InvariantCulture)}]";
                            }
                            else if (PrimaryScale.ScaleType == ScalesType.eST_Verbal)
                            {
                                foreach (clsScaleOrdinal so in PrimaryScale.ScaleItems)
                                    sScaleDescription = sScaleDescription + so.Item + "|";
                                sScaleDescription = sScaleDescription.Substring(0, sScaleDescription.Length - 1);
                            }
                        }

                        firstRow["ScaleDetails"] = sScaleDescription;

                        dtCriteria.Rows.Add(firstRow);
                    }

                    return dtCriteria;
                }
                else
                {
                    error = g_HBlocks.Error;
                    return dtCriteria;
                }
            }
            catch (Exception exc)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
                return dtCriteria;
            }
        }

        /// <summary>
        /// Lists the alternatives stored in the model with their counters, hierarchy block IDs,
        /// external IDs and stored decision scores. The columns are named after ClsAlternative's
        /// XML tags, except AltXID and Note.
        /// </summary>
        public DataTable RetrieveAlternatives()
        {
            DataTable dtAlternatives = new DataTable("Alternatives");
            if (!IsModelLoaded)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "RetrieveAltRawRatings");
                return dtAlternatives;
            }

            error = new EMDSErrorInfo();
            try
            {
                ClsAlternative ClsA = new ClsAlternative();

                DataColumn[] cols =
                {
                    new DataColumn(ClsA.XmltagAltName, typeof(string)),
                    new DataColumn(ClsA.XmltagAltCounter, typeof(int)),
                    new DataColumn(ClsA.XmltagAltIndex, typeof(int)),
                    new DataColumn(ClsA.XmltagAltHbIndex, typeof(int)),
                    new DataColumn("AltXID", typeof(string)),
                    new DataColumn(ClsA.XmltagAltLlCount, typeof(int)),
                    new DataColumn(ClsA.XmltagAltTossDs, typeof(double)),
                    new DataColumn("Note", typeof(string))
                };
                dtAlternatives.Columns.AddRange(cols);

                foreach (ClsAlternative Alt in g_Alternatives.LstAlternatives)
                {
                    DataRow row = dtAlternatives.NewRow();

                    row[ClsA.XmltagAltName] = Alt.Name;
                    row[ClsA.XmltagAltCounter] = Alt.AltCounter;
                    row[ClsA.XmltagAltIndex] = Alt.AltIndex;
                    row[ClsA.XmltagAltHbIndex] = Alt.HbLockId;
                    row["AltXID"] = Alt.AltXid;
                    row[ClsA.XmltagAltLlCount] = Alt.LlCount;
                    // The note comes from the alternative's hierarchy block, found through its
                    // HbLockId, not from the alternative record itself.
                    ClsHBlock hBlockAlt = g_HBlocks.GetCriterion(Alt.HbLockId);
                    clsNote Note = g_Notes.GetNote(hBlockAlt.NoteHandle);
                    row["Note"] = Note.Note;
                    // The stored decision score goes into the column named by the XmltagAltTossDs
                    // tag.
                    row[ClsA.XmltagAltTossDs] = Alt.DecisionScore;

                    dtAlternatives.Rows.Add(row);
                }

                return dtAlternatives;
            }
            catch (Exception exc)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
                return dtAlternatives;
            }
        }

        /// <summary>
        /// Builds a matrix of raw ratings with one row per alternative and one column per
        /// lowest-level criterion, preceded by three identity columns. With
        /// showverbalprimaryscaleItems set, ratings under a verbal primary scale are converted to
        /// verbal items and shown as text; otherwise every rating is a double.
        /// </summary>
        public DataTable RetrieveAltRawRatings(bool showverbalprimaryscaleItems = false)
        {
            DataTable dtAltRawRatings = new DataTable("AltRawRatings");
            if (!IsModelLoaded)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "RetrieveAltRawRatings");
                return dtAltRawRatings;
            }

            error = new EMDSErrorInfo();
            try
            {
                clsLLCriterion LLC = new clsLLCriterion();

                DataColumn[] cols =
                {
                    new DataColumn(LLC.xmltag_Alt_Name, typeof(string)),
                    new DataColumn(LLC.xmltag_Alt_Counter, typeof(int)),
                    new DataColumn(LLC.xmltag_Alt_Index, typeof(int))
                };
                dtAltRawRatings.Columns.AddRange(cols);

                // Each lowest Criterion contributes one column. Each Criterion's set of ratings, regardless
                // of how many Alternatives it contains is different. So setting up the table
                // requires getting each lowest criterion and also the longest (MaxCount) lowest criterion
                // containing the most alternatives, so that the table can accommodate the entirest matrix of data.
                List<clsLLCriterion> lstLowestLevelCriteria = g_LLCriteria.GetList_LowestLevelCriteria();
                // The row count is the largest AltCount among the lowest criteria, so that the
                // criterion with the most alternatives fits.
                int iMaxCount = 0;
                foreach (clsLLCriterion LC in lstLowestLevelCriteria)
                {
                    string myColName = LC.LCName;
                    // Duplicate criterion names get a suffix. "Cost" already present becomes
                    // "Cost***", then "Cost***1" if that is free; otherwise the loop appends the
                    // next number, giving "Cost***12" and so on.
                    if (dtAltRawRatings.Columns.Contains(myColName))
                    {
                        myColName = myColName + "***";
                        for (int i = 1; i < lstLowestLevelCriteria.Count; i++)
                        {
                            myColName = myColName + i.ToString();
                            if (!(dtAltRawRatings.Columns.Contains(myColName)))
                            {
                                break;
                            }
                        }
                    }

                    if (showverbalprimaryscaleItems)
                    {
                        // The column type is decided by the nearest non-phantom ancestor's primary
                        // scale, so the column is a string column only when that scale is verbal.
                        ClsHBlock parentCriterion = g_HBlocks.Walk_GetNonPhantomAncestor(LC.HBIndex, g_HRC);

                        if (parentCriterion.RatingsViewsCollection().PrimaryRatingsView(parentCriterion.RatingsType).ScaleType ==
                        ScalesType.eST_Verbal)
                            dtAltRawRatings.Columns.Add(myColName, typeof(string));
                        else
                            dtAltRawRatings.Columns.Add(myColName, typeof(double));
                    }
                    else
                    {
                        dtAltRawRatings.Columns.Add(myColName, typeof(double));
                    }

                    if (LC.AltCount > iMaxCount) iMaxCount = LC.AltCount;
                }

                // Rating columns start after the name, counter and index columns, so criterion i
                // sits in column i + 3. This holds because the columns were added in list order
                // above.
                int FirstInputColIndex = 3;
                for (int rowIndex = 0; rowIndex < iMaxCount; rowIndex++)
                {
                    DataRow row = dtAltRawRatings.NewRow();
                    for (int columnIndex = 0; columnIndex < lstLowestLevelCriteria.Count; columnIndex++)
                    {
                        clsLLCriterion clsLLC = lstLowestLevelCriteria[columnIndex];
                        DataRow rowLC = clsLLC.GetAltRatingsRow(rowIndex);
                        // The alternative's name, counter and index are taken from the first
                        // criterion's ratings row only; the other criteria contribute ratings
                        // alone.
                        if (columnIndex == 0)
                        {
                            row[LLC.xmltag_Alt_Name] = rowLC[LLC.xmltag_Alt_Name];
                            row[LLC.xmltag_Alt_Counter] = rowLC[LLC.xmltag_Alt_Counter];
                            row[LLC.xmltag_Alt_Index] = rowLC[LLC.xmltag_Alt_Index];
                        }

                        double rawVal = clsLLC.GetRawWeight(rowIndex);

                        // A placeholder that ConvertValuesBetweenScales overwrites through ref
                        // when the conversion succeeds.
                        string displayVal = "NOT FOUND 1.3456";
                        string myColName = dtAltRawRatings.Columns[FirstInputColIndex + columnIndex].ColumnName;
                        if (!showverbalprimaryscaleItems)
                        {
                            row[myColName] = rawVal;
                        }
                        else
                        {
                            ClsHBlock parentCriterion = g_HBlocks.Walk_GetNonPhantomAncestor(clsLLC.HBIndex, g_HRC);

                            if (parentCriterion.RatingsViewsCollection().PrimaryRatingsView(parentCriterion.RatingsType).ScaleType ==
                                ScalesType.eST_Verbal)
                            {
                                // Converts the numeric raw value into a verbal scale item of the
                                // ancestor's scale. The result arrives in displayVal.
                                if (parentCriterion.ConvertValuesBetweenScales(g_Scales, ScalesType.eST_Numeric,
                                    ScalesType.eST_Verbal, ref rawVal, ref displayVal))
                                {
                                    row[myColName] = displayVal;
                                }
                                else
                                {
                                    // On a failed conversion, the ancestor's error is reported and
                                    // the table is returned with the rows completed so far; the
                                    // current row is not added.
                                    error = parentCriterion.Error;
                                    return dtAltRawRatings;
                                }
                            }
                            else
                            {
                                row[myColName] = rawVal;
                            }
                        }
                    }
                    dtAltRawRatings.Rows.Add(row);
                }

                return dtAltRawRatings;
            }
            catch (Exception exc)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
                return dtAltRawRatings;
            }

        }

        /// <summary>
        /// Lists each lowest-level criterion's record together with the hierarchy block that it
        /// points to through HBIndex, plus that block's note and primary scale details.
        /// </summary>
        public DataTable RetrieveLLCriteria()
        {
            DataTable dtLLCriteria = new DataTable("LLCriteria");
            if (!IsModelLoaded)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "RetrieveAltRawRatings");
                return dtLLCriteria;
            }

            error = new EMDSErrorInfo();
            try
            {
                clsLLCriterion LLC = new clsLLCriterion();
                ClsHBlock clsHBlock = new ClsHBlock();
                CELL clsHBlockCell = new CELL();
                clsNote Note = new clsNote();

                // The block's LL index column gets an "HB_" prefix, so the block's value and the
                // criterion record's value sit in separate columns even if their tags have the
                // same name.
                DataColumn[] cols =
                {
                    new DataColumn(LLC.xmltag_LLIndex, typeof(int)),
                    new DataColumn(LLC.xmltag_LCName, typeof(string)),
                    new DataColumn(LLC.xmltag_HBIndex, typeof(int)),
                    new DataColumn(LLC.xmltag_AltCount, typeof(int)),
                    new DataColumn(clsHBlock.XmltagName, typeof(string)),
                    new DataColumn(clsHBlock.XmltagHBlockId, typeof(int)),
                    new DataColumn(clsHBlockCell.xmltag_CELL_Level, typeof(int)),
                    new DataColumn(clsHBlockCell.xmltag_CELL_VPos, typeof(int)),
                    new DataColumn(clsHBlock.XmltagXid, typeof(string)),
                    new DataColumn(Note.xmltag_Note, typeof(string)),
                    new DataColumn("HB_" + clsHBlock.XmltagLLindex, typeof(int)),
                    new DataColumn(clsHBlock.XmltagChildCount, typeof(int)),
                    new DataColumn("RatingsType", typeof(string)),
                    new DataColumn("PrimaryScaleType", typeof(string)),
                    new DataColumn("PrimaryScaleName", typeof(string)),
                    new DataColumn("ScaleDetails", typeof(string))
                };

                dtLLCriteria.Columns.AddRange(cols);

                List<clsLLCriterion> lstLowestLevelCriteria = g_LLCriteria.GetList_LowestLevelCriteria();
                foreach (clsLLCriterion cLLC in lstLowestLevelCriteria)
                {
                    DataRow row = dtLLCriteria.NewRow();
                    row[LLC.xmltag_LLIndex] = cLLC.LLIndex;
                    row[LLC.xmltag_LCName] = cLLC.LCName;
                    row[LLC.xmltag_HBIndex] = cLLC.HBIndex;
                    row[LLC.xmltag_AltCount] = cLLC.AltCount;

                    // HBIndex links the lowest-level criterion record to its block in the
                    // hierarchy.
                    ClsHBlock lowestCriterion = g_HBlocks.GetCriterion(cLLC.HBIndex);
                    row[clsHBlock.XmltagName] = lowestCriterion.Name;
                    row[clsHBlock.XmltagHBlockId] = lowestCriterion.HbLockId;
                    row[clsHBlockCell.xmltag_CELL_Level] = lowestCriterion.HbLockCell.Level;
                    row[clsHBlockCell.xmltag_CELL_VPos] = lowestCriterion.HbLockCell.VerticalPosition;
                    row[clsHBlock.XmltagXid] = lowestCriterion.Xid;
                    clsNote NoteC = g_Notes.GetNote(lowestCriterion.NoteHandle);
                    row[Note.xmltag_Note] = NoteC.Note;
                    row["HB_" + clsHBlock.XmltagLLindex] = lowestCriterion.LlIndex;
                    row[clsHBlock.XmltagChildCount] = lowestCriterion.ChildCount;
                    row["RatingsType"] = lowestCriterion.RatingsType.ToString();

                    ScalesType iScaleType = lowestCriterion.RatingsViewsCollection().PrimaryRatingsView(lowestCriterion.RatingsType).ScaleType;
                    row["PrimaryScaleType"] = iScaleType;
                    int primaryScaleIndex = lowestCriterion.RatingsViewsCollection().PrimaryRatingsView(lowestCriterion.RatingsType).ScaleIndex;

                    string scaleName = string.Empty;
                    // Same scale lookup as in RetrieveLowestCriteria: a failed lookup shows "Not
                    // Found", and ScaleDetails is then built from PrimaryScale.
                    clsScale PrimaryScale = g_Scales.GetScale(iScaleType, primaryScaleIndex);
                    if (g_Scales.error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                    {
                        scaleName = "Not Found";
                    }
                    else
                    {
                        scaleName = PrimaryScale.Name;
                    }
                    row["PrimaryScaleName"] = scaleName;
                    string sScaleDescription = string.Empty;
                    if (PrimaryScale.ScaleType == ScalesType.eST_Numeric)
                    {
                        sScaleDescription = $"[{PrimaryScale.Min.ToString(CultureInfo.InvariantCulture)} - {PrimaryScale.Max.ToString(CultureInfo.InvariantCulture)}]";
                    }
                    else if (PrimaryScale.ScaleType == ScalesType.eST_Verbal)
                    {
                        foreach (clsScaleOrdinal so in PrimaryScale.ScaleItems)
                            sScaleDescription = sScaleDescription + so.Item + "|";
                        sScaleDescription = sScaleDescription.Substring(0, sScaleDescription.Length - 1);
                    }

                    row["ScaleDetails"] = sScaleDescription;

                    dtLLCriteria.Rows.Add(row);
                }

                return dtLLCriteria;
            }
            catch (Exception exc)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
                return dtLLCriteria;
            }
        }

        /// <summary>
        /// Lists one row for every parent and child pair among the criteria that have weights to
        /// compare. Each row holds the weight the parent gives the child, shown according to the
        /// parent's primary scale type, with the raw numeric weight and the priority value beside
        /// it.
        /// </summary>
        public DataTable RetrieveWeights()
        {
            var RetrieveWeights = new DataTable();

            if (!IsModelLoaded)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "RetrieveAltRawRatings");
                return RetrieveWeights;
            }

            error = new EMDSErrorInfo();
            try
            {
                DataColumn[] cols =
                {
                    new DataColumn("WeightID", typeof(string)),
                    new DataColumn("Criterion", typeof(string)),
                    new DataColumn("CriterionID", typeof(int)),
                    new DataColumn("SubCriterion", typeof(string)),
                    new DataColumn("SubCriterionID", typeof(int)),
                    new DataColumn("RatingType", typeof(string)),
                    new DataColumn("ScaleType", typeof(string)),
                    new DataColumn("WeightValue", typeof(string)),
                    new DataColumn("RawWeightValue", typeof(string)),
                    new DataColumn("PriorityValue", typeof(double))
                };

                RetrieveWeights.Columns.AddRange(cols);

                int iOnlyBlocksOfInterestOption = -1;
                List<ClsHBlock> lstHBlocksAll;
                lstHBlocksAll = g_HBlocks.GetList_AllCriteria(iOnlyBlocksOfInterestOption, g_HRC, suppressPhantoms: true);
                // Keeps only blocks above level LevelCount - 2 that have more than one child. With
                // LevelCount 5, blocks on levels below 3 are kept, and a block with a single child
                // gives no rows.
                List<ClsHBlock> lstBlocks = lstHBlocksAll.Where(x => x.HbLockCell.Level < (g_HRC.LevelCount - 2) && x.ChildCount > 1).ToList();
                foreach (ClsHBlock HBlock in lstBlocks)
                {
                    for (int i = 0; i < HBlock.ChildCount; i++)
                    {
                        DataRow row = RetrieveWeights.NewRow();
                        row["Criterion"] = HBlock.Name.Trim();
                        row["CriterionID"] = HBlock.HbLockId;
                        // here where i = childcounter, find subcriterion HBlockID
                        ClsHBlock childHBlock = g_HBlocks.GetSubCriterionByChildCounter(HBlock.HbLockId, i);
                        // The parent and child IDs are each zero-padded to four digits and joined,
                        // so parent 12 with child 305 gives "00120305". IDs above 9999 make the
                        // parts longer.
                        row["WeightID"] = $"{HBlock.HbLockId:0000}{childHBlock.HbLockId:0000}";
                        row["SubCriterion"] = childHBlock.Name.Trim();
                        row["SubCriterionID"] = childHBlock.HbLockId;
                        row["RatingType"] = HBlock.RatingsType.ToString();

                        // The weights belong to the parent, so the parent's primary scale type
                        // decides how they are shown.
                        ScalesType StoreRDScaleType = HBlock.RatingsViewsCollection().PrimaryScaleType;
                        row["ScaleType"] = StoreRDScaleType.ToString();
                        ClsPriority weightPriority = HBlock.WPriorities.GetSubCriterionPriority(childHBlock.HbLockId);

                        // A verbal scale shows the verbal weight, a pairwise scale the marker
                        // "{pairwise}", and any other scale the numeric weight. RawWeightValue
                        // always holds the numeric weight.
                        if (StoreRDScaleType == ScalesType.eST_Verbal)
                            row["WeightValue"] = HBlock.WPriorities.GetSubCriterionPriority(childHBlock.HbLockId).WeightVerbal;
                        else if (StoreRDScaleType == ScalesType.eST_Pairwise)
                            row["WeightValue"] = "{pairwise}";
                        else
                            row["WeightValue"] = HBlock.WPriorities.GetSubCriterionPriority(childHBlock.HbLockId).WeightNumeric;

                        row["RawWeightValue"] = HBlock.WPriorities.GetSubCriterionPriority(childHBlock.HbLockId).WeightNumeric;

                        row["PriorityValue"] = HBlock.WPriorities.GetSubCriterionPriority(childHBlock.HbLockId).Pv;

                        RetrieveWeights.Rows.Add(row);
                    }
                }

                return RetrieveWeights;
            }
            catch (Exception exc)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
                return RetrieveWeights;
            }
        }

        /// <summary>
        /// Returns a new list holding the same elements as Parameters, in the same order, with the
        /// element type widened to EMDSParameter. Adding to or removing from the returned list does
        /// not change Parameters. No model needs to be loaded.
        /// </summary>
        public List<EMDSParameter> RetrieveModelParameters()
        {
            List<EMDSParameter_CDP> lBase = Parameters;
            int nCount = lBase.Count;

            List<EMDSParameter> lDerived = new(capacity: nCount);
            // SetCount sizes the list with default entries so that the span below covers every
            // slot; each slot is then filled by index.
            CollectionsMarshal.SetCount(lDerived, nCount);
            Span<EMDSParameter> destination = CollectionsMarshal.AsSpan(lDerived);
            
            int index = 0;
            foreach (EMDSParameter_CDP x in lBase)
            {
                destination[index] = x;
                index++;
            }


            return lDerived;
        }

        /// <summary>
        /// Stores the caller's parameter list, builds the mapping table from it and the lowest
        /// criteria, then builds the calculation parameters from the same list. If the mapping
        /// table fails, Parameters has already been replaced but g_CalParamaters is left unchanged.
        /// </summary>
        public bool UpdateEMDSParameters(List<EMDSParameter_CDP> emdsparams)
        {
            if (!IsModelLoaded)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "UpdateModelParameters");
                return false;
            }

            error = new EMDSErrorInfo();
            try
            {
                // The list is kept by reference, so later changes the caller makes to it are
                // visible through Parameters.
                Parameters = emdsparams;
                g_MappingTable = new ClsMappingTable();
                List<ClsHBlock> lstHBlocksLowestCrit;

                lstHBlocksLowestCrit = g_HBlocks.GetList_LowestCriteria(); // the lowest criteria are one level above the alternatives level (level below goal =1)
                // The mapping table relates parameter entries to the lowest criteria's blocks.
                // ExecuteAgainstDataTable later reads its lookup table, display field and key
                // field.
                g_MappingTable = new ClsMappingTable(Parameters, lstHBlocksLowestCrit);

                if (g_MappingTable.Error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_MappingTable.Error;
                    return false;
                }

                // Update the CPD & ANP Case Specific Input Parameters
                g_CalParamaters = new ClsCalcParameters();
                // Replaces any calculation parameters set earlier, including those from
                // SetModelParameters.
                g_CalParamaters = new ClsCalcParameters(Parameters);
                if (g_CalParamaters.Error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_CalParamaters.Error;
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                // An exception here returns false without recording it, so error keeps the fresh
                // value set at the start of the method.
                return false;
            }
        }

        /// <summary>
        /// Allows you to set any of the ModelLinks and/or ModelParameters currently recognized by this version of WDKit.  
        /// See documentation for a list and the description of each parameter.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public bool SetModelParameters(Dictionary<string, string> parameters)
        {
            // Requires a loaded model even though it only sets calculation options.
            if (!IsModelLoaded)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "SetModelParameters");
                return false;
            }

            error = new EMDSErrorInfo();

            try
            {
                // Starts from new default parameters, so any option missing from the dictionary
                // returns to its default and earlier settings from UpdateEMDSParameters are
                // discarded. Keys that are not recognised are ignored.
                g_CalParamaters = new ClsCalcParameters();
                // Only the exact lowercase string "true" turns on external alternatives; "True" or
                // "1" turn it off.
                if (parameters.TryGetValue(g_CalParamaters.TagResultsUseXAlts, out string sValue))
                    g_CalParamaters.UseExternalAlternatives = sValue == "true" ? true : false;

                if (parameters.TryGetValue(g_CalParamaters.TagResultsDecimalPlaces, out sValue))
                {
                    // Values that do not parse as integers are skipped silently, leaving the
                    // default. The same applies to the three keys below.
                    if (int.TryParse(sValue, out int iValue))
                        g_CalParamaters.ResultsDecimalPlaces = iValue;
                }

                if (parameters.TryGetValue(g_CalParamaters.TagContributionsTargetHBlock, out sValue))
                {
                    if (int.TryParse(sValue, out int iTargetHBlockHandle))
                        g_CalParamaters.ContributionsTargetHBlockId = iTargetHBlockHandle;
                }

                if (parameters.TryGetValue(g_CalParamaters.TagContributionsLevelIndex, out sValue))
                {
                    if (int.TryParse(sValue, out int iLevelIndex))
                        g_CalParamaters.ContributionsLevelIndex = iLevelIndex;
                }

                if (parameters.TryGetValue(g_CalParamaters.TagTradeoffsReferenceLcIndex, out sValue))
                {
                    if (int.TryParse(sValue, out int iRefLCIndex))
                        g_CalParamaters.TradeoffsReferenceLcIndex = iRefLCIndex;
                }
                return true;
            }
            catch (Exception exc)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
                return false;
            }
        }

        public bool SetValue(string ModelDataLinkName, object InputValue)
        {
            return false;
        }

        /// <summary>
        /// Runs the calculations for the model's own alternatives: weights if they are stale,
        /// priority values, decision scores and then contributions. It returns the resulting error
        /// value, which is also stored in error except where noted below.
        /// </summary>
        public EMDSErrorInfo Execute(bool UseExternalDataTable = false)
        {
            if (!IsModelLoaded)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "RetrieveAltRawRatings");
                return error;
            }

            // First, make sure everything is up-to-date
            error = new EMDSErrorInfo();
            try
            {

                // Covers a load that stopped after IsModelLoaded was set: the weights are computed
                // again and the ready flag is set only when both steps succeed.
                if (!(g_bIsModelReadyToCalc))
                {
                    bool bSuccess = g_HBlocks.RecalculateAccumulatedWeights(g_HRC, false, g_HRC.GoalHBlockID);
                    if (!bSuccess)
                    {
                        error = g_HBlocks.Error;
                        return error;
                    }

                    bSuccess = g_LLCriteria.SetModelWeights(g_HBlocks);
                    if (!bSuccess)
                    {
                        error = g_LLCriteria.error;
                        return error;
                    }

                    g_bIsModelReadyToCalc = true;
                }


                // decision score calculation and pvs calculations
                DataTable dtPVs = new DataTable();
                // The priority-value table is computed once and reused by the contribution step
                // below.
                if (!UseExternalDataTable)
                    dtPVs = g_Results.Calculate_PVs(g_HRC, g_LLCriteria, g_HBlocks, g_Scales, g_CalParamaters);

                // 2b: Calculate the decision scores for each alternative
                if (!UseExternalDataTable)
                {
                    // Decision scores and contributions are skipped when the result set reports
                    // that no alternatives are loaded, and the method still returns success.
                    if (g_Results.AreAlternativesLoaded)
                    {
                        bool bSuccess = g_Results.Calculate_DecisionScores(g_HRC, g_LLCriteria, g_HBlocks, g_Scales, g_bIsModelReadyToCalc, g_CalParamaters);
                        // This failure is returned directly and is not copied into the error
                        // property.
                        if (!bSuccess) return g_Results.Error;
                    }
                }
                else { return CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotYetImplementedS1, "Load model from stream"); }

                // 4 calculate contributions
                if (!UseExternalDataTable)
                {
                    if (g_Results.AreAlternativesLoaded)
                    {
                        // Contributions need the priority-value table from above and the decision
                        // scores just computed.
                        bool bSuccess = g_Results.Calculate_Contributions(g_HRC, dtPVs, g_LLCriteria, g_HBlocks,
                            g_Scales, g_bIsModelReadyToCalc,
                            g_CalParamaters);
                        if (!bSuccess)
                        {
                            error = g_Results.Error;
                            return error;
                        }
                    }
                }
                else { return CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotYetImplementedS1, "Load model from stream"); }
            }
            catch (Exception exc)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
            }
            // Any exception caught above has been stored in error, so it is returned from here.
            return error;
        }

        /// <summary>
        /// Scores external alternatives given as rows of InputDataTable, matching its columns to
        /// lowest criteria through g_MappingTable. It requires UseExternalAlternatives and a
        /// complete mapping table, both normally prepared by UpdateEMDSParameters or
        /// SetModelParameters. It returns a priority-value table with a PriorityScores column, and
        /// leaves the results in g_XResults for the later Retrieve calls.
        /// </summary>
        public DataTable ExecuteAgainstDataTable(DataTable InputDataTable)
        {
            // Clone copies only the schema, so failures return an empty table that has the input's
            // columns.
            DataTable dt1 = InputDataTable.Clone();
            if (!IsModelLoaded)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "RetrieveAltRawRatings");
                return dt1;
            }

            error = new EMDSErrorInfo();

            try
            {
                DataTable mappingTable = g_MappingTable.MappingTable;

                // 1. Test if  g_CalParamaters.UseExternalAlternatives == true (& error if false)
                if (!(g_CalParamaters.UseExternalAlternatives))
                {
                    // These configuration and validation failures return the internal mapping
                    // table instead of the empty clone, so callers must check error rather than
                    // the shape of the result.
                    error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcAlternativesNotLoadedS3, "ExecuteAgainstDataTable",
                        "This method is for external alterntaives only, yet internal specified by EMDS paramaters", "Change EMDS pamater directuves");
                    return mappingTable;
                }

                // 2. Test if g_MappingTable.IsMappingTableComplete 
                if (!(g_MappingTable.IsMappingTableComplete))
                {
                    error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotreadyMappingtableIssueS3, "ExecuteAgainstDataTable",
                        "Mapping table is incomplete", "resubmit complete mapping table");
                    return mappingTable;
                }

                // The lookup's keys are the input column names expected in the input data table,
                // and its values are the block IDs of the matching lowest criteria.
                IDictionary<string, int> ModelFieldsLookupTable = g_MappingTable.HBlockIdLookUp;
                string sErrors = string.Empty;

                // 3.1.  Confirm all columns for lowest criteria in Model are in InputDataTable
                // the g_MappingTable.HBlockIdLookUp.Keys are the expected columns for the input data table

                foreach (KeyValuePair<string, int> modelLookupField in ModelFieldsLookupTable)
                {
                    bool bModelFieldFound = false;

                    // The criterion name is used only to make the error message readable.
                    string sModelLCName = g_HBlocks.GetCriterion(modelLookupField.Value).Name;
                    string sDataFieldName = modelLookupField.Key;
                    foreach (DataColumn dtcol in InputDataTable.Columns)
                    {
                        string sInColumnName = dtcol.ColumnName;
                        // The column check ignores case, so "Cost" in the input satisfies a
                        // mapping key of "cost".
                        if (sInColumnName.Equals(sDataFieldName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            bModelFieldFound = true;
                            break;
                        }
                    }

                    // this lowest criterion is NOT found in the supplied external alternatives dt, so this is an issue
                    if (!(bModelFieldFound))
                        sErrors += $"There is no column in the supplied alternatives data table corresponding to the input for Lowest criterion {sModelLCName}.  According to the Mapping Table, the DB field should be {sDataFieldName}./n";
                }


                // 3.2 Confirm if the dispay field name from the mapping table is found in the supplied data table
                ClsMappingTable clsMappingTable = new ClsMappingTable();

                // Counts rather than flags; only a zero count is treated as missing.
                int iKeyDbfieldFoundInInDataTable = 0;
                int iDisplayDbfieldFoundInInDataTable = 0;

                string sDbFieldDisplay = g_MappingTable.DbFieldDisplay;
                string sDbFieldKey = g_MappingTable.DbFieldKey;

                foreach (DataColumn dtcol in InputDataTable.Columns)
                {
                    string sInColumnName = dtcol.ColumnName;

                    if (sInColumnName.Equals(sDbFieldDisplay, StringComparison.CurrentCultureIgnoreCase))
                        iDisplayDbfieldFoundInInDataTable++;

                    if (sInColumnName.Equals(sDbFieldKey, StringComparison.CurrentCultureIgnoreCase))
                        iKeyDbfieldFoundInInDataTable++;
                }

                if (iDisplayDbfieldFoundInInDataTable == 0)
                    sErrors = sErrors + "The display field is missing.  According to the Mapping Table is should be " + sDbFieldDisplay + "./n";

                if (iKeyDbfieldFoundInInDataTable == 0)
                    sErrors = sErrors + "The Key field is missing.  According to the Mapping Table is should be " + sDbFieldKey + "./n";

                // 4. if errors from 3.1, 3.2 - return msg(s) for output (mapping table error(s)) and exit
                if (sErrors != string.Empty)
                {
                    // All missing-column messages are collected before returning, so a single call
                    // reports every problem at once.
                    error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotreadyMappingtableIssueS3, "ExecuteAgainstDataTable",
                        sErrors, "Resubmit complete corrected alternatives data table");
                    return mappingTable;
                }

                // 5.  Create an empty dtPVs with the LCnames as column names
                g_XResults = new ColResults();
                ClsResult clsResults = new ClsResult();

                bool bIsDataSummaryLevel = true;
                // The blocks at level LevelCount - 2 supply the criterion columns of the
                // pre-aggregated input table.
                List<ClsHBlock> lstblocksInLevel = g_HBlocks.GetList_BlocksInLevel(g_HRC, g_HRC.LevelCount - 2,
                    bIsDataSummaryLevel, true);
                string sTableName = "XAltData";
                string sNameCol = clsResults.TagAltName;
                string sIndexCol = clsResults.TagAltCounter;
                bool bUseDataTypesFromList = true;
                // The table has name and counter columns, one column per block, typed string for
                // verbal primary scales and double otherwise, and a trailing HBlockID column. It
                // starts with a header row holding the block IDs.
                DataTable dtPVsInput = prvConfigureTableColsFromList(lstblocksInLevel, sTableName, sNameCol, bUseDataTypesFromList, typeof(double), sIndexCol);

                // 5.a.  For each alternative in the inputdata table, create a new ClsResult and put its values in dtPVsInput
                for (int i = 0; i < InputDataTable.Rows.Count; i++)
                {
                    // An exception in one input row skips that row's table row without stopping
                    // the others.
                    try
                    {
                        DataRow InputRow = InputDataTable.Rows[i];

                        DataRow dr1 = dtPVsInput.NewRow();

                        string altName = string.Empty;
                        string xid = string.Empty;

                        // prepare the data into the dtPVs pre-aggregated format
                        // use the mapping table columns to match up the data
                        foreach (DataColumn column in InputDataTable.Columns)
                        {
                            try
                            {
                                // determine if the original column in InputDataTable is found in the ModelFieldsLookupTable
                                string myInColumnName = column.ColumnName;
                                // The column name is lowercased with the invariant culture before
                                // the lookup, so it matches only if the lookup's keys are stored
                                // in lowercase or its comparer ignores case.
                                if (ModelFieldsLookupTable.TryGetValue(myInColumnName.ToLower(CultureInfo.InvariantCulture), out int nHbId))
                                {
                                    string sModelFieldName = g_HBlocks.GetCriterion(nHbId).Name;

                                    DataColumn OutColumn = dtPVsInput.Columns[sModelFieldName];

                                    // The target column's type decides the conversion. Blank or
                                    // DBNull values become the matching unrated constant, and
                                    // numbers are parsed with the invariant culture, so "3.5" is
                                    // read as 3.5 on any machine.
                                    switch (Type.GetTypeCode(OutColumn.DataType))
                                    {
                                        case TypeCode.String:
                                            if (InputRow[myInColumnName] != DBNull.Value && InputRow[myInColumnName].ToString().Trim() != string.Empty)
                                                dr1[sModelFieldName] = InputRow[myInColumnName].ToString();
                                            else
                                                dr1[sModelFieldName] = gCONST.WEIGHT_VERBAL_UNRATED;
                                            break;
                                        case TypeCode.Double:
                                            if (InputRow[myInColumnName] != DBNull.Value && InputRow[myInColumnName].ToString().Trim() != string.Empty)
                                                dr1[sModelFieldName] = Convert.ToDouble(InputRow[myInColumnName], CultureInfo.InvariantCulture);
                                            else
                                                dr1[sModelFieldName] = gCONST.WEIGHT_DBL_UNRATED;
                                            break;
                                        default:// includes booleans => TypeCode.Double (e.g. booleans would convert to 0 or 1)
                                            dr1[sModelFieldName] = Convert.ToDouble(InputRow[myInColumnName], CultureInfo.InvariantCulture);
                                            break;
                                    }
                                }

                                // determine if this is either the display name for the alternative or the key based on the column heading in InputDataTable and mapping table
                                if (myInColumnName.Equals(sDbFieldDisplay, StringComparison.CurrentCultureIgnoreCase))
                                    altName = InputRow[myInColumnName].ToString();

                                // The display and key columns are recognised by name, ignoring
                                // case. A column can serve as both, and the last matching column
                                // in input order wins.
                                if (myInColumnName.Equals(sDbFieldKey, StringComparison.CurrentCultureIgnoreCase))
                                    xid = InputRow[myInColumnName].ToString();
                            }
                            catch (Exception exc)
                            {
                                // A failed conversion leaves that one cell at its default value
                                // and goes on to the next column.
                                Debug.WriteLine(exc.Message);
                            }
                        }

                        // prepare for the next alternative
                        ClsResult resultALt = new ClsResult(i, altName, xid);
                        // Input row i becomes alternative counter i. Indexing LstResults by i
                        // relies on every earlier row having added exactly one result.
                        g_XResults.LstResults.Add(resultALt);
                        dr1[resultALt.TagAltName] = altName;
                        dr1[resultALt.TagAltCounter] = i;
                        // The HBlockID comes from the result object created for this row, which
                        // later lets scores be matched between tables.
                        dr1["HBlockID"] = g_XResults.LstResults[i].HbLockId;
                        
                        dtPVsInput.Rows.Add(dr1);
                    }
                    catch (Exception exc)
                    {
                        Debug.WriteLine(exc.Message);
                    }
                }

                g_XResults.AreAlternativesLoaded = true;

                // 8. Calculate priorities and Decision Scores are calculated
                DataTable dtPVs = g_XResults.Calculate_PVs(dtPVsInput, g_HRC, g_LLCriteria, g_HBlocks, g_Scales);
                // Priority values are computed from the prepared rows; if this step fails, the
                // empty clone is returned and contributions are not attempted.
                if (g_XResults.Error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_XResults.Error;
                    return dt1;
                }
                // These flags mark the external result set as current, which RetrieveResults and
                // RetrieveContributions check.
                g_XResults.AreAltPVsCalculated = true;
                g_XResults.AreAlternativesPVsUpToDate = true;

                // 11.  Calculate contributions
                try
                {
                    // Contributions produce DtContributions, whose DecisionScore column supplies
                    // PriorityScores below.
                    bool bSuccess = g_XResults.Calculate_Contributions(g_HRC, dtPVs, g_LLCriteria, g_HBlocks, g_Scales, g_bIsModelReadyToCalc, g_CalParamaters);
                    if (!bSuccess)
                    {
                        error = g_XResults.Error;
                        return dt1;
                    }
                }
                catch (Exception exc)
                {
                    Debug.WriteLine(exc.Message);
                    error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
                    return dt1;
                }

                // Set only after contributions succeed, so a failure above leaves the external
                // results marked as not up to date.
                g_XResults.AreResultsUpToDate = true;

                // Match decision scores with priority scores for display
                if (g_XResults.DtPVs.Columns["PriorityScores"] == null)
                    g_XResults.DtPVs.Columns.Add(new DataColumn("PriorityScores", System.Type.GetType("System.Double")));

                // The counter tracks the row of DtContributions expected to line up with the
                // current DtPVs row.
                int counter = 0;
                foreach (DataRow dr in g_XResults.DtPVs.Rows)
                {
                    // Rows with an empty HBlockID are skipped but still advance the counter, so
                    // the position-based match stays aligned.
                    if (dr["HBlockID"] is DBNull)
                    {
                        counter++;
                        continue;
                    }
                    
                    // Fast path: if the row at the same position has the same HBlockID, its score
                    // is copied and the counter moves on. For example, DtPVs row 2 with ID 102
                    // matching DtContributions row 2 copies that row's score and sets the counter
                    // to 3.
                    if (Convert.ToInt32(dr["HBlockID"], CultureInfo.InvariantCulture) ==
                        Convert.ToInt32(g_XResults.DtContributions.Rows[counter]["HBlockID"],
                            CultureInfo.InvariantCulture))
                    {
                        dr["PriorityScores"] = g_XResults.DtContributions.Rows[counter]["DecisionScore"];
                        counter++;
                    }
                    else
                    { // exhaustive search
                        // Otherwise every contributions row is scanned, the last row with a
                        // matching ID supplies the score, and the counter is not advanced.
                        foreach (DataRow drsearch in g_XResults.DtContributions.Rows)
                        {
                            if (Convert.ToInt32(dr["HBlockID"], CultureInfo.InvariantCulture) ==
                                Convert.ToInt32(drsearch["HBlockID"], CultureInfo.InvariantCulture))
                                dr["PriorityScores"] = drsearch["DecisionScore"];
                        }
                    }
                }

                // Cleans a copy, so g_XResults.DtPVs keeps its PriorityScores column for later
                // calls.
                return g_XResults.CleanForOutputToEmds(g_XResults.DtPVs.Copy(), "priority values table");
            }
            catch (Exception exc)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
                return dt1;
            }
        }

        /// <summary>
        /// Scores external rows using a mapping table supplied by the caller instead of
        /// g_MappingTable. It skips the UseExternalAlternatives, completeness and column-presence
        /// checks, and has no per-row or per-column catch, so any failure ends the whole call with
        /// the empty clone.
        /// </summary>
        public DataTable ExecuteAgainstDataTable(DataTable InputDataTable, DataTable MappingTable)
        {
            DataTable dt1 = InputDataTable.Clone();
            if (!IsModelLoaded)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "RetrieveAltRawRatings");
                return dt1;
            }

            error = new EMDSErrorInfo();

            try
            {
                // The external results are cleared before any input is read, so a failure leaves
                // g_XResults empty or partly filled.
                g_XResults = new ColResults();

                ClsMappingTable clsMappingTable = new ClsMappingTable();
                ClsResult clsResults = new ClsResult();

                // this can only be done after the model is loaded
                bool bIsDataSummaryLevel = true;
                // The same criterion level and table layout as the other overload are used, so
                // both overloads produce results with the same columns.
                List<ClsHBlock> lstblocksInLevel = g_HBlocks.GetList_BlocksInLevel(g_HRC, g_HRC.LevelCount - 2,
                    bIsDataSummaryLevel, true);

                // 3. create a data table off the list like this:

                string sTableName = "XAltData";
                string sNameCol = clsResults.TagAltName;
                string sIndexCol = clsResults.TagAltCounter;
                bool bUseDataTypesFromList = true;
                DataTable dtPVsInput = prvConfigureTableColsFromList(lstblocksInLevel, sTableName, sNameCol, bUseDataTypesFromList, typeof(double), sIndexCol);


                // 3.a.  For each alternative in the inputdata table, create a new ClsResult and put its values in dtPVsInput
                for (int i = 0; i < InputDataTable.Rows.Count; i++)
                {

                    DataRow InputRow = InputDataTable.Rows[i];

                    DataRow dr1 = dtPVsInput.NewRow();


                    string altName = string.Empty;
                    string xid  = string.Empty;

                    // prepare the data into the dtPVs pre-aggregated format
                    // use the mapping table columns to match up the data
                    foreach (DataColumn column in InputDataTable.Columns)
                    {
                        // determine if the original column in InputDataTable is found in the MappingTable
                        foreach (DataRow dr in MappingTable.Rows)
                        {
                            string myInColumnName = column.ColumnName;
                            // Each input column is compared, ignoring case, with every mapping
                            // row's data-source field name, so one input column can feed several
                            // mapping rows.
                            if (myInColumnName.Equals(dr[clsMappingTable.TagDataSourcesFieldNames].ToString(), StringComparison.CurrentCultureIgnoreCase))
                            {
                                // then you know the column name in dtPVs should be dr[clsMappingTable.TagModelFieldName];
                                string sCol = dr[clsMappingTable.TagModelFieldName].ToString();
                                // When the mapping row's model field ID parses as an integer, the
                                // criterion's current name replaces the model field name from the
                                // mapping row.
                                if (int.TryParse(dr[clsMappingTable.TagModelFieldId].ToString(), out int nHbId))
                                    sCol = g_HBlocks.GetCriterion(nHbId).Name;

                                // A DBNull flag counts as false, so a missing display or key flag
                                // is treated as an ordinary data field.
                                bool bIsDataSummaryDisplayFieldName = dr[clsMappingTable.TagIsDisplayField] != DBNull.Value && Convert.ToBoolean(dr[clsMappingTable.TagIsDisplayField]);
                                if (bIsDataSummaryDisplayFieldName)
                                    altName = InputRow[myInColumnName].ToString();

                                bool bIsKeyField = dr[clsMappingTable.TagIsKeyField] != DBNull.Value && Convert.ToBoolean(dr[clsMappingTable.TagIsKeyField]);
                                if (bIsKeyField)
                                    xid = InputRow[myInColumnName].ToString();

                                // then just skip the display and key fields
                                if (bIsDataSummaryDisplayFieldName | bIsKeyField)
                                    continue;

                                // find the sCol in the dtPVsInput
                                DataColumn Dcol = dtPVsInput.Columns[sCol];

                                // If the mapping names a column that the input table lacks, Dcol
                                // is null, the DataType access throws, and the outer catch returns
                                // the empty clone.
                                switch (Type.GetTypeCode(Dcol.DataType))
                                {
                                    case TypeCode.String:
                                        if (InputRow[myInColumnName] != DBNull.Value && InputRow[myInColumnName].ToString().Trim() != string.Empty)
                                            dr1[sCol] = InputRow[myInColumnName].ToString();
                                        else
                                            dr1[sCol] = gCONST.WEIGHT_VERBAL_UNRATED;
                                        break;
                                    case TypeCode.Double:
                                        if (InputRow[myInColumnName] != DBNull.Value && InputRow[myInColumnName].ToString().Trim() != string.Empty)
                                            dr1[sCol] = Convert.ToDouble(InputRow[myInColumnName], CultureInfo.InvariantCulture);
                                        else
                                            dr1[sCol] = gCONST.WEIGHT_DBL_UNRATED;
                                        break;
                                    default:// includes booleans => TypeCode.Double (e.g. booleans would convert to 0 or 1)
                                        dr1[sCol] = Convert.ToDouble(InputRow[myInColumnName], CultureInfo.InvariantCulture);
                                        break;
                                }
                            }
                        }
                    }

                    // prepare for the next alternative
                    ClsResult resultALt = new ClsResult(i, altName, xid);
                    // As in the other overload, row i becomes alternative counter i and its
                    // HBlockID comes from the result just added.
                    g_XResults.LstResults.Add(resultALt);
                    dr1[resultALt.TagAltName] = altName;
                    dr1[resultALt.TagAltCounter] = i;
                    dr1["HBlockID"] = g_XResults.LstResults[i].HbLockId;
                    dtPVsInput.Rows.Add(dr1);

                    // Set inside the loop, so an empty input table leaves the flag at its earlier
                    // value.
                    g_XResults.AreAlternativesLoaded = true;

                }

                // calculate the priorities for the given data table
                DataTable dtPVs = g_XResults.Calculate_PVs(dtPVsInput, g_HRC, g_LLCriteria, g_HBlocks, g_Scales);
                // A failed priority calculation returns the empty clone, and contributions are not
                // computed.
                if (g_XResults.Error.ErrorNumber != (int)EnCdpErrCodes.CercNoError)
                {
                    error = g_XResults.Error;
                    return dt1;
                }
                g_XResults.AreAltPVsCalculated = true;
                g_XResults.AreAlternativesPVsUpToDate = true;

                    // 11.  Calculate contributions
                    bool bSuccess = g_XResults.Calculate_Contributions(g_HRC, dtPVs, g_LLCriteria, g_HBlocks, g_Scales, g_bIsModelReadyToCalc, g_CalParamaters);
                // On success, AreResultsUpToDate is set so that RetrieveResults accepts the
                // external results.
                if (!bSuccess) {
                        error = g_XResults.Error;
                        return dt1;
                }
                    g_XResults.AreResultsUpToDate = true;


                // Match decision scores with priority scores for display
                if (g_XResults.DtPVs.Columns["PriorityScores"] == null)
                    g_XResults.DtPVs.Columns.Add(new DataColumn("PriorityScores", System.Type.GetType("System.Double")));

                // Same matching as in the other overload: position first, then a full scan in
                // which the last match wins.
                int counter = 0;
                foreach (DataRow dr in g_XResults.DtPVs.Rows)
                {
                        if (dr["HBlockID"] is DBNull)
                        {
                            counter++;
                            continue;
                        }

                        if (Convert.ToInt32(dr["HBlockID"], CultureInfo.InvariantCulture) ==
                        Convert.ToInt32(g_XResults.DtContributions.Rows[counter]["HBlockID"], CultureInfo.InvariantCulture))
                        {
                            dr["PriorityScores"] = g_XResults.DtContributions.Rows[counter]["DecisionScore"];
                            counter++;
                        }
                        else
                        { // exhaustive search
                            foreach (DataRow drsearch in g_XResults.DtContributions.Rows)
                            {
                                if (Convert.ToInt32(dr["HBlockID"]) ==
                                    Convert.ToInt32(drsearch["HBlockID"]))
                                    dr["PriorityScores"] = drsearch["DecisionScore"];
                            }
                        }
                }

                // The cleaned copy is returned, while g_XResults keeps its own tables for the
                // Retrieve methods.
                return g_XResults.CleanForOutputToEmds(g_XResults.DtPVs.Copy(), "priority values table");
            }
            catch (Exception exc)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
                return dt1;
            }
        }

        /// <summary>
        /// Returns one row per alternative, taken from the external or internal result set
        /// according to UseExternalAlternatives. The rows are sorted by decision score from highest
        /// to lowest, and the chosen result set must be marked up to date.
        /// </summary>
        public DataTable RetrieveResults()
        {
            DataTable dtResults = new DataTable("Results");
            if (!IsModelLoaded)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "RetrieveAltRawRatings");
                return dtResults;
            }

            error = new EMDSErrorInfo();

            // Exactly one of these two checks applies, chosen by UseExternalAlternatives, so stale
            // internal results do not block external ones and the reverse.
            if (g_CalParamaters.UseExternalAlternatives && !g_XResults.AreResultsUpToDate)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotreadyRequestedAltsNotloadedS3, "RetrieveResults",
                    "Decision Scores and Rules", "external");
                return dtResults;
            }

            if (!g_CalParamaters.UseExternalAlternatives && !g_Results.AreResultsUpToDate)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotreadyRequestedAltsNotloadedS3, "RetrieveResults",
                    "Decision Scores and Rules", "internal");
                return dtResults;
            }

            try
            {
                ClsResult clsr = new ClsResult();
                DataColumn[] cols =
                {
                    new DataColumn(clsr.TagAltName, typeof(string)),
                    new DataColumn(clsr.TagAltCounter, typeof(int)),
                    new DataColumn(clsr.TagAltIndex, typeof(int)),
                    new DataColumn(clsr.TagAltHbLockId, typeof(int)),
                    new DataColumn(clsr.TagAltXid, typeof(string)),
                    new DataColumn(clsr.TagAltDs, typeof(double)),
                    new DataColumn(clsr.TagAltPassRules, typeof(string))
                };

                dtResults.Columns.AddRange(cols);

                List<ClsResult> lstADSs = new List<ClsResult>();
                // ToList takes a snapshot, so the sort below does not reorder the stored results.
                lstADSs = g_CalParamaters.UseExternalAlternatives ? g_XResults.LstResults.ToList() : g_Results.LstResults.ToList();

                // OrderByDescending is a stable sort, so alternatives with equal scores keep their
                // stored order.
                foreach (ClsResult ADS in lstADSs.OrderByDescending(x => x.DecisionScore))
                {
                    DataRow row = dtResults.NewRow();
                    row[clsr.TagAltName] = ADS.Name;
                    row[clsr.TagAltCounter] = ADS.AltCounter;
                    row[clsr.TagAltIndex] = ADS.AltIndex;
                    row[clsr.TagAltHbLockId] = ADS.HbLockId;
                    row[clsr.TagAltXid] = ADS.AltXid;
                    // Math.Round rounds halves to the nearest even digit by default, so 0.125 at
                    // two places becomes 0.12. A ResultsDecimalPlaces value outside 0 to 15
                    // throws, and the catch below reports it.
                    row[clsr.TagAltDs] = Math.Round(ADS.DecisionScore, g_CalParamaters.ResultsDecimalPlaces);
                    // The pass-rules column is always filled with "N/A".
                    row[clsr.TagAltPassRules] = "N/A";
                    dtResults.Rows.Add(row);
                }

                // Only external results are passed through CleanForOutputToEmds; internal results
                // are returned as built.
                if (g_CalParamaters.UseExternalAlternatives)
                {
                    return g_XResults.CleanForOutputToEmds(dtResults,
                        "Contributions Table");
                }
                else
                {
                    return dtResults;
                }
            }
            catch (Exception exc)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
                return dtResults;
            }
        }

        /// <summary>
        /// Computes sensitivity to the weights for the alternative at RankID from the current
        /// result set. Only -1 and 0 are accepted; any other rank is rejected before the
        /// model-loaded check.
        /// </summary>
        public DataTable RetrieveSensitivity(int RankID = -1)
        {
            DataTable sensitivity = new DataTable();
            
            if (RankID != -1 && RankID != 0)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotYetImplementedS1,
                    "RetrieveSensitivity - with a specofied Rank that is not the current leading alternative.");
                return sensitivity;
            }
            else if (!IsModelLoaded)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "RetrieveSensitivity");
                return sensitivity;
            }

            error = new EMDSErrorInfo();
            try
            {
                if (!IsModelLoaded)
                {
                    error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "RetrieveSensitivity");
                    return sensitivity;
                }

                error = new EMDSErrorInfo();

                // The result set is chosen by UseExternalAlternatives, in the same way as in
                // RetrieveResults.
                ColResults cResults = new ColResults();
                string sAltOrigin = string.Empty;
                if (g_CalParamaters.UseExternalAlternatives)
                {
                    cResults = g_XResults;
                    sAltOrigin = "external";
                }
                else
                {
                    cResults = g_Results;
                    sAltOrigin = "internal";
                }

                // Sensitivity is computed only from results marked up to date, so Execute or
                // ExecuteAgainstDataTable must have completed first.
                if (!(cResults.AreResultsUpToDate))
                {
                    error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotreadyRequestedresultsNotNotuptodateS3,
                        "RetrieveContributions",
                        $"Contributions By Criteria for {sAltOrigin}alternatives", "recalculate");
                    return sensitivity;
                }

                // The calculation reads the current hierarchy, weights and calculation parameters,
                // and RankID is passed through unchanged.
                sensitivity =
                    cResults.Calculate_SensitivityToWeights(g_HRC, g_LLCriteria, g_HBlocks, g_Scales, g_bIsModelReadyToCalc,
                        g_CalParamaters, RankID);
                return sensitivity;
            }
            catch (Exception exc)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
                return sensitivity;
            }
        }

        /// <summary>
        /// Returns the contributions table for a target block and a source level, recalculating
        /// contributions when either differs from the values stored in the calculation parameters.
        /// Both arguments are ref, because invalid values are replaced with defaults that the
        /// caller receives back.
        /// </summary>
        public DataTable RetrieveContributions(ref int TargetNodeID, ref int SourceLevelID)
        {
            DataTable dtContributions = new DataTable("Contributions");

            if (!IsModelLoaded)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "RetrieveContributions");
                return dtContributions;
            }

            error = new EMDSErrorInfo();

            ColResults cResults = new ColResults();
            string sAltOrigin = string.Empty;
            if (g_CalParamaters.UseExternalAlternatives)
            {
                cResults = g_XResults;
                sAltOrigin = "external";
            }
            else
            {
                cResults = g_Results;
                sAltOrigin = "internal";
            }

            // Results that are not up to date set an error here but do not stop the method, which
            // still goes on and returns a table.
            if (!(cResults.AreResultsUpToDate))
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotreadyRequestedresultsNotNotuptodateS3, "RetrieveContributions",
                    "Contributions By Criteria for " + sAltOrigin + "alternatives", "recalculate");

            try
            {
                // the calculations might be outdated, check against recent changes
                bool bRecalcReqd = TargetNodeID != g_CalParamaters.ContributionsTargetHBlockId ||
                                   SourceLevelID != g_CalParamaters.ContributionsLevelIndex;

                // Recalculation happens only when the requested target or level differs from the
                // stored values. Because the values used are stored below, a repeat call with the
                // same arguments reuses the existing table.
                if (bRecalcReqd)
                {
                    int nGoaltHBlockId = g_HRC.GoalHBlockID;
                    int iTargetCriterionLevel = gCONST.NOT_FOUND_INT;
                    string sErrMsg = string.Empty;

                    try
                    {
                        ClsHBlock xBlock = g_HBlocks.GetCriterion(TargetNodeID);
                        iTargetCriterionLevel = xBlock.HbLockCell.Level;

                        // The target block must lie between the goal level and LevelCount - 2, and
                        // the source level must be no higher than the target and no lower than
                        // LevelCount - 2. With LevelCount 5 and a target on level 1, source levels
                        // 1 to 3 are accepted and 4 is rejected. When both tests fail, the second
                        // message replaces the first.
                        if (iTargetCriterionLevel < g_HRC.GoalLevelIndex ||
                            iTargetCriterionLevel > g_HRC.LevelCount - 2)
                            sErrMsg = $"TargetNodeID = {TargetNodeID} is not a valid node - it is an alternative.";
                        if (iTargetCriterionLevel > SourceLevelID || SourceLevelID > g_HRC.LevelCount - 2)
                            sErrMsg =
                                $"SourceLevelID = {SourceLevelID} is not a valid level - it is either above the level containing the traget node or the alternatives level.";
                    }
                    catch (Exception exc)
                    {
                        sErrMsg = exc.Message;
                    }

                    // Invalid input falls back to the goal block and the level just below the
                    // goal. These are written back through ref, and calculation continues with
                    // error set to invalid parameters.
                    if (sErrMsg != string.Empty)
                    {
                        TargetNodeID = g_HRC.GoalHBlockID;
                        SourceLevelID = g_HRC.GoalLevelIndex + 1;
                        error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodInvalidparamsS3, "RetrieveContributions",
                            sErrMsg, "Parameters have been set to defaults.");
                    }

                    // The values actually used are stored here, so later calls compare against
                    // them.
                    g_CalParamaters.ContributionsLevelIndex = SourceLevelID;
                    g_CalParamaters.ContributionsTargetHBlockId = TargetNodeID;

                    // The results are marked stale while contributions are rebuilt, and marked
                    // current again only on success.
                    cResults.AreResultsUpToDate = false;

                    // The calculation works on a copy of the priority-value table, so DtPVs itself
                    // is not passed in.
                    DataTable dtPVs = cResults.DtPVs.Copy();
                    bool bSuccess = cResults.Calculate_Contributions(g_HRC, dtPVs, g_LLCriteria, g_HBlocks,
                        g_Scales, g_bIsModelReadyToCalc, g_CalParamaters);
                    if (!bSuccess)
                    {
                        error = cResults.Error;
                        return dtContributions;
                    }

                    cResults.AreResultsUpToDate = true;
                }

                // A copy is returned, so the extra column added below does not change the stored
                // contributions table.
                dtContributions = cResults.DtContributions.Copy();

                ClsResult ADStemp = new ClsResult();
                // The extra column is named after the decision score tag with "Test" appended. It
                // is a string column, so the scores it holds are stored as text.
                string s1 = ADStemp.TagAltDs + "Test";

                dtContributions.Columns.Add(s1, typeof(string));
                foreach (DataRow dr in dtContributions.Rows)
                {
                    int iCounter = Convert.ToInt32(dr[ADStemp.TagAltCounter], CultureInfo.InvariantCulture);
                    // Rows whose alternative counter is NOT_APPLICABLE are not alternatives and
                    // get that constant instead of a score; every other row gets its alternative's
                    // decision score, looked up by counter.
                    if (iCounter == gCONST.NOT_APPLICABLE)
                    {
                        dr[s1] = gCONST.NOT_APPLICABLE;
                    }
                    else
                    {
                        dr[s1] = cResults.GetResult_ByAltCounter(iCounter).DecisionScore;
                    }
                }

                // External results are cleaned for output; internal results are returned as they
                // are.
                if (g_CalParamaters.UseExternalAlternatives)
                {
                    return g_XResults.CleanForOutputToEmds(dtContributions,
                        "Contributions Table");
                }

                return dtContributions;
            }
            catch (Exception exc)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
                return dtContributions;
            }
        }

        /// <summary>
        /// Computes trade-offs against a reference lowest criterion given by its block ID. An ID
        /// that is invalid or not a lowest criterion is replaced by the first lowest criterion's ID
        /// and written back through the ref argument.
        /// </summary>
        public DataTable RetrieveTradeOffs(ref int ReferenceLCriterionHBLockID)
        {
            DataTable dtTradeoffs = new DataTable();

            if (!IsModelLoaded)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercModelNotloadedS1, "RetrieveAltRawRatings");
                return dtTradeoffs;
            }

            error = new EMDSErrorInfo();

            string sErrMsg = string.Empty;
            // Read outside any try block, so a model with no lowest criteria throws
            // ArgumentOutOfRangeException to the caller.
            int iDefaultLCHandle = g_HBlocks.GetList_LowestCriteria()[0].HbLockId;

            try
            {
                // A lookup that throws is handled like a block that is not a lowest criterion,
                // with the exception's message used as the error text.
                ClsHBlock xBlock = g_HBlocks.GetCriterion(ReferenceLCriterionHBLockID);
                if (!xBlock.IsLowestCriterion) sErrMsg = $"The reference block with HBlockID {ReferenceLCriterionHBLockID} is not a lowest criterion";
            }
            catch (Exception exc)
            {
                sErrMsg = exc.Message;
            }

            if (sErrMsg != string.Empty)
            {
                ReferenceLCriterionHBLockID = iDefaultLCHandle;
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodInvalidparamsS3, "RetrieveContributions", sErrMsg, "Parameters have been set to defaults.");
            }


            // The trade-offs collection is built after any defaulting, so it always uses the ID
            // that is written back to the caller.
            ColTradeOffs colTradeoffs = new ColTradeOffs(g_HRC, g_HBlocks, g_LLCriteria, g_Scales, ReferenceLCriterionHBLockID);
            // The block ID is stored under TradeoffsReferenceLcIndex, which GetTradeoffs then
            // receives with the other calculation parameters.
            g_CalParamaters.TradeoffsReferenceLcIndex = ReferenceLCriterionHBLockID;
            dtTradeoffs = colTradeoffs.GetTradeoffs(g_CalParamaters);

            return dtTradeoffs;
        }

        /// <summary>
        /// Sets a not-implemented error whose argument is ToString(). With no override in this
        /// class, that is the full type name.
        /// </summary>
        public DataTable RetrieveStatistics()
        {
            error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotYetImplementedS1, ToString());
            DataTable dtStatistics = new DataTable();

            return dtStatistics;
        }

        public DataTable RetrieveRules()
        {
            error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotYetImplementedS1, ToString());
            DataTable Rules = new DataTable();
            return Rules;
        }

        public DataTable RetrieveRules(int AltKey)
        {
            error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotYetImplementedS1, ToString());
            DataTable Rules = new DataTable();

            return Rules;
        }

        public DataTable RetrieveUncertaintyPDFs(string AltID = "-1")
        {
            DataTable UncertaintyPDFs = new DataTable();

            if (AltID == "-1")
            {

            }

            return UncertaintyPDFs;
        }


        public DataTable RetrieveUncertaintyResults(Guid SessionID)
        {
            DataTable UncertaintyResults = new DataTable();

            return UncertaintyResults;
        }

        public DataTable RetrieveResultsByType(Guid SessionID, string ResultsTypeID)
        {
            error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotYetImplementedS1, ToString());
            DataTable ResultsTempTable = new DataTable();
            return ResultsTempTable;
        }

        /// <summary>
        /// Builds the pre-aggregated input table for the external calculations. On any exception it
        /// records a calculation error and returns whatever columns and rows were built up to that
        /// point.
        /// </summary>
        private DataTable prvConfigureTableColsFromList(List<ClsHBlock> ColList,
            string NameofTable, string RowsName, bool UseColDataTypes,
            Type maindatatype, string nameCol2 = "")
        {
            /*
             * Creates a table per specified list: a name column, an index column, one column per
             * block in the list and an HBlockID column. The first row holds the HBlockIDs of the columns.
             * 
             * UseColDataTypes = true derives each column's type from the block's primary scale
             * (verbal => string, otherwise double).
             * UseColDataTypes = false uses maindatatype for each column; if maindatatype is not
             * double, int nor bool, double is used.
             */

            ClsHBlock clsHBlock = new ClsHBlock();
            // An empty table name is replaced with "dtUnknown".
            if (NameofTable == string.Empty) NameofTable = "dtUnknown";
            string nameCol_2 = nameCol2;
            // Without a second column name, the block-ID tag names the second column. The callers
            // in this class pass the alternative-counter tag.
            if (nameCol2 == string.Empty) nameCol_2 = clsHBlock.XmltagHBlockId;

            DataTable dtAll = new DataTable(NameofTable);
            try
            {
                DataColumn[] colsDtAll =
                {
                    new DataColumn(RowsName, typeof(string)),
                    new DataColumn(nameCol_2, typeof(int))
                };
                dtAll.Columns.AddRange(colsDtAll);

               
                foreach (ClsHBlock ColOption in ColList)
                {
                    string mytablecolname = ColOption.Name;
                    // Blocks with blank names get the column name "<phantom>"; a second one is
                    // then renamed by the duplicate-suffix rule below.
                    if (mytablecolname.Trim() == string.Empty) mytablecolname = "<phantom>";

                    // Same suffix rule as in RetrieveAltRawRatings: "Cost" taken gives "Cost***1",
                    // and if that is also taken, "Cost***12".
                    if (dtAll.Columns.Contains(mytablecolname))
                    {
                        mytablecolname = mytablecolname + "***";
                        for (int i = 1; i < ColList.Count; i++)
                        {
                            mytablecolname = mytablecolname + i.ToString();
                            if (!(dtAll.Columns.Contains(mytablecolname)))
                            {
                                break;
                            }
                        }
                    }

                    if (UseColDataTypes)
                    {
                        ScalesType RDScaleType = ColOption.RatingsViewsCollection()
                            .PrimaryRatingsView(ColOption.RatingsType).ScaleType;
                        if (RDScaleType == ScalesType.eST_Verbal)
                            dtAll.Columns.Add(mytablecolname, typeof(string));
                        else
                            dtAll.Columns.Add(mytablecolname, typeof(double));
                    }
                    else
                    {
                        // handles double, int and bool; anything else becomes double
                        if (maindatatype == typeof(double)) dtAll.Columns.Add(mytablecolname, typeof(double));
                        if (maindatatype == typeof(int)) dtAll.Columns.Add(mytablecolname, typeof(int));
                        if (maindatatype == typeof(bool)) dtAll.Columns.Add(mytablecolname, typeof(bool));

                        if (!(dtAll.Columns.Contains(mytablecolname))) dtAll.Columns.Add(mytablecolname, typeof(double));
                    }
                }

                // The HBlockID column is added last, after every block column, so block i stays at
                // column index i + 2.
                dtAll.Columns.Add("HBlockID", typeof(int));

                // The header row holds each block's ID under its column, "HBlockIDs >>" in the
                // name column and NOT_APPLICABLE as its counter. Its trailing HBlockID cell is
                // left empty.
                DataRow dr1 = dtAll.NewRow();
                int FirstInputColIndex = 2;
                dr1[RowsName] = "HBlockIDs >>";
                dr1[nameCol_2] = gCONST.NOT_APPLICABLE;
                for (int i = 0; i < ColList.Count; i++)
                {
                    ClsHBlock ColOption = ColList[i];
                    string mytablecolname = dtAll.Columns[FirstInputColIndex + i].ColumnName;
                    dr1[mytablecolname] = ColOption.HbLockId;
                }

                dtAll.Rows.Add(dr1);

            }
            catch (Exception exc)
            {
                // Errors are reported through the shared error property, not thrown, so callers
                // must check error after building the table.
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcXFailedS3, "prvConfigureTableColsFromList", "Accumalted Values", exc.Message);
            }

            return dtAll;
        }
    }

    /// <summary>
    /// Plain holder for the identifying strings that the WDObj constructor assigns.
    /// </summary>
    public class Application
    {
        public string AppName { get; set; }
        public string Version { get; set; }
        public string CDPName { get; set; }
    }
}
