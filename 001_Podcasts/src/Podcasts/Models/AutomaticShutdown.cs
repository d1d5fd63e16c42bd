/*
 * Lists the sleep-timer choices: none, end of play queue, fixed minute delays, or after one or two
 * episodes.
 */
namespace Podcasts.Models
{
    public enum AutomaticShutdown
    {
        None,
        AtPlayqueueEnd,
        In5minutes,
        In10minutes,
        In15minutes,
        In20minutes,
        In25minutes,
        In30minutes,
        In45minutes,
        In60minutes,
        AfterCurrent,
        AfterNextOne,
        /// <summary>
        /// These come after AfterNextOne, so their implicit values are 11 and 12, out of time
        /// order.
        /// </summary>
        In35minutes,
        In40minutes,
    }
}
