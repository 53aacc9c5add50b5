/*
 * Loads hierarchy blocks from an XML node into a private list, looks them up by id or by a
 * parent's child counter, returns them sorted by level and vertical position, and pushes
 * accumulated weights down from a root block. The constructor builds each block and computes its
 * priority vectors, stopping at the first block that reports an error. Most methods reset the
 * shared Error field on entry and record failures there instead of throwing. The recursive weight
 * walk reads Error after each lookup, so a failed lookup ends the whole walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace WDObjNet
{
    class ColHBlocks
    {
        /// <summary>
        /// Holds blocks in load order; lookups scan it by HbLockId, and the sorted lists are built
        /// as new lists that reference the same block objects.
        /// </summary>
        private List<ClsHBlock> _prvListHBlocks = new List<ClsHBlock>();
        
        /// <summary>
        /// Result of the last operation; callers check ErrorNumber, where 0 means success.
        /// </summary>
        public EMDSErrorInfo Error = new EMDSErrorInfo();

        /// <summary>
        /// Relative path, so it selects a child element of the node handed to the constructor.
        /// </summary>
        public string XmltagColHBlocksHBlocksCount = "HBlockCount";
        /// <summary>
        /// Under XPath rules a leading "//" searches from the document root, so matches are not
        /// limited to the descendants of the passed node.
        /// </summary>
        public string XmltagColHBlocksHBlocksTag = "//HBlock";

        public ColHBlocks() { }
        public ColHBlocks(enPreferenceTechnique preftechnique, colScales allscales, XmlNode xmlHBlocksNode)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);

            // Counts blocks added so far; the catch puts it in the error message to show how far
            // loading got.
            int i = 0;
            try
            {
                var myhb = new ClsHBlock();
                var xmlHBlocksCountNode = xmlHBlocksNode.SelectSingleNode(XmltagColHBlocksHBlocksCount).InnerText;

                if (xmlHBlocksCountNode is not null)
                {
                    int hBlockCount = int.Parse(xmlHBlocksCountNode);
                    // The count is only reported; the loop below is driven by the matched nodes,
                    // not by this number.
                    Console.Write($"There are {hBlockCount} notes in the model file.");
                }
                ;


                XmlNodeList xmlHBlocksNodeList = xmlHBlocksNode.SelectNodes(XmltagColHBlocksHBlocksTag);

                foreach (XmlNode item in xmlHBlocksNodeList)
                {
                    var criterionHBlock = new ClsHBlock(item);

                    // Any failure stops loading, so the list keeps only the blocks before the
                    // failing one.
                    if (criterionHBlock.Error.ErrorNumber != 0)
                    {
                        Error = criterionHBlock.Error;
                        break;
                    }

                    var pvOK = criterionHBlock.CalculatePVs(preftechnique, allscales);
                    if (!pvOK)
                    {
                        Error = criterionHBlock.Error;
                        break;
                    }

                    i++;
                    _prvListHBlocks.Add(criterionHBlock);
                }
                ;
            }
            catch (Exception e)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercXmlLoadHBlockErrorExS1, e, Convert.ToString(i));
                return;
            }
        } // New

        /// <summary>
        /// Returns the block whose HbLockId matches; when none does, Error is set, so callers
        /// should test Error rather than the returned value.
        /// </summary>
        public ClsHBlock GetCriterion(int hBlockId)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            var myHBlock = new ClsHBlock();

            try
            {
                myHBlock = _prvListHBlocks.Find(x => x.HbLockId == hBlockId);
                if (myHBlock is null) throw new KeyNotFoundException($"HBlock={hBlockId}");
            }
            catch (Exception e)
            {
                if (e.Source is not null) Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3, e.Source, $"HBlock={hBlockId}", "colHBlocks");
            }

            return myHBlock;
        }

        public ClsHBlock GetSubCriterionByChildCounter(int hBlockId, int childCounter)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            var myHBlock = new ClsHBlock();

            try
            {
                var myHBlockT = _prvListHBlocks.Find(x => x.HbLockId == hBlockId);
                // The child counter is a position among the parent's priority entries, and each
                // entry maps it to the child's block id.
                var childHBlockIdIndex = myHBlockT.WPriorities.WeightsPriorities.Find(y => y.ChildCounter == childCounter).ChildHbIndex;
                myHBlock = _prvListHBlocks.Find(x => x.HbLockId == childHBlockIdIndex);
                if (myHBlock is null) throw new KeyNotFoundException($"HBlock={childHBlockIdIndex}");
            }
            catch (Exception e)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3, e.Source, $"HBlock={hBlockId}", "colHBlocks");
            }

            return myHBlock;
        }        

        public List<ClsHBlock> GetList_LowestCriteria()
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);

            // Lowest criteria are sorted by level, then by vertical position within each level.
            var myHBlockList = _prvListHBlocks.Where(x => x.IsLowestCriterion).ToList();

            var myHBlockListToReturn = new List<ClsHBlock>();
            myHBlockListToReturn.AddRange(myHBlockList.OrderBy(x => x.HbLockCell.Level).ThenBy(x => x.HbLockCell.VerticalPosition));

            return myHBlockListToReturn;
        }

        /// <summary>
        /// Phantom blocks are renamed in place, so the new name stays on the shared block objects
        /// after this call returns.
        /// </summary>
        public List<ClsHBlock> GetList_BlocksInLevel(clsHierarchy hierarchy, int levelIndex, bool replacePhantomWithAncestorName, bool butNoCarets = false)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);

            var myReturnHBlockList = new List<ClsHBlock>();
            try
            {
                var myHBlockList = _prvListHBlocks.Where(x => x.HbLockCell.Level == levelIndex).ToList();
                myReturnHBlockList.AddRange(myHBlockList.OrderBy(x => x.HbLockCell.VerticalPosition));
                if (replacePhantomWithAncestorName)
                {
                    foreach (var item in myReturnHBlockList)
                    {
                        if (item.IsPhantom)
                        {
                            var myNAncestor = Walk_GetNonPhantomAncestor(item.HbLockId, hierarchy);
                            // For example, an ancestor named " Cost " gives "<Cost>", or "Cost"
                            // when butNoCarets is true.
                            item.Name = butNoCarets ? myNAncestor.Name.Trim() : "<" + myNAncestor.Name.Trim() + ">";
                        }

                    }
                }
            }
            catch (Exception e)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMemberNotfoundS3, e.Source, $"LevelIndex={levelIndex}", "GetList_BlocksInLevel");
            }

            return myReturnHBlockList;
        }

        /// <summary>
        /// A valid level returns that level's blocks, phantoms included whatever suppressPhantoms
        /// says; -1 returns all levels with phantoms dropped unless suppressPhantoms is false; any
        /// other index sets Error and returns null.
        /// </summary>
        public List<ClsHBlock> GetList_AllCriteria(int levelIndex, clsHierarchy hierarchy, bool suppressPhantoms = true)
        {
            string source = GetType().FullName;
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);

            if (levelIndex > -1 && levelIndex < hierarchy.LevelCount)
            {
                var levelHBlocks = _prvListHBlocks.Where(x => x.HbLockCell.Level == levelIndex).ToList();

                var returnHBlocksList = new List<ClsHBlock>();
                returnHBlocksList.AddRange(levelHBlocks.OrderBy(x => x.HbLockCell.VerticalPosition));
                return returnHBlocksList;
            }
            else if (levelIndex == -1)
            {
                var returnList = _prvListHBlocks.Where(x => !x.IsPhantom || !suppressPhantoms).ToList();
                var sortListToReturn = new List<ClsHBlock>();
                sortListToReturn.AddRange(returnList.OrderBy(x => x.HbLockCell.Level).ThenBy(x => x.HbLockCell.VerticalPosition));
                return sortListToReturn;
            }
            else
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercScaleLevelNotFoundS2, source, Convert.ToString(levelIndex));
                return null;
            }
        } // GetList_AllCriteria

        /// <summary>
        /// Only the chosen weight kind is zeroed and recomputed; the other is left as it was.
        /// </summary>
        public bool RecalculateAccumulatedWeights(clsHierarchy hierarchy, bool useMiniAWs, int rootHBlockId)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);

            enPreferenceTechnique preftechnique = hierarchy.PreferenceTechnique;

            try
            {
                foreach (var hblock in _prvListHBlocks)
                {
                    if (!useMiniAWs)
                        hblock.AccumulatedWeight = 0;
                    else
                        hblock.MiniAccWeight = 0;
                }
                return Walk_Hierarchy_Down_Set_AWs(rootHBlockId, hierarchy, preftechnique, useMiniAWs, rootHBlockId);
            }
            catch (Exception e)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercWalkFailedS3, "RecalculateAccumulatedWeights", e.Message, "Attempting to set Accumulated weights.");
                return false;
            }
        }

        /// <summary>
        /// Pre-order walk: each block's weight is final before its children receive their shares.
        /// With root weight 1, a child with PV 0.6 gets 0.6, and its own child with PV 0.5 gets
        /// 0.3.
        /// </summary>
        private bool Walk_Hierarchy_Down_Set_AWs(int hbLockId, clsHierarchy hierarchy, enPreferenceTechnique preftech, bool useMiniAWs, int rootHBlockId)
        {
            ClsHBlock hblock = GetCriterion(hbLockId);
            if (Error.ErrorNumber != 0) return false;
            // Only the root is seeded with 1; every other block gets its weight from its parents.
            if (hbLockId == rootHBlockId)
                if (useMiniAWs)
                    hblock.MiniAccWeight = 1;
                else
                    hblock.AccumulatedWeight = 1;

            int level = hblock.HbLockCell.Level;

            // Bottom-level blocks have no children to pass weight to, so the walk stops here after
            // they received their weight from the parent step.
            if (level == hierarchy.LevelCount - 2)    // -2 as hierarchy.LevelCount includes the Goal node.
            {
                return true;
            }

            // we need to make sure the kids are set first
            var hblockSetOK = hblock.CalculatePVsOnly(preftech);
            if (!hblockSetOK)
            {
                Error = hblock.WPriorities.Error;
                return false;
            }

            for (int i = 0; i <= hblock.ChildCount - 1; i++)
            {
                var nextHBlock = GetSubCriterionByChildCounter(hblock.HbLockId, i);
                if (Error.ErrorNumber != 0) return false;

                    if (!useMiniAWs)
                        nextHBlock.AccumulatedWeight = nextHBlock.AccumulatedWeight +
                                                       hblock.AccumulatedWeight * hblock.WPriorities.GetSubCriterionPriority(nextHBlock.HbLockId).Pv;
                    else
                        nextHBlock.MiniAccWeight = nextHBlock.MiniAccWeight + hblock.MiniAccWeight * hblock.WPriorities.GetSubCriterionPriority(nextHBlock.HbLockId).Pv;
                
                // Recursive call

                var ok = Walk_Hierarchy_Down_Set_AWs(nextHBlock.HbLockId, hierarchy, preftech, useMiniAWs, rootHBlockId);
                if (!ok) return false;

            }

            return true;        

        } // Walk_Hierarchy_Down_Set_AWs

        /// <summary>
        /// Follows the first child down until a non-phantom block or the bottom level is reached.
        /// </summary>
        public ClsHBlock Walk_GetNonPhantomDescendant(int hbLockId, clsHierarchy hierarchy)
        {
            var hblock = GetCriterion(hbLockId);
            if (!hblock.IsPhantom || hblock.HbLockCell.Level == hierarchy.LevelCount - 2)
            {
                return hblock;
            }
            else
            {
                int childHBlockId = hblock.GetFirstChild_HBLockID();
                return Walk_GetNonPhantomDescendant(childHBlockId, hierarchy);
            }
        }

        /// <summary>
        /// Follows the first parent up until a non-phantom block or the goal level is reached.
        /// </summary>
        public ClsHBlock Walk_GetNonPhantomAncestor(int hbLockId, clsHierarchy hierarchy)
        {
            var hblock = GetCriterion(hbLockId);
            if (!hblock.IsPhantom || hblock.HbLockCell.Level == hierarchy.GoalLevelIndex)
            {
                return hblock;
            }
            else
            {
                int parentHBlockId = hblock.GetFirstParent_HBLockID();
                return Walk_GetNonPhantomAncestor(parentHBlockId, hierarchy);
            }
        }

    }
}
