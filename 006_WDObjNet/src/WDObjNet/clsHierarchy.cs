/*
 * Loads a hierarchy's summary metadata (name, note handle, update date, connectivity flag, element
 * counts and a combined technique code) from one XML node. The XML constructor delegates to
 * hrc_bLoadfromXMLNode, which reads each value through the XMLFunctions helpers inside a single
 * try block and reports failure through its bool result and the public error field. The default
 * constructor sets no properties and only fills error with the no-error info, while the XML
 * constructor leaves error at its initial value when loading succeeds.
 */
using System;
using System.Xml;

namespace WDObjNet
{
    class clsHierarchy
    {
        #region constructors
        //default constructor
        public clsHierarchy()
        {
            error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
        }
        
        //This constructor takes an XML node and loads the hierarchy metadata from this XML node             
        public clsHierarchy(XmlNode xmlNodeHierarchy)
        {
            // Field initializers, including the tag names and the multiplier, run before this
            // body, so the loader can use them; the bool result is not kept, and failure shows
            // only through error.
            if (!hrc_bLoadfromXMLNode(xmlNodeHierarchy))
            {
                return;
            }
        }

        #endregion
        #region properties
        public string Name { get; set; }
        public int NoteHandle { get; set; }
        public int ModelNote { get; set; }
        public DateTime DateUpdated { get; set; }
        public bool IsModelFullyConnected { get; set; }
        public int LLCriteriaCount { get; set; }
        public int AlternativeCount { get; set; }
        public int HBlockCount { get; set; }
        public int UncertaintyCount { get; set; }
        public int LevelCount { get; set; }
        public int NumericScaleCount { get; set; }
        public int PairwiseScaleCount { get; set; }
        public int VerbalScaleCount { get; set; }
        public int RulesCount { get; set; }
        public int LinkCount { get; set; }
        public int LastUsedBlockID  { get; set; }
        public enLCTechnique LCNormTechnique { get; set; }
        public enPreferenceTechnique PreferenceTechnique { get; set; }

        #endregion


        public EMDSErrorInfo error = new EMDSErrorInfo();
        public int GoalHBlockID  = 0; // is always 0
        public int GoalLevelIndex  = 0; // is always 0

        /// <summary>
        /// Base for splitting the stored Technique value: the remainder gives the LC normalization
        /// technique and the quotient the preference technique.
        /// </summary>
        private int HIERARCHYTECHNIQUE_MULTIPLIER = 16;

        private string xmltag_AlternativeCount = "AlternativeCount";
        private string xmltag_DateUpdated = "DateUpdated";
        private string xmltag_HBlockCount = "HBlockCount";
        private string xmltag_IsModelFullyConnected = "IsModelFullyConnectedB";
        private string xmltag_LastUsedBlockID = "LastUsedBlockID";
        private string xmltag_LevelCount = "LevelCount";
        private string xmltag_LinkCount = "LinkCount";
        private string xmltag_LLCriteriaCount = "LLCriteriaCount";
        private string xmltag_Name = "Name";
        private string xmltag_NoteHandle = "NoteHandle";
        private string xmltag_NumericScaleCount = "NumericScaleCount";
        private string xmltag_PairwiseScaleCount = "PairwiseScaleCount";
        private string xmltag_RulesCount = "RulesCount";
        private string xmltag_Technique = "Technique";
        private string xmltag_UncertaintyCount = "UncertaintyCount";
        private string xmltag_VerbalScaleCount = "VerbalScaleCount";
        private enum PrefTechnique
        {
            HIERARCHYTECHNIQUE_WEIGHTS,
            HIERARCHYTECHNIQUE_TRADEOFF
        }

        /// <summary>
        /// Returns true once every property is set. On an exception it stops at that point, leaving
        /// earlier properties loaded and later ones at their previous values, sets error from the
        /// exception's target site and message, and returns false. Being public, it can also be
        /// called again on an existing object to reload it.
        /// </summary>
        public bool hrc_bLoadfromXMLNode(XmlNode xmlHRC)
        {
            string sMyName = this.GetType().FullName;

            try
            {
                Name = XMLFunctions.xmlGet_StringbyToken(xmlHRC, xmltag_Name);
                NoteHandle = XMLFunctions.xmlGet_IntbyToken(xmlHRC, xmltag_NoteHandle);
                DateUpdated = XMLFunctions.xmlGet_DateTimebyToken(xmlHRC, xmltag_DateUpdated);

                // Any nonzero stored value counts as connected.
                IsModelFullyConnected = (XMLFunctions.xmlGet_IntbyToken(xmlHRC, xmltag_IsModelFullyConnected) != 0);
                LLCriteriaCount = XMLFunctions.xmlGet_IntbyToken(xmlHRC, xmltag_LLCriteriaCount);
                AlternativeCount = XMLFunctions.xmlGet_IntbyToken(xmlHRC, xmltag_AlternativeCount);
                HBlockCount = XMLFunctions.xmlGet_IntbyToken(xmlHRC, xmltag_HBlockCount);
                UncertaintyCount = XMLFunctions.xmlGet_IntbyToken(xmlHRC, xmltag_UncertaintyCount);
                LevelCount = XMLFunctions.xmlGet_IntbyToken(xmlHRC, xmltag_LevelCount);
                NumericScaleCount = XMLFunctions.xmlGet_IntbyToken(xmlHRC, xmltag_NumericScaleCount);
                PairwiseScaleCount = XMLFunctions.xmlGet_IntbyToken(xmlHRC, xmltag_PairwiseScaleCount);
                VerbalScaleCount = XMLFunctions.xmlGet_IntbyToken(xmlHRC, xmltag_VerbalScaleCount);
                RulesCount = XMLFunctions.xmlGet_IntbyToken(xmlHRC, xmltag_RulesCount);
                LinkCount = XMLFunctions.xmlGet_IntbyToken(xmlHRC, xmltag_LinkCount);
                LastUsedBlockID = XMLFunctions.xmlGet_IntbyToken(xmlHRC, xmltag_LastUsedBlockID);

                // Technique packs two enums into one integer as preference * 16 + LC technique.
                // For a stored 35: 35 % 16 = 3 gives LCNormTechnique 3, and (35 - 3) / 16 = 2
                // gives PreferenceTechnique 2. The casts do not check that the results are defined
                // enum members.
                int iPreferenceTechnique = XMLFunctions.xmlGet_IntbyToken(xmlHRC, xmltag_Technique);
                int iLCTechnique = iPreferenceTechnique % HIERARCHYTECHNIQUE_MULTIPLIER;
                LCNormTechnique = (enLCTechnique)(iLCTechnique);
                PreferenceTechnique = (enPreferenceTechnique)(((iPreferenceTechnique - iLCTechnique) / HIERARCHYTECHNIQUE_MULTIPLIER));

                return true;
            }
            catch (Exception e)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercXmlLoadHierarchyError2P, e.TargetSite.ToString(), e.Message);
                return false;
            }
        }
    }
}
