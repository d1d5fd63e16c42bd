/*
 * Captures an offscreen view as a PNG, saves it under a unique file name and opens the system
 * share sheet titled "podcast - episode". Any exception is logged and shown rather than thrown,
 * both while capturing and while sharing.
 */
using Microsoft.Maui;
using Podcasts.Domain;
using Podcasts.Helpers;
using Podcasts.Services;

namespace Podcasts.Controls;

public partial class ScreenshotableContent
{
    public ScreenshotableContent()
    {
        IsVisible = false;
        InitializeComponent();
    }

    public async Task ShareAsync(string podcastTitle, string episodeTitle)
    {
        try
        {
            // The view is moved out of sight before it becomes visible, so it can lay out and
            // render without flashing on screen.
            TranslationX = 1000;
            IsVisible = true;
            InvalidateMeasure();

            // Gives layout and rendering time to finish before capture; the wait is a fixed 700
            // ms.
            await Task.Delay(700);

            var serviceScreenShot = ServiceLocator.Resolve<IScreenshotService>();
            var screenshot = serviceScreenShot.GetForView(ScreenshotableView);

            ScreenshotableView.IsVisible = false;

            // The N format yields 32 hex digits with no hyphens, so each share writes a new file.
            var screenshotFileName = $"{Guid.NewGuid():N}.png";
            var filesService = ServiceLocatorPodcast.FilesService;
            using (var file = await filesService.OpenFileAsync(screenshotFileName))
                await file.WriteAsync(screenshot, 0, screenshot.Length);
            var screenshotPath = filesService.GetLocalPathForFileName(screenshotFileName);

            var shareFileRequest = new ShareFileRequest
            {
                Title = podcastTitle + " - " + episodeTitle,
                File = new ShareFile(screenshotPath)
            };

            // Not awaited, so ShareAsync returns before the share sheet finishes; errors there are
            // handled inside ShareUsingSystemAsync.
            MainThread.BeginInvokeOnMainThread(() => ShareUsingSystemAsync(shareFileRequest));            
        }
        catch (Exception ex)
        {
            ErrorManagementService.RecordExceptionForAnalytic(ex, "ScreenshotableContent", "ShareAsync");
            ErrorManagementService.DisplayErrorAsync(ex, false);
        }
    }

    private static async Task ShareUsingSystemAsync(ShareFileRequest shareFileRequest)
    {
        try
        {
            await Share.RequestAsync(shareFileRequest);
        }
        catch (Exception ex)
        {
            ErrorManagementService.RecordExceptionForAnalytic(ex, "ScreenshotableContent", "ShareAsync");
            ErrorManagementService.DisplayErrorAsync(ex, false);
        }
    }
}
