/*
 * One map feature: id, field name, display text, numeric value, WKT shape text, range name and
 * source layer.
 */
namespace EmdsForArcGisPro3.Models;

public class WktItemModel
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public double Values { get; set; }
    public string Wkt { get; set; }
    public string RangeName { get; set; }
    public string SourceLayerName { get; set; }
}
