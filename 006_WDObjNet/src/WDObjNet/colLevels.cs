/*
 * Loads and holds hierarchy levels as clsLevel objects and serves them sorted, or looked up by
 * LevelID, with load and lookup failures stored in error rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace WDObjNet
{
    class colLevels
    {
        public EMDSErrorInfo error = new EMDSErrorInfo();
        #region collection members and properties           
        private List<clsLevel> lstLevels = new List<clsLevel>();
        #endregion

        #region collection constructors   
        public colLevels()
        {
            error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
        }

        //This constructor takes a pointer to an XML node and reads the collection of levels
        //from *it*.
        public colLevels(XmlNode xmlLevelsNode)
        {
            try
            {
                // HLevelsCount must be present and parse with the current culture, but the list is
                // built from the StoreHLevel elements found, not from this count.
                int iLevelCount = int.Parse(xmlLevelsNode.SelectSingleNode("HLevelsCount").InnerText);

                // The leading // searches the whole document, not only this node's children.
                XmlNodeList xmlL = xmlLevelsNode.SelectNodes("//StoreHLevel");

                foreach (XmlNode n in xmlL)
                {
                    clsLevel Op = new clsLevel(n);
                    // Loading stops at the first level that fails; levels added before it stay.
                    if (Op.error.ErrorNumber != 0)
                    {
                        error = Op.error;
                        break;
                    }

                    lstLevels.Add(Op);
                }
            }
            catch (Exception e)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercXmlLoadLevelError2P, e.TargetSite.ToString(), e.Message);
                return;
            }
        }
        #endregion
        #region collection methods        
        public List<clsLevel> GetList()
        {

            // The sorted copy holds the same clsLevel objects, so edits to them change the
            // collection's levels.
            var colLev = new List<clsLevel>();

            //guard against empty collection
            if (lstLevels != null)
                //make a copy and return it
                colLev.AddRange(from x in lstLevels orderby x.LevelID ascending select x);

            return colLev;


        }

        //Return clsLevel for specified Level Identifier
        public clsLevel GetLevel(int LevelID)
            
        {
            clsLevel result = new clsLevel();
            try
            {
                // If nothing matches, v[0] throws, error is set and a blank default level is
                // returned; with duplicate IDs the first loaded wins.
                var v = lstLevels.Where(l => l.LevelID == LevelID).ToList();
                result = v[0];
            }
            catch (Exception e)
            {
                error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3, "colLevels.GetLevel", "LevelID=" + LevelID.ToString(), e.Message);
            }
            return result;
        }
        #endregion
    }
}
