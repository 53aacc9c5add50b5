/*
 * Represents one hierarchy level with its ID, name, note handle, selection flag, vertical position
 * range, block count and bounding rectangle. The default constructor gives a blank level with the
 * range 0 to 1. The XML constructor marks error as no-error and then runs the private loader,
 * which overwrites error and returns false if any read throws.
 */
using System;
using System.Linq;
using System.Xml;

namespace WDObjNet
{
    class clsLevel
    {
        public EMDSErrorInfo error = new EMDSErrorInfo();
        public RECT LevelRect = new RECT();

        //This constructor sets the item to all-null do not load
        #region constructor
        public clsLevel()
        {
            LevelID = 0;
            Name = "";
            NoteHandle = 0;
            IsSelected = false;
            MinVerticalPos = 0;
            MaxVerticalPos = 1;
            BlockCount = 0;
            error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
        }

        //This constructor takes an XML node and loads the level from this XML node             
        public clsLevel(XmlNode xmlNodeLevel)
        {
            error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            if (!hrc_bLoadfromXMLNode(xmlNodeLevel))         // error loading XML
            {
                return;
            }
        }
        #endregion

        #region properties
        public int LevelID { get; set; }                 //ID number of hierarchy level
        public string Name { get; set; }                 //item descriptor
        public int NoteHandle { get; set; }             
        public bool IsSelected { get; set; }
        public int MinVerticalPos { get; set; }
        public int MaxVerticalPos { get; set; }
        public int BlockCount { get; set; }

        #endregion

        #region private methods
        //loads the level data from an XML node
        private bool hrc_bLoadfromXMLNode(XmlNode xmlLevel)
        {
            string sMyName = this.GetType().FullName;

            try
            {


                LevelID = XMLFunctions.xmlGet_IntbyToken(xmlLevel, "HLevelsCounter");
                // RECT catches its own failures, so a missing or malformed cdpRECT does not fail
                // the level; the problem shows only in LevelRect.error.
                LevelRect = new RECT(xmlLevel.SelectSingleNode("cdpRECT"));

                // Read directly: a missing Name element makes SelectSingleNode return null and
                // throws, failing the whole load.
                Name = xmlLevel.SelectSingleNode("Name").InnerText;
                NoteHandle = XMLFunctions.xmlGet_IntbyToken(xmlLevel, "NoteHandle");
                string sQ = XMLFunctions.xmlGet_StringbyToken(xmlLevel, "Question");
                string sXID = XMLFunctions.xmlGet_StringbyToken(xmlLevel, "XID");
                if (sXID=="") sXID = XMLFunctions.xmlGet_StringbyToken(xmlLevel, "Nodebag/XID");
                string sNote = XMLFunctions.xmlGet_StringbyToken(xmlLevel, "Note");
                // Any nonzero SelectB value marks the level selected.
                int i = XMLFunctions.xmlGet_IntbyToken(xmlLevel, "SelectB");
                IsSelected = (i != 0);
                MinVerticalPos = XMLFunctions.xmlGet_IntbyToken(xmlLevel, "MinVerticalPos");
                MaxVerticalPos = XMLFunctions.xmlGet_IntbyToken(xmlLevel, "MaxVerticalPos");
                BlockCount = XMLFunctions.xmlGet_IntbyToken(xmlLevel, "BlockCount");


                return true;
            }
            catch (Exception e)
            {
                // Properties read before the exception keep their new values; error names this
                // type through sMyName.
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercXmlLoadLevelError2P, sMyName, e.Message);
                return false;
            }
            
        }
        #endregion

    }
}
