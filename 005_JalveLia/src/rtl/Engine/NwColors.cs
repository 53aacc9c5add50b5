using System.Drawing;

using JalveLia.Colors;

namespace NetWeaver2.Engine
{
    /// <summary>
    /// Colours of NetWeaver truth values.
    /// </summary>
    public static class NwColors
    {
        /// <summary>
        /// Colour of a truth value on the ramp false (-1), undetermined (0), true (+1); an invalid value is undetermined.
        /// </summary>
        public static Color TruenessToColor(double trueness, Color colorFalse, Color colorUndetermined, Color colorTrue)
        {
            if (double.IsNaN(trueness) || trueness == double.MaxValue)
                return colorUndetermined;
            if (trueness <= 0)
                return TLannenoColors.GetColorOnRamp(trueness, colorFalse, colorUndetermined, -1, 0);
            return TLannenoColors.GetColorOnRamp(trueness, colorUndetermined, colorTrue, 0, 1);
        }
    }
}
