/*
 * Curve shapes, with Undefined = 0 as the default value.
 */
namespace WDObjNet
{
    enum CurveTypes { Undefined = 0, Linear = 1, Exponential = 2, Cutom = 3 }
 }
