/*
 * Holds a method name with parallel lists of its parameter names and parameter types.
 */
using System.Collections.Generic;

namespace EmdsForArcGisPro3.Engines
{
    public class CallingInformation
    {

        public string MethodName { get; set; }
        public List<string> ParameterNameList { get; set; }
        public List<string> ParameterTypeList { get; set; }

    }
}
