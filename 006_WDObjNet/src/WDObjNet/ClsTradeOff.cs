/*
 * Computes trade-offs between one reference criterion and target criteria: how far a target's
 * scale value must move to match, in weighted priority value, a one-unit move on the reference
 * scale. ColTradeOffs creates one ClsTradeOff for each block returned for hierarchy level
 * LevelCount-2, pairing every one with the same reference criterion. GetTradeoffs then turns the
 * list into a DataTable. Failures in either constructor are caught and stored in that object's
 * Error field instead of being thrown, so callers must check Error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace WDObjNet
{
    class ClsTradeOff
    {
        #region public fields
        public int RefHBlockId { get; set; } = 0;
        public string RefName { get; set; }
        public double RefPerCentToff { get; set; }
        public double RefScaleToffValue { get; set; }
        public double RefModelWeight { get; set; }
        public string RefScaleUnits { get; set; }

        public int TargetHBlockId { get; set; } = 0;
        public string TargetName { get; set; }
        public double TargetPerCentToff { get; set; }
        public double TargetScaleToffValue { get; set; }
        public double TargetModelWeight { get; set; }
        public string TargetScaleUnits { get; set; }
        public int RefLlcHBlockId { get; set; } = 0;
        public int TargetLlcHBlockId { get; set; } = 0;
        #endregion

        #region public constants
        /// <summary>
        /// These strings serve as DataTable column names in ColTradeOffs.GetTradeoffs; because they
        /// are instance fields, that method creates a throwaway ClsTradeOff just to read them, and
        /// renaming one renames its column.
        /// </summary>
        public string TagHbLockRefId = "Reference Criterion HBLockID";
        public string TagHbLockRefName = "Reference Criterion Name";
        public string TagHbLockRefValue = "Ref Tradeoff Value";
        public string TagHbLockRefUnits = "Ref Tradeoff Units";
        public string TagHbLockRefMw = "Ref ModelWeight";
        

        public string TagHbLockTargetId = "Target Criterion HBlockID";
        public string TagHbLockTargetName = "Target Criterion Name";
        public string TagHbLockTargetValue = "Target Tradeoff Value";
        public string TagHbLockTargetUnits = "Target Tradeoff Units";
        public string TagHbLockTargetMw = "Target ModelWeight";
        #endregion

        #region private fields
        /// <summary>
        /// Size of the step taken on the reference scale; RefScaleToffValue reports it as the
        /// reference side of each trade-off.
        /// </summary>
        private readonly double _refDeltaValue = 1.0;
        /// <summary>
        /// Keeps its initial value unless the six-argument constructor catches an exception.
        /// </summary>
        public EMDSErrorInfo Error = new EMDSErrorInfo();
        #endregion

        #region Construction/Destruction

        public ClsTradeOff()
        {
            // Only the target fields get placeholder values; the Ref fields keep their defaults, 0
            // for the ids and null for the strings.
            this.TargetHBlockId = gCONST.NOT_SET_YET;
            this.TargetPerCentToff = gCONST.DEFAULT_DBL;
            this.TargetScaleToffValue = gCONST.DEFAULT_DBL;
            this.TargetScaleUnits = "";
            this.TargetModelWeight = gCONST.DEFAULT_DBL;
        }
        public ClsTradeOff(
                            ClsHBlock hblockRefLc,
                            clsLLCriterion lcriterionRef,
                            clsScale numericscaleRef,

                            ClsHBlock hblockTargetLc,
                            clsLLCriterion lcriterionTarget,
                            clsScale numericscaleTarget)
        {
            try
            {
                // The ids are assigned first, so they survive a failure in any later step; the
                // catch resets only the numeric and unit fields.
                this.RefHBlockId = hblockRefLc.HbLockId;
                this.TargetHBlockId = hblockTargetLc.HbLockId;
                //reference scale midpoint from the value function
                double refValueRs = lcriterionRef.ValueFunction.GetNumericScale_midpoint(numericscaleRef);
                //reference model weight
                double modelWeightRef = lcriterionRef.ModelWeight;

                // target scale ref
                double refValueTs = lcriterionTarget.ValueFunction.GetNumericScale_midpoint(numericscaleTarget);
                double modelWeightTarget = lcriterionTarget.ModelWeight;

                string s = "dummy";
                // Priority-value gain on the reference criterion when its scale value moves from
                // the midpoint up by _refDeltaValue.
                double dRefTradeoffValue = lcriterionRef.CalcPV(numericscaleRef, refValueRs + _refDeltaValue, s) -
                                           lcriterionRef.CalcPV(numericscaleRef, refValueRs, s);
                // Converts that gain into the target's priority units by the weight ratio: with
                // reference weight 0.4, target weight 0.2 and a gain of 0.05, scaleDiff = 2 * 0.05
                // = 0.1. A zero target weight yields Infinity or NaN, because double division does
                // not throw.
                double scaleDiff = (modelWeightRef / modelWeightTarget) * dRefTradeoffValue;
                double target_pv_initial = lcriterionTarget.CalcPV(numericscaleTarget, refValueTs, s);
                // Finds the target scale value whose priority is higher by scaleDiff than the
                // midpoint's; the subtraction below turns it into a distance from the midpoint,
                // e.g. 60 against a midpoint of 50 gives a trade-off of 10 scale units.
                double targetValue = lcriterionTarget.CalcInvPVNumeric(numericscaleTarget, target_pv_initial + scaleDiff);
                targetValue -= refValueTs;


                this.RefName = hblockRefLc.Name;
                // The per-cent fields divide each step by its scale's range: a 1-unit step on a
                // 0..100 reference scale gives 0.01, and the 10-unit target step above on a 0..100
                // target scale gives 0.1.
                this.RefPerCentToff = 1 / (numericscaleRef.Max - numericscaleRef.Min);
                this.RefScaleToffValue = _refDeltaValue;
                this.RefScaleUnits = numericscaleRef.Units;
                this.RefModelWeight = modelWeightRef;


                this.TargetName = hblockTargetLc.Name;
                this.TargetPerCentToff = targetValue / (numericscaleTarget.Max - numericscaleTarget.Min);
                this.TargetScaleToffValue = targetValue;
                this.TargetScaleUnits = numericscaleTarget.Units;
                this.TargetModelWeight = modelWeightTarget;


            }
            catch (Exception e)
            {
                this.RefPerCentToff = gCONST.DEFAULT_DBL;
                this.RefScaleToffValue = gCONST.DEFAULT_DBL;
                this.RefScaleUnits = "N/A";

                this.TargetPerCentToff = gCONST.DEFAULT_DBL;
                this.TargetScaleToffValue = gCONST.DEFAULT_DBL;
                this.TargetScaleUnits = "N/A";

                // s1 fills {2} of the constructor-failure template, naming the class in the
                // message.
                this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercDatastructConstructorFailEx1S, e, "clsTradeOffs");
            }
        }
        #endregion
    }

    #region colTradeoffs class
    /// <summary>
    /// Holds the trade-offs against one reference block; Error starts as the no-error entry and is
    /// overwritten when the constructor or GetTradeoffs fails.
    /// </summary>
    class ColTradeOffs
    {
        #region public fields

        public int ReferenceHbLockId { get; set; }
        public List<ClsTradeOff> LstTradeoffs = new List<ClsTradeOff>();
        public EMDSErrorInfo Error = new EMDSErrorInfo();
        #endregion

     
        #region Construction/Destruction
        public ColTradeOffs()
        {
            this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            ReferenceHbLockId = gCONST.NOT_SET_YET;
        }

        public ColTradeOffs(clsHierarchy hierarchy,  ColHBlocks hblocks, colLLCriteria llcriteria, colScales scales, int refLcHBlockId)
        {
            this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                // The reference criterion's numeric scale comes from its own block, while the
                // value function and weight come from the lowest-level criterion of its
                // non-phantom descendant; both are resolved once and reused for every target.
                this.ReferenceHbLockId = refLcHBlockId;
                //special to extract levle 1 ref value and units
                ClsHBlock hcriterionRef = hblocks.GetCriterion(refLcHBlockId);
                clsScale scaleRef = scales.GetScale(ScalesType.eST_Numeric, hcriterionRef.ScaleIndexNumeric);

                ClsHBlock refDescendant = hblocks.Walk_GetNonPhantomDescendant(hcriterionRef.HbLockId, hierarchy);
                clsLLCriterion lcriterionRef = llcriteria.GetLCriterion_ByLLIndex(refDescendant.LlIndex);


                //remaining behaviour agnostic on level - it will never be called on bottom. 
                List<ClsHBlock> holdTargetpacks = hblocks.GetList_BlocksInLevel(hierarchy, hierarchy.LevelCount-2, true, true);


                // Each block gives one trade-off: its non-phantom ancestor supplies the id, name
                // and scales, and the block's own LlIndex selects the lowest-level criterion.
                foreach (ClsHBlock tpack in holdTargetpacks)
                {
                    ClsHBlock phantomTarget = hblocks.Walk_GetNonPhantomAncestor(tpack.HbLockId, hierarchy);

                    ScalesType myScaleType = phantomTarget.RatingsViewsCollection().PrimaryRatingsView(phantomTarget.RatingsType).ScaleType;
                    clsScale scaleTarget = scales.GetScale(ScalesType.eST_Numeric, phantomTarget.ScaleIndexNumeric);

                    clsLLCriterion crittarget = llcriteria.GetLCriterion_ByLLIndex(tpack.LlIndex);


                    // ClsTradeOff catches its own failures into t.Error, so a failed pair is still
                    // added and the loop goes on; only an exception raised in this loop, such as a
                    // failed lookup, ends it and leaves the earlier trade-offs in the list.
                    ClsTradeOff t = new ClsTradeOff(
                                                    hcriterionRef,
                                                    lcriterionRef,
                                                    scaleRef, 
                            
                                                    phantomTarget,
                                                    crittarget, 
                                                    scaleTarget);
                    // For verbal scales the units shown are the verbal scale's name followed by
                    // "(%)", replacing the numeric units that ClsTradeOff set.
                    if (myScaleType == ScalesType.eST_Verbal)
                    {
                        clsScale s = scales.GetScale(myScaleType, phantomTarget.ScaleIndexVerbal);
                        string sname = s.Name;
                        t.TargetScaleUnits = sname + "(%)";
                    }
                    else
                    {
                        clsScale s = scales.GetScale(myScaleType, phantomTarget.ScaleIndexNumeric);
                    }


                    LstTradeoffs.Add(t);
                }
            }
            catch (Exception e)
            {
                this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercDatastructConstructorFailEx1S, e, "colTradeOffs");
            }
        }
        #endregion

        #region public methods GetTradeoffsTable
        public DataTable GetTradeoffs(ClsCalcParameters calcParameters)
        {
            // Builds one row per trade-off with values rounded to ResultsDecimalPlaces; Math.Round
            // throws if that is outside 0..15, in which case the partly filled table is returned
            // and Error records the failure.
            DataTable dt = new DataTable("Tradeoffs");
            try
            {
                ClsTradeOff t = new ClsTradeOff();
                DataColumn[] dcs = {
                                    new DataColumn(t.TagHbLockTargetId, typeof(string)),
                                    new DataColumn(t.TagHbLockTargetName, typeof(string)),
                                    new DataColumn(t.TagHbLockTargetValue, typeof(double)),
                                    new DataColumn(t.TagHbLockTargetUnits, typeof(string)),
                                    new DataColumn(t.TagHbLockRefMw, typeof(double)),
                                    new DataColumn(t.TagHbLockTargetMw, typeof(double)),
                                    new DataColumn("Relative Weights", typeof(double))
                                   };

                dt.Columns.AddRange(dcs);

                foreach (ClsTradeOff c in LstTradeoffs)
                {
                    DataRow dr = dt.NewRow();
                    dr[t.TagHbLockTargetId] = c.TargetHBlockId;
                    dr[t.TagHbLockTargetName ] = c.TargetName;
                    dr[t.TagHbLockTargetValue] = Math.Round(c.TargetScaleToffValue,calcParameters.ResultsDecimalPlaces);
                    dr[t.TagHbLockTargetUnits] = c.TargetScaleUnits;

                    dr[t.TagHbLockRefMw] = Math.Round(c.RefModelWeight, calcParameters.ResultsDecimalPlaces);
                    dr[t.TagHbLockTargetMw] = Math.Round(c.TargetModelWeight, calcParameters.ResultsDecimalPlaces);
                    
                    // Ratio of target to reference weight, e.g. 0.2 / 0.4 = 0.5; a zero reference
                    // weight yields Infinity or NaN rather than an exception.
                    dr["Relative Weights"] = Math.Round(c.TargetModelWeight / c.RefModelWeight, calcParameters.ResultsDecimalPlaces);

                    dt.Rows.Add(dr);
                }


                return dt;
            }
            catch (Exception e)
            {
                this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, e);
                return dt;
            }
        }
        #endregion
    }
    #endregion
}
