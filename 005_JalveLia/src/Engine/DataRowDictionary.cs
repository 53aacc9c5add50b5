using System.Collections.Generic;
using System.Data;

namespace EMDS.API
{
    /// <summary>
    /// The rows that one NetWeaverEngine.ProcessRow call reads and fills, keyed by role:
    /// 1101 input data, 1102 input data quality, 1105 output values, 1106 output data dissatisfaction,
    /// 1107 output data quality.
    /// </summary>
    public class DataRowDictionary : Dictionary<int, DataRow>
    {
    }
}
