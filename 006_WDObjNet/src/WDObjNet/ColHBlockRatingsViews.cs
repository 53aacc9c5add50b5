/*
 * Decodes an integer view code into four rating views (numeric, verbal, graphic and pairwise) and
 * picks the primary one. The code is a product of primes, and a view is on when the code is
 * divisible by its factor. So 30 = 2 x 3 x 5 turns on graphic, numeric and verbal but not the
 * descriptive sentence, 0 turns every view on, and 1 turns none on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WDObjNet
{
    internal class ColHBlockRatingsViews
    {
        private enum RatingFactor
        {
            EnRatingFactorGraphic = 2,
            EnRatingFactorNumeric = 3,
            EnRatingFactorVerbal = 5,
            EnRatingFactorDescSentance = 7
        }

        public List<ClsHBlockRatingView> RatingsViews = new();

        public ColHBlockRatingsViews(RatingTypes ratingtype, int iRatingsViews, int iVerbalScaleIndex,
            int iNumericScaleIndex,
            int iPairwiseScaleIndex)
        {
            RatingsViews.Clear();
            ClsHBlockRatingView rvNumeric = new(ScalesType.eST_Numeric, iNumericScaleIndex);
            RatingsViews.Add(rvNumeric);
            ClsHBlockRatingView rvVerbal = new(ScalesType.eST_Verbal, iVerbalScaleIndex);
            RatingsViews.Add(rvVerbal);
            ClsHBlockRatingView rvGraphic = new(ScalesType.eST_Graphic, 0);
            RatingsViews.Add(rvGraphic);
            ClsHBlockRatingView rvPairwise = new(ScalesType.eST_Pairwise, iPairwiseScaleIndex);
            RatingsViews.Add(rvPairwise);

            if (iRatingsViews % Convert.ToInt32(RatingFactor.EnRatingFactorNumeric, CultureInfo.InvariantCulture) == 0)
                rvNumeric.IsOnView = true;
            if (iRatingsViews % Convert.ToInt32(RatingFactor.EnRatingFactorGraphic, CultureInfo.InvariantCulture) == 0)
                rvGraphic.IsOnView = true;
            if (iRatingsViews % Convert.ToInt32(RatingFactor.EnRatingFactorVerbal, CultureInfo.InvariantCulture) == 0)
                rvVerbal.IsOnView = true;

            IsDescriptiveSentenceOnView = iRatingsViews % Convert.ToInt32(RatingFactor.EnRatingFactorDescSentance, CultureInfo.InvariantCulture) == 0;

            // Direct rating prefers numeric, then graphic, and falls back to verbal even when
            // verbal is not on; every other rating type makes pairwise primary, and the pairwise
            // view is never marked on here.
            if (ratingtype == RatingTypes.eSRT_Direct_Rating)
            {
                if (rvNumeric.IsOnView)
                {
                    rvNumeric.IsPrimaryView = true;
                }
                else
                {
                    if (rvGraphic.IsOnView)
                        rvGraphic.IsPrimaryView = true;
                    else
                        rvVerbal.IsPrimaryView = true;
                }
            }
            else
            {
                rvPairwise.IsPrimaryView = true;
            }

            // Exactly one view is flagged primary above, so this loop always finds it.
            foreach (ClsHBlockRatingView rv in RatingsViews)
                if (rv.IsPrimaryView)
                {
                    PrimaryScaleType = rv.ScaleType;
                    break;
                }
        }

        public bool IsDescriptiveSentenceOnView { get; set; }
        public ScalesType PrimaryScaleType { get; set; }

        /// <summary>
        /// Returns the first view flagged primary whatever enRatingsType is, and null only if no
        /// view carries that flag.
        /// </summary>
        public ClsHBlockRatingView PrimaryRatingsView(RatingTypes enRatingsType)
        {
            foreach (ClsHBlockRatingView rv in RatingsViews)
                if (rv.IsPrimaryView == true)
                    return rv;

            return null;
        }
    }
}
