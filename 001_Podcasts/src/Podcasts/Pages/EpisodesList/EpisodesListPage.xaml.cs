/*
 * Code-behind for the episode list page: it builds its visible content lazily from a resource
 * template the first time the page is selected, then turns list gestures (tap, long press, left
 * and right swipes, pull-to-refresh, group "more" taps) into action sheets and calls on the view
 * model or the episode. Pull-to-refresh turns the list's spinner on and starts a synchronisation,
 * and the synchronisation service's end event turns it off again. Three private flags guard the
 * one-time build and stop the settings and donation pages from being pushed twice.
 * MoreActionForEpisodeAsync catches and reports its own exceptions.
 */
using CommunityToolkit.Maui.Views;
using System.Web;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Podcasts.Controls;
using Podcasts.DataAccess;
using Podcasts.Helpers;
using Podcasts.Infra;
using Podcasts.Models;
using Podcasts.Pages;
using Podcasts.Pages.EpisodesList;
using Podcasts.Services;

namespace Podcasts;

public partial class EpisodesListPage : IPodcastPage
{
    /// <summary>
    /// Set by the first Selected call so the template is built only once; until then
    /// MainListViewLoaded and ScreenshotableViewLoaded are null.
    /// </summary>
    bool _initDone;
    /// <summary>
    /// This flag and the next are set before a modal page is pushed and cleared once the push
    /// completes, so extra taps while the push is under way are ignored.
    /// </summary>
    bool _movingToPremium;
    bool _navigatingToSettingsPage;
    public EpisodesListViewModel ViewModel { get; private set; }
    /// <summary>
    /// Assigned only in Selected; OnSynchronisationEnded and Handle_Refreshing check it for null
    /// because they can run before that.
    /// </summary>
    public ListView MainListViewLoaded { get; private set; }
    public ScreenshotableContent ScreenshotableViewLoaded { get; private set; }

    public EpisodesListPage()
    {
        // The binding context is set before InitializeComponent, so the XAML is built against this
        // view model from the start.
        BindingContext = ViewModel = new EpisodesListViewModel();

        InitializeComponent();

        NavigationPage.SetBackButtonTitle(this, string.Empty);
        // Any synchronisation that ends, not only one started by pull-to-refresh here, stops the
        // refresh spinner.
        ServiceLocatorPodcast.SynchronizationService.SynchronisationEnded += OnSynchronisationEnded;
    }

    /// <summary>
    /// The spinner is cleared whatever the event's bool value is.
    /// </summary>
    private void OnSynchronisationEnded(object sender, bool e)
    {
        if (MainListViewLoaded is null)
        {
            return;
        }

        MainListViewLoaded.IsRefreshing = false;
    }

    /// <summary>
    /// Only the first call does any work: it creates the view from the "ContentTemplate" resource,
    /// pulls out the named list and screenshot views, makes the view the page content, and then
    /// starts view-model initialisation without waiting for it.
    /// </summary>
    public void Selected()
    {
        if (_initDone)
        {
            return;
        }

        _initDone = true;
        var contentTemplate = (DataTemplate)Resources["ContentTemplate"];

        View? content = (View)contentTemplate.CreateContent();

        // With `as`, a missing or differently typed element leaves the property null rather than
        // throwing.
        MainListViewLoaded = content.FindByName("MainListView") as ListView;
        ScreenshotableViewLoaded = content.FindByName("ScreenshotableView") as ScreenshotableContent;
        this.Content = content;

        ViewModel.InitAsync("selected for display").FireAndForgetSafeAsync();
    }

    public void OpeningAppMenu()
    {

    }

    void Handle_Refreshing(object sender, EventArgs e)
    {
        if (MainListViewLoaded is not null)
        {
            // The spinner stays on until OnSynchronisationEnded clears it.
            MainListViewLoaded.IsRefreshing = true;
        }

        // The returned task is not awaited, so the handler returns at once.
        ServiceLocatorPodcast.SynchronizationService.StartAsync("asked by used on episode list page", true);
    }

    void Handle_MoreActionForGroupTapped(object sender, EventArgs e)
    {
        // A null sender or a binding context that is not a list item makes this null and the
        // handler returns.
        EpisodeListFlattenedItem? item = (sender as Element)?.BindingContext as EpisodeListFlattenedItem;
        if (item is null)
        {
            return;
        }

        // Only group header rows get the group menu; episode rows are ignored here.
        if (!item.IsGroup)
        {
            return;
        }

        MoreActionForGroupAsync(item);
    }

