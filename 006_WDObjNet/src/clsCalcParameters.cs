/*
 * Turns a list of EMDS parameters into calculation settings. Engine options decide whether
 * external alternatives are used and set the output precision. Results options set the
 * contributions target block, the contributions level and the tradeoffs reference. Fields start
 * from their initializers, and each recognised parameter overwrites one of them; parameters of
 * other types or with unknown topic ids leave the fields unchanged. Conversion failures are stored
 * in Error and reported by a false return.
 */
using System;
using System.Collections.Generic;

namespace WDObjNet
{

    class ClsCalcParameters
    {

        //For Calc param
        public int ContributionsTargetHBlockId;

        public int ResultsScaleTypedIndex;
        public int TradeoffsReferenceLcIndex;

        /// <summary>
        /// Stays at level 1 unless a results parameter overrides it.
        /// </summary>
        public int ContributionsLevelIndex = 1;
        public EMDSErrorInfo Error = new EMDSErrorInfo();
        //misc options
        public int ResultsDecimalPlaces = 3; //( > 0)

        public ScalesType ResultsScaleType = ScalesType.eST_Numeric;
        public string TagContributionsLevelIndex = "Contributions_LevelIndex";
        public string TagContributionsTargetHBlock = "Contributions_TargetHBlock";

        //parameter tags
        public string TagResultsDecimalPlaces = "Results_Decimal_places";

        public string TagResultsScaleType = "Results_ScaleType";

        public string TagResultsScaleTypedIndex = "Results_ScaleTypedIndex";

        public string TagResultsUseXAlts = "Results_UseExternalAlts";

        public string TagTradeoffsReferenceLcIndex = "Tradeoffs_ReferenceLCIndex";
        public bool UseExternalAlternatives = true;



        /// <summary>
        /// UseExternalAlternatives is not set here and keeps its initializer value of true.
        /// </summary>
        public ClsCalcParameters()
        {
            //default
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);

            ResultsScaleType = ScalesType.eST_Numeric;
            ResultsScaleTypedIndex = 0;
            ResultsDecimalPlaces = 3;

            ContributionsTargetHBlockId = 0;
            ContributionsLevelIndex = 1;
            TradeoffsReferenceLcIndex = 0;
        }

        //Converts list of parameters to RA object
        public ClsCalcParameters(List<EMDSParameter_CDP> parameters)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);

            // The boolean result is discarded, so callers of this constructor learn of a failure
            // only through Error.
            PrvConvertemdsParameterstoCalcParametrs(parameters);
        }

        //Converts list of parameters to RA object
        internal bool
          PrvConvertemdsParameterstoCalcParametrs(List<EMDSParameter_CDP> parameters)
        {
            Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                int iValue = gCONST.NOT_FOUND_INT;
                // Parameters apply in list order, so when two set the same option the later one
                // wins. A null list throws on enumeration and is reported through the catch.
                foreach (EMDSParameter_CDP pemd in parameters)
                {
                    iValue = gCONST.NOT_FOUND_INT;
                    //Engine options
                    if (pemd.ParemType == cdpparamtypes.cdppt_engineoptions)
                    {
                        // The same modelTopicID means a different option depending on ParemType,
                        // which is why each parameter type casts it to its own enum.
                        switch ((cdppt_engoptions)pemd.modelTopicID)
                        {
                            case cdppt_engoptions.cdppt_eos_altsSourceext:
                                // bool.TryParse accepts "true" or "false" in any letter case; any
                                // other text leaves the current value. A null Value throws on
                                // ToString and ends the loop, so parameters after it are not
                                // applied.
                                if (bool.TryParse(pemd.Value.ToString(), out bool bValue)) UseExternalAlternatives = bValue;
                                break;

                            case cdppt_engoptions.cdppt_eos_outputprecision:
                                if (int.TryParse(pemd.Value.ToString(), out iValue)) ResultsDecimalPlaces = iValue;
                                break;
                        }
                    }

                    //Results Offer "ResultsWhatif"
                    if (pemd.ParemType == cdpparamtypes.cdppt_resultsoptions)
                    {
                        switch ((cdppt_resoptions)pemd.modelTopicID)
                        {
                            case cdppt_resoptions.cdppt_ros_contributions_TargetBlock:
                                ContributionsTargetHBlockId = pemd.HBlockID;  // -1 means not offering for export; index to the template
                                break;

                            case cdppt_resoptions.cdppt_ros_contributions_SourceLevelID:

                                //default =1
                                if (int.TryParse(pemd.Value.ToString(), out iValue)) ContributionsLevelIndex = iValue;
                                break;

                            // Read from Value, unlike the contributions target, which comes from
                            // the parameter's HBlockID property.
                            case cdppt_resoptions.cdppt_ros_tradeoffs_HBlockID:
                                if (int.TryParse(pemd.Value.ToString(), out iValue)) TradeoffsReferenceLcIndex = iValue;
                                break;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercMethodFailedEx, ex);
                return false;
            }
        }
    }
}
