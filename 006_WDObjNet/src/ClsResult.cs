/*
 * Holds the outcome for one alternative: identity fields copied from an alternative or read from a
 * result row, plus a decision score and a flag for whether all rules were satisfied. Construction
 * errors are stored in Error instead of thrown. The default and DataRow constructors start
 * AreAllRulesSatisfied at true, while the copy and argument constructors start it at false.
 */
using System;
using System.Data;

namespace WDObjNet
{
    //Class to model Results or AltXs
    class ClsResult
    {
        //mandatory
        public EMDSErrorInfo Error = new EMDSErrorInfo();
        public string TagAltCounter = "AltCounter";

        public string TagAltDs = "DecisionScore";

        public string TagAltHbLockId = "HBLockID";

        public string TagAltIndex = "AltIndex";

        public string TagAltName = "Name";

        public string TagAltPassRules = "AreAllRulesSatisfied";

        public string TagAltXid = "AltXID";
        /// <summary>
        /// No constructor here assigns it, so it stays 0 unless a caller sets it.
        /// </summary>
        public int VerticalPosition = 0;

        public ClsResult()
        {
            //default
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);

            Name = "";
            AltIndex = gCONST.NOT_SET_YET;
            AltCounter = gCONST.NOT_SET_YET;
            HbLockId = gCONST.NOT_SET_YET;
            AltXid = "";
            DecisionScore = gCONST.DEFAULT_DBL;
            AreAllRulesSatisfied = true;
        }

        /// <summary>
        /// Copies only the identity fields. The score is reset to DEFAULT_DBL, so a new result
        /// never carries the alternative's DecisionScore.
        /// </summary>
        public ClsResult(ClsAlternative alt)
        {
            //copy
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            Name = alt.Name;
            AltIndex = alt.AltIndex;
            AltCounter = alt.AltCounter;
            HbLockId = alt.HbLockId;
            AltXid = alt.AltXid;
            DecisionScore = gCONST.DEFAULT_DBL;
            AreAllRulesSatisfied = false;
        }

        public ClsResult(int iAltCounter, DataRow drXAlt)
        {
            //resultXml: altID, "Name", "BLockedLocked", "AltRating", "DecisionScore"
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            // Defaults are set before the try, so a failed row read still leaves every property
            // defined. For example, a non-numeric AltIndex leaves Name as read from the row and
            // AltIndex at NOT_SET_YET.
            Name = "";
            AltIndex = gCONST.NOT_SET_YET;
            AltCounter = iAltCounter;
            HbLockId = gCONST.NOT_SET_YET;
            AltXid = "";
            DecisionScore = gCONST.DEFAULT_DBL;
            AreAllRulesSatisfied = true;
            try
            {
                Name = drXAlt[TagAltName].ToString();
                // Only the "Name" and "AltIndex" columns are read. Convert.ToInt32 throws
                // FormatException for non-numeric text, and the catch records it.
                AltIndex = Convert.ToInt32(drXAlt[TagAltIndex].ToString());
            }
            catch (Exception ex)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercDatastructConstructorFailEx1S
                    , "clsResult(int iAltCounter, DataRow drXAlt) ", "clsResult"
                    , ex.Message);
            }
        }



        public ClsResult(int iAltCounter, string altName, string sAltXid)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                Name = altName;
                AltIndex = gCONST.NOT_SET_YET;
                AltCounter = iAltCounter;
                HbLockId = gCONST.NOT_SET_YET;
                // Unlike the other constructors, the score starts at NOT_SET_YET rather than
                // DEFAULT_DBL.
                DecisionScore = gCONST.NOT_SET_YET;
                AltXid = sAltXid;
                AreAllRulesSatisfied = false;
            }
            catch (Exception ex)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercDatastructConstructorFailEx1S
                    , "clsResult(int iAltCounter, string AltName, string sAltXID) ", "clsResult"
                    , ex.Message);
            }
        }

        //properties
        public string Name { get; set; }

        public int AltIndex { get; set; }

        public int AltCounter { get; set; }

        public int HbLockId { get; set; }

        public string AltXid { get; set; }

        public double DecisionScore { get; set; }

        public bool AreAllRulesSatisfied { get; set; }
    }
}
