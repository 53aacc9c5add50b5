// Stands in for ArcGIS.Core.Geometry: Geometry, GeometryType, SpatialReference(s), GeometryEngine and WktExportFlags
// (ArcGIS Pro SDK). A geometry holds its well-known text; projecting is only the identity (same or unknown
// spatial reference): real projection needs ArcGIS Pro.
using System;

namespace ArcGIS.Core.Geometry
{
    public enum GeometryType
    {
        Unknown, Point, Multipoint, Polyline, Polygon, Envelope, Multipatch, GeometryBag
    }

    public enum WktExportFlags
    {
        wktExportDefaults = 0, wktExportPoint = 8, wktExportMultiPoint = 16, wktExportLineString = 32, wktExportMultiLineString = 64,
        wktExportPolygon = 128, wktExportMultiPolygon = 256
    }

    public class SpatialReference
    {
        public SpatialReference(int wkid)
        {
            Wkid = wkid;
        }

        public int Wkid { get; }
    }

    public static class SpatialReferences
    {
        public static SpatialReference WGS84 { get; } = new SpatialReference(4326);
    }

    public class Geometry
    {
        public Geometry(string wkt, SpatialReference spatialReference = null)
        {
            Wkt = wkt;
            SpatialReference = spatialReference;
        }

        internal string Wkt { get; }

        public SpatialReference SpatialReference { get; }

        public GeometryType GeometryType
        {
            get
            {
                string kind = Wkt.TrimStart().ToUpperInvariant();
                if (kind.StartsWith("MULTIPOINT")) return GeometryType.Multipoint;
                if (kind.StartsWith("POINT")) return GeometryType.Point;
                if (kind.StartsWith("LINESTRING") || kind.StartsWith("MULTILINESTRING")) return GeometryType.Polyline;
                if (kind.StartsWith("POLYGON") || kind.StartsWith("MULTIPOLYGON")) return GeometryType.Polygon;
                return GeometryType.Unknown;
            }
        }
    }

    public class GeometryEngine
    {
        public static GeometryEngine Instance { get; } = new GeometryEngine();

        public Geometry Project(Geometry geometry, SpatialReference outputSpatialReference)
        {
            if (geometry.SpatialReference != null && geometry.SpatialReference.Wkid != outputSpatialReference.Wkid)
                throw new NotSupportedException("Projecting between spatial references needs ArcGIS Pro.");
            return new Geometry(geometry.Wkt, outputSpatialReference);
        }

        /// <summary>
        /// The flags are ignored and the stored text comes back unchanged, unlike Pro, which shapes
        /// the exported WKT by them.
        /// </summary>
        public string ExportToWKT(WktExportFlags exportFlags, Geometry geometry) => geometry.Wkt;
    }
}
