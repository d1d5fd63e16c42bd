/*
 * Builds the app's root screen as bottom tabs, each tab a NavigationPage around a content page
 * whose title view opens one shared main menu as a modal page. The constructor creates the tabs,
 * picks the starting tab and publishes itself in the static Instance. Once a platform handler
 * exists, reflection fetches the Android bottom navigation bar, which lets the page hide or show
 * it and makes a tap on the already-selected tab pop one page. Tab changes call Selected on the
 * shown podcast page, and a delayed task shows the changelog once per new iteration.
 */
using Android.Graphics.Drawables;
using Google.Android.Material.Navigation;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.PlatformConfiguration.AndroidSpecific;
using Microsoft.Maui.Graphics;
using Podcasts.Controls;
using Podcasts.Helpers;
using Podcasts.Infra;
using Podcasts.Models;
using Podcasts.Pages;
using Podcasts.Pages.CurrentlyPlaying;
using Podcasts.Pages.DownloadedEpisodes;
using Podcasts.Pages.MainMenu;
using Podcasts.Pages.Stats;
using Podcasts.Services;
using AView = Android.Views.View;

namespace Podcasts;

public class HomePage : TabbedPage
{
    public static HomePage Instance;

    /// <summary>
    /// Stays false until the constructor has built every tab, so the page-change events raised
    /// while tabs are inserted do not notify pages.
    /// </summary>
    private readonly bool _firstAppearanceDone;
    /// <summary>
    /// Its task goes to MainMenuPage and completes the first time any tab opens the menu;
    /// TrySetResult lets later openings pass without throwing.
    /// </summary>
    private readonly TaskCompletionSource<bool> _mainMenuDisplayTaskCompletionSource = new();

    private MainMenuPage _mainMenuPage;
    private NavigationBarView _navView;
    private Drawable _navViewBackground;
    public HomePage(StartPage? startPage = null)
    {
        using var perfMonitor = new Helpers.Helpers.PerfMonitor("HomePage ctor");

        On<Microsoft.Maui.Controls.PlatformConfiguration.Android>().SetToolbarPlacement(ToolbarPlacement.Bottom);
        perfMonitor.TraceSinceLast("SetToolbarPlacement");

        // Tabs change only by tapping, not by swiping.
        On<Microsoft.Maui.Controls.PlatformConfiguration.Android>().SetIsSwipePagingEnabled(false);
        perfMonitor.TraceSinceLast("SetIsSwipePagingEnabled");

        if (ThemeHelper.SelectedTheme == AvailableTheme.Dark)
        {
            UnselectedTabColor = Colors.White;
            SelectedTabColor = ThemeHelper.MainColor;
            BarBackgroundColor = new Microsoft.Maui.Graphics.Color(0.13333334f, 0.13333334f, 0.13333334f, 1);
            BackgroundColor = Colors.Black;
        }
        else
        {
            BarBackgroundColor = Colors.White;
            BackgroundColor = Colors.White;
        }

        _mainMenuPage = new MainMenuPage(_mainMenuDisplayTaskCompletionSource.Task);
        perfMonitor.TraceSinceLast("main menu page generated");

        // At most one optional tab is kept; when both are enabled, the downloaded tab is switched
        // off and that setting is saved.
        if (SettingsService.DisplayStatsPageAsATab
            && SettingsService.DisplayDownloadedPageAsATab)
        {
            SettingsService.DisplayDownloadedPageAsATab = false;
        }

        NavigationPage statsPageNavigationPage = null;
        if (SettingsService.DisplayStatsPageAsATab)
        {
            statsPageNavigationPage = GenerateFirstNavPage<StatsPage>();
        }

        if (SettingsService.DisplayDownloadedPageAsATab)
        {
            GenerateFirstNavPage<DownloadedEpisodesPage>();
        }

        perfMonitor.TraceSinceLast("before firstPage gen");
        // Inserts go to index min(position, count), so order is worked out by tracing: with stats
        // enabled, Stats goes to 0, Player to 0, then Search, Episodes and Podcasts each to 1,
        // giving Player, Podcasts, Episodes, Search, Stats.
        var firstPage = GenerateFirstNavPage<CurrentlyPlayingPage>(0);
        perfMonitor.TraceSinceLast("CurrentlyPlayingPage generated");
        var discoverPage = GenerateFirstNavPage<SearchPage>();
        perfMonitor.TraceSinceLast("SearchPage generated");
        var episodeListPage = GenerateFirstNavPage<EpisodesListPage>();
        perfMonitor.TraceSinceLast("EpisodesListPage generated");
        var podcastListPage = GenerateFirstNavPage<PodcastsListPage>();
        perfMonitor.TraceSinceLast("PodcastsListPage generated");

        _firstAppearanceDone = true;

        // With no podcasts, Discover is chosen even if a start page was passed.
        if (SettingsService.HowMuchPodcast <= 0)
        {
            SelectedItem = discoverPage;
        }
        else
        {
            SelectedItem = (startPage ?? SettingsService.SelectedStartPage) switch
            {
                StartPage.PodcastsList => podcastListPage,
                StartPage.EpisodeList => episodeListPage,
                StartPage.Discover => discoverPage,
                StartPage.Player => firstPage,
                StartPage.Stats => SettingsService.DisplayStatsPageAsATab ? statsPageNavigationPage : podcastListPage,
                _ => SelectedItem,
            };
        }

        perfMonitor.TraceSinceLast("Selected item set");
        Instance = this;
        // Fire-and-forget: the constructor does not wait for the changelog delay.
        _ = DisplayChangelogIfRequired();
    }

