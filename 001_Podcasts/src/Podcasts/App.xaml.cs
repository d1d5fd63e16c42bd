/*
 * Sets up the MAUI application and handles its lifecycle, incoming links and library imports. The
 * constructor registers shared value converters as resources, applies the saved language and
 * theme, and starts background sync management. OnStart runs InitAsync in the background, and
 * InitAsync completes IsInitTask so other code can await the end of startup. Links ending in opml
 * or ptbackup are not handled by OnAppLinkRequestReceived; ImportFullOpmlAsync and
 * ImportFullBackupAsync take a file path instead. The backup import swaps the database file on
 * disk, so the connection must be closed before the swap and reinitialised after it.
 */
using System.Globalization;
using System.IO.Compression;
using Podcasts.DataAccess;
using Podcasts.DataAccess.Infra;
using Podcasts.Domain;
using Podcasts.Domain.Enums;
using Podcasts.Helpers;
using Podcasts.Helpers.Helpers;
using Podcasts.Infra;
using Podcasts.Pages;
using Podcasts.Services;
using Application = Microsoft.Maui.Controls.Application;
using Podcasts.i18n;
using Podcasts.Models;

namespace Podcasts;

public class App : Application
{
    /// <summary>
    /// Static, so one completion source serves the whole process. It is only ever given a result,
    /// never an exception, so awaiting IsInitTask does not throw.
    /// </summary>
    private static readonly TaskCompletionSource<bool> _InitTcs = new();

    public static Task IsInitTask => _InitTcs.Task;

    public App()
    {
        using var perfMonitor = new PerfMonitor("App creation");

        // These converters are registered on Current.Resources in code, so they exist before any
        // page that looks them up by key is built.
        Current.Resources["PlayingStatusConverter"] = new PlayingStatusConverter();
        Current.Resources["BufferingReasonLevelToColorConverter"] = new BufferingReasonLevelToColorConverter();
        Current.Resources["BufferingReasonLevelToFontSizeConverter"] = new BufferingReasonLevelToFontSizeConverter();
        Current.Resources["BufferingReasonLevelToFontAttributeConverter"] = new BufferingReasonLevelToFontAttributeConverter();
        Current.Resources["IsNotNullConverter"] = new IsNotNullConverter();

        Current.Resources["SearchPageButtonContentLayout"] = new Microsoft.Maui.Controls.Button.ButtonContentLayout(Microsoft.Maui.Controls.Button.ButtonContentLayout.ImagePosition.Top, 0);

        Current.Resources["IsHigherThanZeroToVisibleConverter"] = new IsHigherThanXVisibleConverter();
        // The same converter type serves both keys. One keeps its default threshold and one sets
        // HowMuch to 2.
        Current.Resources["IsHigherThanTwoToVisibleConverter"] = new IsHigherThanXVisibleConverter { HowMuch = 2 };
        Current.Resources["BooleanToOpacityConverter"] = new BooleanToSomethingConverter { IfTrue = 1, IfFalse = 0.4 };
        Current.Resources["IsListenedToColorConverter"] = new BooleanToSomethingConverter { IfTrue = Colors.Green, IfFalse = Colors.Red };

        Current.Resources["IsInLibraryToColorConverter"] = new BooleanToSomethingConverter { IfTrue = Colors.Red, IfFalse = ThemeHelper.MainColor };

        // IfFalse is null here, unlike the other BooleanToSomethingConverter entries, which give
        // concrete values for both cases.
        Current.Resources["IsTrueToSomething"] = new BooleanToSomethingConverter { IfTrue = 1, IfFalse = null };
        Current.Resources["BlankLine"] = "\n";

        // Each TraceSinceLast call records the time since the previous mark under the given label.
        perfMonitor.TraceSinceLast("InitializeComponent");

        SetupLanguage();

        perfMonitor.TraceSinceLast("SetupLanguage");

        ThemeHelper.UpdateTheme();

        perfMonitor.TraceSinceLast("UpdateTheme");

        perfMonitor.TraceSinceLast("HomePage");

        // Not awaited, so the constructor goes on while sync management starts or stops.
        ServiceLocatorPodcast.BackgroundSyncManagementService.StartOrDisableAsync();

        perfMonitor.TraceSinceLast("IBackgroundSyncManagementService StartOrDisableAsync");
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        // Every window created gets its own new HomePage as its root page.
        return new Window(new HomePage());
    }

