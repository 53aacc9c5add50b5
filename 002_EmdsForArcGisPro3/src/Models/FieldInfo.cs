/*
 * Describes one table field: name, alias, type name, length and nullability.
 */
namespace EmdsForArcGisPro3.Models;

public class FieldInfo
{
    public string Name       { get; set; }
    public string Alias      { get; set; }
    public string Type       { get; set; }
    public int    Length     { get; set; }
    public bool   IsNullable { get; set; }
}
