using System.Collections.Generic;
using WDObjNet;

namespace EMDS.API
{
    /// <summary>
    /// A list of EMDS parameters as the NetWeaver engine hands them out and takes them in.
    /// </summary>
    public class EMDSParameters : List<EMDSParameter>
    {
    }
}
