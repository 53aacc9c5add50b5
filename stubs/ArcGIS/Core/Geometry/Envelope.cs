// Stands in for ArcGIS.Core.Geometry.Envelope (ArcGIS Pro SDK): the bounding box of the coordinates of one or more geometries' well-known text.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ArcGIS.Core.Geometry
{
    /// <summary>
    /// The envelope is kept as the WKT of a closed five-point rectangle. Of reads every number pair
    /// in the geometries' WKT, so (1 2, 3 4) gives xMin 1, yMin 2, xMax 3, yMax 4, and no pair
    /// gives null.
    /// </summary>
    public class Envelope : Geometry
    {
        public Envelope(double xMin, double yMin, double xMax, double yMax, SpatialReference spatialReference = null)
            : base(string.Format(CultureInfo.InvariantCulture, "POLYGON(({0} {1}, {2} {1}, {2} {3}, {0} {3}, {0} {1}))", xMin, yMin, xMax, yMax), spatialReference)
        {
        }

        internal static Envelope Of(IEnumerable<Geometry> geometries)
        {
            var xs = new List<double>();
            var ys = new List<double>();
            foreach (Geometry geometry in geometries)
                foreach (Match pair in Regex.Matches(geometry.Wkt, @"(-?[\d.eE+-]+)\s+(-?[\d.eE+-]+)"))
                {
                    xs.Add(double.Parse(pair.Groups[1].Value, CultureInfo.InvariantCulture));
                    ys.Add(double.Parse(pair.Groups[2].Value, CultureInfo.InvariantCulture));
                }
            return xs.Count == 0 ? null : new Envelope(xs.Min(), ys.Min(), xs.Max(), ys.Max());
        }
    }
}
