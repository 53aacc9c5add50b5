/*
 * Map legend data: each EmdsMapRange ties a label and layer to a MinValue–MaxValue band and an
 * EmdsMapShapeFill of fill, stroke and stroke thickness.
 */
using System.Windows.Media;

namespace EmdsForArcGisPro3.Models;

public class EmdsMapInterface
{

}

public class EmdsMapRange
{
    public string         Label       { get; set; }
    public string         LayerName   { get; set; }
    public double         MinValue    { get; set; }
    public double         MaxValue    { get; set; }
    public EmdsMapShapeFill ShapeFill   { get; set; }
}

public class EmdsMapShapeFill
{
    public SolidColorBrush Fill            { get; set; }
    public SolidColorBrush Stroke          { get; set; }
    public double          StrokeThickness { get; set; }
}
