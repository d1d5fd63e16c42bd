/*
 * Modal page that asks for a feed address and returns it through a TaskCompletionSource supplied
 * by the caller. On appearing, it focuses the entry and pre-fills it from the clipboard when that
 * text starts with "http". Tapping OK trims the text, percent-encodes any user info before an '@'
 * and checks that the result is an absolute URI. If so, it completes the task with that address.
 * An invalid address shows a toast and keeps the page open. The close icon pops the page without
 * completing the task.
 */
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Services;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Podcasts.Pages.AskRssUrl
{
    public partial class AskRssUrlPage : ContentPage
    {
        private readonly TaskCompletionSource<string> _taskCompletionSource;

        public AskRssUrlPage(TaskCompletionSource<string> taskCompletionSource)
        {
            InitializeComponent();
            _taskCompletionSource = taskCompletionSource;

            // Clears and then restores the text on focus, which raises TextChanged twice and
            // re-runs Handle_UrlInputTextChanged once that handler is attached.
            UrlInput.Focused += (sender, args) =>
            {
                var text = UrlInput.Text;
                UrlInput.Text = string.Empty;
                UrlInput.Text = text;
            };
        }

        private void Handle_CloseIconTapped(object sender, EventArgs e)
        {
            ExitPage();
        }

        private void ExitPage()
        {
            Navigation.PopModalAsync();
        }

        private void Handle_OkTapped(object sender, EventArgs e)
        {
            try
            {
                var urlToCheck = UrlInput.Text?.Trim();
                // Blank input leaves the page open and the task pending.
                if (string.IsNullOrWhiteSpace(urlToCheck))
                    return;

                var urlParts = urlToCheck.Replace("http://", string.Empty).Replace("https://", string.Empty).Split('@');
                if (urlParts.Any() && urlParts.Length > 1)
                {
                    var userInfo = string.Join(string.Empty, urlParts.Take(urlParts.Length - 1));
                    if (!string.IsNullOrEmpty(userInfo))
                    {
                        var encoded = string.Join(":", userInfo.Split(':', 2).Select(Uri.EscapeDataString)); // user and password each, the colon kept between them
                        // Replaces the raw user info inside the original string, scheme included.
                        // For example, "bob:p w" becomes "bob:p%20w".
                        urlToCheck = urlToCheck.Replace(userInfo, encoded);
                    }
                }

                // On failure the page stays open so the text can be corrected. The toast task is
                // not awaited.
                if (!Uri.TryCreate(urlToCheck, UriKind.Absolute, out _))
                {
                    ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.AskRssUrl_InvalidUrl);
                    return;
                }

                // TrySetResult does not throw if the caller's task is already completed.
                _taskCompletionSource.TrySetResult(urlToCheck);
            }
            catch (Exception ex)
            {
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(AskRssUrlPage), nameof(Handle_OkTapped));
            }

            // Reached after a valid address and after a caught exception. In the exception case
            // the page closes without completing the task.
            ExitPage();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            ServiceLocatorPodcast.AnalyticsService.TrackPageView(nameof(AskRssUrlPage));

            UrlInput.Focus();
            // Detaching first stops repeated appearances from stacking duplicate handlers.
            UrlInput.TextChanged -= Handle_UrlInputTextChanged;
            UrlInput.TextChanged += Handle_UrlInputTextChanged;

            // Not awaited. Clipboard text that arrives late replaces whatever is already in the
            // entry.
            ManageClipboardAsync();
        }

        private async Task ManageClipboardAsync()
        {
            try
            {
                var url = await Clipboard.GetTextAsync();
                if (url != null && url.StartsWith("http", StringComparison.InvariantCultureIgnoreCase))
                    UrlInput.Text = url;
            }
            catch (Exception ex)
            {
                ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(AskRssUrlPage), nameof(ManageClipboardAsync));
            }
        }

        private void Handle_UrlInputTextChanged(object sender, TextChangedEventArgs args)
        {
            var text = UrlInput.Text;
            if (text.IndexOf("http://http://", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.IndexOf("http://https://", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                #region ERROR HANDLING !

                //http://https://
                text = text.Remove(0, "http://".Length);
                UrlInput.Text = text;

                #endregion
            }
        }
    }
}
