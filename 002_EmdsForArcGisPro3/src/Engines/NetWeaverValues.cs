/*
 * Plain record for one node: name, database alias, numeric and string values, a data-node flag, a
 * calculated value and a data dissatisfaction value.
 */
namespace EmdsForArcGisPro3.Engines
{
    public class NetWeaverValues
    {
        public string NodeName { get; set; }

        public string DbAliasName { get; set; }
        public double Value { get; set; }
        public string StringValue { get; set; }
        public bool IsDataNode { get; set; }
        public double CalculatedValue { get; set; }
        public double DataDissatisfaction { get; set; }
    }
}
