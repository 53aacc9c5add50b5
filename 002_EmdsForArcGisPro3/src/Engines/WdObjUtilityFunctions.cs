using System;

namespace EmdsForArcGisPro3.Engines
{
    public static class WdObjUtilityFunctions
    {
        /// <summary>
        /// A binary .cdp model (Criterium DecisionPlus 3) has no reader here: only .cdpx (XML) models load.
        /// </summary>
        public static void ConvertFile(string sourceFileName, string destinationFileName)
        {
            // Always throws, and destinationFileName is never written, so a caller must catch
            // NotSupportedException and ask for a .cdpx model.
            throw new NotSupportedException("Converting the binary CDP model " + sourceFileName + " to .cdpx needs Criterium DecisionPlus: save it there as .cdpx.");
        }
    }
}
