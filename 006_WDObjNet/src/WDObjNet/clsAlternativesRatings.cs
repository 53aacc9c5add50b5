/*
 * Keeps a private table named AltRatings that starts empty, plus a public error record. Each of
 * the three constructors only sets that error to the no-error code and reads none of its
 * arguments.
 */
using System.Data;

namespace WDObjNet
{
    internal class clsAlternativesRatings
    {
        private DataTable dtAltRatings = new DataTable("AltRatings");
        public EMDSErrorInfo error = new EMDSErrorInfo();

        public clsAlternativesRatings()
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
        }

        public clsAlternativesRatings(ColHBlocks HBlocks, colScales Scales)
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
        }

        public clsAlternativesRatings(ColHBlocks HBlocks, colScales Scales, colLLCriteria LLCriteria)
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
        }
    }
}
