/*
 * Pairs a selection kind with an id, both set by the constructor.
 */
namespace EmdsForArcGisPro3.Models;

public class LayerSelectionType
{
    public LayerSelectionType(string ts, string st)
    {
        TypeOfSelection = ts;
        Id = st;
    }
    public string TypeOfSelection { get; set; }
    public string Id   { get; set; }
}