    private async void Handle_SettingsActionTapped(object? sender, EventArgs e)
    {
        if (_navigatingToSettingsPage)
        {
            return;
        }
        _navigatingToSettingsPage = true;

        await Navigation.PushModalAsync(new SettingsPage());

        _navigatingToSettingsPage = false;
    }

    private async Task MoreActionForGroupAsync(EpisodeListFlattenedItem item)
    {
        var group = item.Group;

        // The suffix is "s" only when the group holds more than one episode: a count of 3 gives
        // "s", and a count of 1 or 0 gives an empty suffix.
        string groupOnly = string.Format(i18n.Translations.EpisodesList_GroupActions_MarkAsListenedFormat, group.Count <= 1 ? "" : "s");
        string withPrevious = string.Format(i18n.Translations.EpisodesList_GroupActions_MarkAllBeforeAsListenedFormat, group.Count <= 1 ? "" : "s");

        // The chosen button's text is compared with the two option strings; the cancel button or a
        // dismissed sheet matches neither, so nothing happens.
        string action = await DisplayActionSheet(group.Heading, i18n.Translations.Global_DoNothing, null, groupOnly, withPrevious);

        if (action == groupOnly)
        {
            await ViewModel.SetGroupAsListenedAsync(item);
        }
        else if (action == withPrevious)
        {
            await ViewModel.SetAsListenedWithPreviousAsync(item);
        }
    }

    private async void Handle_PremiumActionTapped(object? sender, EventArgs e)
    {
        if (_movingToPremium)
        {
            return;
        }

        _movingToPremium = true;

        await Navigation.PushModalAsync(new DonationPage());

        _movingToPremium = false;
    }

    /// <summary>
    /// Long presses open the episode menu only for episode rows, not group headers.
    /// </summary>
    void OnItemLongPressed(object? sender, EventArgs e)
    {
        if (sender is Element element)
        {
            if (element.BindingContext is EpisodeListFlattenedItem item && item.IsEpisode)
            {
                MoreActionForEpisodeAsync(item).FireAndForgetSafeAsync();
            }
        }
    }

    void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
    {

        ((ListView)sender).SelectedItem = null; //https://stackoverflow.com/questions/24670530/listview-in-xamarin-forms-hiding-text-underneath-when-pressed
        // Group header rows are tapped through, with no menu.
        EpisodeListFlattenedItem? item = e.Item as EpisodeListFlattenedItem;
        if (item is null || !item.IsEpisode)
        {
            return;
        }

        MoreActionForEpisodeAsync(item).FireAndForgetSafeAsync();
    }

    void Handle_LeftActionTriggered(object? sender, object e)
    {
        EpisodeListFlattenedItem? item = (sender as Element).BindingContext as EpisodeListFlattenedItem;
        if (item is null)
        {
            return;
        }

        LeftActionTriggeredForItem(item);
    }

    /// <summary>
    /// The left swipe toggles queue membership: a queued episode is removed whatever the setting;
    /// otherwise the AfterCurrent setting plays it after the current one and any other setting
    /// appends it to the queue.
    /// </summary>
    static void LeftActionTriggeredForItem(EpisodeListFlattenedItem item)
    {
        var episode = item.Episode;
        if (episode.IsInThePlayqueue)
        {
            episode.RemoveFromPlayQueueAsync().FireAndForgetSafeAsync();
            return;
        }

        SwipeAction action = SettingsService.SelectedLeftSwipeAction;
        switch (action)
        {
            case SwipeAction.AfterCurrent:
                episode.PlayAfterCurrentAsync().FireAndForgetSafeAsync();
                break;
            default:
                episode.AddToQueueAsync().FireAndForgetSafeAsync();
                break;
        }
    }

    void Handle_RightActionTriggered(object? sender, object e)
    {
        var item = (sender as Element).BindingContext as EpisodeListFlattenedItem;

        if (item is null)
        {
            return;
        }

        RightActionTriggeredForItem(item);
    }

