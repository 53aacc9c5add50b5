/*
 * Holds one rule clause: a block id, a must-be flag, a condition index and a value.
 */
using System.Xml;

namespace WDObjNet
{
    internal class clsRuleClause
    {

        public clsRuleClause()
        {
            this.HBlockID = gCONST.NOT_SET_YET;
            this.Mustbe = false;
            this.ConditionIndex = gCONST.NOT_SET_YET;
            this.Value = gCONST.DEFAULT_DBL;
        }
        /// <summary>
        /// Sets nothing, so the properties keep the type defaults rather than the NOT_SET_YET and
        /// DEFAULT_DBL values.
        /// </summary>
        public clsRuleClause(XmlNode xmlValueFunction)
        {

        }

        public int HBlockID { get; set; }
        public bool Mustbe { get; set; }
        public int ConditionIndex { get; set; }
        public double Value { get; set; }
    }
}
