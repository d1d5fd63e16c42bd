/*
 * Code-behind for a modal page that asks the user to donate, with a button that closes it and a
 * button that opens the donation link in the external browser.
 */
using Podcasts.Helpers;
using Podcasts.i18n;

namespace Podcasts;

public partial class IncitationToDonatePage : ContentPage
{
    public IncitationToDonatePage()
    {
        InitializeComponent();
        NavigationPage.SetBackButtonTitle(this, string.Empty);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ServiceLocatorPodcast.AnalyticsService.TrackPageView("IncitationToDonatePage");
    }

    /// <summary>
    /// Returning true marks the back press as handled, so the page is closed by popping the modal
    /// stack rather than by default back navigation.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        ExitPage();
        return true;
    }

    private void ExitPage()
    {
        _ = Navigation.PopModalAsync();
    }

    private void Handle_OkClicked(object sender, TappedEventArgs e)
    {
        ExitPage();
    }

    private void Handle_DonationClicked(object sender, TappedEventArgs e)
    {
        _ = Browser.OpenAsync(Translations.DonationLink, BrowserLaunchMode.External);
    }
}
