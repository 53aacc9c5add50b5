/*
 * Static helpers that build the XML text for one element and read typed values from child nodes
 * chosen by XPath. The readers return a default instead of throwing. ihXML_UTIL_dtFromNode
 * combines the readers: it builds a DataTable with one column for each requested tag and one row
 * for each matching node. It picks the reader for each column by the tag's name.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Data;

namespace WDObjNet
{
    public static class XMLFunctions
    {
        /// <summary>
        /// Wraps the trimmed sValue in an element named by the trimmed sToken, and a blank token
        /// becomes missingTOKEN. SecurityElement.Escape replaces markup characters in the value, so
        /// ("Name", " a&amp;b ") gives &lt;Name&gt;a&amp;amp;b&lt;/Name&gt;. A null token or value
        /// throws, because Trim is called on it.
        /// </summary>
        public static string XmlTokenizedType(string sToken, string sValue)
        {
            if (sToken.Trim().Length == 0) sToken = "missingTOKEN";
            return "<" + sToken.Trim() + ">" + System.Security.SecurityElement.Escape(sValue.Trim()) + "</" + sToken.Trim() + ">";
        }
        public static string xmlGet_StringbyToken(System.Xml.XmlNode MyXMLNode, string sToken)
        {
            string strReturn;
            try
            {
                // Returns the InnerText of the first node that matches sToken. It returns an empty
                // string when nothing matches, or when the selection throws, for example on a null
                // node or an invalid XPath.
                strReturn = MyXMLNode.SelectSingleNode(sToken) == null ? "" : MyXMLNode.SelectSingleNode(sToken).InnerText;
            }
            catch
            {
                strReturn = "";
            }
            return strReturn;
        }
        /// <summary>
        /// A missing node, unparsable text and any selection error all return 0, so a stored 0
        /// can't be told apart from a failure. With invariant culture, "12" gives 12, while "1.5"
        /// or "" gives 0.
        /// </summary>
        public static int xmlGet_IntbyToken(System.Xml.XmlNode MyXMLNode, string sToken)
        {
            int intReturn;
            try
            {
                // When no node matches, SelectSingleNode returns null, this dereference throws,
                // and the outer catch returns 0.
                string strReturn = MyXMLNode.SelectSingleNode(sToken).InnerText;
                try
                {
                    intReturn = System.Convert.ToInt32(strReturn, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    intReturn = 0;
                }
                return intReturn;
            }
            catch
            {
                intReturn = 0;
                return intReturn;
            }
        }
        /// <summary>
        /// Follows the same pattern as xmlGet_IntbyToken, but every failure returns
        /// gCONST.DEFAULT_DBL. Invariant culture makes the period the decimal separator whatever
        /// the machine's locale.
        /// </summary>
        public static double xmlGet_DblbyToken(System.Xml.XmlNode MyXMLNode, string sToken)
        {
            double dblReturn;
            try
            {
                string strReturn = MyXMLNode.SelectSingleNode(sToken).InnerText;
                try
                {
                    dblReturn = System.Convert.ToDouble(strReturn, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                    dblReturn = gCONST.DEFAULT_DBL;
                }
                return dblReturn;
            }
            catch
            {
                dblReturn = gCONST.DEFAULT_DBL;
                return dblReturn;
            }
        }
        public static System.DateTime xmlGet_DateTimebyToken(System.Xml.XmlNode MyXMLNode, string sToken)
        {
            // Starts from gCONST.DEFAULT_DateTime, so a missing node or unparsable text returns
            // that default unchanged.
            System.DateTime dateReturn = gCONST.DEFAULT_DateTime;

            try
            {
                string strReturn = MyXMLNode.SelectSingleNode(sToken).InnerText;
                try
                {
                    dateReturn = System.Convert.ToDateTime(strReturn, System.Globalization.CultureInfo.InvariantCulture );
                }
                catch
                {
                    dateReturn = gCONST.DEFAULT_DateTime;
                }
                return dateReturn;
            }
            catch
            {
                return dateReturn;
            }
        }
        // Retrieves XML string from Xml node and store it in a data table
        public static DataTable ihXML_UTIL_dtFromNode(XmlNode pxmlChildren, string sTag, List<string> lstTags)
        {
            try
            {

                // sTag is an XPath relative to pxmlChildren, and the table is named after it with
                // an s added, so "Alt" gives "Alts".
                XmlNodeList nodeCollection = pxmlChildren.SelectNodes(sTag);
                DataTable myDT = new DataTable(sTag + "s");
                int tagListCount = lstTags.Count;

                for (int TagCount = 0; TagCount < tagListCount; TagCount++)
                {
                    String xmlToken = lstTags[TagCount];
                    // The tag name fixes the column type: RawWeights and PVector are Double,
                    // AltName is String, and every other tag is Int32. The same test in the row
                    // loop must stay in step with this one, or a value can be written to a column
                    // of the wrong type.
                    if (xmlToken == "RawWeights" || xmlToken == "PVector")
                        myDT.Columns.Add(xmlToken, System.Type.GetType("System.Double"));
                    else if (xmlToken == "AltName")
                        myDT.Columns.Add(xmlToken, System.Type.GetType("System.String"));
                    else
                        myDT.Columns.Add(lstTags[TagCount], System.Type.GetType("System.Int32"));
                }

                // Each matching node gives one row, and no matches give an empty table that still
                // has its columns. A node that lacks a tag still gets a row, with 0,
                // gCONST.DEFAULT_DBL or an empty string in that column.
                foreach (XmlNode xmlNode in nodeCollection)
                {
                    DataRow myRow;
                    myRow = myDT.NewRow();
                    for (int TagCount = 0; TagCount < tagListCount; TagCount++)
                    {
                        String xmlToken = lstTags[TagCount];
                        if (xmlToken == "RawWeights" || xmlToken == "PVector")
                            myRow[xmlToken] = xmlGet_DblbyToken(xmlNode, xmlToken);
                        else if (xmlToken == "AltName")
                            myRow[xmlToken] = xmlGet_StringbyToken(xmlNode, xmlToken);
                        else
                            myRow[xmlToken] = xmlGet_IntbyToken(xmlNode, xmlToken);
                    }

                    myDT.Rows.Add(myRow);
                }


                return myDT;
            }
            catch
            {
                // Any failure returns null and drops the partial table, so callers must check for
                // null. Failures include a null argument, an invalid sTag, or a tag repeated in
                // lstTags, which makes Columns.Add throw.
                System.Diagnostics.Debug.WriteLine("An error occured in ihXML_UTIL_dtINTFromNode");
                return null;
            }
        }
    }
}
