using System.Threading;
using System.Threading.Tasks;
using Podcasts.Helpers;
using Podcasts.i18n;

namespace Podcasts.Services
{
    /// <summary>
    /// What every platform's message service shares: dialogs on the current page (alert, action sheet, confirmation)
    /// and the e-mail to the developer. Toasts, notifications, the notification permission and the store page are the
    /// platform's (DroidMessageService).
    /// </summary>
    public abstract class MessageServiceBase : IMessageService
    {
        /// <summary>
        /// Where "Contact me" writes to
        /// </summary>
        public const string DeveloperEmailAddress = "contact@podcast-app.example";

        #region Platform

        public abstract Task DisplayToastAsync(string content, string title = "",
            bool longDisplay = false,
            bool center = false,
            CancellationToken cancellationToken = default);

        public abstract void RateAppAsync();

        public abstract Task DisplayNewEpisodeFoundAsync(string title, string content, string episodeIdToPlay);

        public abstract Task DisplayDebugNotificationAsync(string content, string title = "Debug");

        public abstract Task DisplayNotificationStreamingNotAllowedAsync(string content, string title);

        public abstract Task HideNotificationStreamingNotAllowedAsync();

        public abstract void AskForNotificationPermissionOnce(bool force = false);

        #endregion

        #region Dialogs on the current page

        public Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            // Without a page on screen the answer is null, the same as a dismissed sheet.
            return OnCurrentPageAsync<string>(page => page.DisplayActionSheet(title, cancel, destruction, buttons), null);
        }

        /// <summary>
        /// An alert with two buttons (true = accept), or with the cancel button only when accept is null (then false)
        /// </summary>
        public Task<bool> DisplayMessage(string title, string message, string accept, string cancel)
        {
            // An empty accept counts as none, so the alert has only the cancel button.
            if (string.IsNullOrEmpty(accept))
            {
                return OnCurrentPageAsync(async page =>
                {
                    await page.DisplayAlert(title, message, cancel);
                    // A one-button alert offers no choice, so it always answers false.
                    return false;
                }, false);
            }

            return OnCurrentPageAsync(page => page.DisplayAlert(title, message, accept, cancel), false);
        }

        public Task<bool> AskConfirmationAsync(string title, string content)
        {
            return DisplayMessage(title, content, Translations.Global_Yes, Translations.Global_No);
        }

        /// <summary>
        /// The page the user sees: the top modal page of the first window, else its page
        /// </summary>
        protected static Page GetCurrentPage()
        {
            var windows = Application.Current?.Windows;
            var page = windows is { Count: > 0 } ? windows[0].Page : null;
            if (page == null)
            {
                return null;
            }

            var modalStack = page.Navigation?.ModalStack;
            // The last item of ModalStack is the modal in front. A dialog on the page under it
            // would not be the one the user sees.
            return modalStack is { Count: > 0 } ? modalStack[modalStack.Count - 1] : page;
        }

        /// <summary>
        /// Runs the dialog on the main thread and gives its answer; without a page, gives the default answer
        /// </summary>
        protected static Task<T> OnCurrentPageAsync<T>(Func<Page, Task<T>> dialog, T noPageAnswer)
        {
            // RunContinuationsAsynchronously keeps the caller's code after the await from running
            // inline inside TrySetResult on the main thread.
            var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Dialogs have to be shown from the UI thread, so callers on any thread can use these
            // methods.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    var page = GetCurrentPage();
                    answer.TrySetResult(page == null ? noPageAnswer : await dialog(page));
                }
                catch (Exception ex)
                {
                    // An exception from the dialog reaches the caller through the task instead of
                    // being lost in the async lambda.
                    answer.TrySetException(ex);
                }
            });
            return answer.Task;
        }

        #endregion

        #region Contact

        /// <summary>
        /// Opens the mail app on a message to the developer whose subject names the app and its version
        /// </summary>
        public async Task ContactMeAsync()
        {
            try
            {
                ServiceLocatorPodcast.AnalyticsService?.TrackAction("messageService", "contactMe");
                var subject = string.Format(Translations.Global_ContactMe_SubjectFormat, AppInfo.Version);
                var mailto = new Uri($"mailto:{DeveloperEmailAddress}?subject={Uri.EscapeDataString(subject)}");
                // When no app opens mailto, the same link is handed to the browser.
                if (!await Launcher.TryOpenAsync(mailto))
                {
                    await Browser.OpenAsync(mailto.AbsoluteUri);
                }
            }
            catch (Exception ex)
            {
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(MessageServiceBase), nameof(ContactMeAsync));
                // If everything fails, the address is shown in a long toast so the user can write
                // to it by hand.
                await DisplayToastAsync(DeveloperEmailAddress, Translations.Global_ContactMe, true);
            }
        }

        #endregion
    }
}
