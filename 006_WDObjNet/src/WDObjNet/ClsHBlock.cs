/*
 * Represents one node in a parent/child hierarchy that is loaded from an XML element, and turns
 * its children's weights into priority vectors. Loading fills the flags, the Parents and
 * Descendants tables and the scale indexes, and builds a ColHBlockRatingsViews that picks the
 * primary scale. It also resets WPriorities to an empty collection. CalculatePVs then builds
 * ColPriorities from SubCriteria, labels each child weight with a verbal scale item through
 * ConvertValuesBetweenScales and PrvScalesPriority, and normalises the weights into PVs.
 * GetPrimaryScaleWeightValuebyPv goes the other way, turning a target PV back into a display value
 * on the primary scale, and failures are reported through the shared Error field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace WDObjNet
{
    internal class ClsHBlock
    {
        #region Fields

        /// <summary>
        /// Built from the rating fields at the end of hrc_bLoadfromXMLNode and stays null for an
        /// instance made with the parameterless constructor, so RatingsViewsCollection and
        /// GetPrimaryScaleWeightValuebyPv need a loaded block.
        /// </summary>
        private ColHBlockRatingsViews _prvHBlockRatingsViews;
        /// <summary>
        /// Used only for the XML tag names it supplies for the question, XID and note elements.
        /// </summary>
        private clsNote _prvNote = new clsNote();
        /// <summary>
        /// Last outcome recorded by this block's methods; several of them reset it to no error on
        /// entry, so read it straight after the call of interest.
        /// </summary>
        public EMDSErrorInfo Error = new();
        /// <summary>
        /// Replaced by the loaded cell only when that cell reports error number 0.
        /// </summary>
        public CELL HbLockCell = new();

        /// <summary>
        /// Rows of the Parents element, one per parent, with counter and HBlock index columns;
        /// stays the current table when ParentCount is 0.
        /// </summary>
        public DataTable ParentCriteria = new("Parentcriteria");
        /// <summary>
        /// Rows of the Descendants element with counter, HBlock index, raw weight and PV columns;
        /// ColPriorities looks these rows up by counters 0 to n-1.
        /// </summary>
        public DataTable SubCriteria = new("Subcriteria");

        /// <summary>
        /// Element names read by hrc_bLoadfromXMLNode; the parent and child container elements are
        /// the Parent and Descendant names with an added s, and GetFirstParent_HBLockID also uses
        /// the parent names in its row filter.
        /// </summary>
        public string XmltagAltIndex = "AltIndex";
        public string XmltagCell = "Cell";
        public string XmltagChildCompCounter = "ChildCounter2";
        public string XmltagChildCompPcMatrix = "RawPCMatrix";
        public string XmltagChildCompTag = "Descendant2";
        public string XmltagChildCount = "ChildCount";
        public string XmltagChildCounter = "ChildCounter";
        public string XmltagChildHbIndex = "ChildHBIndex";
        public string XmltagChildPv = "PVector";
        public string XmltagChildRawValue = "RawWeights";
        public string XmltagChildTag = "Descendant";
        public string XmltagHBlockId = "HBlockID";
        public string XmltagIsConnectedoGoal = "ConnectToGoalB";
        public string XmltagIsConnectedToAlternatives = "ConnectToAlternativeB";
        public string XmltagIsDeleted = "DeleteB";
        public string XmltagIsLinked = "LinkedB";
        public string XmltagIsLowestCriterion = "IsLowestCriteriaB";
        public string XmltagIsPhantom = "phantomB";
        public string XmltagIsRatedB = "IsRatedB";
        public string XmltagIsSelected = "SelectB";
        public string XmltagLLindex = "LLIndex";
        public string XmltagName = "Name";
        public string XmltagNoteHandle = "NoteHandle";

        public string XmltagParentCount = "ParentCount";
        public string XmltagParentCounter = "ParentCounter";
        public string XmltagParentHbIndex = "ParentHBIndex";
        public string XmltagParentTag = "Parent";
        public string XmltagRatingsType = "Ratings_Type";
        public string XmltagRatingsViews = "Ratings_Views";
        public string XmltagScaleNumericIndex = "NumericScaleIndex";
        public string XmltagScalePairwiseIndex = "PairwiseScaleIndex";

        public string XmltagScaleVerbalIndex = "VerbalScaleIndex";

        public string XmltagXid = "XID";

        #endregion

        #region Constructors

        /// <summary>
        /// HbLockId is NOT_FOUND_INT until a load, and WPriorities and the ratings views stay null.
        /// </summary>
        public ClsHBlock()
        {
            HbLockId = gCONST.NOT_FOUND_INT;
        }

        /// <summary>
        /// Loads immediately but drops the boolean result, so check Error after construction to
        /// learn whether the XML was read.
        /// </summary>
        public ClsHBlock(XmlNode xmlNodeHBlock)
        {
            hrc_bLoadfromXMLNode(xmlNodeHBlock);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Encoded view flags read from Ratings_Views; ColHBlockRatingsViews decodes them by
        /// divisibility.
        /// </summary>
        private int RatingsViews { get; set; }
        public double AccumulatedWeight { get; set; }
        public int AltIndex { get; set; }
        public int ChildCount { get; set; }
        public bool DeleteB { get; set; }
        public int HbLockId { get; set; }
        public bool IsConnectedToAlternative { get; set; }
        public bool IsConnectedToGoal { get; set; }
        public bool IsLowestCriterion { get; set; }
        public bool IsPhantom { get; set; }
        public bool IsRated { get; set; }
        public bool LinkedB { get; set; }
        public int LlIndex { get; set; }
        public int MaxVerticalPos { get; set; }
        public double MiniAccWeight { get; set; }
        public int MinVerticalPos { get; set; }
        public string Name { get; set; }
        public int NoteHandle { get; set; }
        public int ParentCount { get; set; }
        public RatingTypes RatingsType { get; set; }
        public int ScaleIndexNumeric { get; set; }
        public int ScaleIndexPairwise { get; set; }
        public int ScaleIndexVerbal { get; set; }
        public bool SelectB { get; set; }
        public ColPriorities WPriorities { get; set; }
        public string Xid { get; set; }

        #endregion

        #region Helper functions

        /// <summary>
        /// Turns a raw value into a fraction of its scale, multiplied by the integer value of the
        /// scale's Slope. Numeric and graphic scales use dblValue clamped to Min..Max, verbal
        /// scales use the Order of the item whose text equals strValue, and any other scale type
        /// records a not-implemented error and returns DEFAULT_DBL.
        /// </summary>
        private double PrvScalesPriority(clsScale scale, double dblValue, string strValue)
        {
            double scaleValue = dblValue;
            if (scale.ScaleType == ScalesType.eST_Numeric || scale.ScaleType == ScalesType.eST_Graphic)
            {
                double enMin = scale.Min;
                double enMax = scale.Max;

                // Clamping first means values beyond the scale give the end fraction: with Min 0
                // and Max 10, an input of 12 becomes 10 and yields (10-0)/(10-0) = 1 before the
                // slope factor.
                if (scaleValue > enMax)
                    scaleValue = enMax;

                if (scaleValue < enMin)
                    scaleValue = enMin;

                // Swapping the bounds reverses the fraction: with Min 0 and Max 10 the formula
                // becomes (v-10)/(0-10), so 10 gives 0 and 0 gives 1.
                if (scale.Slope == SlopeValues.eSV_Negative)
                {
                    {
                        double tempMin = enMin;
                        enMin = enMax;
                        enMax = tempMin;
                    }
                }

                return Convert.ToDouble((int)scale.Slope, CultureInfo.InvariantCulture) * (scaleValue - enMin) /
                       (enMax - enMin);
            }

            if (scale.ScaleType == ScalesType.eST_Verbal)
            {
                List<clsScaleOrdinal> scaleOrdinal = scale.ScaleItems;

                double dblMin = 0.0;
                // Verbal positions run from 0 to the item count minus 1; with five items, Order 1
                // on a non-negative slope gives (1-0)/(4-0) = 0.25 before the slope factor.
                double dblMax = scale.ScaleItems.Count - 1;
                clsScaleOrdinal foundOItem = scaleOrdinal.Find(x => x.Item == strValue);
                // Text that matches no item yields PV_AVG instead of a fraction.
                if (foundOItem == null)
                    return gCONST.PV_AVG;

                scaleValue = Convert.ToDouble(foundOItem.Order, CultureInfo.InvariantCulture);
                // For a negative slope the range runs from the last position down to scale.Min.
                if (scale.Slope == SlopeValues.eSV_Negative)
                {
                    dblMin = dblMax;
                    dblMax = scale.Min;
                }

                return Convert.ToDouble((int)scale.Slope, CultureInfo.InvariantCulture) *
                       (scaleValue - dblMin) / (dblMax - dblMin);
            }

            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotYetImplementedS1, "ValueFunctions for pairwise");
            return gCONST.DEFAULT_DBL;
        }

        #endregion

        #region Methods

        #region xml functions

        /// <summary>
        /// Reads every field of the block from its XML element and returns true on success; on
        /// failure Error is set, and fields read before the failure keep their new values.
        /// </summary>
        public bool hrc_bLoadfromXMLNode(XmlNode xmlHbLock)
        {
            try
            {
                // Read first so the catch block below can name the block in its error.
                HbLockId = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagHBlockId);

                //Headers
                CELL cell = new(xmlHbLock.SelectSingleNode(XmltagCell));
                if (cell.error.ErrorNumber != 0)
                {
                    Error = cell.error;
                    return false;
                }

                HbLockCell = cell;
                // A missing Name element makes SelectSingleNode return null, so InnerText throws
                // and the catch reports a load error.
                Name = xmlHbLock.SelectSingleNode(XmltagName).InnerText;

                NoteHandle = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagNoteHandle);
                string strQ = XMLFunctions.xmlGet_StringbyToken(xmlHbLock, _prvNote.xmltag_Question);
                string strXID = XMLFunctions.xmlGet_StringbyToken(xmlHbLock, _prvNote.xmltag_XID);
                // When no XID element sits directly under the block, one under a Nodebag child is
                // used instead.
                if (strXID == "")
                {
                    strXID = XMLFunctions.xmlGet_StringbyToken(xmlHbLock, "Nodebag/" + _prvNote.xmltag_XID);
                }

                Xid = strXID;
                string strNote = XMLFunctions.xmlGet_StringbyToken(xmlHbLock, _prvNote.xmltag_Note);

                int isSelected = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagIsSelected);
                // Flags are stored as integers in the XML, and any non-zero value reads as true.
                SelectB = isSelected != 0;
                int isdeleted = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagIsDeleted);
                DeleteB = isdeleted != 0;
                int islinked = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagIsLinked);
                LinkedB = islinked != 0;

                //Parents
                ParentCount = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagParentCount);
                // Without parents the Parents element is not read and ParentCriteria keeps its
                // current table.
                if (ParentCount > 0)
                {
                    XmlNode xmlNodeParents = xmlHbLock.SelectSingleNode(XmltagParentTag + "s");
                    List<string> tags = new()
                    {
                        XmltagParentCounter,
                        XmltagParentHbIndex
                    };
                    // Builds a table with one row per Parent element and one column per listed
                    // tag.
                    ParentCriteria = XMLFunctions.ihXML_UTIL_dtFromNode(xmlNodeParents, XmltagParentTag, tags);
                }
                //Peers
                LlIndex = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagLLindex);
                //Alt
                AltIndex = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagAltIndex);
                //Children
                ChildCount = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagChildCount);
                // Same pattern for children; these four columns are what ColPriorities and
                // GetFirstChild_HBLockID look up.
                if (ChildCount > 0)
                {
                    XmlNode xmlNodeChildren = xmlHbLock.SelectSingleNode(XmltagChildTag + "s");
                    List<string> tags = new()
                    {
                        XmltagChildCounter,
                        XmltagChildHbIndex,
                        XmltagChildRawValue,
                        XmltagChildPv
                    };
                    SubCriteria = XMLFunctions.ihXML_UTIL_dtFromNode(xmlNodeChildren, XmltagChildTag, tags);
                }

                //Other
                IsPhantom = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagIsPhantom) != 0;
                IsLowestCriterion = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagIsLowestCriterion) != 0;

                //Goal
                IsConnectedToGoal = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagIsConnectedoGoal) != 0;
                IsConnectedToAlternative = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagIsConnectedToAlternatives) != 0;

                //Ratings
                int iRatingInt = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagRatingsType);
                // The integer is cast without a range check, so a value with no named member
                // counts as non-direct in ColHBlockRatingsViews and makes pairwise primary.
                RatingsType = (RatingTypes)iRatingInt;
                RatingsViews = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagRatingsViews);
                IsRated = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagIsRatedB) != 0;
                ScaleIndexPairwise = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagScalePairwiseIndex);
                ScaleIndexVerbal = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagScaleVerbalIndex);
                ScaleIndexNumeric = XMLFunctions.xmlGet_IntbyToken(xmlHbLock, XmltagScaleNumericIndex);
                // Must follow the reads of RatingsType, RatingsViews and the three scale indexes,
                // because the views are computed from them once here and are not refreshed if
                // those properties change later.
                _prvHBlockRatingsViews = new ColHBlockRatingsViews(RatingsType, RatingsViews, ScaleIndexVerbal,
                    ScaleIndexNumeric, ScaleIndexPairwise);
                // Discards any previous priorities, so the next CalculatePVs rebuilds them from
                // SubCriteria.
                WPriorities = new ColPriorities();
                return true;
            }
            catch (Exception exc)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercXmlLoadHBlockErrorExS1, exc, HbLockId.ToString());
                return false;
            }
        }

        #endregion

        #region Ratings

        /// <summary>
        /// Returns the views built during the last load, or null before any load.
        /// </summary>
        public ColHBlockRatingsViews RatingsViewsCollection()
        {
            return _prvHBlockRatingsViews;
        }

        #endregion

        #region Priorities

        /// <summary>
        /// Returns the HBlock index of the child row whose ChildCounter is 0. When no such row
        /// exists, foundRows[0] throws and the catch returns NOT_FOUND_INT with Error set. Unlike
        /// GetFirstParent_HBLockID, Error is left unchanged when the lookup succeeds.
        /// </summary>
        public int GetFirstChild_HBLockID()
        {
            int firstChildHbLockId = gCONST.NOT_FOUND_INT;
            try
            {
                string filter = "ChildCounter = 0";
                DataRow[] foundRows = SubCriteria.Select(filter);
                DataRow dr = foundRows[0];
                // If the cell text does not parse as an integer, TryParse sets the result to 0
                // rather than leaving NOT_FOUND_INT.
                bool result = int.TryParse(dr["ChildHBIndex"].ToString(),
                    out firstChildHbLockId); // should be the first child always
            }
            catch (Exception exc)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3, "GetFirstChild_HBLockID",
                    $"HBlock={HbLockId}", "SubCriteria Table");
                Console.Write("GetFirstChild_HBLockID: " + exc.Message);
            }

            return firstChildHbLockId;
        }

        public int GetFirstParent_HBLockID()
        {
            int firstParentHbLockId = gCONST.NOT_FOUND_INT;

            // Cleared first so that a successful lookup reports no error.
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                // The filter and the column name come from the tag fields rather than literals, so
                // renaming those fields changes the lookup.
                string filter = $"{XmltagParentCounter} = 0";
                DataRow[] foundRows = ParentCriteria.Select(filter);
                DataRow dr = foundRows[0];
                bool result = int.TryParse(dr[XmltagParentHbIndex].ToString(),
                    out firstParentHbLockId); // should be the first parent always
            }
            catch (Exception exc)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3, "GetFirstParent_HBLockID",
                    $"HBlock={HbLockId}", "SubCriteria Table");
                Console.Write("GetFirstParent_HBLockID: " + exc.Message);
            }

            return firstParentHbLockId;
        }

        /// <summary>
        /// Prepares the priorities of this block's children, gives each a verbal label, and returns
        /// the result of normalising their weights into PVs.
        /// </summary>
        public bool CalculatePVs(enPreferenceTechnique preferanceTechnique, colScales allscales)
        {
            string currentMethodName = MethodBase.GetCurrentMethod().Name;
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                // An existing non-empty collection is reused, so weights changed on its items
                // since the last call are kept rather than reread from SubCriteria.
                if (WPriorities == null || WPriorities.WeightsPriorities.Count == 0)
                    WPriorities = new ColPriorities(preferanceTechnique, SubCriteria);


                foreach (ClsPriority clsPri in WPriorities.WeightsPriorities)
                {
                    double dblWeightNumeric = clsPri.WeightNumeric;
                    string strWeightVerbal = string.Empty;
                    // Weights within 1E-06 of the unrated sentinel get the unrated verbal text
                    // instead of a scale conversion.
                    if (Math.Abs(dblWeightNumeric - gCONST.WEIGHT_DBL_UNRATED) < 1E-06)
                    {
                        strWeightVerbal = gCONST.WEIGHT_VERBAL_UNRATED;
                    }
                    else
                    {
                        // Maps the numeric weight on this block's numeric scale to the nearest
                        // item of its verbal scale; on failure strWeightVerbal stays empty.
                        bool ok = ConvertValuesBetweenScales(allscales, ScalesType.eST_Numeric, ScalesType.eST_Verbal,
                            ref dblWeightNumeric, ref strWeightVerbal);
                        // ConvertValuesBetweenScales clears Error on entry, so a failure recorded
                        // here is replaced during the next child's conversion, and only the last
                        // child's failure stays visible.
                        if (ok == false)
                        {
                            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcPvFailedS2, currentMethodName,
                                $"Failed to calculate verbal item value for {{HblockID, ChildHblockID) ({HbLockId}. {clsPri.ChildHbIndex})");
                            Console.Write(
                                $"Failed to calculate verbal item value for {{HblockID, ChildHblockID) ({HbLockId}. {clsPri.ChildHbIndex})");
                        }
                    }

                    clsPri.WeightVerbal = strWeightVerbal;
                }
            }
            catch (Exception exceptionObj)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcPvFailedS2, currentMethodName,
                    "General Failure", exceptionObj.Message);
            }

            // Runs even after the catch above, so the return value reflects only the PV
            // normalisation while Error carries any earlier failure.
            return WPriorities.RecalcPVs(preferanceTechnique);
        }

        /// <summary>
        /// Skips the verbal labelling and recomputes PVs from the current weights; WPriorities must
        /// not be null, which holds after a load but not after the parameterless constructor.
        /// </summary>
        public bool CalculatePVsOnly(enPreferenceTechnique preferanceTechnique)
        {
            return WPriorities.RecalcPVs(preferanceTechnique);
        }

        /// <summary>
        /// Turns a target PV for the child with the given counter into the text shown for that
        /// child's weight on the primary scale.
        /// </summary>
        public string GetPrimaryScaleWeightValuebyPv(colScales allscales, int childCounter, double pv,
            ClsCalcParameters calcParms)
        {
            string currentMethodName = "GetPrimaryScaleWeightValuebyPV";
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            // Stays NotYetSet if an exception occurs before any branch assigns it, or if the
            // verbal conversion fails.
            string strout = "NotYetSet";
            try
            {
                // Any error from the inversion is passed on, and the fixed text Error_495 is
                // returned.
                double dblout = WPriorities.GetPrimaryScaleValuebyPv(childCounter, pv);
                if (WPriorities.Error.ErrorNumber != 0)
                {
                    Error = WPriorities.Error;
                    return "Error_495";
                }

                clsScale c = allscales.GetScale(ScalesType.eST_Numeric, ScaleIndexNumeric);
                // Range checks use the numeric scale even when the primary scale is verbal; a PV
                // of 1 with other weights present gives an infinite weight, reported as Off Scale
                // +.
                if (dblout > c.Max)
                {
                    strout = "Off Scale +";
                }
                else if (dblout < c.Min)
                {
                    strout = "Off Scale -";
                }
                else if (RatingsType == RatingTypes.eSRT_Pairwise_Rating)
                {
                    // Pairwise ratings are shown as the literal text pairwise instead of a value.
                    strout = "pairwise";
                }
                else if (_prvHBlockRatingsViews.PrimaryScaleType == ScalesType.eST_Verbal)
                {
                    bool ok = ConvertValuesBetweenScales(allscales, ScalesType.eST_Numeric, ScalesType.eST_Verbal,
                        ref dblout, ref strout);
                }
                else
                {
                    // For example, 7.456 with two result decimal places becomes 7.46, followed by
                    // a space and the scale's Units.
                    strout = Math.Round(dblout, calcParms.ResultsDecimalPlaces)
                                 .ToString(CultureInfo.InvariantCulture) +
                             " " + c.Units;
                }
            }
            catch (Exception exceptionObj)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcPvFailedS2, currentMethodName,
                    $"Failed to calculate weight value value for {{HblockID, ChildHblockID) ({HbLockId}. {childCounter}).  Error: {exceptionObj.Message}");
            }

            return strout;
        }

        /// <summary>
        /// Converts between scale types through a priority fraction. Only numeric or graphic to
        /// verbal is supported, and every other pair returns false with a not-implemented error. A
        /// graphic source still uses the numeric scale at ScaleIndexNumeric.
        /// </summary>
        public bool ConvertValuesBetweenScales(colScales allScales, ScalesType fromtype, ScalesType totype,
            ref double dblValue, ref string strValue)
        {
            bool bOK = true;
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            EMDSErrorInfo errorNotImplemented =
                CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotYetImplementedS1, "scale conversions to pairwise");
            if (fromtype == ScalesType.eST_Numeric || fromtype == ScalesType.eST_Graphic)
            {
                clsScale scale = allScales.GetScale(ScalesType.eST_Numeric, ScaleIndexNumeric);
                double dblPrV = PrvScalesPriority(scale, dblValue, strValue);

                if (totype == ScalesType.eST_Verbal)
                {
                    clsScale scale2 = allScales.GetScale(ScalesType.eST_Verbal, ScaleIndexVerbal);
                    int iSteps = scale2.ScaleItems.Count;
                    // Reverses the fraction into an item position: a fraction of 0.25 on a
                    // five-item scale gives round(0.75 x 4) = 3, and a fraction of 1 picks item 0.
                    // A fraction outside 0..1 gives a position outside the list, so the indexer
                    // throws, which the callers shown catch.
                    int iIndex = Convert.ToInt32(Math.Round((1 - dblPrV) * (iSteps - 1), 0, MidpointRounding.AwayFromZero), CultureInfo.InvariantCulture);
                    strValue = scale2.ScaleItems[iIndex].Item;
                }
                else
                {
                    bOK = false;
                    Error = errorNotImplemented;
                }
            }
            else
            {
                bOK = false;
                Error = errorNotImplemented;
            }

            return bOK;
        }

        #endregion

        #endregion
    }
}
