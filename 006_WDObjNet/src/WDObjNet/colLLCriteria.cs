/*
 * Loads the lowest-level criteria from an XML model into a private list and runs batch operations
 * over them. RecalcPriorityVectors finds each criterion's numeric scale through its hierarchy
 * block and rewrites the alternatives' PVs. SetModelWeights copies accumulated block weights onto
 * the criteria, and GetModelWeights reads those weights back as a single report row, so
 * SetModelWeights must run first for that row to be current. Each method resets error and reports
 * failure there rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

namespace WDObjNet
{
    internal class colLLCriteria
    {
        public EMDSErrorInfo error = new EMDSErrorInfo();
        private List<clsLLCriterion> prvListLLCriteria = new List<clsLLCriterion>();
        public string xmltag_colLLCriteria_LLCriteriaCount = "LLCriteriaCount";
        /// <summary>
        /// The leading // makes SelectNodes search the whole document from its root, not only the
        /// node passed to the constructor.
        /// </summary>
        public string xmltag_colLLCriteria_LLCriterionTag = "//LLCriterion";

        public colLLCriteria()
        {
            error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
        }

        public colLLCriteria(XmlNode xmlLLCriteriaNode)
        {
            int i = 0;
            try
            {
                clsLLCriterion x = new clsLLCriterion();
                // The count is only logged; how many criteria load depends on what the XPath
                // finds. A missing count element throws here and nothing is loaded.
                int lcCounter = Int32.Parse(xmlLLCriteriaNode.SelectSingleNode(xmltag_colLLCriteria_LLCriteriaCount).InnerText);
                System.Console.Write("XX1237 There are " + lcCounter.ToString() + " LLC nodes in the model file.");
                XmlNodeList xmlnodesLLC = xmlLLCriteriaNode.SelectNodes(this.xmltag_colLLCriteria_LLCriterionTag);
                foreach (XmlNode xmlLLCriterion in xmlnodesLLC)
                {
                    clsLLCriterion LLCriterion = new clsLLCriterion(xmlLLCriterion);
                    
                    // The first criterion that fails to load stops the loop. Criteria added before
                    // it stay in the list, and i counts them for the error message.
                    if (LLCriterion.error.ErrorNumber != 0)
                    {
                        this.error = LLCriterion.error;
                        break;
                    }
                    i++;
                    prvListLLCriteria.Add(LLCriterion);
                }
            }
            catch(Exception ex)
            {
                this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercXmlLoadLlCriterionErrorExS1, ex, i.ToString());
            }
        
        }


        /// <summary>
        /// Returns the first criterion in list order with this LLIndex. With no match, indexing the
        /// empty list throws, and a new empty criterion is returned with error set, never null.
        /// </summary>
        public clsLLCriterion GetLCriterion_ByLLIndex(int LLIndex)
        {
            clsLLCriterion cLLC = new clsLLCriterion();
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            EMDSErrorInfo error_notfound;
            try
            {
                cLLC = (from ll in prvListLLCriteria where ll.LLIndex == LLIndex select ll).ToList()[0];
            }
            catch (Exception ex)
            {
                error_notfound = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3, "GetLCriterion_ByLLIndex", "LLIndex=" + LLIndex.ToString(), "Returns a LowestLevelCriteria. " + ex.Message);
                this.error = error_notfound;
            }
            return cLLC;
        }

        /// <summary>
        /// Each criterion's block supplies the numeric scale index; when the block is a phantom,
        /// the index comes from its nearest non-phantom ancestor.
        /// </summary>
        public bool RecalcPriorityVectors(clsHierarchy hierarchy, ColHBlocks hblocks, colScales scales)
        {

            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            int AltCounter = 0;
            try
            {
                foreach (clsLLCriterion ll in prvListLLCriteria)
                {
                    ClsHBlock h = hblocks.GetCriterion(ll.HBIndex);
                    clsScale scale = new clsScale();
                    if (!h.IsPhantom)
                    {
                        scale = scales.GetScale(ScalesType.eST_Numeric, h.ScaleIndexNumeric);
                    }
                    else
                    {
                        ClsHBlock nonPhantomAncestor = hblocks.Walk_GetNonPhantomAncestor(h.HbLockId, hierarchy);
                        scale = scales.GetScale(ScalesType.eST_Numeric, nonPhantomAncestor.ScaleIndexNumeric);
                    }
                    AltCounter = 0;
                    // Expects AltRatings rows numbered 0 to AltCount-1 by AltCounter. Only a
                    // failed SavePV stops the run: a failed raw-weight lookup still passes its
                    // fallback value into CalcPV, and a failed CalcPV saves DEFAULT_DBL.
                    for (; AltCounter < ll.AltCount; AltCounter++)
                    {
                        string RatgingItem = "";
                        DataRow onerow = ll.GetAltRatingsRow(AltCounter);
                        double rawRatingValue = ll.GetRawWeight(AltCounter);
                        double PV = ll.CalcPV(scale, rawRatingValue, RatgingItem);
                        bool OK = ll.SavePV(AltCounter, PV);
                        if (!OK)
                        {
                            this.error = ll.error;
                            return false;
                        }

                    }
                }



                return (true);
            }
            catch(Exception ex) 
            {
                this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercElementNotsavedS3, "RecalcPriorityVectors", "AltCounter=" + AltCounter.ToString(), "AltRatings TableError: " + ex.Message );
                return false;
            }

        }

        /// <summary>
        /// Keeps only criteria that have alternatives, sorted by LLIndex, in a new list, so adding
        /// to or removing from the result leaves the private list unchanged.
        /// </summary>
        public List<clsLLCriterion> GetList_LowestLevelCriteria()
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            List<clsLLCriterion> criteriaWithAlternatives = (from x in prvListLLCriteria where x.AltCount > 0 select x).ToList();
            List<clsLLCriterion> returnList = new List<clsLLCriterion>();
            if(criteriaWithAlternatives!=null)returnList.AddRange(criteriaWithAlternatives.OrderBy(x => x.LLIndex).ToList());
            return returnList;
        }

        /// <summary>
        /// An exception stops the loop partway, leaving earlier criteria updated and later ones
        /// with their old weights.
        /// </summary>
        public bool SetModelWeights(ColHBlocks hblocks)
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                foreach(clsLLCriterion llc in prvListLLCriteria)
                {
                    ClsHBlock h = hblocks.GetCriterion(llc.HBIndex);
                    llc.ModelWeight = h.AccumulatedWeight;
                }
                return (true);
            }
            catch (Exception ex)
            { this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, ex); return (false); }
        }

        /// <summary>
        /// Builds a one-row table with one string column per lowest-level block. Each column name
        /// is the LlIndex padded to three digits plus the trimmed name, so 7 and "Slope " give
        /// 007_Slope. Each value is the weight rounded to four places, so 0.123456 becomes 0.1235.
        /// On any exception, such as a duplicate column name, a new unattached row of the partly
        /// built table is returned.
        /// </summary>
        public DataRow GetModelWeights(ColHBlocks hblocks)
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            DataTable dt = new DataTable("ModelWeights");
            try
            {
                List<ClsHBlock> hlayer = hblocks.GetList_LowestCriteria();
                foreach (ClsHBlock hb in hlayer)
                {
                    int LlIndex = hb.LlIndex;
                    // Indexes the list by position, so the criterion at position n must be the one
                    // whose LlIndex is n.
                    clsLLCriterion llc = this.prvListLLCriteria[LlIndex];
                    string columnName = string.Format("{0:000}_{1}", LlIndex, llc.LCName.Trim());
                    dt.Columns.Add(columnName, typeof(string));
                }
                DataRow drt = dt.NewRow();
                foreach (ClsHBlock hb in hlayer)
                {
                    int LlIndex = hb.LlIndex;
                    clsLLCriterion llc = this.prvListLLCriteria[LlIndex];
                    string columnName = string.Format("{0:000}_{1}", LlIndex, llc.LCName.Trim());
                    drt[columnName] = Math.Round(llc.ModelWeight, 4);
                }
                dt.Rows.Add(drt);
                return drt;
            }
            catch (Exception ex)
            { this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, ex); return (dt.NewRow()); }
        }


    }


}
