/*
 * Animates the podcast image between its header position and a centered full-screen overlay, and
 * back again. The overlay counts as shown while its TranslationX is at least zero. Each toggle
 * holds an async lock, so a second request waits for the running one to finish. Opening swaps the
 * toolbar for a Close item and hides the bottom bar, and closing restores both.
 */
using Podcasts.AsyncHelpers;
using Podcasts.Helpers;

namespace Podcasts.Pages;

public partial class PodcastDetailsPage : ContentPage
{
    private bool IsFullScreenImageDisplayed() => FullScreenImageDisplayContainer.TranslationX >= 0;

    private void ImageInHeaderLoaded(object sender, EventArgs e)
    {
        _imageInHeader = sender as View;
    }

    private async Task ToggleFullscreenImage()
    {
        using var releaser = await _toggleFullScreenAsyncLock.LockAsync();

        ServiceLocatorPodcast.AnalyticsService.TrackAction(nameof(PodcastDetailsPage), "Display Fullscreen Podcast Image");

        // This is read after the lock is taken, so the direction reflects the state the previous
        // toggle left behind.
        var isScaled = FullScreenImageDisplayContainer.TranslationX >= 0;

        var podcastImage = FullScreenImage;

        if (!isScaled)
        {
            FullScreenImageDisplayContainer.TranslationX = 0;
            ToolbarItems.Clear();
            
            var closeToolbarItem = new ToolbarItem
            {
                IconImageSource = "close_24",
                Text = "Close"
            };
            closeToolbarItem.Clicked += (_, _) => ToggleFullscreenImage();
            ToolbarItems.Add(closeToolbarItem);
            
            HomePage.Instance.HideBottomBar();
        }

        var page = this;
        var pageWidth = page.Width;
        var image = FullScreenImage;

        // When opening, the image is scaled to the page width. For example, a 100-wide image on a
        // 400-wide page scales by 4.
        var scale = isScaled
            ? 0.2
            : pageWidth / image.Width;

        var easing = isScaled
            ? Easing.CubicOut
            : Easing.CubicIn;

        var scaleTask = podcastImage.ScaleTo(scale, 250, easing);

        // When opening, the offset moves the image's center to the page's center, measured from
        // its current X and Y.
        var toX = isScaled
            ? 0
            : (pageWidth - image.Width) / 2 - image.X;
        var toY = isScaled
            ? -200
            : (page.Height - image.Height) / 2 - image.Y;

        var translateTask = podcastImage.TranslateTo(toX, toY, 250, easing);

        FullScreenImageBackground.Animate("color",
            value => FullScreenImageBackground.Opacity = value,
            isScaled ? 1 : 0, !isScaled ? 1 : 0,
            16, 125,
            easing);

        // The delay starts before the 250 ms animations, so closing waits only for what remains of
        // the 500 ms.
        var delay = Task.Delay(500);

        await Task.WhenAll(scaleTask, translateTask);

        _imageInHeader.Opacity = 0;

        if (isScaled)
        {
            ToolbarItems.Clear();
            foreach (var toolbarItem in _toolbarItems)
                ToolbarItems.Add(toolbarItem);

            HomePage.Instance.ShowBottomBar();
            await delay;
            _imageInHeader.Opacity = 1;
            // Setting TranslationX to -1000 parks the overlay offscreen, which is the state
            // IsFullScreenImageDisplayed treats as hidden.
            FullScreenImageDisplayContainer.TranslationX = -1000;
        }
    }
}
