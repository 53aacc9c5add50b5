/*
 * Three-state flag enum plus a delegate for passing string status updates.
 */
namespace EmdsForArcGisPro3.Engines
{
    public enum FlagSettings
    {
        True,
        False,
        Undefined
    }

    public delegate void RowCountUpdaterEventHandler(object sender, string status);
}
