/*
 * Maps each EnCdpErrCodes value to a numbered message template and turns those templates into
 * EMDSErrorInfo results for the rest of the library. The CdpErrors static constructor fills one
 * shared dictionary, keyed by the integer value of the enum, before any CdpErrors member runs.
 * GetErrNum, GetErrMsg and the GetEmdsErrorInfo overloads then look codes up in it. A code missing
 * from the table does not throw; the lookup falls back to the fixed 2901 system-failure entry. The
 * overloads differ in which arguments they pass to string.Format for the {0}, {1} and {2}
 * placeholders, and in the ErrorType and invalidation flag they set.
 */
using System;
using System.Collections.Generic;

namespace WDObjNet
{
    /// <summary>
    /// Its field initializers call CdpErrors, so constructing one runs the CdpErrors static
    /// constructor if it has not run yet, and reads the number and text stored for CercUnknownError
    /// (-1 when the table loaded).
    /// </summary>
    class CdpErrorTest
    {
        int _ierrNum = CdpErrors.GetErrNum(EnCdpErrCodes.CercUnknownError);
        string _ierrDesc = CdpErrors.GetErrMsg(EnCdpErrCodes.CercUnknownError);
    }

    /// <summary>
    /// Holds one table entry: a number and a message template whose {n} placeholders are filled
    /// later by string.Format in CdpErrors.
    /// </summary>
    class ClsCdpError
    {
        /// <summary>
        /// Empty entry with number 0 and empty text.
        /// </summary>
        internal ClsCdpError()
        {
            this.Errnum = 0;
            this.Desc = string.Empty;
        }
        internal ClsCdpError(int errnumber, string description)
        {
            this.Errnum = errnumber;
            this.Desc = description;
        }
        internal string Desc { get; set; }
        internal int Errnum { get; set; }
        /// <summary>
        /// Neither constructor sets Publicmethod or Sourcefunction, so both stay null until a
        /// caller assigns them.
        /// </summary>
        internal string Publicmethod { get; set; }
        internal string Sourcefunction { get; set; }
    }


    /// <summary>
    /// All state is static and shared across the process; the dictionary is written only in the
    /// static constructor and only read afterwards.
    /// </summary>
    static class CdpErrors
    {

        #region Private Fields
        //representation of exception - no method of creation - no container.
        static ClsCdpError _cdpErrorsSystemFailure = new ClsCdpError(2901, "The CDP error reporting system has itself failed.");
        /// <summary>
        /// Keyed by Convert.ToInt32 of an EnCdpErrCodes value, not by the Errnum stored in the
        /// entry; only the key must be unique, and the Errnum values are not required to be
        /// distinct.
        /// </summary>
        static Dictionary<int, ClsCdpError> _dictCdpErrors = new Dictionary<int, ClsCdpError>();


        /// <summary>
        /// Stays empty unless the static constructor caught an exception; a non-empty value is what
        /// makes the parameterless GetEmdsErrorInfo report a system failure for every code.
        /// </summary>
        public static string ErrorSystemConstructorErrorDescription = string.Empty;

        #endregion

        #region Construction/Destruction

