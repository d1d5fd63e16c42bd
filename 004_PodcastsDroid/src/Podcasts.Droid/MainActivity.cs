/*
 * Hosts the app's single Android activity, which boots the shared podcast app, wires platform
 * services and routes incoming intents. OnCreate runs in a fixed order: splash screen, HTTP
 * handler and setup, then base initialization, crash hooks, the theme service, Cast registration,
 * telephony listening, theming, analytics, and finally the launch intent. Cast state is shared
 * through a task completion source: the async registration completes it once, and the resume and
 * pause hooks await it before attaching or detaching the shared session listener. Intents arrive
 * through OnCreate or OnNewIntent and go through ManageNewIntentAsync, which dispatches voice
 * searches to PlayFromSearchAsync, imports OPML or backup files, or hands other URLs to the app as
 * link requests.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Cast.Framework;
using Android.Gms.Cast.Framework.Media;
using Android.Gms.Extensions;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Telephony;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.SplashScreen;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Podcasts.DataAccess;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using Podcasts.Domain.Enums;
using Podcasts.Droid.Services;
using Podcasts.Helpers;
using Podcasts.Helpers.Helpers;
using Podcasts.Infra;
using Podcasts.Models;
using Podcasts.Pages;
using Podcasts.Pages.CurrentlyPlaying;
using Podcasts.Pages.Stats;
using Podcasts.Services;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Android.Net;

namespace Podcasts.Droid
{
    // SingleInstance sends later intents to OnNewIntent instead of creating a new activity. The
    // listed configuration changes do not recreate the activity; they reach
    // OnConfigurationChanged, where a UiMode (dark/light) switch rebuilds the home page. The
    // filters register voice play-from-search, feed-looking http/https URLs on any host, a few
    // podcast directory hosts, and OPML/backup files.
    [Activity(Label = "Podcasts Tracker", Icon = "@mipmap/ic_launcher_podcast", MainLauncher = true, LaunchMode = LaunchMode.SingleInstance, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode)]
    [IntentFilter(
        new[] { "android.media.action.MEDIA_PLAY_FROM_SEARCH" },
        Categories = new[] { "android.intent.category.DEFAULT" })]

    [IntentFilter(new[] { "android.intent.action.VIEW" },
        Categories = new[] {
            Android.Content.Intent.CategoryBrowsable,
            Android.Content.Intent.CategoryDefault },
        DataScheme = "https",
        DataHost = "*",
        DataPathPatterns = new[] { ".*.rss", ".*.xml",
            ".*/rss/.*", ".*rss", ".*Rss", ".*RSS", ".*xml", ".*feed", ".*/feed/.*", ".*/Feed/.*", ".*/feeds/.*", ".*/podcast", ".*/podcasts"
        },
        AutoVerify = false)]

    [IntentFilter(new[] { "android.intent.action.VIEW" },
        Categories = new[] {
            Android.Content.Intent.CategoryBrowsable,
            Android.Content.Intent.CategoryDefault },
        DataScheme = "http",
        DataHost = "*",
        DataPathPatterns = new[] { ".*.rss", ".*.xml",
            ".*/rss/.*", ".*rss", ".*Rss", ".*RSS", ".*xml", ".*feed", ".*/feed/.*", ".*/Feed/.*", ".*/feeds/.*", ".*/podcast", ".*/podcasts"
        },
        AutoVerify = false)]

    [IntentFilter(new[] { "android.intent.action.VIEW" },
        Categories = new[] {
            Android.Content.Intent.CategoryBrowsable,
            Android.Content.Intent.CategoryDefault },
        DataScheme = "http",
        DataHost = "itunes.apple.com",
        DataPathPrefix = "/",
        AutoVerify = false)]

    [IntentFilter(new[] { "android.intent.action.VIEW" },
        Categories = new[] {
            Android.Content.Intent.CategoryBrowsable,
            Android.Content.Intent.CategoryDefault },
        DataScheme = "https",
        DataHost = "itunes.apple.com",
        DataPathPrefix = "/",
        AutoVerify = false)]

    [IntentFilter(new[] { "android.intent.action.VIEW" },
        Categories = new[] {
            Android.Content.Intent.CategoryBrowsable,
            Android.Content.Intent.CategoryDefault },
        DataScheme = "http",
        DataHost = "podcasts.apple.com",
        DataPathPrefix = "/",
        AutoVerify = false)]

    [IntentFilter(new[] { "android.intent.action.VIEW" },
        Categories = new[] {
            Android.Content.Intent.CategoryBrowsable,
            Android.Content.Intent.CategoryDefault },
        DataScheme = "https",
        DataHost = "podcasts.apple.com",
        DataPathPrefix = "/",
        AutoVerify = false)]

    [IntentFilter(new[] { "android.intent.action.VIEW" },
        Categories = new[] {
            Android.Content.Intent.CategoryBrowsable,
            Android.Content.Intent.CategoryDefault },
        DataScheme = "http",
        DataHost = "www.patreon.com",
        DataPathPrefix = "/rss",
        AutoVerify = false)]

    [IntentFilter(new[] { "android.intent.action.VIEW" },
        Categories = new[] {
            Android.Content.Intent.CategoryBrowsable,
            Android.Content.Intent.CategoryDefault },
        DataScheme = "https",
        DataHost = "www.patreon.com",
        DataPathPrefix = "/rss",
        AutoVerify = false)]

    // Match OPML files
    [IntentFilter(new[] { "android.intent.action.VIEW" },
        DataSchemes = new[] { "file", "content", "http", "https", "ftp", "ftps" },
        DataHost = "*",
        DataMimeTypes = new[] { "application/octet-stream", "application/xml", "text/x-opml", "text/xml", "*/*" },
        DataPathPatterns = new[] { ".*\\.opml",
                ".*.opml",
                ".*..*.opml",
                ".*..*..*.opml",
                ".*..*..*..*.opml",
                ".*..*..*..*..*.opml",
                ".*..*..*..*..*..*..*.opml",
                ".*..*..*..*..*..*..*..*.opml",
                ".*..*..*..*..*..*..*..*..*.opml"
            },
        Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]

    // Match PTBackup files
    [IntentFilter(new[] { "android.intent.action.VIEW" },
        DataSchemes = new[] { "file", "content", "http", "https", "ftp", "ftps" },
        DataHost = "*",
        DataMimeTypes = new[] { "application/octet-stream", "*/*" },
        DataPathPatterns = new[] { ".*\\.ptbackup",
                ".*.ptbackup",
                ".*..*.ptbackup",
                ".*..*..*.ptbackup",
                ".*..*..*..*.ptbackup",
                ".*..*..*..*..*.ptbackup",
                ".*..*..*..*..*..*..*.ptbackup",
                ".*..*..*..*..*..*..*..*.ptbackup",
                ".*..*..*..*..*..*..*..*..*.ptbackup"
            },
        Categories = new[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable })]
    public class MainActivity : MauiAppCompatActivity
    {
        // Context handed to the dialog widgets built in KeepTheseTypes.
        private static MainActivity Instance { get; set; }
        // Completed once, with the Cast session manager, by RegisterMediaSessionManagerAsync; the
        // resume and pause handlers await it, so they wait until registration has finished.
        private readonly TaskCompletionSource<SessionManager> _mediaSessionManagerTcs = new TaskCompletionSource<SessionManager>();
        // Static, so one listener object is added and removed across resumes and pauses; its
        // TargetService is set to the audio service during Cast registration.
        private static readonly PodcastSessionManagerListener _MediaSessionManagerListener = new PodcastSessionManagerListener();
        // False until the Cast context is obtained; it stays false if that fails, and the
        // resume/pause handlers then return before awaiting the completion source, which is never
        // completed in that case.
        private bool _isCastSupported;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // OnCreate order matters: the splash screen must be installed before base.OnCreate,
            // and the HTTP handler and Setup must be ready before any page or service issues a
            // query.
            Android.Util.Log.Debug("MainActivity", "OnCreate");

            using (new PerfMonitor("Android MainActivity first part initialization"))
            {
                var splashScreen = SplashScreen.InstallSplashScreen(this);

                // Every remote query built from here on uses the Android native HTTP handler.
                RemoteQueryBase.QueryHandlerBuilder = () => new AndroidClientHandler();
                Platform.Init(this, savedInstanceState);
                Setup.Init(false, false);

                // Raises the minimum worker thread count to 160 so bursts of blocking work start
                // threads at once instead of waiting for the pool's gradual injection; the
                // completion-port minimum is set to the maximum reported by GetMaxThreads.
                System.Threading.ThreadPool.GetMinThreads(out var _, out var minCompletionPortThreads);
                System.Threading.ThreadPool.GetMaxThreads(out var workerThreads, out var completionPortThreads);
                System.Threading.ThreadPool.SetMinThreads(160, completionPortThreads);

            }

            base.OnCreate(savedInstanceState);

            using (var perfMonitor = new PerfMonitor("Android initialization"))
            {
                perfMonitor.TraceSinceLast("Crashlytics");

                // Three hooks cover unobserved task faults, AppDomain-level failures and
                // exceptions raised through the Android runtime; each forwards to
                // ErrorManagementService for analytics.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
                Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += AndroidEnvironment_UnhandledExceptionRaiser;
                perfMonitor.TraceSinceLast("Curr activity");

                perfMonitor.TraceSinceLast("Register toast notif");

                var file = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                perfMonitor.TraceSinceLast("GetFolderPath");

                // Registered before any page can ask the service locator for the theme service.
                ServiceLocatorPodcast.RegisterSingleton<Podcasts.Services.IThemeService>(new DroidThemeService());

                // Cast registration runs in the background; a failure there only marks Cast as
                // unsupported and never blocks startup.
                TaskUtilities.FireAndForgetSafeAsync(RegisterMediaSessionManagerAsync());
                Task.Yield().GetAwaiter().GetResult();

#pragma warning disable XA0001 // Find issues with Android API usage
#pragma warning disable CS0618 // Type or member is obsolete
                // Call-state tracking uses PhoneStateListener below Android 12 (API S) and
                // TelephonyCallback on the main executor from API S on; a device without telephony
                // returns null and neither branch runs.
                TelephonyManager telephonyManager = (TelephonyManager)(GetSystemService(Context.TelephonyService));
                if (Build.VERSION.SdkInt < BuildVersionCodes.S && telephonyManager != null)
                {
                    telephonyManager.Listen(new PodcastPhoneStateListener(), PhoneStateListenerFlags.CallState);
                }
                else if (telephonyManager != null)
                {
                    telephonyManager.RegisterTelephonyCallback(MainExecutor, new PodcastTelephonyCallback());
                }
                perfMonitor.TraceSinceLast("TelephonyService");
#pragma warning restore CS0618 // Type or member is obsolete
#pragma warning restore XA0001 // Find issues with Android API usage

                // The dark style is applied before content is shown; the ThemeChanged handler
                // below re-applies the matching style whenever the selected theme changes later.
                if (ThemeHelper.SelectedTheme == AvailableTheme.Dark)
                {
                    SetTheme(Resource.Style.AppTheme_Dark);
                }

                ThemeHelper.ThemeChanged += (sender, args) =>
                {
                    SetTheme(ThemeHelper.SelectedTheme == AvailableTheme.Dark ? Resource.Style.AppTheme_Dark : Resource.Style.AppTheme_Light);
                };
                perfMonitor.TraceSinceLast("SetTheme");

                // The status bar color and the clearing of translucent bars run on the UI thread;
                // any failure is swallowed so styling never stops startup.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                {
                    try
                    {
                        if (this != null)
                        {
                            RunOnUiThread(() =>
                            {
                                try
                                {
                                    Window.SetStatusBarColor(new Android.Graphics.Color(ContextCompat.GetColor(this, Resource.Color.defaultStatusBarColor)));

                                    Window.ClearFlags(WindowManagerFlags.TranslucentStatus);
                                    Window.ClearFlags(WindowManagerFlags.TranslucentNavigation);
                                }
                                catch
                                {
                                    //Nothing
                                }
                            });
                        }
                    }
                    catch
                    {
                        //Nothing
                    }
                }

                // Starts App Center with analytics and crash reporting, which
                // ErrorManagementService's exception records rely on.
                AppCenter.Start("YOUR_APPCENTER_APP_SECRET", typeof(Analytics), typeof(Crashes));

                // Started without awaiting; the permission prompt comes five seconds after launch
                // rather than during startup.
                AskForNotificationPermissionOnceAsync();
                TaskUtilities.FireAndForgetSafeAsync(ServiceLocatorPodcast.IncitationToDonateService.ManageIncitationToDonateAsync());
            }

            // Handles the intent that launched the activity; intents received later while it
            // exists come through OnNewIntent.
            TaskUtilities.FireAndForgetSafeAsync(ManageNewIntentAsync(Intent));
        }

        // The 5000 ms delay leaves startup time to finish before the one-time notification
        // permission request is shown.
        private async Task AskForNotificationPermissionOnceAsync()
        {
            await Task.Delay(5000);
            ServiceLocatorPodcast.MessageService.AskForNotificationPermissionOnce(false);
        }

        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);

            // Only a change of the computed theme (for example, the system switching to night mode
            // under UiMode) rebuilds the UI; orientation or size changes return here.
            var nextTheme = ThemeHelper.ComputeSelectedTheme();
            if (nextTheme == ThemeHelper.SelectedTheme)
            {
                return;
            }

            ThemeHelper.RefreshSelectedTheme();

            // The root page of the current tab's navigation stack decides which tab the rebuilt
            // home page opens on. Example: the Stats tab with StatsPage at stack[0] gives new
            // HomePage(StartPage.Stats); an empty stack or an unlisted page type gives
            // HomePage(null).
            var homePage = Microsoft.Maui.Controls.Application.Current.Windows[0].Page as HomePage;
            Type currentPageType = null;
            var stack = homePage?.CurrentPage?.Navigation?.NavigationStack;
            if (stack != null && stack.Count > 0)
            {
                currentPageType = stack[0]?.GetType();
            }

            HomePage newHomepage;
            if (currentPageType == typeof(PodcastsListPage))
            {
                newHomepage = new HomePage(StartPage.PodcastsList);
            }
            else if (currentPageType == typeof(EpisodesListPage))
            {
                newHomepage = new HomePage(StartPage.EpisodeList);
            }
            else if (currentPageType == typeof(CurrentlyPlayingPage))
            {
                newHomepage = new HomePage(StartPage.Player);
            }
            else if (currentPageType == typeof(StatsPage))
            {
                newHomepage = new HomePage(StartPage.Stats);
            }
            else if (currentPageType == typeof(SearchPage))
            {
                newHomepage = new HomePage(StartPage.Discover);
            }
            else
            {
                newHomepage = new HomePage(null);
            }

            // Replacing the window's page rebuilds every view, so all views pick up the refreshed
            // theme resources.
            Microsoft.Maui.Controls.Application.Current.Windows[0].Page = newHomepage;
        }

        protected override void OnDestroy()
        {
            // In debug mode a notification reports when the activity is destroyed.
            if (SettingsService.IsDebugEnabled)
            {
                ServiceLocatorPodcast.MessageService.DisplayDebugNotificationAsync("Podcast killed", "Debug");
            }

            base.OnDestroy();
        }

        // Gets the shared Cast context on its own single-thread executor. On success it marks Cast
        // as supported, points the listener at the audio service, publishes the session manager,
        // and immediately runs the resume logic, because the first OnResume may already have
        // returned while _isCastSupported was still false.
        private async Task RegisterMediaSessionManagerAsync()
        {
            try
            {
                var castContext = (CastContext)await CastContext.GetSharedInstance(
                        Android.App.Application.Context,
                        Java.Util.Concurrent.Executors.NewSingleThreadExecutor());

                _isCastSupported = true;

                _MediaSessionManagerListener.TargetService = ServiceLocatorPodcast.AudioService;
                _mediaSessionManagerTcs.SetResult(castContext?.SessionManager);
                await ResumeCastSystemAsync();
            }
            catch (Exception)
            {
                // Any failure, such as Cast being unavailable on the device, leaves Cast marked
                // unsupported, and the resume and pause handlers do nothing from then on.
                _isCastSupported = false;
            }
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            ManageAggregateException(e.Exception);
        }

        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            // While audio is casting and the Cast service is supported, the volume keys change the
            // remote device's volume; returning true consumes the key so the phone's own stream
            // volume is not changed.
            if (keyCode == Keycode.VolumeUp && ServiceLocator.TryResolve(out ICastService castService)
                && castService.IsSupported && ServiceLocatorPodcast.AudioService.IsCasting)
            {
                castService.VolumeUpAsync();
                return true;
            }
            else if (keyCode == Keycode.VolumeDown && ServiceLocator.TryResolve(out castService)
                                && castService.IsSupported && ServiceLocatorPodcast.AudioService.IsCasting)
            {
                castService.VolumeDownAsync();
                return true;
            }

            return base.OnKeyDown(keyCode, e);
        }

        // Walks nested AggregateExceptions recursively, so each non-aggregate exception at any
        // depth is recorded on its own.
        private void ManageAggregateException(AggregateException e)
        {
            foreach (var innerException in e.InnerExceptions)
            {
                if (innerException is AggregateException inner2)
                {
                    ManageAggregateException(inner2);
                }
                else
                {
                    ErrorManagementService.RecordExceptionForAnalytic(innerException, "MainApplication", nameof(TaskScheduler) + "::" + nameof(TaskScheduler.UnobservedTaskException));
                }
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only a Java exception object is recorded here; other objects in ExceptionObject are
            // passed over by this handler.
            if (e.ExceptionObject is Java.Lang.Exception exception)
            {
                ErrorManagementService.RecordExceptionForAnalytic(exception, "MainApplication", nameof(AppDomain) + "::" + nameof(AppDomain.UnhandledException));
            }
        }

        private void AndroidEnvironment_UnhandledExceptionRaiser(object sender, Android.Runtime.RaiseThrowableEventArgs e)
        {
            ErrorManagementService.RecordExceptionForAnalytic(e.Exception, "MainApplication", nameof(Android.Runtime.AndroidEnvironment) + "::UnhandledException");
        }

        // Detaches the Android runtime exception hook when the activity object is disposed.
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser -= AndroidEnvironment_UnhandledExceptionRaiser;
        }

        // Each resume re-adds the session listener and resyncs the playing state from whatever
        // Cast session is current.
        protected override void OnResume()
        {
            TaskUtilities.FireAndForgetSafeAsync(ResumeCastSystemAsync());

            base.OnResume();
        }

        private async Task ResumeCastSystemAsync()
        {
            if (!_isCastSupported)
            {
                return;
            }

            // Awaits registration, so a resume that arrives before the session manager exists
            // continues once it does.
            var sessionManager = await _mediaSessionManagerTcs.Task;
            var currentSession = sessionManager.CurrentCastSession;

            // Paired with RemoveSessionManagerListener in PauseCastSystemAsync, so the listener is
            // attached only between resume and pause.
            sessionManager.AddSessionManagerListener(_MediaSessionManagerListener);
            ComputeCastPlayingState(currentSession?.RemoteMediaClient);
        }

        // Detaches the Cast listener in the background after the base pause has run.
        protected override void OnPause()
        {
            base.OnPause();

            TaskUtilities.FireAndForgetSafeAsync(PauseCastSystemAsync());
        }

        private async Task PauseCastSystemAsync()
        {
            if (!_isCastSupported)
            {
                return;
            }

            var sessionManager = await _mediaSessionManagerTcs.Task;
            sessionManager.RemoveSessionManagerListener(_MediaSessionManagerListener);
        }

        // Maps the remote client's status onto the audio service with buffering checked first,
        // then paused, then playing; a client in none of these states, a null client or a missing
        // audio service leaves CastingPlayingStatus unchanged.
        internal static void ComputeCastPlayingState(RemoteMediaClient mediaClient)
        {
            if (mediaClient == null)
            {
                return;
            }

            var audioService = ServiceLocatorPodcast.AudioService;
            if (audioService == null)
            {
                return;
            }

            if (mediaClient.IsBuffering)
            {
                audioService.CastingPlayingStatus = PlayingState.Buffering;
            }
            else if (mediaClient.IsPaused)
            {
                audioService.CastingPlayingStatus = PlayingState.Paused;
            }
            else if (mediaClient.IsPlaying)
            {
                audioService.CastingPlayingStatus = PlayingState.Playing;
            }
        }

        // Processing of the new intent starts in the background before the base call; the
        // openPlayerPage extra, when true, switches the home page to the player tab right away.
        protected override void OnNewIntent(Intent intent)
        {
            TaskUtilities.FireAndForgetSafeAsync(ManageNewIntentAsync(intent));
            base.OnNewIntent(intent);

            var openPlayerPage = intent.GetBooleanExtra("openPlayerPage", false);
            if (openPlayerPage)
            {
                HomePage.Instance.SelectPlayerPage();
            }
        }

        // Routes an intent: play-from-search goes to PlayFromSearchAsync, an .opml or .ptbackup
        // URL is imported, and any other URL is sent to the app as an app link (for example an RSS
        // feed to subscribe to). Errors are recorded and shown to the user instead of propagating.
        private static async Task ManageNewIntentAsync(Intent intent)
        {
            try
            {
                if (intent.Action?.Equals("android.media.action.MEDIA_PLAY_FROM_SEARCH", StringComparison.InvariantCultureIgnoreCase) ?? false)
                {
                    await PlayFromSearchAsync(intent);
                    return;
                }

                var fileUrl = (intent?.Data)?.ToString();
                if (string.IsNullOrEmpty(fileUrl))
                {
                    return;
                }
                var fileName = fileUrl;
                bool isBackup = fileName?.EndsWith("ptbackup", StringComparison.OrdinalIgnoreCase) ?? false;
                bool isOpml = fileName?.EndsWith("opml", StringComparison.OrdinalIgnoreCase) ?? false;
                if (fileUrl.StartsWith("content") && !isBackup && !isOpml)
                {
                    string columnName = OpenableColumns.DisplayName;
                    string[] projection = { columnName };
                    using var query = Platform.CurrentActivity.ContentResolver.Query((Android.Net.Uri)intent.Data, projection, null, null, null);
                    if (query != null && query.Count != 0)
                    {
                        // Throws if the provider has no display-name column; the catch below
                        // records and displays that error.
                        var column_index = query.GetColumnIndexOrThrow(columnName);
                        query.MoveToFirst();
                        fileName = query.GetString(column_index);
                        isBackup = fileName?.EndsWith("ptbackup", StringComparison.OrdinalIgnoreCase) ?? false;
                        isOpml = fileName?.EndsWith("opml", StringComparison.OrdinalIgnoreCase) ?? false;
                    }
                }

                if (isOpml)
                {
                    await App.ImportFullOpmlAsync(fileUrl);
                }
                else if (isBackup)
                {
                    await App.ImportFullBackupAsync(fileUrl);
                }
                else
                {
                    // Neither an OPML nor a backup file, so the full URL is passed to the app's
                    // link handling; a string that is not an absolute URI makes the Uri
                    // constructor throw into the catch below.
                    Microsoft.Maui.Controls.Application.Current?.SendOnAppLinkRequestReceived(new Uri(fileUrl));
                }
            }
            catch (Exception ex)
            {
                ErrorManagementService.RecordExceptionForAnalytic(ex, "MainActivity", nameof(ManageNewIntentAsync));
                await ErrorManagementService.DisplayErrorAsync(ex);
            }
        }

        // Answers a voice play-from-search request. With no podcasts known it plays the queue or a
        // top podcast for the user's language; otherwise it matches the request extras against
        // local podcasts and episodes and falls back to playing something local.
        private static async Task PlayFromSearchAsync(Intent intent)
        {
            try
            {
                // The action is checked again because this method is only safe for
                // MEDIA_PLAY_FROM_SEARCH intents.
                if (intent.Action == null)
                    return;

                if (!intent.Action.Equals("android.media.action.MEDIA_PLAY_FROM_SEARCH", StringComparison.InvariantCultureIgnoreCase))
                    return;

                // HowMuchPodcast of zero or below is treated as having no subscriptions, so there
                // is nothing local to search.
                if (SettingsService.HowMuchPodcast <= 0)
                {
                    string likelyLanguage;
                    IAudioService audioServiceClosure = ServiceLocatorPodcast.AudioService;
                    // An existing play queue is resumed instead of fetching anything remotely.
                    if (audioServiceClosure?.PlayQueue?.Any() ?? false)
                    {
                        audioServiceClosure.Play();
                        return;
                    }

                    var availableLanguages = Constants.AvailableLanguages;
                    AvailableLanguage language;
                    try
                    {
                        App.SetupLanguage();
                        // The UI culture's two-letter code is mapped to a language code, with EN
                        // mapped to US. Example: a French culture gives "FR"; if no available
                        // language has that code, FirstOrDefault returns null and the next
                        // fallback picks US.
                        likelyLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName?.ToUpper();
                        if (likelyLanguage == "EN")
                        {
                            likelyLanguage = "US";
                        }
                        language = availableLanguages.FirstOrDefault(it => it.Code == likelyLanguage);
                    }
                    catch (Exception)
                    {
                        language = availableLanguages.FirstOrDefault(it => it.Code == "US");
                    }

                    language = language ?? availableLanguages.FirstOrDefault(it => it.Code == "US");

                    // Takes up to two top podcasts across all genres (empty genre string) for the
                    // chosen language, then resolves the first one's feed from its extracted id.
                    var topPodcasts = await new GetTopPodcastInGenreQuery(string.Empty, language.Code, 2).ExecuteAsync();

                    var topPodcast = topPodcasts.FirstOrDefault();
                    var itunesId = PodcastDetailsViewModel.ExtractItunesId(topPodcast.Id);

                    var podcastsFound = await new GetPodcastFeedUrlFromIdQuery(itunesId).ExecuteAsync();
                    var podcast = podcastsFound.First();

                    // Loads the 20 newest episodes of that podcast; the newest starts playing and
                    // each of the others is then added after the current item.
                    var topEpisodes = await new GetEpisodesListQuery(
                        podcast, 
                        EpisodesSortChoice.DateDsc, 
                        0, 
                        20).ExecuteAsync();

                    await audioServiceClosure.PlayAsync(new PlayQueueItem(podcast, topEpisodes.First()));
                    foreach (var episode in topEpisodes.Skip(1))
                    {
                        await audioServiceClosure.PlayAfterCurrentAsync(new PlayQueueItem(podcast, episode));
                    }

                    return;
                }

                // Standard play-from-search extras; the focus extra stays null when absent, and
                // the others default to empty strings so the substring matches below never receive
                // null.
                string mediaFocus = intent.GetStringExtra("android.intent.extra.focus");
                string query = intent.GetStringExtra("query") ?? string.Empty;
                string album = intent.GetStringExtra("android.intent.extra.album") ?? string.Empty;
                string artist = intent.GetStringExtra("android.intent.extra.artist") ?? string.Empty;
                string genre = intent.GetStringExtra("android.intent.extra.genre") ?? string.Empty;
                string playlist = intent.GetStringExtra("android.intent.extra.playlist") ?? string.Empty;
                string title = intent.GetStringExtra("android.intent.extra.title") ?? string.Empty;

                var audioService = ServiceLocatorPodcast.AudioService;
                // The audio service is initialized before its current item or queue is inspected.
                await audioService.EnsureInitializedAsync();

                string input;
                // Fallback player: with nothing playing and an empty queue, it plays the first
                // unlistened local episode (or the first of all local episodes if none are
                // unlistened) and then adds the first ten episodes of the same list to the queue,
                // skipping any whose podcast is missing from the local lookup. Otherwise it just
                // resumes playback.
                Func<Task> playSomething = async () =>
                {
                    if (audioService.CurrentlyPlaying == null && !(audioService?.PlayQueue?.Any() ?? false))
                    {
                        var localPodcasts = await new GetAllPodcastLocalQuery().ExecuteAsync();
                        var podcastsDic = localPodcasts.ToDictionary(p => p.Id, p => p);

                        var episodes = await new GetAllEpisodesListLocalQuery(hideListenedEpisodes: true).ExecuteAsync();
                        if (!episodes.Any())
                        {
                            episodes = await new GetAllEpisodesListLocalQuery(hideListenedEpisodes: false).ExecuteAsync();
                        }

                        if (episodes.Any())
                        {
                            var episode = episodes.First();
                            if (podcastsDic.TryGetValue(episode.PodcastId, out Podcast podcast))
                            {
                                await audioService.PlayAsync(new PlayQueueItem(podcast, episode));
                            }

                            foreach (var e in episodes.Take(10))
                            {
                                if (podcastsDic.TryGetValue(e.PodcastId, out Podcast podcast2))
                                {
                                    await audioService.AddToQueueAsync(new PlayQueueItem(podcast2, e));
                                }
                            }
                        }
                    }
                    else
                    {
                        audioService.Play();
                    }
                };

                // Searches in this order: local podcast titles, then local episodes, then the
                // fallback player. A title match plays that podcast's latest episode.
                Func<Task> playQueryAsync = async () =>
                {
                    // A general search is being requested. Response depends on context of search

                    var localPodcasts = await new GetAllPodcastLocalQuery().ExecuteAsync();

                    // Case-insensitive substring match; an empty query has IndexOf of 0, so it
                    // matches the first local podcast.
                    var matchingPodcast = localPodcasts.FirstOrDefault(p => p.Title.IndexOf(query, StringComparison.InvariantCultureIgnoreCase) >= 0);
                    if (matchingPodcast != null)
                    {
                        var matchingEpisodes = await new GetLatestsEpisodesOfPodcastLocalQuery(matchingPodcast.Id, 1, false).ExecuteAsync();
                        if (matchingEpisodes.Any())
                        {
                            await audioService.PlayAsync(new PlayQueueItem(matchingPodcast, matchingEpisodes.First()));
                            return;
                        }
                    }

                    // Looks for one local episode matching the query; its podcast must still be in
                    // the local list, otherwise the fallback player runs.
                    var result = await new SearchEpisodeLocalQuery(query, 1).ExecuteAsync();
                    if (result.Any())
                    {
                        var podcasts = await new GetAllPodcastLocalQuery().ExecuteAsync();
                        var podcast = podcasts.FirstOrDefault(p => p.Id == result.First().PodcastId);

                        if (podcast != null)
                        {
                            await audioService.PlayAsync(new PlayQueueItem(podcast, result.First()));
                        }
                        else
                        {
                            await playSomething();
                        }
                    }
                    else
                    {
                        await playSomething();
                    }
                };

                // A request without a focus extra is handled as a general query search.
                if (mediaFocus == null)
                {
                    await playQueryAsync();
                    return;
                }

                switch (mediaFocus)
                {
                    // Unstructured search: an empty query, such as a plain "play podcasts", plays
                    // something; any text goes through the query search.
                    case "vnd.android.cursor.item/*": // Unstructured search
                        {
                            if (string.IsNullOrEmpty(query))
                            {
                                await playSomething();
                            }
                            else
                            {
                                await playQueryAsync();
                            }
                        }
                        break;

                    case MediaStore.Audio.Genres.EntryContentType:
                    case MediaStore.Audio.Artists.EntryContentType:
                    case MediaStore.Audio.Albums.EntryContentType:   // Genre, artist, or album focused search

                        var allPodcasts = await new GetAllPodcastLocalQuery().ExecuteAsync();
                        // The focus decides both the input extra and the podcast field it is
                        // matched against: artist against Author, album against Title, genre
                        // against Genres. Example: an artist focus with "smith" matches a podcast
                        // whose Author contains "Smith" and plays its latest episode.
                        input = mediaFocus == MediaStore.Audio.Artists.EntryContentType ? artist : mediaFocus == MediaStore.Audio.Albums.EntryContentType ? album : genre;

                        var podcast = allPodcasts
                            .Where(p => (mediaFocus == MediaStore.Audio.Artists.EntryContentType ? p.Author : mediaFocus == MediaStore.Audio.Albums.EntryContentType ? p.Title : p.Genres).IndexOf(input, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            .FirstOrDefault();

                        if (podcast != null)
                        {
                            var latestEpisodes = await new GetLatestsEpisodesOfPodcastLocalQuery(podcast.Id, 1, false).ExecuteAsync();
                            if (latestEpisodes.Any())
                            {
                                await audioService.PlayAsync(new PlayQueueItem(podcast, latestEpisodes.First()));
                                return;
                            }
                        }

                        await playSomething();
                        break;

                    // Playlist and song focused searches have no podcast equivalent here and go to
                    // the fallback player; any other focus does nothing.
                    case MediaStore.Audio.Playlists.EntryContentType: // Playlist-focused search
                        await playSomething();
                        break;

                    case MediaStore.Audio.Media.EntryContentType: // Song-focused search
                        await playSomething();
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                ErrorManagementService.RecordExceptionForAnalytic(ex, "MainActivity", nameof(PlayFromSearchAsync));
                // The error display is fired without awaiting, so the search handler finishes
                // right after recording.
                ErrorManagementService.DisplayErrorAsync(ex).FireAndForgetSafeAsync();
            }
        }

        // Results from the file chooser are routed by request code to the OPML or full backup
        // import; a cancelled chooser has no data, so the import receives a null string.
        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (requestCode == DroidBackupAndRestoreService.FILE_CHOOSER_OPML_REQUEST_CODE)
            {
                var file = (data?.Data)?.ToString();
                await App.ImportFullOpmlAsync(file);
            }
            else if (requestCode == DroidBackupAndRestoreService.FILE_CHOOSER_FULL_REQUEST_CODE)
            {
                var file = (data?.Data)?.ToString();
                await App.ImportFullBackupAsync(file);
            }
        }

        /// <summary>
        /// Document what we want R8/ProGuard not to touch in proguard-rules.pro
        /// </summary>
        private static void KeepTheseTypes()
        {
            // Each statement names a dialog-related type from code: the AppCompat alert layout,
            // dialog title and button bar widgets, and the AlertDialog builder and dialog.
            var alertDialogLayout = new AlertDialogLayout(Instance);
            var dialogTitle = new DialogTitle(Instance);
            var buttonBarLayout = new ButtonBarLayout(Instance, null);

            var builder = new AlertDialog.Builder(Instance);
            var dialog = builder.Create();
            builder.Dispose();
            dialog.SetCanceledOnTouchOutside(true);
            dialog.Show();
        }
    }
}
