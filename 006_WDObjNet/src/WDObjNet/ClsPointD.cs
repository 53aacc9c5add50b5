/*
 * A mutable 2D point with double coordinates and three flags for special points: empty, at
 * infinity, or everywhere. The default constructor yields an empty point at the origin.
 */
namespace WDObjNet
{
    class PointD
    {
        public PointD()
        {
            X = 0;
            Y = 0;

            IsEmpty = true;
            IsAtInfinity = false;
            IsEverywhere = false;
        }

        public PointD(double x, double y)
        {
            X = x;
            Y = y;

            IsEmpty = false;
            IsAtInfinity = false;
            IsEverywhere = false;
        }

        /// <summary>
        /// Coordinates are zero here, so callers should read the flags before trusting X and Y.
        /// </summary>
        public PointD(bool isempty, bool isatinfinity, bool iseverywhere)
        {
            X = 0;
            Y = 0;

            IsEmpty = isempty;
            IsAtInfinity = isatinfinity;
            IsEverywhere = iseverywhere;
        }
        
        public double X { get; set; }
        public double Y { get; set; }
        public bool IsEmpty { get;  set; }
        public bool IsAtInfinity { get; set; }
        public bool IsEverywhere { get; set; }
    }
}