        /// <summary>
        /// Initializes static members of the CdpErrors class.
        /// </summary>
        /// <remarks>Using Static constructor to manage a single global list of cdperror objects.</remarks>
        static CdpErrors()
        {
            // Dictionary.Add throws ArgumentException when an enum value is already a key, which
            // jumps to the catch and skips every Add after it, while the entries added before it
            // remain usable. A template's placeholders must match the overload that callers use
            // with that code, or string.Format will throw later.
            try
            {
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercNotYetImplementedS1),     SetError(-2,"This function not yet implemented - {0}"));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercUnknownError),            SetError(-1,"An unknown error was encountered."));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercNoError),                 SetError(0, "No error has occured."));
                
                //errors in the 2900 series for errors in reporting errors!
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercErrorCdpErrorFailure),    SetError(2901, "The CDP Error reporting system has itself failed."));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercErrorCdpErrCodeUnkownS1), SetError(2904, "The error code supplied - {0} - is not recognized by the CDPError system"));
                
                // error msgs in the 2000 series for class exceptions which could occur on usage or construction.
                //model loading
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercModelNotloadedS1),        SetError(2000, "A call was made to a method - {0} - that requires a loaded model, but no model is loaded."));
                // Templates for the Ex codes expect {0} to be the function, {1} the exception
                // message and {2} extra text, the order in which the Exception-plus-string
                // overloads call string.Format.
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercXmlLoadCdp5FileFailEx1S), SetError(2005, "Function {0} failed to load CDP5 cdpx file [{2}]; /n Message:{1}"));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercXmlLoadXmlParseFailEx1S), SetError(2007, "Function {0} failed to Parse the XML in CDP5 cdpx file [{2}]; /n Message:{1}"));
                
                //Hierarchy related
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercXmlLoadHierarchyError2P), SetError(2010, "Function {0} failed to load CDP5 Hierarchy xml Node; {1}"));

                //Level related
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercXmlLoadLevelError2P),  SetError(2015, "Function {0} failed to load CDP5 Levels xml Node; {1}"));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercXmlLoadLevelsError2P), SetError(2020, "Function {0} failed to load CDP5 Levels xml Node; {1}"));

                //Rectangle related
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercXmlLoadRectError2P), SetError(2025, "Function {0} failed to load CDP5 RECT xml Node; {1}"));

                //block related
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercXmlLoadHBlockErrorExS1), SetError(2030, "Function {0} failed to load CDP5 Note xml Node; {1}"));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercXmlLoadHBlocksError2P),  SetError(2032, "Function {0} failed to load CDP5 Notess xml Node; {1}"));

                //Scale related
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercXmlLoadScaleErrorExS1),   SetError(2030, "Function {0} failed to load CDP5 Scales xml Node; {1}"));
                // {2} here is filled from the third format argument, which the
                // Exception-plus-string overloads take from s1.
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercXmlLoadScalesErrorExC1),  SetError(2032, "Function {0} failed to load CDP5 Scale xml Node - failed at counter {2}; {1}"));
                
                //Llcriteria related
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercXmlLoadLlCriterionErrorExS1),   SetError(2032, "Function {0} failed to load CDP5 Lowest Level Criterion xml Node - failed at counter {2}; {1}"));

                //Alternative related
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercXmlLoadNoteError2P),  SetError(2085, "Function {0} failed to load CDP5 HBlock xml Node; {1}"));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercXmlLoadNotesError2P), SetError(2087, "Function {0} failed to load CDP5 HBlcks xml Node; {1}"));

                //Class constructors and object creation errors
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercDatastructConstructorFailEx1S), SetError(2100, "The constructor {0} of the Class {2} failed to complete; {1}"));

                
                //Search calls private and public 
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercDatastructListFindFailEx1S),       SetError(2050, "The property with value {2} could not be found when called by Function {0};  Error Message {1}"));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercMemberNotfoundS3),                 SetError(2250, "Issue in Function {0}; Error: The element with key {1} could not be found in the collection {2}."));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercScalesNoItemsS2),                  SetError(2252, "Scale Issue in Function {0}; Error: The verbal scale {1} could not be created because no scale items were provided.   "));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercScaleNoMatchFoundS3),              SetError(2254, "Scale Issue in Function {0}; Error: The  scale of type {1} could and index {2} not be found in the list of scales."));

                //Calculation related
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercMethodFailedEx),                   SetError(2300, "Problem in call to Public Method {0}; Error: {1}"));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercMethodInvalidparamsS3),            SetError(2302, "Unable to calculate results in {0} because the input parametrs are invalid for this calculation; Error:  {1}.  {2}"));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercScaleLevelNotFoundS2),             SetError(2304, "Problem in call to Method {0}; Error: The LevelIndex specified - {1} - does not exist in this Hierarchy."));

                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercCalcValuefunctionEx),              SetError(2310, "Problem with calculation in valuefunctions; Error:  {1} ."));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercCalcInversevaluefunctionEx),       SetError(2311, "Problem with calculation of the inverse valuefunction; Error:  {1} ."));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercCalcPvFailedS2),                   SetError(2312, "Problem with calculation of Priority Vectors in function {0}; Error:  {1} ."));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercCalcInvpvFailedS2),                SetError(2314, "Problem with calculation of Inverse Priority Value in function {0}; Error:  {1} ."));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercWalkFailedS3),                     SetError(2320, "Unable to navigate through the hierarchy -failed in function {0}; Error:  {1}.  {2}"));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercCalcModelNotReadyS3),              SetError(2324, "Unable to calculate results in {0} because the hierarchy is not ready.; Error:  {1}.  {2}"));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercCalcAlternativesNotLoadedS3),      SetError(2328, "Unable to calculate results in {0} because no alternatives have been loaded.; Error:  {1}.  {2}"));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercCalcXFailedS3),                    SetError(2330, "Problem with calculation of {1} in function {0}; Error:  {2} ."));

                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercCurveConstructS2),                 SetError(2304, "Problem creating curves in method {0}; Error: {1}"));

                //Errors in "not ready" for certain calcuations 
                //these include causes like 1 - run calculate before PV, 2. run uncertainty before calculate 3. forgot to load alternatives 4 uncertainty before PV etc
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercNotreadyRequestedAltsNotloadedS3),           SetError(2500, "The call for {1} results via the the method {0} failed because no {2} alternatives were loaded."));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercNotreadyRequiredcalculationsNotPerformedS3), SetError(2502, "The call for {1} results via the the method {0} failed because the required {2} calculations have not been performed."));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercNotreadyRequestedresultsNotNotuptodateS3),   SetError(2508, "The call for {1} results via the the method {0} failed because the results are out of date.  You should {2}."));
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercNotreadyMappingtableIssueS3),                SetError(2510, "The call to the method {0} failed because {1}.  You should {2}."));
                

                
                //Types of errors saving stuff
                _dictCdpErrors.Add(Convert.ToInt32(EnCdpErrCodes.CercElementNotsavedS3),             SetError(2800, "Save error in Function {0}; Error: The element with key {1} could not be saved in the collection {2}."));
            }
            catch (Exception e)
            {
                    //get Line number
                    int i = -1;
                    try
                    {
                        string s = e.StackTrace;
                        int index= e.StackTrace.LastIndexOf(' ');
                        i = Convert.ToInt32(s.Substring(index, s.Length - index));
                    }
                    catch { }
                    // Nothing is rethrown, so CdpErrors stays usable with a partial table; this
                    // string is the only signal other code can see that the load stopped.
                    ErrorSystemConstructorErrorDescription = "XX1235 The CDPError Constructor failed in line " + i + " - typically you are loading two items to list with same key.  Exception: " + e.Message;

                    Console.Write("XX1235 " + ErrorSystemConstructorErrorDescription);
            }
        }
        #endregion

        /// <summary>
        /// Extracts the method name and message from an exception, using fixed text when ex or its
        /// TargetSite is null, so the overloads that call it accept a null ex.
        /// </summary>
        private static void SaveEx(Exception ex, ref string retsFunction, ref string retsErrMes)
        {
            string sFunction = "UNKNOWN FUNCTION";
            string sErrMes = "NO ERROR MESSAGE AVAILABLE";
            if (ex != null)
            {
                if (ex.TargetSite != null)
                    sFunction = ex.TargetSite.ToString();
                sErrMes = ex.Message;
            }
            retsErrMes = sErrMes;
            retsFunction = sFunction;
        }

        /// <summary>
        /// Used only by the static constructor to build each table entry.
        /// </summary>
        private static ClsCdpError SetError(int errnumber, string description)
        {
            ClsCdpError _temp = new ClsCdpError(errnumber, description);
            return _temp;
        }

        /// <summary>
        /// Any failure of the lookup, such as KeyNotFoundException for a code not in the table,
        /// returns the 2901 system-failure text instead of throwing.
        /// </summary>
        public static string GetErrMsg(EnCdpErrCodes ec)
        {
            try
            {
                ClsCdpError C = _dictCdpErrors[Convert.ToInt32(ec)];
                return C.Desc;
            }
            catch
            {
                return _cdpErrorsSystemFailure.Desc;
            }
        }

        /// <summary>
        /// Same fallback as GetErrMsg: a code missing from the table returns 2901.
        /// </summary>
        public static int GetErrNum(EnCdpErrCodes ec)
        {
            try
            {
                ClsCdpError C = _dictCdpErrors[Convert.ToInt32(ec)];
                return C.Errnum;
            }
            catch
            {
                return _cdpErrorsSystemFailure.Errnum;
            }
        }


        #region bare
        
        //no additional information
        public static EMDSErrorInfo GetEmdsErrorInfo(EnCdpErrCodes ec)
        {
            //special case if the system failed to create
            if (string.IsNullOrEmpty(ErrorSystemConstructorErrorDescription) == false)
            {
                // When the table failed to build, every code gets 2901 with the recorded
                // constructor message appended, whatever ec is.
                ClsCdpError C1 = _cdpErrorsSystemFailure;
                EMDSErrorInfo E1 = new EMDSErrorInfo();

                E1.ErrorNumber = C1.Errnum;
                E1.ErrorDescription = C1.Desc + " Specific Error : " + ErrorSystemConstructorErrorDescription;
                E1.DoesInvalidateEntireResults = true;
                E1.errorTypeInfo = ErrorType.eeGeneralException;

                return E1;
            }


            ClsCdpError C;

            EMDSErrorInfo E = new EMDSErrorInfo();
            // A missing key gives 2901; this overload does no formatting, so any {0} in the
            // template stays in the description literally.
            try { C = _dictCdpErrors[Convert.ToInt32(ec)]; }
            catch
            {
                C = _cdpErrorsSystemFailure; 
            }
            
            E.ErrorNumber = C.Errnum;
            E.ErrorDescription = C.Desc;
            E.DoesInvalidateEntireResults = true;
            E.errorTypeInfo = ErrorType.eeGeneralException;
            return E;
        }

        public static EMDSErrorInfo GetEmdsErrorInfo(EnCdpErrCodes ec, string s1)
        {
            // A two-argument call binds here rather than to the overload with an optional s2,
            // because C# prefers the candidate that needs no default argument. The template may
            // use only {0}; a {1} makes string.Format throw FormatException, which is not caught
            // here. This overload sets eeCalculationNotFound.
            ClsCdpError C;
            try { C = _dictCdpErrors[Convert.ToInt32(ec)]; }
            catch
            {
                C = _cdpErrorsSystemFailure;
            }


            EMDSErrorInfo E = new EMDSErrorInfo
            {
                ErrorNumber = C.Errnum,
                ErrorDescription = string.Format(C.Desc, s1),
                DoesInvalidateEntireResults = true,
                errorTypeInfo =ErrorType.eeCalculationNotFound
            };
            return E;
        }
        public static EMDSErrorInfo GetEmdsErrorInfo(EnCdpErrCodes ec, string s1, string s2 = "")
        {
            // Only an explicit third argument reaches this overload, so the s2 default is not used
            // by two-argument calls. errorTypeInfo is not assigned, so it keeps whatever value
            // EMDSErrorInfo starts with.
            ClsCdpError C;
            try { C = _dictCdpErrors[Convert.ToInt32(ec)]; }
            catch
            {
                C = _cdpErrorsSystemFailure;
            }

            EMDSErrorInfo E = new EMDSErrorInfo
            {
                ErrorNumber = C.Errnum,
                ErrorDescription = string.Format(C.Desc, s1, s2),
                DoesInvalidateEntireResults = true
            };
            return E;
        }

        //version with Exception and function name plus ERror Number and Description
        public static EMDSErrorInfo GetEmdsErrorInfo(EnCdpErrCodes ec, Exception ex)
        {
            // ex must not be null, because TargetSite and Message are read directly; TargetSite
            // fills {0}, and a null TargetSite is formatted as an empty string, while Message
            // fills {1}.
            ClsCdpError C;
            try { C = _dictCdpErrors[Convert.ToInt32(ec)]; }
            catch
            {
                C = _cdpErrorsSystemFailure;
            }

         
            EMDSErrorInfo E = 
                new EMDSErrorInfo
                {
                    ErrorNumber = C.Errnum,
                    ErrorDescription = string.Format(C.Desc, ex.TargetSite, ex.Message),
                    DoesInvalidateEntireResults = true
                };

            return E;
        }
        
        //version with Exception and function name plus ERror Number and Description
        public static EMDSErrorInfo GetEmdsErrorInfo(EnCdpErrCodes ec, Exception ex, string s1)
        {
            ClsCdpError C;
            try { C = _dictCdpErrors[Convert.ToInt32(ec)]; }
            catch
            {
                C = _cdpErrorsSystemFailure;
            }
            EMDSErrorInfo E = new EMDSErrorInfo { ErrorNumber = C.Errnum };
            string sFunction = string.Empty, sErrortext = string.Empty;
            SaveEx(ex, ref sFunction, ref sErrortext);

            // Fills {0} with the method that threw, {1} with its message and {2} with s1; e.g.
            // CercDatastructConstructorFailEx1S with s1 "colTradeOffs" reads "The constructor
            // <method> of the Class colTradeOffs failed to complete; <message>".
            E.ErrorDescription = string.Format(C.Desc, sFunction, sErrortext, s1);
            E.DoesInvalidateEntireResults = true;
            E.errorTypeInfo = ErrorType.eeGeneralException;
            return E;
        }

        //version without Exception just 3 strings    
        public static EMDSErrorInfo GetEmdsErrorInfo(EnCdpErrCodes ec, string sFunction, string s2, string s3)
        {
            ClsCdpError C;
            string sAddOn = string.Empty;
            // For a missing code this overload appends the lookup exception's message to the 2901
            // text, so the caller sees why the code was rejected; the 2901 template has no
            // placeholders, so Format leaves it unchanged.
            try { C = _dictCdpErrors[Convert.ToInt32(ec)]; }
            catch(Exception exeptionUnknowErrorCode)
            {
                C = _cdpErrorsSystemFailure;
                sAddOn = " Specific Error: " + exeptionUnknowErrorCode.Message;
            }

            
            EMDSErrorInfo E1 = new EMDSErrorInfo
            {
                ErrorNumber = C.Errnum,
                ErrorDescription = string.Format(C.Desc, sFunction, s2, s3)+sAddOn,
                DoesInvalidateEntireResults = true,
                errorTypeInfo = ErrorType.eeGeneralException
            };

            return E1;
        }

        //version with Exception, one string and error type    
        public static EMDSErrorInfo GetEmdsErrorInfo(EnCdpErrCodes ec, Exception ex, string s1, ErrorType et)
        {
            ClsCdpError C;
            try { C = _dictCdpErrors[Convert.ToInt32(ec)]; }
            catch
            {
                C = _cdpErrorsSystemFailure;
            }

            EMDSErrorInfo E = new EMDSErrorInfo { ErrorNumber = C.Errnum };

            string sFunction = string.Empty, sErrortext = string.Empty;
            SaveEx(ex, ref sFunction, ref sErrortext);

            // Same as the Exception-plus-string overload, except that the caller chooses the
            // ErrorType.
            E.ErrorDescription = string.Format(C.Desc, sFunction, sErrortext, s1);
            E.DoesInvalidateEntireResults = true;
            E.errorTypeInfo = et;

            return E;
        }

        //version with Exception, one string, error type and invalidation flag 
        public static EMDSErrorInfo GetEmdsErrorInfo(EnCdpErrCodes ec, Exception ex, string s1, ErrorType et, bool bInvaidatesResults)
        {
            ClsCdpError C;
            try { C = _dictCdpErrors[Convert.ToInt32(ec)]; }
            catch
            {
                C = _cdpErrorsSystemFailure;
            }

            EMDSErrorInfo E = new EMDSErrorInfo { ErrorNumber = C.Errnum };

            string sFunction = string.Empty, sErrortext = string.Empty;
            SaveEx(ex, ref sFunction, ref sErrortext);

            E.ErrorDescription = string.Format(C.Desc, sFunction, sErrortext, s1);
            // This is the only overload where the caller decides whether the error invalidates all
            // results; every other overload sets true.
            E.DoesInvalidateEntireResults = bInvaidatesResults;
            E.errorTypeInfo = et;

            return E;
        }
        #endregion
    }
}
