using JalveLia.RuntimeDatabase;

namespace JalveLia.Translation
{
    #region Text Tag Database

    /// <summary>
    /// Direction that text should flow.
    /// </summary>
    public enum FlowDirection
    {
        /// <summary>
        /// Left to right.
        /// </summary>
        LeftToRight,
        
        /// <summary>
        /// Right to left.
        /// </summary>
        RightToLeft
    }
    #endregion
}
