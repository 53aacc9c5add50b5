/*
 * Shared sentinel and default values for ids, weights and priority vectors. They are mutable
 * static fields, not constants.
 */
namespace WDObjNet
{
    public static class gCONST
    {
        /// <summary>
        /// NOT_FOUND_INT and NOT_SET_YET have the same value, so a stored value cannot show which
        /// one was meant.
        /// </summary>
        public static int NOT_FOUND_INT = -99;
        public static double DEFAULT_DBL = -1010101;
        public static int NOT_SET_YET = -99;
        public static int NOT_APPLICABLE = -299;
        public static System.DateTime DEFAULT_DateTime = new System.DateTime(1960, 1, 1);

        public static double WEIGHT_DBL_UNRATED = -1010101;
        public static string WEIGHT_VERBAL_UNRATED = "UnRated";
        public static double PV_DEFAULT_DBL = -1;

        /// <summary>
        /// No initializer, so it starts at 0.0.
        /// </summary>
        public static double PV_MIN;
        public static double PV_MAX = 1.0;
        public static double PV_AVG = 0.5;
    }
}
