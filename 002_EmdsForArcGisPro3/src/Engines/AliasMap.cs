/*
 * Plain data holder pairing a database alias name with a node name.
 */
namespace EmdsForArcGisPro3.Engines
{
    public class AliasMap
    {
        public string DbAliasName { get; set; }
        public string NodeName { get; set; }
    }
}
