/*
 * Two techniques numbered implicitly: Weights is 0 and Tradeoffs is 1.
 */
namespace WDObjNet
{
    enum enPreferenceTechnique {Weights, Tradeoffs}
}
