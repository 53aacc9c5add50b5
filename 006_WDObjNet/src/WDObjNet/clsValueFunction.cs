/*
 * Maps a raw rating to a priority value (PV) between the ends of a scale, and maps a numeric PV
 * back to a raw value. Each mapping takes its direction from the scale's slope unless the XML
 * marked the value function as defined; in that case the function's own slope overrides the
 * scale's. Every calculation resets error first and reports failure through error plus DEFAULT_DBL
 * rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace WDObjNet
{

    internal class clsValueFunction
    {
        public EMDSErrorInfo error = new EMDSErrorInfo();
        public string xmltag_VF_CurveP = "CurveParameters";
        public string xmltag_VF_IsDefined = "IsDefinedB";
        public string xmltag_VF_IsPostiveSlope = "IsPositiveSlopeB";
        public string xmltag_VF_Tag = "ValueFunction";

        public clsValueFunction()
        {
            error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
        }

        public clsValueFunction(XmlNode xmlValueFunction)
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            // Any nonzero IsDefinedB counts as defined.
            this.IsVFDefined = XMLFunctions.xmlGet_IntbyToken(xmlValueFunction, this.xmltag_VF_IsDefined) == 0 ? false : true;
            // A stored value of -1 becomes the SlopeValues member with numeric value 1, and any
            // other value becomes the member with value -1.
            this.VFSlope = (SlopeValues)(XMLFunctions.xmlGet_IntbyToken(xmlValueFunction, this.xmltag_VF_IsPostiveSlope) == -1 ? 1 : -1);

        }

        public bool IsVFDefined { get; set; }

        public SlopeValues VFSlope { get; set; }

        public double Priority(clsScale scale, double dblValue, string strValue)
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                double dblPV = dblValue;

                // For numeric and graphic scales, the value is clamped to Min..Max and scaled
                // linearly. For example, Min 0, Max 10 and value 4 give 0.4, while 15 is clamped
                // to 10 and gives 1.
                if (scale.ScaleType == ScalesType.eST_Numeric || scale.ScaleType == ScalesType.eST_Graphic)
                {
                    double min = scale.Min;
                    double max = scale.Max;
                    if (dblPV > max) dblPV = max;
                    if (dblPV < min) dblPV = min;
                    SlopeValues this_slope = scale.Slope;
                    if (this.IsVFDefined) this_slope = this.VFSlope;
                    // A negative slope swaps the ends, so the same value 4 gives (4 - 10) / (0 -
                    // 10) = 0.6.
                    if (this_slope == SlopeValues.eSV_Negative)
                    {
                        min = max;
                        max = scale.Min;
                    }
                    return (dblPV - min) / (max - min);
                }
                else if (scale.ScaleType == ScalesType.eST_Verbal)
                {
                    // For verbal scales, the rating is matched by item text and its Order is
                    // placed on a 0 to Count-1 range, so order 1 of 5 items gives 0.25. An
                    // unmatched item returns PV_AVG without setting an error.
                    List<clsScaleOrdinal> Ordinals = scale.ScaleItems;

                    double min = 0;
                    double max = scale.ScaleItems.Count - 1;
                    clsScaleOrdinal orderind = Ordinals.Find(x => x.Item == strValue);
                    if (orderind == null)
                        return gCONST.PV_AVG;
                    dblPV = Convert.ToDouble(orderind.Order, CultureInfo.InvariantCulture);
                    SlopeValues this_slope = SlopeValues.eSV_Postive;
                    if (this.IsVFDefined) this_slope = this.VFSlope;

                    // When the scale's slope equals the chosen slope (positive unless the value
                    // function is defined), the range runs from Count-1 down to scale.Min instead.
                    if (scale.Slope == this_slope)
                    {
                        min = max;
                        max = scale.Min;
                    }
                    return (dblPV - min) / (max - min);
                }
                // Any other scale type ends here and is reported as not implemented.
                this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotYetImplementedS1, "ValueFunctions for pairwise");
                return gCONST.DEFAULT_DBL;
            }
            catch (Exception ex)
            {
                this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcValuefunctionEx, ex);
                return gCONST.DEFAULT_DBL;
            }
        }

        /// <summary>
        /// Inverts the numeric branch of Priority. A PV below PV_MIN returns PV_DEFAULT_DBL with an
        /// error; otherwise the result is x*(max - min) + min, so 0.4 on 0..10 gives 4, or 6 with a
        /// negative slope. PVs above 1 are not rejected and extrapolate past Max.
        /// </summary>
        public double InversePriorityNumeric(clsScale numericscale, double dblPV)
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            bool IsLinear = true;
            try
            {
                double x = dblPV;
                if (IsLinear)
                {
                    double dblmin = numericscale.Min;
                    double dblmax = numericscale.Max;
                    if (x < gCONST.PV_MIN)
                    {
                        error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcInvpvFailedS2, "InversePriorityNumeric", " PV out of range [0, +) ");
                        return (gCONST.PV_DEFAULT_DBL);
                    }
                    SlopeValues this_slope = numericscale.Slope;
                    if (this.IsVFDefined) this_slope = this.VFSlope;
                    if (this_slope == SlopeValues.eSV_Negative)
                    {
                        dblmin = dblmax;
                        dblmax = numericscale.Min;
                    }
                    return (x * (dblmax - dblmin) + dblmin);

                }

                this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNotYetImplementedS1, " Non-linear ValueFunctions ");
                return gCONST.DEFAULT_DBL;
            }
            catch (Exception ex)
            {
                this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcInversevaluefunctionEx, ex);
                return gCONST.DEFAULT_DBL;
            }
        }

        /// <summary>
        /// Returns the midpoint of Min and Max, so 2 and 8 give 5. Slope and value function play no
        /// part.
        /// </summary>
        public double GetNumericScale_midpoint(clsScale numericscale)
        {
            this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                double dblmin = numericscale.Min;
                double dblmax = numericscale.Max;
                return ((dblmax + dblmin) / 2.0);
            }
            catch (Exception ex)
            {
                this.error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCalcValuefunctionEx, ex);
                return gCONST.DEFAULT_DBL;
            }
        }
    }
}
