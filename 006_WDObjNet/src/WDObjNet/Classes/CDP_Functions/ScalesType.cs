/*
 * Scale kinds, numbered 0 to 3.
 */
namespace WDObjNet
{
    enum ScalesType
    {
        eST_Graphic = 0,
        eST_Numeric = 1,
        /// <summary>
        /// No explicit value, so it takes 2, one after eST_Numeric.
        /// </summary>
        eST_Verbal,
        eST_Pairwise = 3
    }
}
