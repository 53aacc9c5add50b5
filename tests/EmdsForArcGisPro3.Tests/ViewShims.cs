// The few members of the WPF view (EmdsMainView) and of WPF media that 002's processors touch, for compiling them into the
// tests without WPF: the view's log and static state, and the brush that the NetWeaver topic tree items carry.
using Serilog;

namespace EmdsForArcGisPro3
{
    public static class EmdsMainView
    {
        /// <summary>
        /// No sinks are configured, so log events are dropped.
        /// </summary>
        public static ILogger Log { get; } = new LoggerConfiguration().CreateLogger();
        /// <summary>
        /// Static, so shared by every test in the process.
        /// </summary>
        public static string MasterGeodatabaseFileName { get; set; } = string.Empty;
        public static bool IsAssessmentRaster { get; set; }
        public static Guid ProjectOid { get; set; }
    }
}

namespace System.Windows { internal static class ShimMarker { } }
namespace System.Windows.Documents { internal static class ShimMarker { } }
namespace System.Windows.Media
{
    /// <summary>
    /// Only Color, Colors and SolidColorBrush are given here. The marker classes above only make
    /// the System.Windows namespaces exist for using directives.
    /// </summary>
    public struct Color { public byte A, R, G, B; }
    /// <summary>
    /// Black is opaque, with R, G and B left at 0.
    /// </summary>
    public static class Colors { public static Color White => new Color { A = 255, R = 255, G = 255, B = 255 }; public static Color Black => new Color { A = 255 }; }
    public class SolidColorBrush { public SolidColorBrush(Color c) { Color = c; } public Color Color { get; } }
}
