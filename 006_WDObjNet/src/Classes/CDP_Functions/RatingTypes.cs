/*
 * Rating techniques, numbered explicitly from 1 to 3.
 */
namespace WDObjNet
{
    enum RatingTypes { eSRT_Direct_Rating = 1, eSRT_Pairwise_Rating = 2, eSRT_Abbreviated_Rating = 3 }
}
