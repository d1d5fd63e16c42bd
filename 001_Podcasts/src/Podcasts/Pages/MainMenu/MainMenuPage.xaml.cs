/*
 * Shows a main menu whose entries are built only after a task passed in by the caller finishes,
 * and a spinner runs until then. Each entry pairs a translated title, an icon glyph and an action.
 * Tapping a row clears the selection and runs that entry's action. Most actions close the current
 * modal and push another page. The close icon pops the menu when it is on the modal stack, and
 * otherwise replaces the first window's page with a new home page.
 */
using System.Diagnostics.CodeAnalysis;
using Podcasts.Controls;
using Podcasts.Helpers;
using Podcasts.i18n;
using Podcasts.Models;
using Podcasts.Pages.DownloadedEpisodes;
using Podcasts.Services;

namespace Podcasts.Pages.MainMenu;

public partial class MainMenuPage : ContentPage
{
    public MainMenuPage(Task displayTask)
    {
        InitializeComponent();

        // The call is not awaited, so the constructor returns at once and the list is filled
        // later, when displayTask completes.
        LoadMenuItemsAsync(displayTask);
    }

    private async Task LoadMenuItemsAsync(Task displayTask)
    {
        // If displayTask faults, the await throws here, so the items are never set and the spinner
        // stays visible.
        await displayTask;

        MainListView.ItemsSource = GenerateMainMenuItems();

        ActivityIndicator.IsRunning = false;
        ActivityIndicator.IsVisible = false;
    }

    private List<MainMenuItem> GenerateMainMenuItems()
    {
        string playHistory = Translations.PlayHistory_MenuTitle.ToLower().Capitalize();

        var mainMenuItems = new List<MainMenuItem>
        {
            // Play History
            new(playHistory, async () =>
            {
                Navigation.PopModalAsync();
                // tcs.Task completes only after PushModalAsync returns, which is the same pattern
                // this menu uses for its own displayTask.
                TaskCompletionSource<bool> tcs = new();
                await Navigation.PushModalAsync(new PlayHistoryPage(tcs.Task));
                tcs.TrySetResult(true);
            },
            "\uf1da"), // fa-history

            // Go to downloaded page
            new(Translations.Global_GoToDownloadedEpisodePage.ToLower().Capitalize(),
                () =>
                {
                    Navigation.PopModalAsync();
                    Navigation.PushModalAsync(new DownloadedEpisodesPage(), false);
                },
                "\uf019"), // download

            // Remove Ads
            new(Translations.Donation_Button_RemoveAds,
                () =>
                {
                    Navigation.PopModalAsync();
                    Navigation.PushModalAsync(new DonationPage(), false);
                },
                "\uf005") // star
                {
                    DisplayTopLine = true
                },

            // Contact Me
            new(Translations.Global_ContactMe,
                () =>
                {
                    Navigation.PopModalAsync();
                    ServiceLocatorPodcast.MessageService.ContactMeAsync();
                },
                "\uf1fa"), // at

            // Facebook
            new(Translations.Global_JoinUsOnFacebook,
                () =>
                {
                    Navigation.PopModalAsync();
                    Browser.OpenAsync("https://www.facebook.com/example.app.page");
                },
                "\uf1ae"),

            // Release notes
            new(Translations.Global_ReleaseNotes,
                () =>
                {
                    Navigation.PopModalAsync();
                    Navigation.PushModalAsync(new ChangelogPage(), false);
                },
                "\uf129"),

            // Settings
            new(Translations.Settings_TabTitle.ToLowerInvariant().Capitalize(),
                () =>
                {
                    Navigation.PopModalAsync();
                    Navigation.PushModalAsync(new SettingsPage(), false);
                },
                "\uf013") // cog
                {
                    DisplayTopLine = true
                },
        };

        // When stats are not shown as a tab, the stats entry is inserted at index 1, right after
        // play history. For example, the downloaded-episodes entry then moves from index 1 to
        // index 2.
        if (!SettingsService.DisplayStatsPageAsATab)
        {
            var statsTitle = Translations.Stats_TabTitle.ToLower().Capitalize();
            mainMenuItems.Insert(1, new MainMenuItem(statsTitle, () =>
                {
                    Navigation.PopModalAsync();
                    Navigation.PushModalAsync(new Stats.StatsPage(), false);
                },
                "\uf201"));
        }
        return mainMenuItems;
    }

    protected override void OnAppearing()
    {
        ServiceLocatorPodcast.AnalyticsService.TrackPageView("MainMenuPage");

        base.OnAppearing();
    }

    private void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        ((ListView) sender).SelectedItem = null;

        (e.Item as MainMenuItem)?.OnClick();
    }

    /// <summary>
    /// This is true only when this exact page instance is somewhere on the modal stack. The Count
    /// check just short-circuits the empty case.
    /// </summary>
    internal bool IsDisplayed =>
        Navigation.ModalStack.Count > 0 &&
        Navigation.ModalStack.Any(f => f == this);

    /// <summary>
    /// When the menu is not on the modal stack, closing it sets a new HomePage as the first
    /// window's page instead of popping.
    /// </summary>
    private void Handle_CloseIconTapped(object sender, TappedEventArgs e)
    {
        if (IsDisplayed)
            Navigation.PopModalAsync();
        else
            Application.Current.Windows[0].Page = new HomePage();
    }
}
