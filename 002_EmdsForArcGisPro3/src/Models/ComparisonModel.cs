
namespace EmdsForArcGisPro3.Models;

/// <summary>
/// Label is built on every read, so it follows later changes to either part.
/// </summary>
public class ComparisonModel
{
    public string LayerTableName { get; set; }
    public string FieldName { get; set; }
    // As the comparison list shows it, and names the item's column in the output tables.
    public string Label => LayerTableName + " - " + FieldName;
}
