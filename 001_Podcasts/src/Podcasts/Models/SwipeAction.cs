/*
 * Two swipe outcomes: append to the play queue, or insert after the current item.
 */
namespace Podcasts.Models
{
    public enum SwipeAction
    {
        AddToPlayqueue,
        AfterCurrent,
    }
}
