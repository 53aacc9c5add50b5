/*
 * Holds the four integer edges of a rectangle, zeroed by default or parsed as invariant-culture
 * integers from the left, top, right and bottom children of an XML node. Failures are caught and
 * stored in the error field rather than thrown, so the caller has to check error after
 * construction.
 */
using System;
using System.Xml;

namespace WDObjNet
{
    class RECT
    {
        public EMDSErrorInfo error = new EMDSErrorInfo();

        #region constructors
        internal RECT()
        {
            left = 0;
            top = 0;
            right = 0;
            bottom = 0;

        }

        internal RECT(XmlNode xmlRectnode)
        {

            // Edges are read in the order left, top, right, bottom; when one fails, those before
            // it keep their parsed values and the rest stay 0. A null node or a missing child also
            // ends in the catch, as a NullReferenceException.
            try
            {
                left = Convert.ToInt32(
                                        xmlRectnode.SelectSingleNode("left").InnerText,
                                        System.Globalization.CultureInfo.InvariantCulture);
                top = Convert.ToInt32(
                                        xmlRectnode.SelectSingleNode("top").InnerText,
                                        System.Globalization.CultureInfo.InvariantCulture);
                right = Convert.ToInt32(
                                        xmlRectnode.SelectSingleNode("right").InnerText,
                                        System.Globalization.CultureInfo.InvariantCulture);
                bottom = Convert.ToInt32(
                                        xmlRectnode.SelectSingleNode("bottom").InnerText,
                                        System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercDatastructConstructorFailEx1S, e, "RECT");
            }
        }

        #endregion

        #region public properties

        public int left { get; set; }
        public int top { get; set; }
        public int right { get; set; }
        public int bottom { get; set; }

        #endregion
    }
}
