/*
 * Broad error categories, 0 to 7, held in EMDSErrorInfo.errorTypeInfo; eeNoError is zero.
 */
namespace WDObjNet
{
    public enum ErrorType
    {
        eeNoError = 0,
        eeGeneralException = 1,
        eeCalculationNotFound = 2,
        eeDatabaseError = 3,
        eeWebServiceError = 4,
        eeWorkflowError = 5,
        eeModelNotFound = 6,
        eeModelNotLoaded = 7,
    }
}
