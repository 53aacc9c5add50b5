
namespace EmdsForArcGisPro3.Models;

public class ComparisonModel
{
    public string LayerTableName { get; set; }
    public string FieldName { get; set; }
}
