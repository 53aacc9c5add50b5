/*
 * Turns DataTable rows into WktItemModel items for mapping and offers WKT polygon simplification.
 * InitModel walks the rows once, skips those with an empty data column, and copies key, numeric
 * value, optional display text and, when ProcessShape is set, the shape column's WKT text into
 * each new item. SimplifyPolygon stands apart: it parses WKT and simplifies only polygons or
 * multipolygons.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using NetTopologySuite.Geometries;
using Geometry = NetTopologySuite.Geometries.Geometry;

namespace EmdsForArcGisPro3.Models;
public class WktDataStorage
{
    public ObservableCollection<WktItemModel> InitModel(DataTable dt, string shapeFieldName, string nameFieldName, string dataFieldName, string primaryKey, string sourceLayerName, bool ProcessShape = true, string RangeName = "EmdsNetWeaverModel", string displayName = "")
    {
        ObservableCollection<WktItemModel> returnCollection = new ObservableCollection<WktItemModel>();
        foreach (DataRow row in dt.Rows)
        {
            var item = new WktItemModel
            {
                Id  = System.Convert.ToString( row[primaryKey]),
            };

            if (string.IsNullOrEmpty(row[dataFieldName].ToString()))
                continue;

            item.RangeName = RangeName;
            item.Values = System.Convert.ToDouble(row[dataFieldName]);
            // Every item gets the passed field name itself, not a value from the row.
            item.Name = nameFieldName;
            if (!string.IsNullOrEmpty(displayName))
                item.DisplayName = row[displayName].ToString();
            item.SourceLayerName = sourceLayerName;
            if (ProcessShape)
            {
                SpatialHelper spatialHelper = new SpatialHelper();
                string wkt = row[shapeFieldName].ToString();
                item.Wkt = wkt;
            }

            returnCollection.Add(item);
        }

        return returnCollection;
    }
}

public class SpatialHelper
{
    public string SimplifyPolygon(string wkt, double tolerance)
    {
        var reader = new NetTopologySuite.IO.WKTReader();
        Geometry geometry = reader.Read(wkt);

        if (geometry is Polygon || geometry is MultiPolygon)
        {
            // Tolerance is a distance in the geometry's coordinate units; this simplifier keeps
            // rings from crossing and holes inside their shells.
            Geometry simplifiedGeometry = NetTopologySuite.Simplify.TopologyPreservingSimplifier.Simplify(geometry, tolerance);

            var writer = new NetTopologySuite.IO.WKTWriter();
            return writer.Write(simplifiedGeometry);
        }
        else
        {
            throw new ArgumentException("The provided WKT is not a valid polygon or multi-polygon.");
        }
    }
}
