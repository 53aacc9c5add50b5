namespace EmdsForArcGisPro3.Models;

/// <summary>
/// A layer of the current map offered to a new project: its name on the map, its data source and whether it is a raster.
/// </summary>
public class LayerInfo
{
    public string FriendlyName { get; set; }

    /// <summary>
    /// Name of the layer's data set, kept apart from FriendlyName, which is the name shown on the
    /// map.
    /// </summary>
    public string DataSetName { get; set; }

    public string DataSetPath { get; set; }

    public bool IsRasterLayer { get; set; }
}
