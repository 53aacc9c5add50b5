/*
 * A named symbol class with string color, line style and width over a StartValue–EndValue range.
 */
namespace EmdsForArcGisPro3.Models;

public class SymbologyDefinition
{
    public string Name       { get; set; }
    public string Color      { get; set; }
    public string LineStyle  { get; set; }
    public string LineWidth  { get; set; }
    public double StartValue { get; set; }
    public double EndValue   { get; set; }
}
