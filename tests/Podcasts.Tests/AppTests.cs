using Microsoft.Maui.Controls;
using Microsoft.Maui.StandIn;
using Podcasts.i18n;
using Podcasts.i18n.Changelog;
using Podcasts.Services;

namespace Podcasts.Tests;

public class AppTests
{
    [Fact]
    public void StartReachesHomePageWithItsTabs()
    {
        TestData.BootApp();

        var home = Assert.IsType<HomePage>(StandInHost.Window!.Page);
        var titles = StandInHost.Run(() => home.Children.Select(c => c.Title).ToList());
        Assert.Equal([Translations.CurrentlyPlaying_TabTitle, "Podcasts", Translations.EpisodesList_TabTitle, Translations.Discover_TabTitle], titles.Take(4));

        // the what's new popup, once per changelog iteration
        Assert.Equal(Changelog.Version0011_8, TestData.WhatsNew?.Message);
        Assert.Equal(SettingsService.ChangelogLastIteration, SettingsService.ChangelogIteration);
    }
}
