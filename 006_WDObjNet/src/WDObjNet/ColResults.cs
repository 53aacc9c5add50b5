/*
 * Collects one ClsResult per alternative and turns criterion priority vectors (PVs) into
 * DataTables of per-alternative results: PVs, values at a chosen hierarchy level, contributions,
 * decision scores and weight sensitivity. A loading constructor fills LstResults and sets
 * AreAlternativesLoaded, which most calculation methods check before doing anything. Calculate_PVs
 * stores its table in DtPVs. The DataTable overload of Calculate_Contributions and
 * Calculate_SensitivityToWeights then read PV tables laid out that way, and the sensitivity method
 * also ranks by DecisionScore, so PVs and scores should be calculated first. Calculation methods
 * report failure through the shared Error field, which each one resets on entry. Every table built
 * by PrvConfigureTableColsFromList holds a header row of HBlock IDs at index 0, so data for
 * LstResults[i] sits in row i + 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlTypes;
using System.Globalization;
using System.Xml;
using System.Data;
using System.Diagnostics;

namespace WDObjNet
{
    /*! \brief
    *	The colResults class is a collection of ClsResult objects
    *	Each ClsResult stores the results of processing for an Alternative,
    *	including the Decsion Score, Priority, and Contributions of an Alternaive
    *	with respect to each criterion in the HBlock Hierarchy
    **/
   internal class ColResults
   {
        #region members 
        /// <summary>
        /// Per-alternative values at the contributions level, before they are scaled by each level
        /// block's accumulated weight; rebuilt by Calculate_Contributions with the usual header row
        /// at index 0.
        /// </summary>
        internal DataTable DtAVs = new DataTable();
        /// <summary>
        /// Rows are the blocks at the contributions level and columns are the blocks one level
        /// above the bottom; each cell is the mini accumulated weight of that column block, taken
        /// right after weights were recalculated for the row's block.
        /// </summary>
        internal DataTable DtMiniAWs = new DataTable();
        /// <summary>
        /// A copy of DtAVs in which each level-block cell is multiplied by that block's
        /// AccumulatedWeight and rounded; the DataTable overload of Calculate_Contributions also
        /// adds a decision score column.
        /// </summary>
        public DataTable DtContributions = new DataTable();
        /// <summary>
        /// A copy of the last table built by Calculate_PVs; Calculate_SensitivityToWeights finds
        /// alternatives in it by the "AltCounter" column and finds criteria through the HBlock IDs
        /// in its header row.
        /// </summary>
        public DataTable DtPVs = new DataTable();
        /// <summary>
        /// Shared status for the whole collection: calculation methods set it to CercNoError on
        /// entry and overwrite it on any failure, so it reflects only the most recent call and must
        /// be read right after that call.
        /// </summary>
        public EMDSErrorInfo Error = new EMDSErrorInfo();
        /// <summary>
        /// Column name that CleanForOutputToEmds renames to "DisplayName" on output.
        /// </summary>
        public string TagAlternatives = "Alternatives";
        /// <summary>
        /// The order of this list matters: calculation loops pair LstResults[i] with table row i +
        /// 1, so the list and the tables must keep the same alternative order.
        /// </summary>
        public List<ClsResult> LstResults = new List<ClsResult>();

        #endregion

        #region constructors
        /// <summary>
        /// Creates an empty collection; with AreAlternativesLoaded false, the calculation methods
        /// that check the flag return CercCalcAlternativesNotLoadedS3 until a loading constructor
        /// is used.
        /// </summary>
        public ColResults()
        {
            Error = CdpErrors.GetEmdsErrorInfo( EnCdpErrCodes.CercNoError);
		    AreResultsUpToDate = false;
		    AreAlternativesLoaded = false;
        }

        /// <summary>
        /// Wraps each alternative of the collection in a ClsResult, keeping the collection's order,
        /// which later pairs with table row positions.
        /// </summary>
        public ColResults(ColAlternatives alternatives )
        {
            try {
			    AreAlternativesLoaded = false;
			    LstResults.Clear();

                foreach (ClsAlternative alternative in alternatives.LstAlternatives)
                {
                    ClsResult result = new ClsResult(alternative);
                    // The first alternative whose ClsResult reports an error stops the loop and
                    // its error becomes this collection's Error; results built before it stay in
                    // the list.
                    if (result.Error.ErrorNumber != 0)
                    {
                        Error = result.Error;
                        break;
                    }
                    else LstResults.Add(result);
                }


                // Reached after a break as well, so the loaded flag can be true with only part of
                // the alternatives present; callers should check Error too.
                AreAlternativesLoaded = true;
			    AreResultsUpToDate = false;
            }
		    catch (Exception ex) {
			    // Because AreAlternativesLoaded is only set after the loop, an exception leaves it
			    // false and every later calculation that checks it refuses to run.
			    Error = CdpErrors.GetEmdsErrorInfo( EnCdpErrCodes.CercDatastructConstructorFailEx1S, "colResults(XmlNode xmlResultsNode, colHBlocks hblocks) ",
				    "colResults", ex.Message );
		    }
        }

        /// <summary>
        /// Builds one ClsResult per row of an external alternatives table, passing the row position
        /// as well as the row.
        /// </summary>
        public ColResults(DataTable externalAlts)
        {
            try
            {
                AreAlternativesLoaded = false;
                LstResults.Clear();

                for (int i = 0; i < externalAlts.Rows.Count; i++)
                {
                    DataRow alternative = externalAlts.Rows[i];
                    
                    // The row index i is handed to ClsResult, so the numbering of results follows
                    // the row order of externalAlts.
                    ClsResult result = new ClsResult(i, alternative);
                    if (result.Error.ErrorNumber != 0)
                    {
                        // Same stop-on-first-error rule as the ColAlternatives constructor:
                        // earlier rows are kept and the failing row's error is recorded.
                        Error = result.Error;
                        break;
                    }
                    else LstResults.Add(result);
                }


                // Set even when the loop stopped early, so Error has to be checked alongside the
                // flag.
                AreAlternativesLoaded = true;
                AreResultsUpToDate = false;
            }
            catch (Exception ex)
            {
                // An exception here leaves AreAlternativesLoaded false, which blocks later
                // calculations that check the flag.
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercDatastructConstructorFailEx1S, "colResults(XmlNode xmlResultsNode, colHBlocks hblocks) ",
                    "colResults", ex.Message);
            }
        }

        #endregion

        #region flags

        /// <summary>
        /// Set true by Calculate_DecisionScores and both Calculate_Contributions overloads once
        /// scores or contributions have been written.
        /// </summary>
        public bool AreResultsUpToDate {get; set;} 

        /// <summary>
        /// Guard used by most calculation methods; false until a loading constructor finishes its
        /// loop.
        /// </summary>
        public bool AreAlternativesLoaded { get; set; } 

        /// <summary>
        /// Cleared at the start of each Calculate_PVs call and set true only after every row is
        /// built, so a failed run leaves it false.
        /// </summary>
        public bool AreAlternativesPVsUpToDate { get; set; }

        public bool AreAltPVsCalculated { get; set; }

        #endregion flags
        #region methods


        /// <summary>
        ///     helper method
        ///     
        /// </summary>
        /// <param name="hBlockId"></param>
        /// <returns></returns>
        public ClsResult GetResult_ByHBlockID(int hBlockId)
        {
            // Returns the first result in list order whose HbLockId matches; when none matches,
            // indexing the empty query throws, the catch absorbs it and a default-constructed
            // ClsResult is returned instead.
            ClsResult returnResult = new ClsResult();
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            EMDSErrorInfo tempError;
            try
            {
                // With duplicate IDs only the earliest entry in LstResults is ever returned.
                List<ClsResult> resultQuery = LstResults.Where(ll => ll.HbLockId == hBlockId).ToList();
                returnResult = resultQuery[0];
            }
            catch (Exception ex)
            {
                tempError = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3,
                    "GetResult_ByHBlockID", "HBlockID=" + hBlockId.ToString(),
                     "Returns a Result for an Alternative. Specific Error: " + ex.Message);
            }
            return returnResult;
        }
        public ClsResult GetResult_ByAltIndex(int altIndex)
        {
            // Same lookup pattern keyed on AltIndex: first match wins, and a miss yields a
            // default-constructed ClsResult rather than an exception.
            ClsResult returnResult = new ClsResult();
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            EMDSErrorInfo tempError;
            try
            {
                List<ClsResult> resultQuery = LstResults.Where(ll => ll.AltIndex == altIndex).ToList();
                returnResult = resultQuery[0];
            }
            catch (Exception ex)
            {
                tempError = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3,
                    "GetResult_ByAltIndex", "AltIndex=" + altIndex.ToString(),
                     "Returns a Result for an Alternative. Specific Error: " + ex.Message);
            }
            return returnResult;
        }
        public ClsResult GetResult_ByAltCounter(int altCounter)
        {
            // Same lookup pattern keyed on AltCounter; CleanForOutputToEmds relies on it to map
            // table rows back to results.
            ClsResult returnResult = new ClsResult();
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            EMDSErrorInfo tempError;
            try
            {
                List<ClsResult> resultQuery = LstResults.Where(ll => ll.AltCounter == altCounter).ToList();
                returnResult = resultQuery[0];
            }
            catch (Exception ex)
            {
                tempError = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3,
                    "GetResult_ByAltCounter", "AltCounter=" + altCounter.ToString(),
                     "Returns a Result for an Alternative. Specific Error: " + ex.Message);
            }
            return returnResult;
        }

        /// <summary>
        /// Builds the AltPVs table from the PVs stored on the lowest-level criteria: one row per
        /// alternative, one double column per selected block on the level above the bottom. It
        /// returns an empty table when alternatives are not loaded and null when PV recalculation
        /// or table setup fails.
        /// </summary>
        public DataTable  Calculate_PVs(clsHierarchy hierarchy, colLLCriteria llcs, ColHBlocks hblocks, colScales scales, ClsCalcParameters calcParms)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            
            DataTable dtAltPVs = new DataTable("AltPVs");
            try
            {
                // The error source text names Calculate_Contributions, but this guard belongs to
                // Calculate_PVs.
                if (!this.AreAlternativesLoaded)
                {
                    this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcAlternativesNotLoadedS3,
                        "colResults.Calculate_Contributions ", "List Empty", "");
                    return dtAltPVs;
                }

                // Cleared before any work so that an early return or exception never leaves a
                // stale true value.
                this.AreAlternativesPVsUpToDate = false;

                // Refreshes the criteria PVs so the GetPV calls below read values that match the
                // current ratings and scales.
                bool bTotalsAreCurrent = llcs.RecalcPriorityVectors(hierarchy, hblocks, scales);
                if (!bTotalsAreCurrent)
                {
                    this.Error = llcs.error;
                    return null;
                }
                //STEP 2: recurse up the tree, starting with 2nd lowest priorities and multipying up the tree until we reach
                //the designated level for contributions - that will be the column headers in dtMiniAWs

                int indexOfConLevel = calcParms.ContributionsLevelIndex;
                bool bOnlySelectedBlocks = true;
                // LevelCount - 2 selects the level directly above the lowest level; with
                // LevelCount 4 the blocks come from level index 2, and each one maps to a
                // lowest-level criterion through its LlIndex.
                List<ClsHBlock> lstHBlocksInLevel = hblocks.GetList_BlocksInLevel(hierarchy, (hierarchy.LevelCount - 2), bOnlySelectedBlocks, butNoCarets: false);
                string tableName = "AltPVs";
                string firstColHeader = "Alternatives";
                string secondColName = "AltCounter";
                // Resulting layout: column 0 holds names, column 1 holds AltCounter, then one
                // double column per block in list order, then an HBlockID column, with a header
                // row of block IDs at index 0.
                dtAltPVs = PrvConfigureTableColsFromList(lstHBlocksInLevel, tableName, firstColHeader, typeof(double), secondColName);

                // PrvConfigureTableColsFromList reports failure only through Error, so this check
                // is what stops a half-built table from being filled.
                if (this.Error.ErrorNumber != 0) return null;
                //STEP3:
                for (int iAlt = 0; iAlt < this.LstResults.Count; iAlt++)
                {
                    ClsResult alternResult = this.LstResults[iAlt];

                    DataRow dtRow = dtAltPVs.NewRow();
                    dtRow[firstColHeader] = alternResult.Name;
                    // The AltCounter column is how Calculate_SensitivityToWeights later finds this
                    // row again in DtPVs.
                    dtRow[secondColName] = alternResult.AltCounter;

                    for (int iChild = 0; iChild < lstHBlocksInLevel.Count; iChild++)
                    {
                        ClsHBlock hbChild = lstHBlocksInLevel[iChild];
                        clsLLCriterion llCriterion = llcs.GetLCriterion_ByLLIndex(hbChild.LlIndex);
                        double cellValue = llCriterion.GetPV(alternResult.AltCounter);
                        // The + 2 skips the name and AltCounter columns; it works because the
                        // block columns were added in the same order as lstHBlocksInLevel,
                        // directly after those two.
                        dtRow[iChild + 2] = cellValue;
                    }
                    // Because the header row already occupies index 0, the row for
                    // LstResults[iAlt] lands at index iAlt + 1.
                    dtAltPVs.Rows.Add(dtRow);
                }
                this.AreAlternativesPVsUpToDate = true;  //keeps them from being calculated more than once
                // DataTable.Copy duplicates structure and data, so later edits to the returned
                // table do not change DtPVs.
                this.DtPVs = dtAltPVs.Copy();
                return dtAltPVs;
            }
            catch (Exception e)
            {
                // On an exception the partly filled table is returned with Error set, so callers
                // must check Error rather than test for null.
                this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcXFailedS3,
                    "colResults.Calculate_PVs", "Calculate_PVs", e.Message);
                return dtAltPVs;
            }
        }

        /// <summary>
        /// Derives PVs directly from raw ratings in dtAltRatings instead of reading stored
        /// criterion PVs. Each cell is converted with the scale of the nearest non-phantom ancestor
        /// of the column's block. Unlike the other overload, it neither checks
        /// AreAlternativesLoaded nor recalculates priority vectors.
        /// </summary>
        public DataTable Calculate_PVs(DataTable dtAltRatings, clsHierarchy hierarchy, colLLCriteria llcs, ColHBlocks hblocks,
            colScales scales)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);

            DataTable dtAltPVs = new DataTable("AltPVs");
            try
            {

                this.AreAlternativesPVsUpToDate = false;


                //STEP 2: recurse up the tree, starting with 2nd lowest priorities and multipying up the tree until we reach
                //the designated level for contributions - that will be the column headers in dtMiniAWs
                bool bOnlySelectedBlocks = true;
                bool bIncludePhantomAncestors = true; //Lowest Ls can be Phantoms
                // Passes true in the fourth position so the lowest blocks may include phantoms,
                // whose rating setup is taken from an ancestor below.
                List<ClsHBlock> lstHBlocksInLevel = hblocks.GetList_BlocksInLevel(hierarchy, (hierarchy.LevelCount - 2), bOnlySelectedBlocks, bIncludePhantomAncestors);
                string tableName = "AltPVs";
                string firstColHeader = "Alternatives";
                string secondColName = "AltCounter";
                dtAltPVs = PrvConfigureTableColsFromList(lstHBlocksInLevel, tableName, firstColHeader, typeof(double), secondColName);

                if (this.Error.ErrorNumber != 0) return null;

                // This instance is only used to read the column tag names TagAltName and
                // TagAltCounter.
                ClsResult result = new ClsResult();
                double dblWeight = 0;
                string verbalWeight = "";
                double pv = 0;
                //STEP3:
                for (int iAlt = 0; iAlt < this.LstResults.Count; iAlt++)
                {
                    ClsResult alternResult = this.LstResults[iAlt];

                    DataRow dtRow = dtAltPVs.NewRow();
                    // Assumes dtAltRatings lists alternatives in the same order as LstResults,
                    // after a header row, with rating columns starting at index 2 in the same
                    // order as lstHBlocksInLevel.
                    DataRow dtAltRatRow = dtAltRatings.Rows[iAlt + 1];  //the 0th roww is headers only
                    dtRow[firstColHeader] = dtAltRatRow[result.TagAltName];
                    dtRow[alternResult.TagAltCounter] = dtAltRatRow[result.TagAltCounter];
                    // The HBlockID column exists because PrvConfigureTableColsFromList appends it
                    // whenever the table lacks one.
                    dtRow["HBlockID"] = alternResult.HbLockId;  //this is selected from the dtAltRatings column so the HBlock wil always be in the pIn model or a HBlockException will be thown

                    for (int iChild = 0; iChild < lstHBlocksInLevel.Count; iChild++)
                    {
                        try
                        {
                            ClsHBlock hbChild = lstHBlocksInLevel[iChild];
                            // Ratings type and scale indexes are read from the nearest non-phantom
                            // ancestor because a phantom block may not carry its own rating view.
                            ClsHBlock hbAnc = hblocks.Walk_GetNonPhantomAncestor(hbChild.HbLockId, hierarchy);
                            clsLLCriterion llCriterion = llcs.GetLCriterion_ByLLIndex(hbChild.LlIndex);
                            ScalesType rType = hbAnc.RatingsViewsCollection().PrimaryRatingsView(hbAnc.RatingsType).ScaleType;
                            clsScale scale = new clsScale();
                            // Verbal ratings: the unrated marker maps straight to gCONST.PV_AVG;
                            // any other text is passed to CalcPV with a numeric weight of 0 and
                            // the ancestor's verbal scale.
                            if (rType == ScalesType.eST_Verbal)
                            {
                                if (dtAltRatRow[iChild + 2].ToString() == gCONST.WEIGHT_VERBAL_UNRATED) pv = gCONST.PV_AVG;
                                else
                                {

                                    verbalWeight = dtAltRatRow[iChild + 2].ToString();
                                    dblWeight = 0;
                                    scale = scales.GetScale(rType, hbAnc.ScaleIndexVerbal);
                                    pv = llCriterion.CalcPV(scale, dblWeight, verbalWeight);
                                }
                            }
                            else
                            {
                                // Non-verbal ratings are parsed with the invariant culture, so a
                                // stored "0.5" reads as 0.5 whatever the machine's locale; the
                                // unrated sentinel maps to gCONST.PV_AVG.
                                dblWeight = Convert.ToDouble(dtAltRatRow[iChild + 2], CultureInfo.InvariantCulture);
                                if (dblWeight == gCONST.WEIGHT_DBL_UNRATED) pv = gCONST.PV_AVG;
                                else
                                {
                                    verbalWeight = "";
                                    dblWeight = Convert.ToDouble(dtAltRatRow[iChild + 2], CultureInfo.InvariantCulture);
                                    // Numeric ratings use the ancestor's numeric scale index,
                                    // while verbal ratings above use ScaleIndexVerbal.
                                    scale = scales.GetScale(rType, hbAnc.ScaleIndexNumeric);
                                    pv = llCriterion.CalcPV(scale, dblWeight, verbalWeight);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.WriteLine(e.Message);
                            // Rethrown after logging, so one bad cell aborts the whole table; the
                            // outer catch records the error and returns the rows built so far.
                            throw;
                        }
                        // pv is assigned in every branch above, so each cell gets the value
                        // computed for its own rating.
                        dtRow[iChild + 2] = pv;
                    }
                    dtAltPVs.Rows.Add(dtRow);
                }
                this.AreAlternativesPVsUpToDate = true;  //keeps them from being calculated more than once
                this.DtPVs = dtAltPVs.Copy();
                return dtAltPVs;
            }
            catch (Exception e)
            {
                // The source text names Calculate_Contributions although the failure came from
                // this overload of Calculate_PVs.
                this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcXFailedS3,
                    "colResults.Calculate_Contributions(dtAltRatings)", "Contributions by Criteria", e.Message);
                return dtAltPVs;
            }
        }
        /// <summary>
        /// This methods calculates decision scores
        /// This method also "excercises" the model by recalculating priority vectors and implementing modelweights in the colLCriteria collection.
        /// If you need to restore previous selectedWeights and restore priority vectors, you need then to call the calculation methods for the UI. If you don't
        /// you can wait until the next calculation to get back to a fresh set of PVs and matching Weights
        /// </summary>
        /// <param name="hierarchy"></param>
        /// <param name="llcs"></param>
        /// <param name="hblocks"></param>
        /// <param name="scales"></param>
        /// <param name="isModelReadyToCalc"></param>
        /// <param name="calcParms"></param>
        /// <returns></returns>
        public bool Calculate_DecisionScores(clsHierarchy hierarchy, colLLCriteria llcs, ColHBlocks hblocks, colScales scales, 
            bool isModelReadyToCalc, ClsCalcParameters calcParms)
        {
            // Reset first so that a successful run leaves no error from an earlier call.
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);

            try {
			    if (!this.AreAlternativesLoaded) {
				    this.Error = CdpErrors.GetEmdsErrorInfo( EnCdpErrCodes.CercCalcAlternativesNotLoadedS3,
					    "colResults.CalculateDecisionScores ", "List Empty", "");
				    return false;
			    }
                // The caller decides readiness; the model itself is not inspected here.
                if (!isModelReadyToCalc)
                {
				    this.Error = CdpErrors.GetEmdsErrorInfo( EnCdpErrCodes.CercCalcModelNotReadyS3,
					    "colResults.CalculateDecisionScores ", "PVs not current, or model disconnected.","");
				    return false;
			    }
                
                //STEP 2: recalc priorities of HBlock Lowest level and recalc LCriteria
                //note the double type for decision scores allows for rounding error if we don't correct below
                bool bTotalsAreCurrent = llcs.RecalcPriorityVectors(hierarchy, hblocks, scales);
                if (!bTotalsAreCurrent) {
				    this.Error = llcs.error;
				    return false;
			    }
			    //STEP3:
                double dblScore = 0;
                
                foreach (ClsResult result in this.LstResults)
                {
                    int iAltCounter = result.AltCounter;
                    dblScore = 0;
                    // Each score is the sum of ModelWeight times the alternative's PV over all
                    // lowest-level criteria; with weights 0.6 and 0.4 and PVs 0.5 and 1.0 the
                    // score is 0.3 + 0.4 = 0.7.
                    foreach (clsLLCriterion llc in llcs.GetList_LowestLevelCriteria())
                    {
                        DataRow drAltRatingRow = llc.GetAltRatingsRow(iAltCounter);
                        double dblWeight = llc.ModelWeight;
                        double dblPV;
                        // If the PV text does not parse, TryParse leaves dblPV at 0, so that
                        // criterion adds nothing to the score.
                        bool test = double.TryParse(drAltRatingRow[llc.xmltag_Alt_PV].ToString(), out dblPV);
                        dblScore += dblWeight * dblPV;
                    }   
                    // Rounding happens once, on the final sum, to calcParms.ResultsDecimalPlaces.
                    result.DecisionScore = Math.Round(dblScore, calcParms.ResultsDecimalPlaces);
                }
			    // Set only after every result has a score; any exception leaves the flag
			    // unchanged.
			    this.AreResultsUpToDate= true;  //keeps them from being calculated more than once
                return true; 

            }

		    catch (Exception ex) {
			    this.Error = CdpErrors.GetEmdsErrorInfo( EnCdpErrCodes.CercCalcXFailedS3,
				    "colResults.CalculateDecisionScores", "decision scores", ex.Message);
			    return false;
		    }
        } 
    
        /// <summary>
        /// Calculates Contributions based on Priority vectors originally calculated through the UI or API. PVs are stored in a datatable in colLLCriteria and
        /// accessed via RecalcPVs() and GetAltRatingsTable or passed directly to this method.
        /// Table is organized so the rows are HBlocks at the designated level and columns are alternatives. Output is written to dtConstributions.
        /// </summary>
        /// <param name="hierarchy"></param>
        /// <param name="llcs"></param>
        /// <param name="hblocks"></param>
        /// <param name="scales"></param>
        /// <param name="isModelReadyToCalc"></param>
        /// <param name="calcParms"></param>
        /// <returns></returns>
        public bool Calculate_Contributions(clsHierarchy hierarchy, colLLCriteria llcs, ColHBlocks hblocks, colScales scales,
            bool isModelReadyToCalc, ClsCalcParameters calcParms, DataTable dtPVs)
        {
            // Reset first so that a successful run leaves no error from an earlier call.
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                if (!this.AreAlternativesLoaded)
                {
                    this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcAlternativesNotLoadedS3,
                        "colResults.Calculate_Contributions ", "List Empty", "");
                    return false;
                }
                if (!isModelReadyToCalc)
                {
                    this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcModelNotReadyS3,
                        "colResults.Calculate_Contributions ", "PVs not current, or model disconnected.", "");
                    return false;
                }
                //STEP 2: recurse up the tree, starting with 2nd lowest priorities and multipying up the tree until we reach
                //the designated level for contributions - that will be the column headers in dtMiniAWs
                int indexOfConLevel = calcParms.ContributionsLevelIndex;
                bool bOnlySelectedBlocks = true;
                // Two block lists drive the matrix product: the selected blocks at the
                // contributions level (rows of DtMiniAWs) and the selected blocks on the level
                // above the bottom (its columns).
                List<ClsHBlock> lstLevelHBlocks = hblocks.GetList_BlocksInLevel(hierarchy, indexOfConLevel, bOnlySelectedBlocks, butNoCarets: false);
                List<ClsHBlock> lstHBlocksInLevel = hblocks.GetList_BlocksInLevel(hierarchy, (hierarchy.LevelCount - 2), bOnlySelectedBlocks, butNoCarets: false);
                string tableName = "dtMiniAWs";
                string firstColHeader = "LevelBlocks";
                // This call passes no second column name, so column 1 takes the ClsHBlock
                // XmltagHBlockId tag.
                DtMiniAWs = PrvConfigureTableColsFromList(lstHBlocksInLevel, tableName, firstColHeader, typeof(double));
                
                if (this.Error.ErrorNumber != 0) return false;
                foreach (ClsHBlock level in lstLevelHBlocks)
                { 
                    // Recalculating with this level block as the anchor refreshes each lower
                    // block's MiniAccWeight; the row is copied immediately because the next
                    // iteration overwrites those values.
                    bool res = hblocks.RecalculateAccumulatedWeights(hierarchy, bOnlySelectedBlocks, level.HbLockId);
                    if (!res)
                    {
                        this.Error = hblocks.Error;
                        return false;
                    }
                    DataRow row = this.DtMiniAWs.NewRow();
                    row[firstColHeader] = level.Name;
                    row[level.XmltagHBlockId] = level.HbLockId;
                    for (int i = 0; i < lstHBlocksInLevel.Count; i++) 
                        row[this.DtMiniAWs.Columns[2 + i].ColumnName] = lstHBlocksInLevel[i].MiniAccWeight;
                    this.DtMiniAWs.Rows.Add(row);
                }
                //STEP3: PostMultiply the dtMiniAWs  by the altName column of PVsTable - to create dtAVs (altValues)
                tableName = "dtAVs";
                firstColHeader = "Alternatives";
                // DtAVs gets one column per contributions-level block; its header row holds their
                // IDs.
                DtAVs = this.PrvConfigureTableColsFromList(lstLevelHBlocks,  tableName, firstColHeader, typeof(double));
                
				//STEP4:
                tableName = "dtMyPVs";
                // Local table that records, per alternative, the PV used for each lower block.
                DataTable dtMyPVs = this.PrvConfigureTableColsFromList(lstHBlocksInLevel, tableName, firstColHeader, typeof(double));
                if (this.Error.ErrorNumber != 0) return false;
                for (int iAlt = 0; iAlt < this.LstResults.Count; iAlt++)
                {
                    ClsResult alternResult = this.LstResults[iAlt];

                    DataRow dtRow = DtAVs.NewRow();
                    dtRow[firstColHeader] = alternResult.Name;
                    dtRow[alternResult.TagAltHbLockId] = alternResult.HbLockId;
                    // dblAltProducts[iLevel] accumulates the sum, over lower blocks, of mini
                    // weight times PV. With mini weights 0.25 and 0.75 and PVs 0.8 and 0.4, that
                    // is 0.2 + 0.3 = 0.5.
                    double[] dblAltProducts = new double[lstLevelHBlocks.Count];
                    var dtRowAltPVs = dtMyPVs.NewRow();
                    dtRowAltPVs[firstColHeader] = alternResult.Name;
                    dtRowAltPVs[alternResult.TagAltHbLockId] = alternResult.HbLockId;
                    for (int i = 0; i < lstLevelHBlocks.Count; i++)
                        dblAltProducts[i] = 0;
                    for (int iChild = 0; iChild < lstHBlocksInLevel.Count; iChild++)
                    {
                        ClsHBlock hbChild = lstHBlocksInLevel[iChild];
                        clsLLCriterion llCriterion = llcs.GetLCriterion_ByLLIndex(hbChild.LlIndex);
                        // In this overload the PV comes from the criterion, looked up by the
                        // alternative's position in LstResults.
                        var altPV = llCriterion.GetPV(iAlt);
                        dtRowAltPVs[iChild + 2] = altPV;
                        for (int iLevel = 0; iLevel < lstLevelHBlocks.Count; iLevel++)
                        {
                            // Rows[iLevel + 1] skips the header row of DtMiniAWs, and iChild + 2
                            // skips its name and ID columns.
                            double dblMiniAW = Convert.ToDouble(this.DtMiniAWs.Rows[iLevel + 1][iChild + 2], CultureInfo.InvariantCulture);
                            dblAltProducts[iLevel] += dblMiniAW * altPV;
                        }
                    }
                    dtMyPVs.Rows.Add(dtRowAltPVs);
                    //STEP5: write temp values to the results store for this ClsResult
                    for (int i = 0; i < lstLevelHBlocks.Count; i++)
                        dtRow[this.DtAVs.Columns[2 + i].ColumnName] = dblAltProducts[i];
                    this.DtAVs.Rows.Add(dtRow);
                }

                // step 7 : post multipy dtAltValues by the designated level weights to get
                //	the level contributions
                DtContributions = this.DtAVs.Copy();
                DtContributions.TableName = "dtContributions";
                for (int i = 0; i < lstLevelHBlocks.Count; i++)
                {
                    ClsHBlock l = lstLevelHBlocks[i];
                    // Starts at 1 because row 0 of the copied table is the header row, which must
                    // not be scaled.
                    for (int iAlt = 1; iAlt < this.LstResults.Count + 1; iAlt++)
                    {
                        DataRow dtRow = this.DtContributions.Rows[iAlt];
                        dtRow[i + 2] = Math.Round(Convert.ToDouble(dtRow[i + 2], CultureInfo.InvariantCulture) * l.AccumulatedWeight, calcParms.ResultsDecimalPlaces);
                    }
                }
                // This overload leaves each ClsResult's DecisionScore unchanged; the DataTable
                // overload below also sets scores.
                this.AreResultsUpToDate = true;
                return true;
            }
            catch (Exception ex)
            {
                // Error message
                this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcXFailedS3,
                    "colResults.Calculate_Contributions", "Contributions by Criteria", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Same contribution pipeline as the overload above, but it reads PVs from dtPVs, a table
        /// laid out like Calculate_PVs output. It also adds a decision score column to
        /// DtContributions and writes that score back to each ClsResult.
        /// </summary>
        public bool Calculate_Contributions(clsHierarchy hierarchy, DataTable dtPVs, colLLCriteria llcs, ColHBlocks hblocks, colScales scales,
            bool isModelReadyToCalc, ClsCalcParameters calcParms)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
          
            try
            {
                if (!this.AreAlternativesLoaded)
                {
                    this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcAlternativesNotLoadedS3,
                        "colResults.Calculate_Contributions ", "List Empty", "");
                    return false;
                }
                if (!isModelReadyToCalc)
                {
                    this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcModelNotReadyS3,
                        "colResults.Calculate_Contributions ", "PVs not current, or model disconnected.", "");
                    return false;
                }
                //STEP 2: recurse up the tree, starting with 2nd lowest priorities and multipying up the tree until we reach
                //the designated level for contributions - that will be the column headers in dtMiniAWs

                int indexOfConLevel = calcParms.ContributionsLevelIndex;
                bool bOnlySelectedBlocks = true;
                List<ClsHBlock> lstLevelHBlocks = hblocks.GetList_BlocksInLevel(hierarchy, indexOfConLevel, bOnlySelectedBlocks, butNoCarets: false);
                List<ClsHBlock> lstHBlocksInLevel = hblocks.GetList_BlocksInLevel(hierarchy, (hierarchy.LevelCount - 2), bOnlySelectedBlocks, butNoCarets: false);
                string tableName = "dtMiniAWs";
                string firstColHeader = "LevelBlocks";
                DtMiniAWs = PrvConfigureTableColsFromList(lstHBlocksInLevel, tableName, firstColHeader, typeof(double));

                if (this.Error.ErrorNumber != 0) return false;
                foreach (ClsHBlock level in lstLevelHBlocks)
                {
                    bool res = hblocks.RecalculateAccumulatedWeights(hierarchy, bOnlySelectedBlocks, level.HbLockId);
                    if (!res)
                    {
                        this.Error = hblocks.Error;
                        return false;
                    }
                    DataRow row = this.DtMiniAWs.NewRow();
                    row[firstColHeader] = level.Name;
                    row[level.XmltagHBlockId] = level.HbLockId;
                    for (int i = 0; i < lstHBlocksInLevel.Count; i++)
                        row[this.DtMiniAWs.Columns[2 + i].ColumnName] = lstHBlocksInLevel[i].MiniAccWeight;
                    this.DtMiniAWs.Rows.Add(row);
                }
                //STEP3: PostMultiply the dtMiniAWs  by the altName column of PVsTable - to create dtAVs (altValues)
                ClsResult result = new ClsResult();
                // The AltCounter tag replaces the HBlock ID as the second column of DtAVs and
                // dtMyPVs, so PrvConfigureTableColsFromList appends a separate HBlockID column.
                string itagAltCounter = result.TagAltCounter;
                tableName = "dtAVs";
                firstColHeader = "Alternatives";
                DtAVs = this.PrvConfigureTableColsFromList(lstLevelHBlocks, tableName, firstColHeader, typeof(double),itagAltCounter);
                // The decision score column goes after the HBlockID column, so it never falls
                // inside the level-block range that starts at column 2.
                DtAVs.Columns.Add(result.TagAltDs, typeof(double));
                //STEP4:
                tableName = "dtMyPVs";
                DataTable dtMyPVs = this.PrvConfigureTableColsFromList(lstHBlocksInLevel, tableName, firstColHeader, typeof(double), itagAltCounter);
                if (this.Error.ErrorNumber != 0) return false;
                for (int iAlt = 0; iAlt < this.LstResults.Count; iAlt++)
                {
                    ClsResult alternResult = this.LstResults[iAlt];

                    DataRow dtRow = DtAVs.NewRow();
                    dtRow[firstColHeader] = alternResult.Name;
                    dtRow[itagAltCounter] = alternResult.AltCounter;
                    double[] dblAltProducts = new double[lstLevelHBlocks.Count];
                    var dtRowAltPVs = dtMyPVs.NewRow();
                    dtRowAltPVs[firstColHeader] = alternResult.Name;
                    dtRowAltPVs[itagAltCounter] = alternResult.AltCounter;
                    dtRowAltPVs["HBlockID"] = alternResult.HbLockId;
                    for (int i = 0; i < lstLevelHBlocks.Count; i++)
                        dblAltProducts[i] = 0;
                    for (int iChild = 0; iChild < lstHBlocksInLevel.Count; iChild++)
                    {
                        ClsHBlock hbChild = lstHBlocksInLevel[iChild];
                        //Redesigned to get the PV value from a dataTable instead of each critirion:
                        var altPV = dtPVs.Rows[iAlt+1].Field<double>(iChild+2);

                        for (int iLevel = 0; iLevel < lstLevelHBlocks.Count; iLevel++)
                        {
                            // The header row of DtMiniAWs again accounts for the + 1 offset.
                            double dblMiniAW = Convert.ToDouble(this.DtMiniAWs.Rows[iLevel + 1][iChild + 2], CultureInfo.InvariantCulture);
                            dblAltProducts[iLevel] += dblMiniAW * altPV;
                        }
                    }
                    dtMyPVs.Rows.Add(dtRowAltPVs);
                    //STEP5: write temp values to the results store for this ClsResult
                    for (int i = 0; i < lstLevelHBlocks.Count; i++)
                        dtRow[this.DtAVs.Columns[2 + i].ColumnName] = dblAltProducts[i];
                    // Fills the HBlockID column that PrvConfigureTableColsFromList appended after
                    // the level-block columns.
                    dtRow[this.DtAVs.Columns["HBlockID"]] = alternResult.HbLockId;
                    this.DtAVs.Rows.Add(dtRow);
                }

                // step 7 : post multipy dtAltValues by the designated level weights to get
                //	the level contributions
                DtContributions = this.DtAVs.Copy();
                DtContributions.TableName = "dtContributions";
                for (int i = 0; i < lstLevelHBlocks.Count; i++)
                {
                    ClsHBlock l = lstLevelHBlocks[i];
                    for (int iAlt = 1; iAlt < this.LstResults.Count + 1; iAlt++)
                    {
                        DataRow dtRow = this.DtContributions.Rows[iAlt];
                        // Row 0 is skipped because it is the header row; each stored contribution
                        // is rounded individually.
                        dtRow[i + 2] = Math.Round(Convert.ToDouble(dtRow[i + 2], CultureInfo.InvariantCulture) * l.AccumulatedWeight, calcParms.ResultsDecimalPlaces);
                    }
                }
                //Step 8 : add DecisionScore column
                for (int iAlt = 1; iAlt < this.LstResults.Count + 1; iAlt++)
                {
                    DataRow row = this.DtContributions.Rows[iAlt];
                    row[result.TagAltDs] = 0;
                    for (int i = 0; i < lstLevelHBlocks.Count; i++) 
                        row[result.TagAltDs] = Convert.ToDouble(row[result.TagAltDs]) + Convert.ToDouble(row[i + 2], CultureInfo.InvariantCulture);
                    row[result.TagAltDs] = Math.Round(Convert.ToDouble( row[result.TagAltDs], CultureInfo.InvariantCulture), calcParms.ResultsDecimalPlaces);
                    // Row iAlt pairs with LstResults[iAlt - 1] because of the header row, so the
                    // table and the list must share one order.
                    ClsResult altResult = this.LstResults[iAlt - 1];
                    altResult.DecisionScore = Convert.ToDouble(row[result.TagAltDs], CultureInfo.InvariantCulture);
                }
                this.AreResultsUpToDate = true;
                return true;
            }
            catch (Exception ex)
            {
                // Error message
                this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcXFailedS3,
                    "colResults.Calculate_Contributions", "Contributions by Criteria", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// For each sub-criterion weight, sets the weight to the numeric scale's minimum and
        /// maximum and recomputes every score from DtPVs at both extremes. Each alternative's score
        /// is treated as a curve between the two resulting points, the crossings with the focus
        /// alternative's curve are found, and the nearest crossing is reported as Criticality%. The
        /// original weight and weights are restored after each sub-criterion.
        /// </summary>
        public DataTable Calculate_SensitivityToWeights(clsHierarchy hierarchy,
            colLLCriteria llcs, ColHBlocks hblocks, colScales scales, bool isModelReadyToCalc, ClsCalcParameters calcParms, int rank = 1)
        {
            // a PV of 1 uses the average of the total importance
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            
            DataTable dtSensitivity = new DataTable("SensitivityToWeights");
            try
            {
                // Ranking uses the current DecisionScore values, so scores should be calculated
                // before this call for the chosen rank to mean anything.
                List<ClsResult> lstResults = this.LstResults.OrderByDescending(x => x.DecisionScore).ToList();
                int altRank = rank;
                // A rank outside 1 to Count - 1 falls back to 1; with three alternatives, rank 3
                // becomes 1.
                if (altRank < 1 || altRank > this.LstResults.Count - 1)
                    altRank = 1;
                int						iAltIndex;
                // iAltIndex holds the focus alternative's AltCounter, not its position in either
                // list. An empty LstResults makes this indexing throw before the loaded check, and
                // the outer catch reports it.
                iAltIndex = lstResults[altRank - 1].AltCounter;

                if (!this.AreAlternativesLoaded)
                {
                    this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcAlternativesNotLoadedS3,
                        "colResults.CalculateSensitivityToWeights ", "List Empty", "");
                    return dtSensitivity;
                }
                if (!isModelReadyToCalc)
                {
                    this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcModelNotReadyS3,
                        "colResults.CalculateSensitivityToWeights ", "PVs not current, or model disconnected.", "");
                    return dtSensitivity;
                }
                //STEP 2: recalc priorities of HBlock Lowest level and recalc LCriteria
                int minAllAlts = -1;
                // Keeps only criteria above the level just over the bottom that have more than one
                // child, since a lone child's weight has no sibling to trade against.
                List<ClsHBlock> weightBlocks = hblocks.GetList_AllCriteria(minAllAlts, hierarchy, true).Where(x => x.HbLockCell.Level < hierarchy.LevelCount - 2 && x.ChildCount > 1).ToList();
                DataColumn[] cols = new DataColumn[]{
                        new DataColumn("WeightCounter", typeof( int)),
                        new DataColumn("WeightID", typeof(string)),
                        new DataColumn("Criterion", typeof(string)),
                        new DataColumn("CriterionHBlockID", typeof(int)),
                        new DataColumn("SubCriterion", typeof(string)),
                        new DataColumn("SubCriterionHBlockID", typeof(int)),
                        new DataColumn("RatingType", typeof(string)),
                        new DataColumn("ScaleType", typeof(string)),
                        new DataColumn("WeightValue", typeof(string)),
                        new DataColumn("RawWeightValue", typeof(string)),
                        new DataColumn("PriorityValue", typeof(double)),
                        new DataColumn("Criticality%", typeof(double)),
                        new DataColumn("UsurperAltID", typeof(int)),
                        new DataColumn("UsurperOID", typeof(string)),
                        new DataColumn("UsurperName", typeof(string)),
                        new DataColumn("CrossOverWeight", typeof(string))
                };
                dtSensitivity.Columns.AddRange(cols);
                // k numbers the output rows across all criteria, starting at 0.
                int k = -1;
                Console.WriteLine($"Starting Calculate_SensitivityToWeights...");
                foreach (ClsHBlock criterion in weightBlocks)
                {
                    clsScale s = new clsScale();
                    // The minimum and maximum always come from the criterion's numeric scale,
                    // whatever its primary scale type.
                    s = scales.GetScale(ScalesType.eST_Numeric, criterion.ScaleIndexNumeric);
                    double minScaleWeight = s.Min;
                    double maxScaleWeight = s.Max;

                    for (int i = 0; i < criterion.ChildCount; i++)
                    {
                        k++;
                        DataRow dataRow = dtSensitivity.NewRow();
                        dataRow["WeightCounter"] = k;
                        dataRow["Criterion"] = criterion.Name.Trim();
                        dataRow["CriterionHBlockID"] = criterion.HbLockId;
                        ClsHBlock subcriterion = hblocks.GetSubCriterionByChildCounter(criterion.HbLockId, i);
                        // Both IDs are zero-padded to four digits and joined, so criterion 12 with
                        // sub-criterion 7 gives "00120007".
                        dataRow["WeightID"] = $"{criterion.HbLockId:0000}{subcriterion.HbLockId:0000}";
                        dataRow["SubCriterion"] = subcriterion.Name.Trim();
                        dataRow["SubCriterionHBlockID"] = subcriterion.HbLockId;
                        dataRow["RatingType"] = criterion.RatingsType.ToString();
                        ScalesType scaleType = criterion.RatingsViewsCollection().PrimaryScaleType;
                        dataRow["ScaleType"] = scaleType.ToString();
                        ClsPriority priority = criterion.WPriorities.GetSubCriterionPriority(subcriterion.HbLockId);
                        if (scaleType == ScalesType.eST_Verbal) dataRow["WeightValue"] = priority.WeightVerbal;
                        else if (scaleType == ScalesType.eST_Pairwise) dataRow["WeightValue"] = "{pairwise}";
                        else dataRow["WeightValue"] = priority.WeightNumeric;
                        // Kept so the weight can be restored after both extremes have been tried.
                        double originalWeight = priority.WeightNumeric;
                        dataRow["RawWeightValue"] = originalWeight;
                        double priorityValue = priority.Pv;
                        dataRow["PriorityValue"] = Math.Round(priorityValue, calcParms.ResultsDecimalPlaces);
                        Console.WriteLine("   Calculate_SensitivityToWeights ({0} - {1}) [{2}-{3}] with pv {4:0.000} and RawWeight {5}.",
                            criterion.HbLockId.ToString(), i.ToString(), criterion.Name.Trim(), subcriterion.Name.Trim(), priorityValue, 
                            originalWeight.ToString(CultureInfo.InvariantCulture));

                        double pvMin = gCONST.PV_DEFAULT_DBL;
                        double pvMax = gCONST.PV_DEFAULT_DBL;
                        //I'm orgnaizing algorithm so we lowest PV first, regradless of scale. (min and max are temporaray values - only used for calc ypsilons
                        //aka dsScores and pvs
                        int maxExtremes = 2;
                        // Indexed by extreme and AltCounter, so AltCounter values must run from 0
                        // to Count - 1.
                        double[,] dsScores = new double[maxExtremes, lstResults.Count];

                        for (int j = 0; j < maxExtremes; j++)
                        {
                            // Pass 0 sets the weight to the scale minimum and pass 1 to the
                            // maximum; the loop has only these two passes.
                            if (j == 0) priority.WeightNumeric = minScaleWeight;
                            else if (j == 1) priority.WeightNumeric = maxScaleWeight;

                            // Recomputes accumulated weights from the goal so the siblings' PVs
                            // renormalise; the sub-criterion's new PV is read just below.
                            bool res = hblocks.RecalculateAccumulatedWeights(hierarchy: hierarchy, useMiniAWs: false, hierarchy.GoalHBlockID);
                            if (!res)
                            {
                                this.Error = hblocks.Error;
                                return dtSensitivity;
                            }
                            if (j == 0) pvMin = criterion.WPriorities.WeightsPriorities[i].Pv;
                            else if (j == 1) pvMax = criterion.WPriorities.WeightsPriorities[i].Pv;

                            //recalc the priorities to correspond to the weights (which were overwritten by hblocks.Recalculate())
                            DataRow dr1 = llcs.GetModelWeights(hblocks: hblocks);
                            // Pushes the recalculated block weights into the criteria's
                            // ModelWeight values that the score loop uses.
                            res = llcs.SetModelWeights(hblocks);
                            if (!res)
                            {
                                this.Error = llcs.error;
                                return dtSensitivity;
                            }
                            dr1 = llcs.GetModelWeights(hblocks: hblocks);
                            double dblScore = 0;
                            try
                            {
                                foreach (ClsResult result in this.LstResults)
                                {
                                    //early implmentation was not doing this for PVs and it gave some wrong DS values - like 31 for a 390 DS
                                    //we may want to consider this as an intentional cheat - because it increases accuracy- but we'll jury rig this to match the Scoring view
                                    //which is anchored in the altRatings Raw Rating values, and take out the Minusculus differences
                                    int iAltCounter = result.AltCounter;
                                    // Finds the alternative's DtPVs row by comparing AltCounter as
                                    // text; if no row matches, test[0] throws and the inner catch
                                    // reports it.
                                    var test = DtPVs.Rows.Cast<DataRow>().Where(x => x["AltCounter"].ToString() == iAltCounter.ToString()).ToList();
                                    DataRow dtRow = test[0];//gets the row that holds the values for this alt
                                    dblScore = 0;
                                    foreach (clsLLCriterion llc in llcs.GetList_LowestLevelCriteria())  //foreach criterion in the 
                                    {
                                        double modelWeight = llc.ModelWeight;
                                        DataRow headerRow = DtPVs.Rows[0]; //** KEEP - Saved for documentaion 
                                        int indexofCol = gCONST.NOT_FOUND_INT;  //keeps error from doing a 0
                                        // Scans the header row, which holds HBlock IDs, for the
                                        // column whose ID equals llc.HBIndex; cells that do not
                                        // parse leave cellHBlockId at 0.
                                        for (int k1 = 0; k1 < DtPVs.Columns.Count; k1++)    //finds the index of the column for hblockid in dtPVs                                                                           
                                        {
                                            //gets value of this column, and converts it to int
                                            int cellHBlockId;
                                            res = int.TryParse(headerRow[k1].ToString(), out cellHBlockId);
                                            if (cellHBlockId == llc.HBIndex)
                                            {
                                                indexofCol = k1;
                                                break;
                                            }
                                        }
                                        if (iAltCounter == 0)
                                            Console.WriteLine("       Model weight for i={0} and LLindex {1} [{3}] = {2}.",
                                                j, llc.LLIndex, Math.Round(modelWeight, 3),
                                                llc.LCName.Trim());
                                        double dblPV;
                                        res = double.TryParse(dtRow[indexofCol].ToString(), out dblPV);
                                        // Same weighted sum as Calculate_DecisionScores, but
                                        // taking PVs from DtPVs so the scores match the table that
                                        // Calculate_PVs produced.
                                        dblScore += modelWeight * dblPV;
                                    }   //next critierion
                                    dsScores[j, iAltCounter] = dblScore;
                                    Console.WriteLine("       decision score for iAltCounter={0}  [{2}] = {1:0.000}.",
                                        iAltCounter, dblScore, result.Name);
                                }   //next alterantive
                            }
                            catch (Exception ex)
                            {
                                this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcXFailedS3,
                                    "colResults.CalculateSensitivityToWeights", "recalculating decision scores for weight extremes", ex.Message);
                                return dtSensitivity;
                            }
                        }
                        // Going by its arguments, each ClsCurve runs from (pvMin, score at
                        // minimum) to (pvMax, score at maximum), keyed by the alternative's
                        // position in LstResults.
                        ColCurves curves = new ColCurves();
                        for (int icrit = 0; icrit < this.LstResults.Count; icrit++)
                        {
                            ClsCurve curve = new ClsCurve(icrit, pvMin, dsScores[0, icrit], pvMax, dsScores[1, icrit]);
                            curves.Add(icrit, curve);
                        }
                        // The crossings are taken against the curve of the alternative whose key
                        // equals iAltIndex.
                        Dictionary<int, PointD> altIntersections = curves.IntersectManyLines(focusid: iAltIndex);
                        Dictionary<int, double> differences = new Dictionary<int, double>();
                        double distance = 0;
                        // Reads keys 0 to Count - 1, so IntersectManyLines must return one entry
                        // per position.
                        for (int j = 0; j < altIntersections.Count; j++)
                        {
                            PointD myPoint = altIntersections[j];
                            if (myPoint.IsEverywhere) distance = 0;
                            // Distance is measured in PV units from the current PV. A crossing at
                            // X 0.42 with a current PV of 0.30 gives 0.12. A crossing reported at
                            // infinity is given the distance |gCONST.DEFAULT_DBL| instead.
                            distance = myPoint.IsAtInfinity ? Math.Abs(gCONST.DEFAULT_DBL) : Math.Abs(priorityValue - myPoint.X);
                            differences.Add(j, distance);
                            Console.WriteLine($" Criticality for ialt={j} (iAltCounter :{this.LstResults[j].AltCounter}, Name: {this.LstResults[j].Name.Trim()} ) = {distance:0.000}");
                        }
                        var myList = differences.ToList();
                        // Sorts ascending, so the nearest crossing comes first; if that entry is
                        // the focus key itself, the next nearest is taken as the usurper.
                        myList.Sort((x, y) => x.Value.CompareTo(y.Value));
                        var iAltUsurper = myList[0].Key;
                        if (iAltUsurper == iAltIndex) iAltUsurper = myList[1].Key;
                        // Looks the usurper up by comparing its position key with AltCounter;
                        // FindAll followed by [0] throws if nothing matches.
                        var dr = lstResults.FindAll(x => x.AltCounter == iAltUsurper);
                        var dr2 = dr[0];
                        string altName = dr2.Name;
                        string altOID = dr2.AltXid;
                        // Reached when the nearest crossing is the infinity marker: no alternative
                        // overtakes the focus, so Criticality% is set to PV_MAX and no usurper is
                        // named.
                        if (differences[iAltUsurper] == Math.Abs(gCONST.DEFAULT_DBL))
                        {
                            dataRow["Criticality%"] = Math.Round(gCONST.PV_MAX, calcParms.ResultsDecimalPlaces);
                            dataRow["UsurperAltID"] = gCONST.NOT_FOUND_INT;
                            dataRow["UsurperName"] = $"No Usurper exists" ;
                            double crossOverWeight = altIntersections[iAltUsurper].X;
                            dataRow["CrossOverWeight"] = $"infinite weight value";
                        }
                        else
                        {
                            // Criticality% is the PV distance times 100, so a 0.12 gap is stored
                            // as 12 before rounding.
                            dataRow["Criticality%"] = Math.Round(100 * differences[iAltUsurper], calcParms.ResultsDecimalPlaces);
                            dataRow["UsurperAltID"] = iAltUsurper;
                            dataRow["UsurperOID"] = altOID ;
                            dataRow["UsurperName"] =  altName ;
                            double crossOverWeight = altIntersections[iAltUsurper].X;
                            // Converts the crossover PV back into a weight expressed on the
                            // criterion's primary scale.
                            dataRow["CrossOverWeight"] = criterion.GetPrimaryScaleWeightValuebyPv(scales, i, crossOverWeight, calcParms);
                        }
                        dtSensitivity.Rows.Add(dataRow);
                        //restore original weights and pvs before processing the next weight
                        priority.WeightNumeric = originalWeight;
                        bool restored = hblocks.RecalculateAccumulatedWeights(hierarchy, useMiniAWs: false, hierarchy.GoalHBlockID);
                        if (!restored)
                        {
                            this.Error = hblocks.Error;
                            return dtSensitivity;
                        }
                        restored = llcs.SetModelWeights(hblocks);
                        if (!restored)
                        {
                            this.Error = llcs.error;
                            return dtSensitivity;
                        }
                        DataRow dr3 = llcs.GetModelWeights(hblocks);
                    }
                }

                // Sorted ascending so the most fragile weights come first; ToTable returns a new
                // table in view order.
                DataView dv = dtSensitivity.DefaultView;
                dv.Sort = "Criticality%";
                return dv.ToTable();

            }
            catch (Exception ex)
            {
                this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcXFailedS3,
                    "colResults.CalculateSensitivityToWeights", "main try catch for method", ex.Message);
                return dtSensitivity;
            }
        }


        /// <summary>
        /// Prepares an alternatives or results table for return to the caller. It adds an integer
        /// OID column at position 0 and fills it from each result's AltXid, or from AltCounter when
        /// AltXid is not an integer. It then drops the header row and the AltCounter column and
        /// renames the alternatives column to "DisplayName".
        /// </summary>
        public DataTable CleanForOutputToEmds(DataTable dtAlts, string oTableName = "Alternatives table")
        {
            bool calcOids = false; //currently only false allosed - true is for future use
                                   //to deal with altCounter sometimes being a prefix for scaling
            //if true, you must remove __ at end when assigning OIDs
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            DataTable dtOutput = new DataTable(oTableName);
            ClsResult result = new ClsResult();
            ClsMappingTable mappings = new ClsMappingTable();
            try
            {
                // Works on a copy, so dtAlts itself is never changed.
                dtOutput = dtAlts.Copy();
                DataColumnCollection columns = dtOutput.Columns;
                //currently adding an OID column, which might be overkill - but fills 2 needs
                //1) gives the UIs that don't have a true alterantives table a FKID that can be tied to a SET interval
                //2) gives UIs that are worried about whether the columns in ourTable are in the 
                //same ordering as their alts teh ability to map by oid instead of index
                if (!columns.Contains(mappings.TagOid)) dtOutput.Columns.Add(mappings.TagOid, typeof(int)).SetOrdinal(0);
                    for (int j = 0; j < dtOutput.Rows.Count; j++)
                    {
                        //remember the AlternativesTables have header rows, the results table has none and is sorted by score
                        var dr = dtOutput.Rows[j] ;
                        int altCounter = Convert.ToInt32(dr[result.TagAltCounter], CultureInfo.InvariantCulture);
                        // Skips the header row, which carries NOT_APPLICABLE as its AltCounter.
                        if (altCounter == gCONST.NOT_APPLICABLE) continue;
                        var altResult = GetResult_ByAltCounter(altCounter);
                        int val = 0;
                        // An AltXid such as "42" becomes OID 42; one that does not parse as an
                        // integer falls back to the alternative's AltCounter.
                        bool res = int.TryParse(altResult.AltXid, out val);
                        dr[mappings.TagOid] = res? val : altCounter;
                    }
                // With calcOids false as set above, this column-renaming branch is skipped.
                if (calcOids)
                {
                    //if it has altCounter too, deal with adding __ to the colname if it's not -1
                    //this is for situations where the altCounter might have to come before the name column
                    //that also gets a column mapping to altCountr
                    DataRow hdrRow = dtOutput.Rows[0];
                    if (columns.Contains(result.TagAltCounter))
                        if (Convert.ToInt32(hdrRow[result.TagAltCounter], CultureInfo.InvariantCulture) == gCONST.NOT_APPLICABLE)
                        {
                            for (int k = 0; k < dtOutput.Columns.Count; k++)
                            {
                                int val;
                                if (int.TryParse(hdrRow[k].ToString(), out val))
                                    if (val > 0)
                                    {
                                        // Renames a column whose header cell holds a positive
                                        // integer to that number plus "__", e.g. 5 becomes "5__".
                                        columns[k].ColumnName = val.ToString() + "__";
                                    }
                            }
                        }
                }
                if (columns.Contains(result.TagAltCounter))
                {
                    DataRow rowHdr = dtOutput.Rows[0];
                    // The header row is recognised by its NOT_APPLICABLE AltCounter, so it is
                    // deleted before that column is removed.
                    if (Convert.ToInt32(rowHdr[result.TagAltCounter]) == gCONST.NOT_APPLICABLE) rowHdr.Delete();
                    dtOutput.Columns.Remove(result.TagAltCounter);
                }
                // Renamed only when present, so tables without an "Alternatives" column pass
                // through unchanged.
                if (columns.Contains(TagAlternatives))
                   dtOutput.Columns[TagAlternatives]
                        .ColumnName = "DisplayName";
                return dtOutput;
            }
            catch (Exception e)
            {
                // On failure the partly processed copy is returned with Error set.
                this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcXFailedS3, "colResults.Calculate_Contributions", "Readying " + oTableName + " for return to external app ", e.Message);
                return dtOutput;
            }
        }

        #endregion



        #region utility methods


        /// <summary>
        /// Builds the shared table layout: a string name column, an int second column (nameCol2, or
        /// the HBlock ID tag when blank), one column per block in list order, and an HBlockID
        /// column if none exists yet. It then adds a header row at index 0 that holds each block's
        /// ID. On an exception it sets Error and returns whatever was built.
        /// </summary>
        private DataTable PrvConfigureTableColsFromList(List<ClsHBlock> colList, string nameofTable, string rowBlockType, Type maindatatype, string nameCol2 ="")
        {
            ClsHBlock h = new ClsHBlock();
            if (string.IsNullOrEmpty(nameofTable)) nameofTable = "dtUnknown";
            string secondColName = nameCol2;
            if (string.IsNullOrEmpty(nameCol2)) secondColName=h.XmltagHBlockId;
            DataTable dt = new DataTable(nameofTable);
            try {
			    DataColumn[] cols = new DataColumn[]{
				    new DataColumn(rowBlockType, typeof(string)),
				    new DataColumn(secondColName, typeof(int))
			    };
			    dt.Columns.AddRange( cols);
			    //add all the lowest levels
                foreach (ClsHBlock hb in colList) 
                {
					string colname = hb.Name;
					// A block with a blank name gets the column name "<phantom>".
					if (string.IsNullOrEmpty(colname.Trim())) colname = "<phantom>";
					// Duplicate names get "***" and then digits appended cumulatively: a second
					// "Cost" becomes "Cost***1", and a third becomes "Cost***12" because
					// "Cost***1" is taken.
					if (dt.Columns.Contains(colname))
					{
						colname += "***";

						for(int i = 1; i< colList.Count; i++ )
						{
							colname += i.ToString();
							if (!dt.Columns.Contains(colname)) break;
						}

					}
					if (maindatatype == typeof(double)) dt.Columns.Add(colname, typeof(double));
					if (maindatatype == typeof(int)) dt.Columns.Add(colname, typeof(int));
					if (maindatatype == typeof(bool)) dt.Columns.Add(colname, typeof(bool));
					// Any other requested type falls back to a double column.
					if (!dt.Columns.Contains(colname)) dt.Columns.Add(colname, typeof(double));
				}

                // Added last, and only when absent, so a second column already named "HBlockID" is
                // not duplicated.
                if (dt.Columns["HBlockID"] == null) dt.Columns.Add("HBlockID", typeof(int));
                //add the hblock identity row
                DataRow dr = dt.NewRow();
			    int colcount = 2;
			    // These markers identify the header row; CleanForOutputToEmds finds it through the
			    // NOT_APPLICABLE value in the second column.
			    dr[rowBlockType] = "HBlockIDs >>";
			    dr[secondColName] = gCONST.NOT_APPLICABLE;
                for(int i=0; i< colList.Count;i++)
                {
                    ClsHBlock l = colList[i];
					// colcount + i assumes block columns start at index 2, directly after the two
					// leading columns and in list order.
					string colname = dt.Columns[colcount + i].ColumnName;
				    dr[colname] = l.HbLockId;
                }
			

			    // The header row is added before any data row, which is why callers read
			    // alternative i at row index i + 1.
			    dt.Rows.Add(dr);
            }
		    catch (Exception ex) {
			    Error = CdpErrors.GetEmdsErrorInfo( EnCdpErrCodes.CercCalcXFailedS3,
				    "prvConfigureTableColsFromList", "Accumalted Values", ex.Message);
		    }
		    return dt;
        }

        #endregion

    }
}
