/*
 * Holds the list of alternatives for a model. The list is built either from model XML, where each
 * counter is then set from the alternative's vertical position in the tree, or from a DataTable,
 * where row order gives the counter. Both constructors stop at the first alternative that reports
 * an error, keep the ones already added and copy that error into Error. Both then take
 * NameForAlternatives from the last entry in the levels list. Exceptions are caught and recorded
 * in Error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

namespace WDObjNet
{
    //Class to model a collection of alternative
    class
    ColAlternatives
    {
        public EMDSErrorInfo Error = new EMDSErrorInfo();

        public List<ClsAlternative>
          LstAlternatives = new List<ClsAlternative>();

        public string XmltagAlternativesCount = "AlternativeCount";
        public string XmltagAlternativesTag = "HBAlternatives";
        public string XmltagAlternativeTag = "HBAlternative";

        public ColAlternatives()
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
        }

        //This creates a colAlternatives ojbect with members of this type, clsAlternative
        public ColAlternatives(XmlNode xmlAlternativesNode, ColHBlocks hblocks, colLevels levels)
        {
            try
            {
                // A missing count element or non-numeric count text throws here, so no
                // alternatives are read.
                int icnt = int.Parse(xmlAlternativesNode.SelectSingleNode(XmltagAlternativesCount).InnerText);

                //Desired members are no longer LC; HBs in the hierarchy
                //LCs are HBs as well, this is considered in clsAlternative
                XmlNodeList xnl = xmlAlternativesNode.SelectNodes("//" + XmltagAlternativeTag);
                // The leading // in the XPath above searches the whole owner document from its
                // root, not only the subtree under xmlAlternativesNode.
                foreach (XmlNode xChAlt in xnl)
                {
                    ClsAlternative alt = new ClsAlternative(xChAlt, hblocks);
                    // Alternatives before the failing one stay in the list, and the counter
                    // assignment below still runs.
                    if (alt.Error.ErrorNumber != 0)
                    {
                        Error = alt.Error;
                        break;
                    }
                    else
                        LstAlternatives.Add(alt);
                }

                //Assign Counter based on vertical positions of the alts in the tree
                List<ClsAlternative> altsOrderedByVertPos = LstAlternatives.OrderBy(x => x.VerticalPosition).ToList();
                // OrderBy is stable, so ties keep document order, and counters run from 0; e.g.
                // vertical positions 5, 2, 9 give counters 1, 0, 2. The sorted list shares the
                // same objects, so LstAlternatives stays in document order with updated counters.
                for (int i = 0; i < altsOrderedByVertPos.Count; i++)
                {
                    ClsAlternative alt = altsOrderedByVertPos[i];
                    alt.AltCounter = i;
                    Console.Write("Alt (" + i.ToString() + ") VerticalPosition = " + alt.VerticalPosition.ToString());
                }

                clsLevel llLevel = levels.GetLevel(levels.GetList().Count - 1);
                NameForAlternatives = llLevel.Name;
            }
            catch (Exception ex)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercDatastructConstructorFailEx1S
                    , "colAlternatives(XmlNode xmlAlternativesNode, colHBlocks hblocks) "
                    , "colAlternatives", ex.Message);
            }
        }

        public ColAlternatives(DataTable dtAlts, colLevels levels)
        {
            try
            {
                int icnt = dtAlts.Rows.Count;

                for (int icntAlt = 0; icntAlt < dtAlts.Rows.Count; icntAlt++)
                {
                    DataRow altRow = dtAlts.Rows[icntAlt];
                    // The row index is passed as the counter, which ClsAlternative also uses as
                    // the vertical position, so list and counters follow table order.
                    ClsAlternative alt = new ClsAlternative(icntAlt, altRow);

                    if (alt.Error.ErrorNumber != 0)
                    {
                        Error = alt.Error;
                        break;
                    }
                    else LstAlternatives.Add(alt);
                }

                clsLevel llLevel = levels.GetLevel(levels.GetList().Count - 1);
                NameForAlternatives = llLevel.Name;
            }
            catch (Exception ex)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercDatastructConstructorFailEx1S
                    , "colAlternatives(XmlNode xmlAlternativesNode, colHBlocks hblocks) "
                    , "colAlternatives", ex.Message);
            }
        }

        //properties
        public string NameForAlternatives {
            get; set;
        }
    }
}
