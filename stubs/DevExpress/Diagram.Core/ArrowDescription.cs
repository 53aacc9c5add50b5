// Stand-in for DevExpress.Diagram.Core.ArrowDescription and ArrowDescriptions: the head drawn at a connector's end.
namespace DevExpress.Diagram.Core;

public class ArrowDescription
{
    internal ArrowDescription(double tipAngle)
    {
        TipAngle = tipAngle;
    }

    // A filled triangle with this angle (degrees) at its tip.
    internal double TipAngle { get; }
}

public static class ArrowDescriptions
{
    public static ArrowDescription Filled90 { get; } = new(90);
}
