/*
 * Holds one child's weight entry: its counter and HBlock index, the numeric weight, the normalised
 * PV and a verbal label, filled either with sentinels or from a Descendants table row.
 */
using System.Data;

namespace WDObjNet
{
    class ClsPriority
    {
        public ClsPriority()
        {
            PreferenceTechnique = enPreferenceTechnique.Weights;
            ChildCounter = gCONST.NOT_FOUND_INT;
            ChildHbIndex = gCONST.NOT_FOUND_INT;
            WeightNumeric = gCONST.DEFAULT_DBL;
            Pv = gCONST.DEFAULT_DBL;
            WeightVerbal = string.Empty;
        }

        /// <summary>
        /// Field&lt;T&gt; needs the counter and index columns to hold int and the weight and PV
        /// columns to hold double, otherwise it throws.
        /// </summary>
        public ClsPriority(enPreferenceTechnique preftechnique, DataRow dr, string strVerbalValue = "")
        {
            PreferenceTechnique = preftechnique;
            ChildCounter = dr.Field<int>("ChildCounter");
            ChildHbIndex = dr.Field<int>("ChildHBIndex");
            WeightNumeric = dr.Field<double>("RawWeights");
            Pv = dr.Field<double>("pVector");

            WeightVerbal = strVerbalValue;
        }

        public int ChildCounter { get; set; }
        public int ChildHbIndex { get; set; }
        public enPreferenceTechnique PreferenceTechnique { get; set; }
        public double Pv { get; set; }
        public double WeightNumeric { get; set; }
        public string WeightVerbal { get; set; }
    }
}
