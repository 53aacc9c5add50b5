/*
 * Describes a scale of one of four kinds (numeric, graphic, verbal or pairwise) with a name,
 * units, a min/max range, a slope and a typed index, plus, depending on kind, an ordered list of
 * verbal items or an int-to-string map of pairwise items. Scales are built from defaults, from an
 * XML scale node for a given kind, or from direct values through three typed constructors. The
 * typed constructors check their input and, on bad input, set only the error field, leaving every
 * property at its type default, so callers have to check error before using the scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;

using Dictionary = System.Collections.Generic.Dictionary<int, string>;
using List = System.Collections.Generic.List<WDObjNet.clsScaleOrdinal>;

namespace WDObjNet
{
    class clsScale
    {
        //Default constructor
        #region constructor
        readonly double Max_Default = 100;
        readonly double Min_Default = 0;
        readonly string Name_Default = "Default";
        readonly string Units_Default = "DefaultUnit";
        public EMDSErrorInfo error = new EMDSErrorInfo();

        public string xmltag_BestValue = "BestValue";
        public string xmltag_NamePW = "ScaleName";
        public string xmltag_NumericScale = "NumericScale";
        public string xmltag_PairwiseScale = "PairwiseScale";
        public string xmltag_TypedCounter = "iCounter";
        public string xmltag_Units = "Units";
        public string xmltag_VerbalItem = "ScaleItem";
        public string xmltag_VerbalItemCounter = "ScaleItemCounter";
        public string xmltag_VerbalItemsCount = "ScaleItemsCount";
        public string xmltag_VerbalItemValue = "ScaleItemValue";
        public string xmltag_VerbalName = "VerbalScaleName";
        public string xmltag_VerbalScale = "VerbalScale";
        public string xmltag_WorstValue = "WorstValue";

        /// <summary>
        /// ScaleType is not assigned here, so it keeps the enum's default value.
        /// </summary>
        public clsScale()
        {
            Name = Name_Default;
            TypedIndex = gCONST.NOT_SET_YET;
            Min = Min_Default;
            Max = Max_Default;
            Units = Units_Default;
            Slope = SlopeValues.eSV_Postive;     //default
            ScaleItems = new List();
            PairwiseItems = new Dictionary();
        }

        public clsScale(ScalesType enScaleType, XmlNode xmlScalesNode)
        {
            Name = Name_Default;
            Min = Min_Default;
            Max = Max_Default;
            Units = Units_Default;
            Slope = SlopeValues.eSV_Postive;     //default
            ScaleItems = new List();
            PairwiseItems = new Dictionary();

            // This constructor has no try block, so any exception from a read propagates to the
            // caller instead of being stored in error.
            TypedIndex = XMLFunctions.xmlGet_IntbyToken(xmlScalesNode, xmltag_TypedCounter);

            ScaleType = enScaleType;
            if (enScaleType == ScalesType.eST_Numeric)
            {

                Units = XMLFunctions.xmlGet_StringbyToken(xmlScalesNode, xmltag_Units);
                Name = Units;
                // When WorstValue exceeds BestValue, BestValue is read again into Min so Min stays
                // below Max, and Slope turns negative. For worst 80 and best 20: Min becomes 20,
                // Max 80, Slope eSV_Negative.
                Min = XMLFunctions.xmlGet_DblbyToken(xmlScalesNode, xmltag_WorstValue);
                Max = XMLFunctions.xmlGet_DblbyToken(xmlScalesNode, xmltag_BestValue);
                if (Min > Max)
                {
                    Max = Min;
                    Min = XMLFunctions.xmlGet_DblbyToken(xmlScalesNode, xmltag_BestValue);
                    Slope = SlopeValues.eSV_Negative;
                }
                else
                {
                    Slope = SlopeValues.eSV_Postive;
                }
                return;
            }

            //not a Numeric Scale
            if (enScaleType == ScalesType.eST_Graphic)
            {
                return;
            }

            if (enScaleType == ScalesType.eST_Verbal)
            {

                Name = XMLFunctions.xmlGet_StringbyToken(xmlScalesNode, xmltag_VerbalName);

                // Items sit under a ScaleItems element. iCount is read, but the list is filled
                // from every ScaleItem child found, in document order, each keeping its own
                // ScaleItemCounter as Order.
                XmlNode xmlScaleItemsNode = xmlScalesNode.SelectSingleNode(xmltag_VerbalItem + "s");
                int iCount = XMLFunctions.xmlGet_IntbyToken(xmlScaleItemsNode, xmltag_VerbalItemsCount);

                XmlNodeList xmlL = xmlScaleItemsNode.SelectNodes(xmltag_VerbalItem);

                foreach (XmlNode n in xmlL)
                {
                    string sItem = XMLFunctions.xmlGet_StringbyToken(n, xmltag_VerbalItemValue);
                    int ix = XMLFunctions.xmlGet_IntbyToken(n, xmltag_VerbalItemCounter);
                    clsScaleOrdinal VItem = new clsScaleOrdinal(ix, sItem);
                    ScaleItems.Add(VItem);
                };

                return;
            }

            if (enScaleType == ScalesType.eST_Pairwise)
            {

                Name = XMLFunctions.xmlGet_StringbyToken(xmlScalesNode, xmltag_NamePW);
                // The pairwise map is left empty; only the name is read from XML.
                PairwiseItems = new Dictionary();

                return;
            }
        }

        //Numeric data 
        public clsScale(int Index, string sName, Double dblMin, Double dblMax, SlopeValues enSlope, string sUnits = "")
        {
            // Equal bounds give a zero-width range, so only error is set and all properties stay
            // at their defaults, with ScaleItems and PairwiseItems null.
            if (dblMin == dblMax) 
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercScales0RangeS3, "clsScale Numeric Constructor", sName,
                    dblMax.ToString(CultureInfo.InvariantCulture));
            else
            {
                // Reversed bounds are swapped, but the caller's slope is kept as given, unlike the
                // XML path, which derives it; for (10, 5) Min is 5 and Max 10.
                if (dblMin > dblMax)
                {
                    Min = dblMax;
                    Max = dblMin;
                }
                else
                {
                    Min = dblMin;
                    Max = dblMax;
                }
                Name = sName;
                TypedIndex = Index;
                Units = sUnits;
                // An empty units string falls back to DefaultUnit.
                if (Units == "") Units = Units_Default;
                ScaleType = ScalesType.eST_Numeric;
                Slope = enSlope;
                ScaleItems = new List();
                PairwiseItems = new Dictionary();
            }
        }

        //Verbal Data
        public clsScale(int Index, string sName, List lstItems)
        {
            // A null list throws here rather than setting error. On success the caller's list
            // object itself is stored, so later changes to it show up in ScaleItems.
            if ((sName == "") || (lstItems.Count == 0)) 
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercScalesNoItemsS2, "clsScale Verbal Constructor", sName);
            else
            {
                Name = sName;
                ScaleItems = lstItems;
                TypedIndex = Index;
                Min = Min_Default;
                Max = Max_Default;
                Units = Units_Default;
                ScaleType = ScalesType.eST_Verbal;
                Slope = SlopeValues.eSV_Postive;     //default
                PairwiseItems = new Dictionary();
            }
        }

        //Pairwise Data
        public clsScale(int Index, string sName, Dictionary dctPairwiseItems)
        {
            // Same rules as the verbal constructor: an empty name or map sets only error, and a
            // valid map is stored by reference.
            if ((sName == "") || (dctPairwiseItems.Count == 0)) 
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercScalesNoItemsS2, "clsScale Pairwise Constructor", sName);
            else
            {
                Name = sName;
                TypedIndex = Index;
                PairwiseItems = dctPairwiseItems;
                Min = Min_Default;
                Max = Max_Default;
                Units = Units_Default;
                ScaleType = ScalesType.eST_Pairwise;
                Slope = SlopeValues.eSV_Postive;     //default
                ScaleItems = new List();
            }
        }
        #endregion
        #region properties
        public string Name { get; set; }
        public string Units { get; set; }
        public ScalesType ScaleType { get; set; }      //enScalesType
        public int TypedIndex { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public SlopeValues Slope { get; set; }         //enSlopeValues
        public List ScaleItems { get; set; }                           //used for Verbal Scales
        public Dictionary PairwiseItems { get; set; }                      //used for Pairwise Scales

        #endregion
    }
}
