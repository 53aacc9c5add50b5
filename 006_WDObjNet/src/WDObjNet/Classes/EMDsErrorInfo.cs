/*
 * Describes one error: its number, its text, its ErrorType category, and whether it makes all
 * results unusable. A new instance starts in the no-error state, with number 0, eeNoError and
 * DoesInvalidateEntireResults set to false, so the caller fills in the fields only when something
 * fails.
 */
using System;

namespace WDObjNet
{
    public class EMDSErrorInfo
    {
        public EMDSErrorInfo()
        {
            try
            {
                ErrorNumber = 0;
                ErrorDescription = "No Error, really!";
                DoesInvalidateEntireResults = false;
                errorTypeInfo = ErrorType.eeNoError;
            }
            catch (Exception ex)
            {             
                System.Console.Write("XX1234 Error message " + ex.Message);
            }
        }
        public bool DoesInvalidateEntireResults { get; set; } //false = you may display the partial results
        public string ErrorDescription { get; set; }
        public int ErrorNumber { get; set; }
        public ErrorType errorTypeInfo { get; set; }
    }
}
