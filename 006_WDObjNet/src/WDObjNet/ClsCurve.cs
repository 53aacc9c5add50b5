/*
 * Represents a curve as a list of points sorted by x, and gives the slope and intercept of the
 * straight line through its first two points, which ColCurves uses to intersect lines.
 */
using System;
using System.Collections.Generic;

namespace WDObjNet
{
    class ClsCurve
    {
        // Default Constructor

        public ClsCurve()
        {
            CurveType = CurveTypes.Undefined;

            OrderedPoints = new List<PointD>();

            Fkid = gCONST.NOT_SET_YET;

            Tag = "";
        }

        public ClsCurve(int fkid, double x1, double y1, double x2, double y2)
        {
            CurveType = CurveTypes.Linear;

            OrderedPoints = new List<PointD>();

            // Points are stored in ascending x, so OrderedPoints[0] is the left end; equal x
            // values add no points and only log, which leaves a Linear curve with an empty list,
            // for which Slope and Intercept return PV_DEFAULT_DBL.
            if (x1 < x2)
            {
                OrderedPoints.Add(new PointD(x1, y1));
                OrderedPoints.Add(new PointD(x2, y2));
            }
            else
                if (x1 > x2)
            {
                OrderedPoints.Add(new PointD(x2, y2));
                OrderedPoints.Add(new PointD(x1, y1));
            }
            else
            {
                Console.WriteLine($"QZV Trying to add two points with same x value = {x1} when constructing a line.");
            }

            Fkid = fkid;

            Tag = "";
        }

        public CurveTypes CurveType { get; set; }

        public List<PointD> OrderedPoints { get; set; }

        public int Fkid { get; set; }
        public string Tag { get; set; }

        public double Slope(double x = 0)
        {
            // The x argument is ignored; the slope comes from the first two points, e.g. (1,2) and
            // (3,6) give (6-2)/(3-1) = 2.
            if (OrderedPoints.Count > 1)
            {
                double slope;

                    var pt1 = OrderedPoints[0];
                    double x1 = pt1.X;
                    double y1 = pt1.Y;

                    var pt2 = OrderedPoints[1];
                    double x2 = pt2.X;
                    double y2 = pt2.Y;

                    slope = (y2 - y1) / (x2 - x1);
                    return slope;
            }
            return gCONST.PV_DEFAULT_DBL;
        }

        public double Intercept()
        {
            double intercept;
            double slope = Slope();

            if (OrderedPoints.Count > 1)
            {
                var pt1 = OrderedPoints[0];
                double x1 = pt1.X;
                double y1 = pt1.Y;

                // Solves y1 = slope*x1 + b for b; with the points above, 2 - 2*1 = 0.
                intercept = y1 - (slope * x1);

                return intercept;
            }
            return gCONST.PV_DEFAULT_DBL;
        }
    }
}
