/*
 * User-facing messaging: action sheets, toasts, confirmation dialogs, and notifications for new
 * episodes, debug output and the streaming-not-allowed case, plus contact, rating and
 * notification-permission prompts.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Podcasts.Services
{
    public interface IMessageService
    {
        /// <summary>
        /// The button labels are a params array, and the call returns a string for the option
        /// picked.
        /// </summary>
        Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons);

        /// <summary>
        /// By default the toast title is empty, the display is short and not centered, and the
        /// cancellation token is none.
        /// </summary>
        Task DisplayToastAsync(string content, string title = "",
            bool longDisplay = false,
            bool center = false,
            CancellationToken cancellationToken = default);

        Task ContactMeAsync();

        void RateAppAsync();

        Task DisplayNewEpisodeFoundAsync(string title, string content, string episodeIdToPlay);

        Task<bool> DisplayMessage(string title, string message, string accept, string cancel);

        Task DisplayDebugNotificationAsync(string content, string title="Debug");

        Task<bool> AskConfirmationAsync(string title, string content);

        /// <summary>
        /// Shown and hidden by a matching pair of calls.
        /// </summary>
        Task DisplayNotificationStreamingNotAllowedAsync(string content, string title);
        Task HideNotificationStreamingNotAllowedAsync();

        void AskForNotificationPermissionOnce(bool force);
    }
}
