/*
 * Per-field flags, defaulting to ignored, not conditional and not persistent.
 */
namespace EmdsForArcGisPro3.Models;

public class NetweaverIgnore
{
    public string FieldName {get; set;}
    public bool   IsIgnore { get; set; } = true;
    public bool   IsConditional { get; set; } = false;
    public bool   IsPersistent { get; set; } = false;
}
