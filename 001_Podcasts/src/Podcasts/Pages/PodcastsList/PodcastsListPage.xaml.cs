using Podcasts.Domain;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Pages.PodcastsList;

namespace Podcasts.Pages;

public partial class PodcastsListPage : ContentPage, IPodcastPage
{
    private bool _initDone;

    public PodcastListViewModel ViewModel { get; }

    public PodcastsListPage()
    {
        // The view model is assigned before InitializeComponent, so bindings created while the
        // XAML loads already see it.
        BindingContext = ViewModel = new PodcastListViewModel();
        InitializeComponent();
        NavigationPage.SetBackButtonTitle(this, string.Empty);
    }

    public void Selected()
    {
        ViewModel.AnalyticService.TrackPageView(nameof(PodcastsListPage));
        // Only the first selection forces a refresh; later selections reuse loaded data. The flag
        // is set without awaiting, so it stays true even if that first load fails.
        ViewModel.InitAsync(forceRefresh: !_initDone).FireAndForgetSafeAsync();
        _initDone = true;
    }

    public void OpeningAppMenu()
    {
    }

    private void Handle_PodcastTapped(object sender, EventArgs e)
    {
        // Ad rows share the item template but never open details.
        if (((Element)sender).BindingContext is PodcastViewModel { IsAd: false } podcast)
        {
            Navigation.PushAsync(new PodcastDetailsPage(podcast.Data.PodcastId, podcast.Data.HasNextEpisode));
        }
    }

    private void Handle_RateAppTapped(object sender, EventArgs e)
    {
        ViewModel.IsRateAppDisplayed = false;
        ServiceLocatorPodcast.MessageService.RateAppAsync();
    }

    private void Handle_MoreActionTapped(object sender, EventArgs e)
    {
        if (((Element)sender).BindingContext is PodcastViewModel { IsAd: false } podcast)
        {
            MoreActionForPodcastAsync(podcast).FireAndForgetSafeAsync();
        }
    }

    private async Task MoreActionForPodcastAsync(PodcastViewModel podcast)
    {
        // The sheet returns the tapped label, so the branches match on translated text and these
        // labels must stay distinct. Choosing the cancel label matches no branch and does nothing.
        var result = await DisplayActionSheet(podcast.Data.PodcastTitle, Translations.Global_DoNothing, null,
            Translations.Global_MoreDetails, Translations.Podcast_SetAsListened, Translations.Podcast_ManualSynchronisation, Translations.Podcast_Menu_Share, Translations.Podcast_Menu_Unsubscribe);

        if (result == Translations.Global_MoreDetails)
        {
            await Navigation.PushAsync(new PodcastDetailsPage(podcast.Data.PodcastId, podcast.Data.HasNextEpisode));
        }
        else if (result == Translations.Podcast_SetAsListened)
        {
            await ViewModel.SetAsFullyListenedAsync(podcast);
        }
        else if (result == Translations.Podcast_ManualSynchronisation)
        {
            await ViewModel.ManualSynchronisationAsync(podcast);
        }
        else if (result == Translations.Podcast_Menu_Share)
        {
            await ViewModel.ShareAsync(podcast);
        }
        else if (result == Translations.Podcast_Menu_Unsubscribe)
        {
            await ViewModel.RemoveFromLibraryAsync(podcast);
        }
    }

    private void Handle_SortTapped(object sender, EventArgs e) => SortAsync().FireAndForgetSafeAsync();

    private async Task SortAsync()
    {
        // Keys are translated labels. If two translations were equal, the later entry would
        // overwrite the earlier and that sort would vanish from the sheet.
        var choices = new Dictionary<string, PodcastsSortChoice>
        {
            [Translations.PodcastList_Sort_Choice_ByDateDescending] = PodcastsSortChoice.DateDsc,
            [Translations.PodcastList_Sort_Choice_ByDateAscending] = PodcastsSortChoice.DateAsc,
            [Translations.PodcastList_Sort_Choice_ByNameAscending] = PodcastsSortChoice.NameAsc,
            [Translations.PodcastList_Sort_Choice_ByNameDescending] = PodcastsSortChoice.NameDsc,
            [Translations.PodcastList_Sort_Choice_ByEpisodeLeftDescending] = PodcastsSortChoice.EpisodeLeftDsc,
            [Translations.PodcastList_Sort_Choice_ByEpisodeLeftAscending] = PodcastsSortChoice.EpisodeLeftAsc,
            [Translations.PodcastList_Sort_Choice_ByLastListenedEpisodeAscDescending] = PodcastsSortChoice.LastListenedEpisodeDsc,
            [Translations.PodcastList_Sort_Choice_ByLastListenedEpisodeAscAscending] = PodcastsSortChoice.LastListenedEpisodeAsc,
        };

        var result = await DisplayActionSheet(Translations.PodcastDetails_Sort_PopupTitle, Translations.Global_DoNothing, null, choices.Keys.ToArray());
        // Result is null when the sheet is dismissed. The cancel label is not a key, so it applies
        // no sort.
        if (result != null && choices.TryGetValue(result, out var choice))
        {
            await ViewModel.ApplySortAsync(choice);
        }
    }
}
