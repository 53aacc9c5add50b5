/*
 * Enum offering a choice between a ranged and a continuous color scale.
 */
namespace EmdsForArcGisPro3.Controls
{
    public enum EmdsColorScaleMode
    {
        Ranges,
        Continuous
    }
}