    /// <summary>
    /// Sets both the current and the default thread cultures. Threads started later then use the
    /// selected language as well as the calling thread.
    /// </summary>
    public static void SetupLanguage()
    {
        try
        {
            // If SelectedLanguage is not a culture name .NET accepts, the constructor throws and
            // the catch falls back to "en".
            var culture = new CultureInfo(SettingsService.SelectedLanguage);
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.CurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
        catch
        {
            var culture = new CultureInfo("en");
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.CurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }

        LinkMePlease();
    }

    static void LinkMePlease()
    {
        // The OS version string is not expected to equal this literal, so the calendar
        // constructors are referenced here but not run.
        if (Environment.OSVersion.ToString() == "_never_POSSIBLE_")
        {
            var c = new ChineseLunisolarCalendar();
            var h = new HebrewCalendar();
            var hj = new HijriCalendar();
            var j = new JapaneseCalendar();
            var jl = new JapaneseLunisolarCalendar();
            var k = new KoreanCalendar();
            var kl = new KoreanLunisolarCalendar();
            var p = new PersianCalendar();
            var t = new TaiwanCalendar();
            var tl = new TaiwanLunisolarCalendar();
            var th = new ThaiBuddhistCalendar();
            var u = new UmAlQuraCalendar();
        }
    }

    protected override void OnStart()
    {
        DesignTimeHelper.TurnOffDesignMode();
        // InitAsync waits two seconds before it initialises services, so OnStart returns at once
        // and does not hold up the first screen.
        InitAsync().FireAndForgetSafeAsync();
    }

    protected override void OnAppLinkRequestReceived(Uri uri)
    {
        base.OnAppLinkRequestReceived(uri);

        var absolute = uri.AbsoluteUri;
        // Links ending in opml or ptbackup are skipped here. Patreon links are treated as feed
        // addresses. Any other link that does not start with "content" is passed on as a directory
        // link.
        if (absolute.EndsWith("opml", StringComparison.InvariantCultureIgnoreCase) == false && absolute.EndsWith("ptbackup", StringComparison.InvariantCultureIgnoreCase) == false)
        {
            if (absolute.IndexOf("patreon.com", StringComparison.InvariantCultureIgnoreCase) > 0)
            {
                _ = OpenRssLinkAsync(uri.OriginalString);
            }
            else if (uri.OriginalString.StartsWith("content", StringComparison.InvariantCultureIgnoreCase) == false)
            {
                _ = OpenItunesLinkAsync(uri.OriginalString);
            }
        }
    }

    static async Task OpenRssLinkAsync(string originalString)
    {
        var podcast = new Podcast();
        podcast.FeedUrl = originalString;

        INavigation? nav = null;

        // The home page may not exist yet when a link arrives at launch. This tries 11 times, 600
        // ms apart, about 6.6 seconds in all. If no navigation shows up by then, the link is
        // dropped.
        for (int i = 0; i <= 10; i++)
        {
            nav = HomePage.Instance?.CurrentPage?.Navigation;
            if (nav is not null)
                break;

            await Task.Delay(600);
        }

        // PushAsync is not awaited, so a failure while pushing the page is not seen by this
        // method.
        nav?.PushAsync(new PodcastDetailsPage(podcast), true);
    }

    static async Task OpenItunesLinkAsync(string originalString)
    {
        var podcast = new Podcast();

        INavigation? nav = null;

        for (int i = 0; i <= 10; i++)
        {
            nav = HomePage.Instance?.CurrentPage?.Navigation;
            if (nav is not null)
                break;

            await Task.Delay(600);
        }

        nav?.PushAsync(new PodcastDetailsPage(podcast, originalString), true);
    }

    public static async Task ImportFullOpmlAsync(string absolute)
    {
        try
        {
            if (absolute is null)
                return;

            _ = ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.Import_OpmlFileReceivedMessage);

            // Read file
            var content = string.Empty;
            using (var stream = await ServiceLocatorPodcast.FilesService.OpenFileAsync(absolute))
            using (var reader = new StreamReader(stream))
                content = await reader.ReadToEndAsync();

            // Get existing podcast in library
            var alreadyInLibrary = await new GetInfoOnHomeLocalQuery().ExecuteAsync();

            // Parse Opml
            var podcastFromOpml = ServiceLocatorPodcast.BackupAndRestoreService.ReadOpml(content);

            // Check if we will import something
            var toImport = podcastFromOpml.Where(p => alreadyInLibrary.All(aI => !aI.PodcastId.Equals(p.FeedUrl, StringComparison.InvariantCultureIgnoreCase))).ToList();

            if (toImport.Count == 0)
            {
                Current.Windows[0].Page.DisplayAlert(
                    Translations.Import_OpmlConfirmTitle,
                    Translations.Import_OpmlAllAlreadyImported,
                    Translations.Global_Ok);
                return;
            }

            // With 2 feeds the plural text is used and gets the arguments 2 and "s". With 1 feed
            // the singular text gets 1 and "".
            var message = toImport.Count > 1 ? Translations.Import_OpmlConfirmMessageFormatPlural : Translations.Import_OpmlConfirmMessageFormat;

            var userOk = await Current.Windows[0].Page.DisplayAlert(
                    Translations.Import_OpmlConfirmTitle,
                    string.Format(message, toImport.Count, toImport.Count > 1 ? "s" : ""),
                    Translations.Global_Ok,
                    Translations.Global_Cancel);

            if (userOk)
            {
                var success = 0;
                foreach (var podcast in toImport)
                {
                    // Each podcast is inserted and its episodes fetched on its own. A failure is
                    // logged and leaves success unchanged, and the loop goes on to the next feed.
                    try
                    {
                        await new InsertPodcastInLibraryQuery(podcast).ExecuteAsync();
                        await new GetEpisodesListQuery(podcast, EpisodesSortChoice.DateDsc).ExecuteAsync();

                        // The home info is rebuilt after every insert, so the stored podcast count
                        // and the refreshed views follow each feed as it is added.
                        SettingsService.HowMuchPodcast = (await new CreateInfoOnHomeQuery().ExecuteAsync()).Count;
                        Mediator.RaiseRefreshNeeded();
                        success++;
                    }
                    catch (Exception ex)
                    {
                        ex.WriteLineIfDebuggerAttached();
                    }
                }

                var successMessage = success > 1 ? Translations.Import_OpmlSuccesFormatPlural : Translations.Import_OpmlSuccesFormat;
                Current.Windows[0].Page.DisplayAlert(
                                    Translations.Import_OpmlConfirmTitle,
                                    string.Format(successMessage, success, success > 1 ? "s" : ""),
                                    Translations.Global_Ok);
            }
        }
        catch (Exception ex)
        {
            // Errors from reading, parsing or asking the user end here: they are recorded for
            // analytics and shown to the user.
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(App), nameof(ImportFullOpmlAsync));
            ErrorManagementService.DisplayErrorAsync(ex);
        }
    }

    public static async Task ImportFullBackupAsync(string absolute)
    {
        try
        {
            var userOk = await Current.Windows[0].Page.DisplayAlert(
                    Translations.Import_FullConfirmTitle,
                    Translations.Import_FullConfirmMessage,
                    Translations.Global_Ok,
                    Translations.Global_Cancel);

            if (userOk)
            {
                // A second confirmation is needed because the steps below replace the whole
                // library database.
                var userOkAgain = await Current.Windows[0].Page.DisplayAlert(
                    Translations.Import_FullConfirmAgainTitle,
                    Translations.Import_FullConfirmAgainMessage,
                    Translations.Global_Ok,
                    Translations.Global_Cancel);

                if (userOkAgain == false)
                    return;

                // Get opened zip file
                using (var compressedStream = await ServiceLocatorPodcast.FilesService.OpenFileAsync(absolute))
                {
                    var dbPath = await StandardQueryBase.GetPathToDbAsync(false);

                    // Unzip file
                    using (var stream = new GZipStream(compressedStream, CompressionMode.Decompress))
                    {
                        var audioService = ServiceLocatorPodcast.AudioService;

                        // Playback is stopped so that nothing uses the library while the file is
                        // swapped. If stopping fails, the failure is only logged and the import
                        // goes on.
                        try
                        {
                            audioService.Stop();
                            await audioService.ClearPlayQueueAsync();
                        }
                        catch (Exception ex)
                        {
                            ex.WriteLineIfDebuggerAttached();
                        }

                        // The connection is closed before the database file is renamed, so the
                        // file is not in use while it is moved.
                        await StandardQueryBase.CloseConnectionAsync();

                        var oldPath = dbPath + ".old";

                        // File.Move without overwrite throws if the target exists, so a .old file
                        // left by an earlier import is deleted first.
                        if (File.Exists(oldPath))
                            File.Delete(oldPath);

                        File.Move(dbPath, oldPath);

                        // The -shm and -wal files belong to the database being replaced. They are
                        // deleted so they are not read together with the restored file.
                        var dbShmPath = dbPath + "-shm";
                        if (File.Exists(dbShmPath))
                            File.Delete(dbShmPath);

                        var dbWalPath = dbPath + "-wal";
                        if (File.Exists(dbWalPath))
                            File.Delete(dbWalPath);

                        try
                        {
                            // FileMode.Create makes a new file or truncates an old one. Data that
                            // is not valid gzip makes CopyTo throw, which leads to the restore in
                            // the catch below.
                            using (FileStream dbStream = File.Open(dbPath, FileMode.Create))
                            {
                                stream.CopyTo(dbStream);
                                await dbStream.FlushAsync();
                            }
                        }
                        catch
                        {
                            // not a backup (or a broken one): the library as it was
                            File.Move(oldPath, dbPath, true);
                            await StandardQueryBase.CloseConnectionAsync(); // a query run meanwhile may have opened the file that was no backup
                            // After the old database is put back, the rethrow sends the error to
                            // the outer catch, which records it and shows it.
                            throw;
                        }
                    }
                }

                await StandardQueryBase.CloseConnectionAsync(); // a query run meanwhile may have opened the old file again
                // Only after the new file is in place is the query layer reinitialised, so later
                // queries open the restored database. The .old copy stays on disk.
                StandardQueryBase.ReInit();

                // All downloads are deleted after the new database is opened, presumably because
                // the restored library's records may not match the files already on the device.
                await new DeleteAllDownloadsQuery().ExecuteAsync();

                _ = ServiceLocatorPodcast.MessageService.DisplayToastAsync(Translations.Import_Full_Success);

                Mediator.RaiseRefreshNeeded();
                HomePage.Instance!.SelectPodcastsPage();
            }
        }
        catch (Exception ex)
        {
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(App), nameof(ImportFullBackupAsync));
            ErrorManagementService.DisplayErrorAsync(ex);
        }
    }

    static async Task InitAsync()
    {
        try
        {
            // This two-second wait delays service start-up after launch. IsInitTask stays
            // incomplete until it ends.
            await Task.Delay(2_000);

            await ServiceLocatorPodcast.DownloadService.InitAsync();

            // Synchronisation is started without awaiting, so IsInitTask completes without waiting
            // for sync to finish.
            _ = ServiceLocatorPodcast.SynchronizationService.StartAsync("starting app");

            _InitTcs.TrySetResult(true);
        }
        catch (Exception ex)
        {
            // The task is completed with false on failure, so code awaiting startup carries on and
            // can check the result.
            _InitTcs.TrySetResult(false);
            ErrorManagementService.RecordExceptionForAnalytic(ex, nameof(Application), nameof(InitAsync));
        }
    }

    /// <summary>
    /// Set by OnSleep and OnResume so other code can tell whether the app is in the background.
    /// </summary>
    public static bool IsSleeping { get; set; }

    protected override void OnSleep()
    {
        IsSleeping = true;
        Mediator.RaiseAppForegroundStateChanged(false);
    }

    protected override void OnResume()
    {
        IsSleeping = false;
        Mediator.RaiseAppForegroundStateChanged(true);

        // The null-conditional operators skip a service that is not available, and neither call is
        // awaited.
        _ = ServiceLocatorPodcast.SynchronizationService?.StartAsync("resuming app");
        _ = ServiceLocator.Resolve<ICastService>()?.RefreshAsync();
    }
}
