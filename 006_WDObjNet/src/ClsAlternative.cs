/*
 * Holds one decision alternative: its name, index, counter, hierarchy block id, lowest-level
 * count, external id, decision score and vertical position. Each of the three data constructors
 * fills the same properties from a different source: a model XML node together with the block
 * collection, a database row, or plain arguments. Each sets the remaining properties to
 * NOT_SET_YET. None of them throw. A failure is caught and stored in Error, and properties
 * assigned before it keep their values, so callers must check Error.ErrorNumber after
 * construction.
 */
using System;
using System.Data;
using System.Xml;

namespace WDObjNet
{
    //Class to model an alternative
    class ClsAlternative
    {
        //mandatory
        public EMDSErrorInfo Error = new EMDSErrorInfo();

        //properties

        public int VerticalPosition;

        public string TagAltIndex = "AltIndex";

        /// <summary>
        /// Column name the database constructor reads into Name; TagAltXid below supplies the
        /// column read into AltXid.
        /// </summary>
        public string TagAltName = "Name";

        public string TagAltXid = "AltID";

        //xml tags
        public string XmltagAltCounter = "AltCounter";

        public string XmltagAltHbIndex = "HBIndex";

        public string XmltagAltIndex = "AltIndex";

        public string XmltagAltLlCount = "LLCount";

        public string XmltagAltLlCounter = "LLCounter";

        public string XmltagAltLlIndex = "LLIndex";

        public string XmltagAltLlIndices = "LLIndices";

        /// <summary>
        /// The XML constructor reads Name from this element rather than a "Name" element, and reads
        /// DecisionScore from the "Score" element below.
        /// </summary>
        public string XmltagAltName = "AltHBName";
        public string XmltagAltTossDs = "Score";

        public ClsAlternative()
        {
            //default
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);

            // LlCount and VerticalPosition are not set here, so they keep the int default of 0.
            Name = "";
            AltIndex = gCONST.NOT_SET_YET;
            AltCounter = gCONST.NOT_SET_YET;
            HbLockId = gCONST.NOT_SET_YET;
            AltXid = "";
            DecisionScore = gCONST.DEFAULT_DBL;
        }

        public ClsAlternative(XmlNode xmlHbAlt, ColHBlocks hblocks)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                // Values are read by child element name. AltCounter stays unset here because
                // ColAlternatives assigns it after ordering all alternatives by VerticalPosition.
                Name = XMLFunctions.xmlGet_StringbyToken(xmlHbAlt, XmltagAltName);
                AltIndex = XMLFunctions.xmlGet_IntbyToken(xmlHbAlt, XmltagAltIndex);
                AltCounter = gCONST.NOT_SET_YET;

                HbLockId = XMLFunctions.xmlGet_IntbyToken(xmlHbAlt, XmltagAltHbIndex);
                LlCount = XMLFunctions.xmlGet_IntbyToken(xmlHbAlt, XmltagAltLlCount);
                DecisionScore = XMLFunctions.xmlGet_DblbyToken(xmlHbAlt, XmltagAltTossDs);

                // The block named by HBIndex supplies both the external id and the vertical
                // position of its cell. An exception from this lookup or its members lands in the
                // catch, leaving AltXid and VerticalPosition unset.
                ClsHBlock hb = hblocks.GetCriterion(HbLockId);
                AltXid = hb.Xid;

                VerticalPosition = hb.HbLockCell.VerticalPosition;
            }
            catch (Exception ex)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercDatastructConstructorFailEx1S
                    , "clsAlternative(XmlNode xmlHBAlt, colHBlocks hblocks) "
                    , "clsAlternative", ex.Message);
            }
        }

        //constructor for results from database
        public ClsAlternative(int iAltCounter, DataRow drXAlt)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                //drxnAlt: altID, "Name", "BLockedLocked", "AltRating", "DecisionScore"

                Name = drXAlt[TagAltName].ToString();
                AltIndex = gCONST.NOT_SET_YET;
                AltCounter = iAltCounter;

                HbLockId = gCONST.NOT_SET_YET;
                LlCount = gCONST.NOT_SET_YET;

                DecisionScore = gCONST.NOT_SET_YET;

                AltXid = drXAlt[TagAltXid].ToString();

                // The caller's counter doubles as the vertical position, so alternatives keep
                // table order; e.g. the third row, with counter 2, gets VerticalPosition 2.
                VerticalPosition = AltCounter;
            }
            catch (Exception ex)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercDatastructConstructorFailEx1S
                    , "clsAlternative(XmlNode xmlHBAlt, colHBlocks hblocks) "
                    , "clsAlternative", ex.Message);
            }
        }


        //constructor for cor
        public ClsAlternative(int iAltCounter, string altName, string sAltXid)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                // Used when the name and external id are already known; as in the database
                // constructor, the counter also becomes the vertical position.
                Name = altName;
                AltIndex = gCONST.NOT_SET_YET;
                AltCounter = iAltCounter;

                HbLockId = gCONST.NOT_SET_YET;
                LlCount = gCONST.NOT_SET_YET;

                DecisionScore = gCONST.NOT_SET_YET;

                AltXid = sAltXid;

                VerticalPosition = AltCounter;
            }
            catch (Exception ex)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercDatastructConstructorFailEx1S
                    , "clsAlternative(XmlNode xmlHBAlt, colHBlocks hblocks) "
                    , "clsAlternative", ex.Message);
            }
        }

        public string Name {
            get; set;
        }

        public int AltIndex {
            get; set;
        }

        public int AltCounter {
            get; set;
        }


        public int HbLockId {
            get; set;
        }


        public int LlCount {
            get; set;
        }

        public string AltXid {
            get; set;
        }

        public double DecisionScore {
            get; set;
        }
    }
}