    /// <summary>
    /// Needs _navView, which is set only after OnHandlerChanged has found the bar; the saved
    /// original background is restored here.
    /// </summary>
    internal void ShowBottomBar()
    {
        _navView.Background = _navViewBackground;
        for (var i = 0; i < _navView.Menu.Size(); i++)
        {
            _navView.Menu.GetItem(i)?.SetVisible(true);
        }
    }

    internal void HideBottomBar()
    {
        // Opaque black replaces the bar background while every menu item is hidden.
        _navView.Background = new ColorDrawable(Android.Graphics.Color.Argb(255, 0, 0, 0));
        for (var i = 0; i < _navView.Menu.Size(); i++)
        {
            _navView.Menu.GetItem(i)?.SetVisible(false);
        }
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();

        if (Handler?.VirtualView is null)
        {
            return;
        }

        GetNavigationViewFromHandler();
        if (_navView is not null)
        {
            RegisterBottomMenuItemClicks();
        }
    }

    void GetNavigationViewFromHandler()
    {
        var view = (TabbedPage)Handler?.VirtualView;
        if (view == null)
        {
            return;
        }

        // Reads a non-public field of TabbedPage by name; if it is absent, the method returns,
        // _navView stays null and click registration is skipped.
        var manager = typeof(TabbedPage)
                          .GetField("_tabbedPageManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                          ?.GetValue(view);

        if (manager == null)
        {
            return;
        }

        _navView = (NavigationBarView)manager.GetType()
                          .GetProperty("BottomNavigationView", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                          ?.GetValue(manager);

        _navViewBackground = _navView?.Background;
    }

    void RegisterBottomMenuItemClicks()
    {
        // Only NavigationBarMenuView children hold the tab item views; their position j is taken
        // as the index into Children.
        for(var i = 0; i < _navView.ChildCount; i++)
        {
            if (_navView.GetChildAt(i) is NavigationBarMenuView navigationBarMenuView)
            {
                for (var j = 0; j < navigationBarMenuView.ChildCount; j++)
                {
                    // The copy gives each lambda its own index, because the for variable j is
                    // shared by all iterations.
                    var index = j;

                    if (navigationBarMenuView.GetChildAt(j) is Google.Android.Material.BottomNavigation.BottomNavigationItemView bottomNavigationItemView)
                    {
                        var handler = new EventHandler((o, e) =>
                        {
                            SelectPageAtIndex(index);
                        });

                        // The same handler goes on the item and on each direct child, so a tap on
                        // the icon or the label also counts.
                        bottomNavigationItemView.Click += handler;
                        for (var k = 0; k < bottomNavigationItemView.ChildCount; k++)
                        {
                            bottomNavigationItemView.GetChildAt(k).Click += handler;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reselecting the current tab pops one page per tap: a stack of 3 becomes 2, then 1, after
    /// which further taps do nothing.
    /// </summary>
    private void SelectPageAtIndex(int index)
    {
        var selectedPage = Children[index];
        var wasAlreadySelected = ReferenceEquals(SelectedItem, selectedPage);
        SelectedItem = selectedPage;
        if (wasAlreadySelected)
        {
            if (selectedPage is NavigationPage navigationPage && navigationPage.Navigation.NavigationStack.Count > 1)
            {
                selectedPage.Navigation.PopAsync();
            }
        }
    }

    /// <summary>
    /// Wraps a new T in a NavigationPage that copies its icon and title, and inserts it into
    /// Children at the given position, capped at the current count.
    /// </summary>
    private NavigationPage GenerateFirstNavPage<T>(int position = 1) where T : ContentPage, IPodcastPage, new()
    {
        var innerPage = new T();

        var navigationPage = new NavigationPage
        {
            IconImageSource = innerPage.IconImageSource,
            Title = innerPage.Title,
            BarTextColor = Colors.White
        };
        // Not awaited; innerPage becomes the root of the navigation stack.
        navigationPage.PushAsync(innerPage);

        // The back title is set on both the wrapper and the root page.
        NavigationPage.SetBackButtonTitle(navigationPage, i18n.Translations.Global_BackPreviousPage);
        NavigationPage.SetBackButtonTitle(innerPage, i18n.Translations.Global_BackPreviousPage);

        var titleView = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(0, 10),
        };
        titleView.Add(new FALabel { Text = "\uf0c9", FontSize = 20, Margin = new Thickness(0, 4, 0, 0), TextColor = Colors.White });
        titleView.Add(new Label
        {
            Text = innerPage.Title?.ToUpperInvariant() ?? string.Empty,
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(20, 0, 0, 0),
            TextColor = Colors.White
        });

        var tapGestureRecognizer = new TapGestureRecognizer();
        // Per-tab flag that ignores repeated taps while the menu is opening and for one second
        // after it.
        var openingMenu = false;
        tapGestureRecognizer.Tapped += async (_, _) =>
        {
            if (openingMenu || _mainMenuPage.IsDisplayed)
            {
                return;
            }

            openingMenu = true;
            // The page is told before the modal menu is pushed on its tab's navigation.
            innerPage.OpeningAppMenu();
            await navigationPage.Navigation.PushModalAsync(_mainMenuPage);
            _mainMenuDisplayTaskCompletionSource.TrySetResult(true);
            await Task.Delay(1000);
            openingMenu = false;
        };
        titleView.GestureRecognizers.Add(tapGestureRecognizer);

        NavigationPage.SetTitleView(innerPage, titleView);

        Children.Insert(Math.Min(position, Children.Count), navigationPage);

        return navigationPage;
    }

    protected override void OnCurrentPageChanged()
    {
        base.OnCurrentPageChanged();

        if (!_firstAppearanceDone || CurrentPage == null)
        {
            return;
        }

        // For a tab, the page at the top of its stack is notified; pages outside a NavigationPage
        // are logged as a page view by type name.
        if (CurrentPage is NavigationPage navigationPage)
        {
            if (navigationPage.CurrentPage is IPodcastPage podcastPage)
            {
                podcastPage.Selected();
            }
        }
        else if (CurrentPage != null)
        {
            ServiceLocatorPodcast.AnalyticsService.TrackPageView(CurrentPage.GetType().Name);
        }

        // A flyout is closed and the root page of its detail navigation is notified.
        if (CurrentPage is FlyoutPage flyoutPage)
        {
            flyoutPage.IsPresented = false;


            if (flyoutPage.Detail is NavigationPage navPage
                && navPage.RootPage  is IPodcastPage detailPodcastPage)
            {
                detailPodcastPage.Selected();
            }
        }

        if (CurrentPage is IPodcastPage contentPage)
        {
            contentPage.Selected();
        }
    }

    async Task DisplayChangelogIfRequired()
    {
        // Waits three seconds after construction before checking.
        await Task.Delay(3000);

        var hasNewVersion = SettingsService.ChangelogIteration < SettingsService.ChangelogLastIteration;
        if (!hasNewVersion)
        {
            return;
        }

        // The iteration is stored before the alert, so each new iteration shows at most once.
        SettingsService.ChangelogIteration = SettingsService.ChangelogLastIteration;

        var changeLogProperties = typeof(i18n.Changelog.Changelog).GetProperties();

        // Takes the read-only properties other than ResourceManager, sorts them by name and uses
        // the last name as the resource key.
        var versionTextKey = changeLogProperties
                            .Where(p => !p.CanWrite && p.Name != "ResourceManager")
                            .OrderBy(p => p.Name)
                            .Select(p => p.Name)
                            .Last();

        await Task.Delay(200);

        // DisplayAlert is UI work, so it is posted to the main thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            string text;
            try
            {
                text = i18n.Changelog.Changelog.ResourceManager.GetString(versionTextKey, i18n.Changelog.Changelog.Culture);
            }
            catch
            {
                // nothing to do
            }

            text = i18n.Changelog.Changelog.ResourceManager.GetString(versionTextKey, i18n.Changelog.Changelog.Culture);
            DisplayAlert(i18n.Translations.WhatsNewPopupTitle, text, i18n.Translations.Global_Ok);
        });
    }

    public void SelectPlayerPage()
    {
        // Index 0 is the player, since later tabs are inserted at position 1 or after it.
        SelectedItem = Children[0];
    }

    internal void SelectPodcastsPage()
    {
        // Index 1 is the podcasts list, the last tab inserted at position 1.
        SelectedItem = Children[1];
    }
}
