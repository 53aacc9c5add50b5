// Stands in for the ArcGIS.Core.CIM types that the add-in builds renderers and symbols from (ArcGIS Pro SDK):
// plain data holders, as the CIM itself is a description that Pro draws.
namespace ArcGIS.Core.CIM
{
    /// <summary>
    /// Plain data holders with settable properties and no checks or logic: a class-breaks renderer
    /// holds breaks, each a symbol reference wrapping a line, point or polygon symbol built from
    /// colours and strokes, and a standard data connection names a workspace and a dataset.
    /// </summary>
    public enum ClassBreakType
    {
        GraduatedColor, GraduatedSymbol, UnclassedColor
    }

    public enum ClassificationMethod
    {
        Manual, NaturalBreaks, EqualInterval, Quantile, StandardDeviation, DefinedInterval, GeometricalInterval
    }

    public abstract class CIMObject
    {
    }

    public class CIMColor : CIMObject
    {
        public double[] Values { get; set; }
    }

    public class CIMRGBColor : CIMColor
    {
        public double R { get; set; }
        public double G { get; set; }
        public double B { get; set; }
        public double Alpha { get; set; }
    }

    public abstract class CIMSymbol : CIMObject
    {
    }

    public class CIMStroke : CIMObject
    {
        public CIMColor Color { get; set; }
        public double Width { get; set; }
        public string LineStyle { get; set; }
    }

    public class CIMLineSymbol : CIMSymbol
    {
        public CIMStroke Stroke { get; set; }
    }

    public class CIMPointSymbol : CIMSymbol
    {
        public CIMColor Color { get; set; }
        public double Size { get; set; }
        public string MarkerStyle { get; set; }
    }

    public class CIMPolygonSymbol : CIMSymbol
    {
        public CIMColor FillColor { get; set; }
        public string FillStyle { get; set; }
        public CIMStroke Outline { get; set; }
    }

    public class CIMSymbolReference : CIMObject
    {
        public CIMSymbol Symbol { get; set; }
    }

    public class CIMClassBreak : CIMObject
    {
        public CIMSymbolReference Symbol { get; set; }
        public double UpperBound { get; set; }
        public string Label { get; set; }
    }

    public abstract class CIMRenderer : CIMObject
    {
    }

    public class CIMClassBreaksRenderer : CIMRenderer
    {
        public ClassBreakType ClassBreakType { get; set; }
        public ClassificationMethod ClassificationMethod { get; set; }
        public string Field { get; set; }
        public double MinimumBreak { get; set; }
        public CIMClassBreak[] Breaks { get; set; }
    }

    public class CIMDataConnection : CIMObject
    {
    }

    public class CIMStandardDataConnection : CIMDataConnection
    {
        public string WorkspaceConnectionString { get; set; }
        public string Dataset { get; set; }
    }
}
