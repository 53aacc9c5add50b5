/*
 * A named result and whether it is a database link.
 */
namespace EmdsForArcGisPro3.Models;
public class NetweaverResult
{
    public string Name { get; set; }
    public bool   IsDbLink { get; set; }
}