    /// <summary>
    /// The right swipe toggles the listened state; marking as listened passes the whole list item
    /// to the view model, while unmarking passes only the episode.
    /// </summary>
    void RightActionTriggeredForItem(EpisodeListFlattenedItem item)
    {
        var episode = item.Episode;
        if (episode.IsListened)
        {
            ViewModel.SetAsNotListenedAsync(episode).FireAndForgetSafeAsync();
            return;
        }

        ViewModel.SetEpisodeAsListenedAsync(item).FireAndForgetSafeAsync();
    }

    void Handle_MoreActionTapped(object? sender, object e)
    {
        EpisodeListFlattenedItem? item = (sender as Element)!.BindingContext as EpisodeListFlattenedItem;
        if (item is null)
        {
            return;
        }

        MoreActionForEpisodeAsync(item).FireAndForgetSafeAsync();
    }

    /// <summary>
    /// Builds a seven-entry action sheet whose labels reflect the episode's current state, then
    /// runs the branch whose translated text equals the chosen label. If two translated labels were
    /// equal, the first matching branch would win.
    /// </summary>
    async Task MoreActionForEpisodeAsync(EpisodeListFlattenedItem item)
    {
        try
        {
            var episode = item.Episode;
            // Set on the view model before the sheet is shown.
            ViewModel.SelectedEpisode = episode;

            var options = new List<string>
            {
                i18n.Translations.Episode_Play,
                episode.IsInThePlayqueue ? i18n.Translations.Episode_RemoveFromQueue : i18n.Translations.Episode_AddToQueue,
                episode.IsDownloaded
                    ? i18n.Translations.Episode_DeleteDownload
                    : episode.IsDownloading
                        ? i18n.Translations.Episode_CancelDownload
                        : i18n.Translations.Episode_Download,
                episode.IsListened ? i18n.Translations.Episode_SetAsNotListened : i18n.Translations.Episode_SetAsListened,
                i18n.Translations.PodcastEpisode_Menu_Share,
                i18n.Translations.Episode_Menu_SeeFullDescription,
                i18n.Translations.EpisodesList_Episode_GoToPodcast
            };

            // Insertion order matters: the force option goes in at index 3 before "play after
            // current" shifts everything. With both, [Play, Queue, Cancel, Listened, ...] becomes
            // [Play, Queue, Cancel, Force, Listened, ...] and then [Play, PlayAfterCurrent, Queue,
            // Cancel, Force, Listened, ...].
            if (episode.IsDownloading)
            {
                // A download with no current download record counts as not waiting for Wi-Fi.
                if (episode.CurrentDownload?.IsWaitingForWifi ?? false)
                {
                    options.Insert(3, i18n.Translations.Episode_ForceDownloadOnMobile);
                }
            }

            if (ServiceLocatorPodcast.AudioService.CurrentlyPlaying is not null)
            {
                options.Insert(1, i18n.Translations.Episode_PlayAfterCurrent);
            }

            var action = await DisplayActionSheet(episode.Data.Title, i18n.Translations.Global_DoNothing, null, options.ToArray());
            if (action == i18n.Translations.Episode_Play)
            {
                await episode.PlayAsync(true);
            }
            else if (action == i18n.Translations.EpisodesList_Episode_GoToPodcast)
            {
                await Navigation.PushAsync(new PodcastDetailsPage(episode?.Data?.PodcastId));
            }
            else if (action == i18n.Translations.Episode_AddToQueue)
            {
                await episode.AddToQueueAsync();
            }
            else if (action == i18n.Translations.Episode_RemoveFromQueue)
            {
                await episode.RemoveFromPlayQueueAsync();
            }
            else if (action == i18n.Translations.Episode_Download)
            {
                await episode.DownloadAsync("asked from episode list page");
            }
            else if (action == i18n.Translations.Episode_CancelDownload)
            {
                // A plain cancel passes false; the force option below cancels with true and then
                // restarts the download with the extra true argument.
                episode.CancelDownload(false);
            }
            else if (action == i18n.Translations.Episode_ForceDownloadOnMobile)
            {
                episode.CancelDownload(true);
                await episode.DownloadAsync("asked from podcast details page (forced download on mobile)", true);
            }
            else if (action == i18n.Translations.Episode_DeleteDownload)
            {
                await episode.DeleteDownloadAsync();
            }
            else if (action == i18n.Translations.Episode_SetAsListened)
            {
                await ViewModel.SetEpisodeAsListenedAsync(item);
            }
            else if (action == i18n.Translations.Episode_SetAsNotListened)
            {
                await episode.SetAsNotListenedAsync();
            }
            else if (action == i18n.Translations.Episode_PlayAfterCurrent)
            {
                await episode.PlayAfterCurrentAsync();
            }
            else if (action == i18n.Translations.Episode_Menu_SeeFullDescription)
            {
                // The description is fetched first so that IsHtmlDescription and the cached plain
                // text are filled in before one of them is used.
                await episode.FetchDescriptionIfNeededAsync();

                if (episode.IsHtmlDescription)
                {
                    EpisodeDescriptionpage page = new EpisodeDescriptionpage(episode.Data.Title, episode.Data.Description);
                    await Navigation.PushModalAsync(page);
                }
                else
                {
                    // Plain descriptions are shown in an alert as the episode title, a blank line,
                    // then the cached text.
                    await DisplayAlert(episode.ParentPodcast.Title, episode.Data.Title + "\n" + "\n" + episode.DescriptionNoHtmlNewLineCache, i18n.Translations.Global_Ok);
                }
            }
            else if (action == i18n.Translations.PodcastEpisode_Menu_Share)
            {
                // Sharing uses the episode's own link when it has one. Without a link it looks up
                // a URL through the podcast's ItunesId, and if that succeeds it shares the URL and
                // returns. If there is no ItunesId, or the lookup throws, it falls back to sharing
                // a screenshot.
                if(string.IsNullOrEmpty(episode.Data.Link))
                {
                    if (episode.ParentPodcast.ItunesId != null)
                    {
                        try
                        {
                            string url = await new GetPodcastEpisodeUrlFromItunesQuery(episode.ParentPodcast.ItunesId, episode.Data.RealId).ExecuteAsync();

                            // Uri is filled only when the string parses, and RelativeOrAbsolute
                            // accepts most strings; Title carries the URL and Text the podcast
                            // title.
                            var shareRequest = new ShareTextRequest
                            {
                                Text = episode.ParentPodcast.Title,
                                Title = url,
                                Uri = Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out _) ? url : null
                            };

                            // The share sheet is queued on the main thread and not awaited, so
                            // this method returns before the sheet closes.
                            MainThread.BeginInvokeOnMainThread(() => Share.RequestAsync(shareRequest));

                            return;
                        }
                        catch(Exception ex)
                        {
                            // The failure is only recorded, and execution falls through to the
                            // screenshot share.
                            ErrorManagementService.RecordExceptionForAnalytic(ex, "EpisodesListPage", "MoreActionForEpisodeAsync");
                        }
                    } 

                    ScreenshotableViewLoaded.ShareAsync(episode.ParentPodcast.Title, episode.Data.Title);
                    return;
                }

                var shareEpisodeRequest = new ShareTextRequest
                {
                    Text = episode.ParentPodcast.Title,
                    Title = episode.Data.Link,
                    Uri = Uri.TryCreate(episode.Data.Link, UriKind.RelativeOrAbsolute, out _) ? episode.Data.Link : null
                };

                MainThread.BeginInvokeOnMainThread(() => Share.RequestAsync(shareEpisodeRequest));
            }
        }
        catch (Exception ex)
        {
            // An exception from any branch is shown to the user and recorded; it is not rethrown
            // to the fire-and-forget caller.
            ErrorManagementService.DisplayErrorAsync(ex, false, "", false);
            ErrorManagementService.RecordExceptionForAnalytic(ex, "EpisodesListPage", "MoreActionForEpisodeAsync");
        }
    }

    /// <summary>
    /// When a swipe starts, the right action is coloured green for listened episodes and red
    /// otherwise, and the wrapper is given the loaded list view.
    /// </summary>
    void SwipeWrapper_SwipeStarted(object sender, EventArgs e)
    {
        EpisodeListFlattenedItem? item = (sender as Element)!.BindingContext as EpisodeListFlattenedItem;
        if (item is null)
        {
            return;
        }

        SwipeWrapper wrapper = (SwipeWrapper)sender;

        wrapper.RightActionColor = item.Episode.IsListened ? Colors.Green : Colors.Red;
        wrapper.ParentListView = MainListViewLoaded;
    }

}
