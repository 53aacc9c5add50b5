/*
 * Holds a level and a vertical position, either zeroed or parsed as invariant-culture integers
 * from the Level and VerticalPos children of an XML node, with any parse failure recorded in the
 * error field instead of thrown.
 */
using System;
using System.Xml;

namespace WDObjNet
{
    class CELL
    {
        public EMDSErrorInfo error = new EMDSErrorInfo();


        public String xmltag_CELL_Level = "Level";
        public String xmltag_CELL_VPos = "VerticalPos";

        #region constructors
        internal CELL()
        {
            Level = 0;
            VerticalPosition = 0;
        }

        internal CELL(XmlNode xmlCELLnode)
        {
            // A missing child makes SelectSingleNode return null, so InnerText throws; if only
            // VerticalPos fails, Level keeps its parsed value.
            try
            {
                Level = Convert.ToInt32(
                                        xmlCELLnode.SelectSingleNode(xmltag_CELL_Level).InnerText,
                                        System.Globalization.CultureInfo.InvariantCulture);
                VerticalPosition = Convert.ToInt32(
                                        xmlCELLnode.SelectSingleNode(xmltag_CELL_VPos).InnerText,
                                        System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercDatastructConstructorFailEx1S, e, "CELL");
            }
        }

        #endregion

        #region public properties
        public int Level { get; set; }
        public int VerticalPosition { get; set; }
        #endregion
    }
}
