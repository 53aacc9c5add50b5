/*
 * Represents one lowest-level criterion read from XML: its indexes and name, a value function, and
 * an AltRatings table with one row per alternative keyed by the AltCounter column. The value
 * function turns raw ratings into priority values (PVs) on a scale and back. The row helpers read
 * raw weights and write PVs, and colLLCriteria calls them alternative by alternative. Each lookup
 * and calculation method first resets error to the no-error code and reports failure there instead
 * of throwing, so callers must check error.ErrorNumber after each call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;

namespace WDObjNet
{

    internal class clsLLCriterion
    {
        /// <summary>
        /// Starts with no columns. The loader replaces it only when AltCount is above zero; until
        /// then every row filter throws inside its try block and is reported as not found.
        /// </summary>
        public DataTable AltRatings = new DataTable("AltRatings");
        public EMDSErrorInfo error = new EMDSErrorInfo();
        public clsValueFunction ValueFunction = new clsValueFunction();
        /// <summary>
        /// The Alt tags serve both as XML element names and as the AltRatings column names used in
        /// row filters, so renaming one changes both.
        /// </summary>
        public string xmltag_Alt_Counter = "AltCounter";
        public string xmltag_Alt_Index = "AltIndex";
        public string xmltag_Alt_Name = "AltName";
        public string xmltag_Alt_PV = "PVector";
        public string xmltag_Alt_RawValue = "RawWeights";
        public string xmltag_Alt_UncertaintyIndex = "UncertaintyIndex";
        public string xmltag_AltCount = "AltCount";
        /// <summary>
        /// Its plural, AltRatings, is the container element the loader reads, and each child with
        /// this name becomes one row.
        /// </summary>
        public string xmltag_AltTag = "AltRating";
        public string xmltag_ChildComp_Counter = "ChildCounter2";
        public string xmltag_ChildComp_PCMatrix = "RawPCMatrix";
        public string xmltag_ChildComp_Tag = "Descendant2";
        public string xmltag_HBIndex = "HBIndex";

        public string xmltag_LCName = "LCName";

        public string xmltag_LLIndex = "LLIndex";

        public clsLLCriterion()
        {
            error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
        }

        /// <summary>
        /// The loader records any failure in error. This constructor does not reset error first, so
        /// on success error keeps its initial value.
        /// </summary>
        public clsLLCriterion(XmlNode xmlNodeLLCriterion)
        {
            if (!hrc_bLoadfromXMLNode(xmlNodeLLCriterion))
            {
            }
        }

        public int LLIndex { get; set; }

        public int HBIndex { get; set; }

        public string LCName { get; set; }
        public int AltCount { get; set; }
        public double ModelWeight { get; set; }

        /// <summary>
        /// Copies the value function's error on failure and returns DEFAULT_DBL, so callers must
        /// check error rather than the result.
        /// </summary>
        public double CalcPV(clsScale RatingsScale, double RawRating, string RawRatingItem)
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            double newItemPV = ValueFunction.Priority(RatingsScale, RawRating, RawRatingItem);
            if (this.ValueFunction.error.ErrorNumber == 0)
                return newItemPV;
            else
            {
                this.error = this.ValueFunction.error;
                return gCONST.DEFAULT_DBL;
            }
        }

        public double CalcInvPVNumeric(clsScale NumericRatingsScale, double PV)
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            double raw = ValueFunction.InversePriorityNumeric(NumericRatingsScale, PV);
            if (this.ValueFunction.error.ErrorNumber == 0)
                return raw;
            else
            {
                this.error = this.ValueFunction.error;
                return gCONST.DEFAULT_DBL;
            }

        }

        /// <summary>
        /// Updates only the first row whose AltCounter matches. With no match, indexing the empty
        /// result throws, and that is caught and reported as not saved. The change stays in the
        /// in-memory table.
        /// </summary>
        public bool SavePV(int AltCounter, double PV)
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                string rowSelect = this.xmltag_Alt_Counter + " = " + AltCounter.ToString();
                DataRow[] Arows = this.AltRatings.Select(rowSelect);
                DataRow r = Arows[0];
                r[this.xmltag_Alt_PV] = PV;
                return (true);
            }
            catch
            {
                this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercElementNotsavedS3, "SavePV", "AltCounter=" + AltCounter.ToString(), "AltRatings Table");
                return (false);
            }
        }

        /// <summary>
        /// Returns DEFAULT_DBL when no row matches. When the row exists but its RawWeights text
        /// does not parse, for example an empty cell, TryParse has already set the result to 0, so
        /// 0 is returned together with the not-found error.
        /// </summary>
        public double GetRawWeight(int AltCounter)
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            EMDSErrorInfo error_notfound = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3, "GetRawWeight", "AltCounter=" + AltCounter.ToString(), "AltRatings Table");
            double rtnValue = gCONST.DEFAULT_DBL;
            try
            {
                string rowSelect = this.xmltag_Alt_Counter + " = " + AltCounter.ToString();
                DataRow[] Arows = this.AltRatings.Select(rowSelect);
                DataRow r = Arows[0];
                bool b = Double.TryParse(r[this.xmltag_Alt_RawValue].ToString(), out rtnValue);
                if (!b) this.error = error_notfound;
            }
            catch (Exception ex)
            {
                this.error = error_notfound;
                System.Console.Write("XX1238 GetRawWeight: " + ex.Message);
            }
            return rtnValue;
        }

        /// <summary>
        /// Same lookup on the PVector column, with the same 0 result on a parse failure.
        /// </summary>
        public double GetPV(int AltCounter)
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            EMDSErrorInfo error_notfound = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3, "GetPV", "AltCounter=" + AltCounter.ToString(), "AltRatings Table");
            double rtnValue = gCONST.DEFAULT_DBL;
            try
            {
                string rowSelect = this.xmltag_Alt_Counter + " = " + AltCounter.ToString();
                DataRow[] Arows = this.AltRatings.Select(rowSelect);
                DataRow r = Arows[0];
                bool b = Double.TryParse(r[this.xmltag_Alt_PV].ToString(), out rtnValue);
                if (!b) this.error = error_notfound;
            }
            catch (Exception ex)
            {
                this.error = error_notfound;
                System.Console.Write("XX1239 GetPV: " + ex.Message);
            }
            return rtnValue;
        }

        /// <summary>
        /// Returns null, with error set, when no row has this AltCounter.
        /// </summary>
        public DataRow GetAltRatingsRow(int AltCounter)
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            EMDSErrorInfo error_notfound = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3, "GetAltRatingsRow", "AltCounter=" + AltCounter.ToString(), "AltRatings Table");
            try
            {
                string rowSelect = this.xmltag_Alt_Counter + " = " + AltCounter.ToString();
                DataRow[] Arows = this.AltRatings.Select(rowSelect);
                DataRow rValue = Arows[0];
                return rValue;
            }
            catch (Exception ex)
            {
                this.error = error_notfound;
                System.Console.Write("XX1239 GetAltRatingsRow: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Does not reset error. It sets error only on an exception, and the LLIndex in that
        /// message is whatever was read before the failure.
        /// </summary>
        public bool hrc_bLoadfromXMLNode(XmlNode xmlLLCriterion)
        {
            string hrc_sMethodName = this.GetType().FullName;
            try
            {
                this.LLIndex = XMLFunctions.xmlGet_IntbyToken(xmlLLCriterion, this.xmltag_LLIndex);
                this.LCName = XMLFunctions.xmlGet_StringbyToken(xmlLLCriterion, this.xmltag_LCName);
                this.HBIndex = XMLFunctions.xmlGet_IntbyToken(xmlLLCriterion, this.xmltag_HBIndex);
                // Reads the tag from the current value function before the next line replaces it,
                // so these two steps must stay in this order.
                XmlNode xmlChildNode = xmlLLCriterion.SelectSingleNode(this.ValueFunction.xmltag_VF_Tag);
                this.ValueFunction = new clsValueFunction(xmlChildNode);
                AltCount = XMLFunctions.xmlGet_IntbyToken(xmlLLCriterion, this.xmltag_AltCount);
                // With AltCount zero or below, AltRatings is left unchanged, which for a new
                // object means the empty table.
                if (AltCount > 0)
                {
                    XmlNode xmlNodeAltRatings = xmlLLCriterion.SelectSingleNode(this.xmltag_AltTag + "s");
                    // These six names become the table's columns and must match the Alt tags used
                    // by the row lookups.
                    List<string> OrdinalNames = new List<string>(6)
                    {
                        this.xmltag_Alt_Name,
                        this.xmltag_Alt_Counter,
                        this.xmltag_Alt_Index,
                        this.xmltag_Alt_PV,
                        this.xmltag_Alt_RawValue,
                        this.xmltag_Alt_UncertaintyIndex
                    };
                    this.AltRatings = XMLFunctions.ihXML_UTIL_dtFromNode(xmlNodeAltRatings, this.xmltag_AltTag, OrdinalNames);
                }
                return (true);
            }
            catch (Exception ex)
            { this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercXmlLoadLlCriterionErrorExS1, ex, this.LLIndex.ToString()); return (false); }
        }
    }
}
