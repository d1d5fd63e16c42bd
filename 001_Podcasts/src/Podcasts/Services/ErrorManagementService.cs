/*
 * Routes a caught exception to two places: the analytics service, with the class and method names
 * attached as properties, and an error toast for the user. DisplayErrorAsync records under its own
 * class and method names before building the toast text. Either service may be missing from
 * ServiceLocatorPodcast, and then that part is skipped.
 */
using Podcasts.Helpers;
using Podcasts.i18n;

namespace Podcasts.Services
{
    public static class ErrorManagementService
    {
        public static void RecordExceptionForAnalytic(Exception exception, string className, string method)
        {
            ServiceLocatorPodcast.AnalyticsService?.SendException(exception, new Dictionary<string, string>
            {
                { "Class", className },
                { "Method", method },
            });
        }

        /// <summary>
        /// Tells the user that something failed: a toast with the given message, or a generic one (with the error itself in debug mode)
        /// </summary>
        public static async Task DisplayErrorAsync(Exception exception, bool recordForAnalytic = true, string toastMessage = null, bool longDisplay = false)
        {
            if (recordForAnalytic)
            {
                RecordExceptionForAnalytic(exception, nameof(ErrorManagementService), nameof(DisplayErrorAsync));
            }

            var messageService = ServiceLocatorPodcast.MessageService;
            if (messageService is null)
            {
                return;
            }

            var content = toastMessage ?? Translations.Global_Toast_GenericContent;
            // Debug mode appends the exception's full ToString (type, message and stack trace) on
            // a new line, even after a caller-supplied message.
            if (SettingsService.IsDebugEnabled)
            {
                content += "\n" + exception;
            }

            await messageService.DisplayToastAsync(content, Translations.Global_Toast_Error, longDisplay);
        }
    }
}
