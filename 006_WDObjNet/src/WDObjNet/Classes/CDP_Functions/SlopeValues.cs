/*
 * Slope direction as the sign values -1 and 1.
 */
namespace WDObjNet
{
    public enum SlopeValues { eSV_Negative = -1, eSV_Postive = 1 }
}
