/*
 * Loads and serves the model's rating scales. The XML constructor reads the numeric scales first,
 * then the verbal scales, from their container elements, building each through clsScale with its
 * type. GetScale later finds one scale by type and typed index, and GetList_Scales returns all
 * scales of one type ordered by typed index. Errors go into the shared error field rather than
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace WDObjNet
{
    //Class to model a collection of clsScale
    internal class colScales
    {
        private readonly List<clsScale> prvListScales
          = new List<clsScale>();

        public EMDSErrorInfo error = new EMDSErrorInfo();

        public colScales()
        {
        }

        public colScales(XmlNode xmlScalesNode)
        {
            int intTotalScales_Count = 0;
            // Created only to read its element-name properties: the container element is the tag
            // plus "s", and the count element is the tag plus "Count".
            clsScale clsScale_Reference = new clsScale();//use to access xmltags_ only
            // Records which loop is running, so the catch message can say where loading stopped,
            // along with the number of scales already loaded.
            string strArrayNames = "";

            try
            {
                strArrayNames = "Numeric";
                var xmlNode_ScalesNumeric = xmlScalesNode.SelectSingleNode(clsScale_Reference.xmltag_NumericScale + "s");
                // The count is only written to the console, and the loop processes whatever child
                // elements exist. A missing container or count element throws and goes to the
                // catch.
                int intCount = int.Parse(xmlNode_ScalesNumeric.SelectSingleNode(clsScale_Reference.xmltag_NumericScale + "Count").InnerText);
                Console.Write("There are " + intCount.ToString() + " Numeric scales in the model file.");
                XmlNodeList xmln_Child_Level = xmlNode_ScalesNumeric.SelectNodes(clsScale_Reference.xmltag_NumericScale);

                foreach (XmlNode tmp in xmln_Child_Level)
                {
                    var clsScale_Tmp = new clsScale(ScalesType.eST_Numeric, tmp);
                    // A failing scale stops the numeric loop, but the verbal scales below are
                    // still loaded, and a later verbal failure replaces this error.
                    if (clsScale_Tmp.error.ErrorNumber != 0)
                    {//break iff error; else OK
                        error = clsScale_Tmp.error;
                        break;
                    }
                    intTotalScales_Count += 1;
                    prvListScales.Add(clsScale_Tmp);
                }

                strArrayNames = "Verbal";
                var xmlNode_ScalesVerbal = xmlScalesNode.SelectSingleNode(clsScale_Reference.xmltag_VerbalScale + "s");
                intCount = int.Parse(xmlNode_ScalesVerbal.SelectSingleNode(clsScale_Reference.xmltag_VerbalScale + "Count").InnerText);
                Console.Write("There are " + intCount.ToString() + " Verbal scales in the model file.");
                xmln_Child_Level = xmlNode_ScalesVerbal.SelectNodes(clsScale_Reference.xmltag_VerbalScale);

                foreach (XmlNode tmp in xmln_Child_Level)
                {
                    var clsScale_Tmp = new clsScale(ScalesType.eST_Verbal, tmp);
                    if (clsScale_Tmp.error.ErrorNumber != 0)
                    {//break iff error; else OK
                        error = clsScale_Tmp.error;
                        break;
                    }
                    intTotalScales_Count += 1;
                    prvListScales.Add(clsScale_Tmp);
                }

                strArrayNames = "Pairwise";
            }
            catch (Exception ex)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercXmlLoadScalesErrorExC1
                  , ex, intTotalScales_Count.ToString() + " (" + strArrayNames + " Loop)");
            }
        }

        /// <summary>
        /// Returns the first scale matching both type and typed index, or null with a no-match
        /// error. Because error is reset first, a successful call clears an earlier failure.
        /// </summary>
        internal clsScale GetScale(ScalesType scaletype, int ScaleTypedIndex)
        {
            error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            // The method name is used only as text in the no-match error.
            string llMethodName = System.Reflection.MethodBase.GetCurrentMethod().Name;
            try
            {
                var llRefScale =
                  prvListScales.Find(delegate (clsScale x) { return (x.ScaleType == scaletype && x.TypedIndex == ScaleTypedIndex); });

                if (llRefScale == null)
                    error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercScaleNoMatchFoundS3, llMethodName, scaletype.ToString(), ScaleTypedIndex.ToString());

                return llRefScale;
            }
            catch
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercScaleNoMatchFoundS3, llMethodName, scaletype.ToString(), ScaleTypedIndex.ToString());
                return null;
            }
        }

        public List<clsScale> GetList_Scales(ScalesType enScaleType)
        {
            // Returns a new list sorted by TypedIndex, so changing it leaves the stored list
            // alone; e.g. verbal scales with typed indexes 3, 1, 2 come back as 1, 2, 3.
            var scalesOfType = prvListScales.Where(x => x.ScaleType == enScaleType).ToList();
            var sortedScales = new List<clsScale>();
            if (scalesOfType != null) sortedScales.AddRange(scalesOfType.OrderBy(x => x.TypedIndex));
            return sortedScales;
        }

        private enum Rating_Factor
        {
            enRatingFactor_GRAPHIC = 2,
            enRatingFactor_NUMERIC = 3,
            enRatingFactor_VERBAL = 5,
            enRatingFactor_DESC_SENTANCE = 7,
        }
    }
}
