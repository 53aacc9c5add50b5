/*
 * Keeps one ClsPriority per child of a block and converts between raw weights and priority
 * vectors. The table constructor loads the children in counter order and normalises their weights
 * at once, and RecalcPVs repeats that normalisation after weights change. GetPrimaryScaleValuebyPv
 * inverts the normalisation to find the weight that would give a chosen PV. Errors are stored in
 * Error rather than thrown, except in the constructor's row lookup.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace WDObjNet
{
    class ColPriorities
    {
        public EMDSErrorInfo Error = new();
        public List<ClsPriority> WeightsPriorities = new();

        public ColPriorities()
        {
            Error = Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
        }

        public ColPriorities(enPreferenceTechnique preftechnique, DataTable subCriteria)
        {
            Error = Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            string strVerbalValue = string.Empty;
            bool bOK;
            // Looks rows up by ChildCounter 0 to Rows.Count-1, so counters must be contiguous from
            // 0. A missing counter makes foundRows[0] throw IndexOutOfRangeException, and where a
            // counter is duplicated only the first matching row is used.
            for (int iCC = 0; iCC < subCriteria.Rows.Count; iCC++)
            {
                DataRow[] foundRows = subCriteria.Select($"ChildCounter = {iCC}");

                ClsPriority pri = new(preftechnique, foundRows[0], strVerbalValue);
                WeightsPriorities.Add(pri);
            }

            PreferenceTechnique = preftechnique;
            bOK = PrvCalcWeightsPref(ref WeightsPriorities);
        }

        public enPreferenceTechnique PreferenceTechnique { get; set; }


        /// <summary>
        /// Sets each Pv to its share of the total weight, so weights 2, 3 and 5 give 0.2, 0.3 and
        /// 0.5. If the total is 0 or any weight equals the unrated sentinel, every child gets
        /// PV_MAX divided by the count instead. An empty list leaves nothing to set and returns
        /// true.
        /// </summary>
        private bool PrvCalcWeightsPref(ref List<ClsPriority> weightspriorities)
        {
            bool bOK = true;
            double dblTotalWeights = 0.0;
            bool unratedPresent = false;
            try
            {
                int iCount = weightspriorities.Count;

                foreach (ClsPriority cpri in weightspriorities)
                {
                    dblTotalWeights += cpri.WeightNumeric;
                    if (cpri.WeightNumeric == gCONST.WEIGHT_DBL_UNRATED)
                        unratedPresent = true;
                }

                foreach (ClsPriority cpri in weightspriorities)
                    if ((dblTotalWeights == 0) | unratedPresent)
                        cpri.Pv = gCONST.PV_MAX / iCount;
                    else
                        cpri.Pv = cpri.WeightNumeric / dblTotalWeights;

                bOK = true;
            }
            catch (Exception exc)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
                bOK = false;
            }

            return bOK;
        }

        /// <summary>
        /// This function calculates the weight of the child criterion that yields a given PV,
        /// from the weights of the other children. If another child is unrated, the default PV is returned.
        /// </summary>
        /// <param name="targetChildCounter"></param>
        /// <param name="pv"></param>
        /// <returns></returns>
        internal double GetPrimaryScaleValuebyPv(int targetChildCounter, double pv)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            double dblOut = gCONST.PV_DEFAULT_DBL;
            double dblTotalWeights = 0.0;
            bool unratedPresent = false;
            try
            {
                int iCount = WeightsPriorities.Count;

                // Leaving out the target's own weight inverts Pv = w / (w + T): with other weights
                // 3 and 5 (T = 8) and pv 0.2, the result is 0.2 x 8 / 0.8 = 2. A counter that
                // matches no child sums every weight.
                foreach (ClsPriority cpri in WeightsPriorities)
                    if (cpri.ChildCounter != targetChildCounter)
                    {
                        if (cpri.WeightNumeric == gCONST.WEIGHT_DBL_UNRATED)
                            unratedPresent = true;
                        else
                            dblTotalWeights += cpri.WeightNumeric;
                    }

                if (unratedPresent)
                    dblOut = gCONST.PV_DEFAULT_DBL;
                else
                    dblOut = pv * dblTotalWeights / (1 - pv);
            }
            catch (Exception exc)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, exc);
            }

            return dblOut;
        }

        internal bool RecalcPVs(enPreferenceTechnique preftechnique)
        {
            return PrvCalcWeightsPref(ref WeightsPriorities);
        }

        /// <summary>
        /// List.Find returns null when no child has this HBlock index, so the default instance
        /// created above is returned only if Find throws.
        /// </summary>
        public ClsPriority GetSubCriterionPriority(int childHbLockId)
        {
            ClsPriority pri = new();
            try
            {
                pri = WeightsPriorities.Find(x => x.ChildHbIndex == childHbLockId);
            }
            catch (Exception exc)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3,
                    exc.Source, $"{childHbLockId.GetType()}{childHbLockId}", "GetSubCriterionPriority");
            }

            return pri;
        }
    }
}
