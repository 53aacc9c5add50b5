/*
 * Enum for a Yes or No answer, with Yes as zero.
 */
namespace EmdsForArcGisPro3.Models
{
    public enum UserResponse
    {
        Yes,
        No
    }
}
