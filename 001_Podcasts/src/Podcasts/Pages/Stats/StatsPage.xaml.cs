/*
 * Statistics tab: each appearance records a page view and forces a reload, while a tab selection
 * calls InitAsync without force.
 */
namespace Podcasts.Pages.Stats;

public partial class StatsPage : ContentPage, IPodcastPage
{
    public StatsViewModel ViewModel { get; }

    public StatsPage()
    {
        BindingContext = ViewModel = new StatsViewModel();
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        ViewModel.AnalyticService.TrackPageView(nameof(StatsPage));
        ViewModel.InitAsync(force: true).FireAndForgetSafeAsync();
    }

    public void Selected() => ViewModel.InitAsync().FireAndForgetSafeAsync();

    public void OpeningAppMenu()
    {
    }
}
