/*
 * Two techniques numbered implicitly: SMART is 0 and AHP is 1.
 */
namespace WDObjNet
{
    enum enLCTechnique {SMART, AHP}
}
