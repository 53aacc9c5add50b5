namespace EmdsForArcGisPro3.Models;

public class LayerInfo
{
    public string FriendlyName { get; set; }
    public string DataSetName { get; set; }
    public string DataSetPath { get; set; }
    public bool IsRasterLayer { get; set; }
}
