/*
 * Describes one scale a block can be rated on: its type and index, whether it is shown, and
 * whether it is the primary view, the last two being false until ColHBlockRatingsViews sets them.
 */
namespace WDObjNet
{
    class ClsHBlockRatingView
    {
        public ClsHBlockRatingView(ScalesType enScaleType, int iScaleIndex)
        {
            ScaleIndex = iScaleIndex;
            ScaleType = enScaleType;
            IsOnView = false;
            IsPrimaryView = false;
        }

        public bool IsOnView { get; set; }
        public bool IsPrimaryView { get; set; }
        public int ScaleIndex { get; set; }
        public ScalesType ScaleType { get; set; }
    }
}
