/*
 * Numbers the CDP error conditions in one public enum, grouped by region into general, XML
 * loading, data structure, scale, method, calculation and not-ready errors. Every member has an
 * explicit value, and the values run without gaps from 0 to 41. A new member therefore needs the
 * next free number, 42, or it will share a value with an existing code.
 */
namespace WDObjNet
{
    public enum EnCdpErrCodes
    {
        #region CDP ERROR CODES
        #region General Errors
        /// <summary>
        /// Zero, so a field of this type that was never assigned reads as CercNoError.
        /// </summary>
        CercNoError = 0,
        CercUnknownError = 1,
        CercNotYetImplementedS1 = 2,
        CercErrorCdpErrorFailure = 3,
        CercErrorCdpErrCodeUnkownS1 = 4,
        CercModelNotloadedS1 = 5,
        #endregion
        #region XML Loading Errors
        CercXmlLoadCdp5FileFailEx1S = 6,
        CercXmlLoadXmlParseFailEx1S = 7,
        CercXmlLoadHierarchyError2P = 8,
        CercXmlLoadLevelError2P = 9,
        CercXmlLoadLevelsError2P = 10,
        CercXmlLoadRectError2P = 11,
        CercXmlLoadHBlockErrorExS1 = 12,
        CercXmlLoadHBlocksError2P = 13,
        CercXmlLoadScaleErrorExS1 = 14,
        CercXmlLoadScalesErrorExC1 = 15,
        CercXmlLoadLlCriterionErrorExS1 = 16,
        CercXmlLoadNoteError2P = 17,
        CercXmlLoadNotesError2P = 18,
        #endregion
        #region Data Structure Errors
        CercDatastructConstructorFailEx1S = 19,
        CercDatastructListFindFailEx1S = 20,
        #endregion
        #region Scale Errors
        CercScales0RangeS3 = 21,
        CercScalesNoItemsS2 = 22,
        CercScaleNoMatchFoundS3 = 23,
        #endregion
        #region Method Errors
        CercMethodFailedEx = 24,
        CercMethodInvalidparamsS3 = 25,
        CercMemberNotfoundS3 = 26,
        CercScaleLevelNotFoundS2 = 27,
        #endregion
        #region CDP Calculation Errors
        CercCalcValuefunctionEx = 28,
        CercCalcInversevaluefunctionEx = 29,
        CercCalcPvFailedS2 = 30,
        CercCalcInvpvFailedS2 = 31,
        CercCalcXFailedS3 = 32,
        CercWalkFailedS3 = 33,
        CercCalcModelNotReadyS3 = 34,
        CercCalcAlternativesNotLoadedS3 = 35,
        CercElementNotsavedS3 = 36,
        CercCurveConstructS2 = 37,
        #endregion
        #region Not Ready for Prime time Errors
        /// <summary>
        /// The not-ready group, 38 to 41, holds the highest values in use.
        /// </summary>
        CercNotreadyRequestedAltsNotloadedS3 = 38,
        CercNotreadyRequiredcalculationsNotPerformedS3 = 39,
        CercNotreadyRequestedresultsNotNotuptodateS3 = 40,
        CercNotreadyMappingtableIssueS3 = 41,
        #endregion
        #endregion        
    }
}
