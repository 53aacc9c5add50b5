namespace EmdsForArcGisPro3.ResultsForm;

/// <summary>
///     Class used for score change analysis. Used to store the difference in our two scores for a given feature.
///     This is used to generate difference/frequency histograms.
/// </summary>
public class DifferenceItem
{
    /// <summary>
    ///     Object ID of feature
    /// </summary>
    public int ObjectId { get; set; }

    /// <summary>
    ///     The difference in our score for this feature
    /// </summary>
    public double Difference { get; set; }
}
