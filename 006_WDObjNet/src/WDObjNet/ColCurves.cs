/*
 * Keeps curves keyed by an integer id and intersects straight lines among them using each curve's
 * slope and intercept. Add tracks one type for the whole collection, and IntersectManyLines does
 * nothing unless that type is Linear. Failures are caught and recorded in the Error field, so
 * callers get an empty or partial result and must check Error.
 */
using System;
using System.Collections.Generic;

namespace WDObjNet
{
    class ColCurves
    {
        public CurveTypes AllCurvesType { get; set; }
        public Dictionary<int, ClsCurve> Curves { get; set; }
        public EMDSErrorInfo Error = new EMDSErrorInfo();

        #region Construction/Destruction
        public ColCurves()
        {
            this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            this.AllCurvesType = CurveTypes.Undefined;
            this.Curves = new Dictionary<int,ClsCurve>();
        }

        public void Add(int fkid, ClsCurve newcurve)
        {
            // Error is reset on each call, so it describes only the latest Add. A duplicate fkid
            // throws inside Dictionary.Add before the type is updated, so AllCurvesType is
            // unchanged and only the error is recorded.
            this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercNoError);
            try
            {
                this.Curves.Add(fkid, newcurve);
                //change type if new - we cannot have a mix of lines and other curves
                if (this.AllCurvesType == CurveTypes.Undefined)
                {
                    this.AllCurvesType = newcurve.CurveType;
                }
                else
                {
                    // A curve whose type differs from the collection's sets AllCurvesType back to
                    // Undefined, which stops IntersectManyLines from computing anything.
                    if (this.AllCurvesType != newcurve.CurveType)
                        this.AllCurvesType = CurveTypes.Undefined;
                }
            }
            catch(Exception e)
            {
                this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCurveConstructS2, "colCurves.Add", e.Message);
            }
        }

        public  List<PointD> Intersect2Curves(int id1, int id2)
        {
            // Returns at most one point; a missing id, a non-linear curve or equal slopes all give
            // an empty list. Error is written only on failure and is not cleared here.
            List<PointD> holdPointList = new List<PointD>();
            try
            {
               
                ClsCurve c1 = this.Curves[id1];
                ClsCurve c2 = this.Curves[id2];
                if(c1.CurveType==CurveTypes.Linear && c2.CurveType==CurveTypes.Linear)
                {
                    double slope1 = c1.Slope(0);
                    double intercept1 = c1.Intercept();
                    double slope2 = c2.Slope(0);
                    double intercept2 = c2.Intercept();

                    if (slope1 != slope2)
                    {
                        // Equates y = m1x + b1 and y = m2x + b2: for y = 2x and y = -x + 3, x = (3
                        // - 0)/(2 + 1) = 1 and y = (2*3 - (-1)*0)/3 = 2.
                        double xIntersect = (intercept2 - intercept1) / (slope1 - slope2);
                        double yIntersect = (slope1 * intercept2 - slope2 * intercept1) / (slope1 - slope2);

                        holdPointList.Add(new PointD(xIntersect, yIntersect));
                    }
                }
                else
                    Console.Write("Can only handle intercepts of two straight lines.  For now.");
            }
            catch (Exception e)
            {
                this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCurveConstructS2, "colCurves.Intersect2Curves", e.Message);
               
            }
            return holdPointList;
        }

        //only intersecting OTHER curves with id is calculated
        public Dictionary<int,PointD> IntersectManyLines(int focusid)
        {
            Dictionary<int, PointD> pointList = new Dictionary<int, PointD>();
            // Returns an empty dictionary at once unless AllCurvesType is Linear.
            if (this.AllCurvesType != CurveTypes.Linear) return pointList; else
            {
               
                try
                {

                    // A missing focusid throws KeyNotFoundException, which is caught below and
                    // leaves the dictionary empty. The loop also visits focusid itself; that curve
                    // has the same slope and intercept as itself and so gets the same-line marker.
                    ClsCurve c1 = this.Curves[focusid];
                    foreach (KeyValuePair<int, ClsCurve> kvp in this.Curves)
                    {   
                        int potOtherId = kvp.Key;
                        ClsCurve c2 = kvp.Value;

                        if (c1.CurveType == CurveTypes.Linear && c2.CurveType == CurveTypes.Linear)
                        {
                            double slope1 = c1.Slope(0);
                            double intercept1 = c1.Intercept();
                            double slope2 = c2.Slope(0);
                            double intercept2 = c2.Intercept();

                            if (slope1 != slope2)
                            {
                                double xIntersect = (intercept2 - intercept1) / (slope1 - slope2);
                                double yIntersect = (slope1 * intercept2 - slope2 * intercept1) / (slope1 - slope2);

                                // Results are keyed by the other curve's id, and each dictionary
                                // key is visited once, so these Adds cannot collide.
                                pointList.Add(potOtherId, new PointD(xIntersect, yIntersect));
                            }
                            else
                            {
                                if (pointList != null)
                                    //we signal no result because they are parallel, we signal with coordinates out of range.  No infinity in cdp.
                                    if(intercept1==intercept2)
                                        pointList.Add(potOtherId, new PointD(false,false,true)); // no intersect because they are the same line!
                                    else
                                        pointList.Add(potOtherId, new PointD(false, true, false));  //catch - parallel lines will never intersect
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception part way through the loop still returns the points found before
                    // it.
                    this.Error = CdpErrors.GetEmdsErrorInfo(EnCdpErrCodes.CercCurveConstructS2, "colCurves.IntersectManyLines", e.Message);

                }
                return pointList;
            }
        }
        #endregion
    }

}
