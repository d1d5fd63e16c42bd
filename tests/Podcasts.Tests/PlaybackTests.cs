/*
 * Drives the booted app the way a user would: through its pages, buttons, notifications, media
 * session and intents, against podcasts served by the test server. The tests cover playback, the
 * play queue, the sleep timer, streaming rules and casting. The UserTest constructor snapshots
 * settings, downloads, library and listened episodes, and Dispose puts them back, so each test can
 * change them freely. The helpers share one static page: Open sets it, and Episode, More and
 * Listened read it, so those helpers need an Open call first. Most checks poll with Until until
 * the expected state appears instead of asserting at once.
 */
using Android.Content;
using Android.StandIn;
using Android.Telephony;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.StandIn;
using Podcasts.DataAccess;
using Podcasts.Domain.Enums;
using Podcasts.Droid.Services;
using T = Podcasts.i18n.Translations;

namespace Podcasts.Tests;

/// <summary> The booted app used as a user does, on podcasts of the server. After each test: the player stopped, the queue
/// cleared, the test's downloads, subscriptions and listened episodes undone, the network on Wi-Fi, the settings restored </summary>
public abstract class UserTest : IDisposable
{
    /// <summary>
    /// Ttd is the id passed to Server.FeedUrl for Tech Talk Daily; the other constants are titles
    /// of its episodes. Items keys them by first letter, so Q sits under 'T'.
    /// </summary>
    protected const string Ttd = "1700000001", W = "Welcome to Tech Talk Daily", K = "Keyboards, Clicky or Quiet", B = "Batteries That Last", Q = "The Quiet Server Room", L = "Listener Questions #1";
    /// <summary>
    /// Each name must be a static property of SettingsService: the GetProperty result is
    /// dereferenced, and it is later read and written with a null target. Index i here pairs with
    /// index i of _settings.
    /// </summary>
    static readonly System.Reflection.PropertyInfo[] Settings = ("FastForwardStepInSeconds FastBackwardStepInSeconds PlayingSpeed VolumeIncreaseMultiplicationFactor AllowedStreamingMode "
        + "DownloadEpisodeAddedToPlayQueue DeleteDownloadOfListenedEpisodes DeleteDownloadOfEpisodesNotInPlayqueue SelectedDownloadLocation").Split(' ').Select(n => typeof(SettingsService).GetProperty(n)!).ToArray();
    readonly object?[] _settings;
    readonly HashSet<string> _downloads, _library;
    readonly List<SeenEpisode> _seen;

    /// <summary>
    /// Waits for the queue to clear, then records the baseline; downloads are kept by episode Guid
    /// and podcasts by feed URL, so Dispose can tell which entries the test added.
    /// </summary>
    protected UserTest()
    {
        BootApp(); // the settings are the app's preferences
        Ui(() => A.ClearPlayQueueAsync()).Wait();
        _settings = Settings.Select(p => p.GetValue(null)).ToArray();
        _downloads = Db.Table<DownloadedItem>().ToListAsync().Result.Select(d => d.Guid).ToHashSet();
        _library = Db.Table<Podcast>().ToListAsync().Result.Select(p => p.FeedUrl).ToHashSet();
        _seen = Db.Table<SeenEpisode>().ToListAsync().Result;
    }

    /// <summary>
    /// Undoes the test in sequence: network and cast session first, then settings, timer and queue,
    /// then database rows, and last waits for an empty queue and Stopped status so the next
    /// constructor meets a stopped player.
    /// </summary>
    public void Dispose()
    {
        Network = NetworkKind.Wifi;
        EndCastSession();
        // Pairs each property with the value read for it at construction, by position.
        for (var i = 0; i < Settings.Length; i++) Settings[i].SetValue(null, _settings[i]);
        Run(() => A.SelectAutoShutdown(AutomaticShutdown.None));
        Ui(() => A.ClearPlayQueueAsync());
        // Only downloads absent before the test are deleted, each awaited before the next.
        foreach (var d in Db.Table<DownloadedItem>().ToListAsync().Result.Where(d => !_downloads.Contains(d.Guid)))
            Ui(() => EpisodeDownloadService.Instance.TryDeleteDownloadAsync(d.Guid)).Wait();
        foreach (var p in Db.Table<Podcast>().ToListAsync().Result.Where(p => !_library.Contains(p.FeedUrl)))
            new RemovePodcastFromLibraryQuery(p.FeedUrl).ExecuteAsync().Wait(); // unsubscribed again
        // Restores listened episodes from the full list captured at construction.
        PutBackListenedAsync(_seen).Wait();
        // Recomputed from the home info query once the test's podcasts are gone.
        SettingsService.HowMuchPodcast = new CreateInfoOnHomeQuery().ExecuteAsync().Result.Count;
        Run(Podcasts.Infra.Mediator.RaisePodcastRemoved);
        Until(() => A.IsEmpty && A.PlayingStatus == PlayingState.Stopped);
    }

    protected static IAudioService A => ServiceLocatorPodcast.AudioService;
    protected static R Ui<R>(Func<R> f) => Run(f);
    protected static bool Shows(string text) => FindByText(text) != null;
    /// <summary>
    /// Fails with the text or name as the message when the tap does not succeed.
    /// </summary>
    protected static void Touch(string textOrName) => Assert.True(Tap(Shown(textOrName)), textOrName);

    /// <summary>
    /// Set by Open and read by Episode, More and Listened, so those always act on the page opened
    /// last.
    /// </summary>
    static PodcastDetailsPage _page = null!;

    /// <summary> The page of a podcast of the server, opened on the Podcasts tab, subscribed with its button (unless only looked at) </summary>
    protected static PodcastDetailsPage Open(string id, bool subscribe = true)
    {
        // Tab 1 is the Podcasts tab; the details page is pushed onto whatever page is visible
        // there.
        Home(1);
        Run(() => VisiblePage!.Navigation.PushAsync(_page = new PodcastDetailsPage(new Podcast { FeedUrl = Server.FeedUrl(id) })));
        // Waits for the feed to load, since Touch and Episode would otherwise search an empty
        // list.
        Until(() => _page.ViewModel.Episodes.Count > 0 && !_page.ViewModel.IsLoading);
        // Taps only when the podcast is not yet in the library, then waits until the library state
        // matches the request.
        if (subscribe && !_page.ViewModel.IsInLibrary) Touch(T.Podcast_Subscribe);
        Until(() => _page.ViewModel.IsInLibrary == subscribe);
        return _page;
    }

    /// <summary> An episode of the page opened last </summary>
    protected static PodcastEpisodeViewModel Episode(string title) => _page.ViewModel.Episodes.First(e => e.Data.Title == title);

    /// <summary> The action sheet shown, answered </summary>
    protected static DialogRequest Answer(string choice)
    {
        DialogRequest? sheet = null;
        // Polls until an action sheet is pending, keeping it in sheet; it is returned so callers
        // can check its buttons.
        Until(() => (sheet = PendingDialogs.FirstOrDefault(d => d.Kind == DialogKind.ActionSheet)) != null);
        sheet!.Answer(choice);
        return sheet;
    }

    /// <summary> An episode's actions on its podcast's page (the row's ⋮ button) </summary>
    protected static void More(string title, string choice)
    {
        // Finds the swipe row bound to the episode's view model, then the first Button inside it
        // (null predicate).
        Assert.True(Tap(Find<Button>(null, Find<Podcasts.Controls.SwipeWrapper>(w => w.BindingContext == Episode(title)))!));
        Answer(choice);
    }

    /// <summary> The episode marked listened by the user or not, with the swipe of its row </summary>
    protected static void Listened(string title, bool listened)
    {
        // Swipes only when the state differs, so asking for the current state just confirms it.
        if (Episode(title).IsListened != listened) Swipe(Shown(title), SwipeDirection.Left);
        Until(() => Episode(title).IsListened == listened);
    }

    protected static void Playing(string title) => Until(() => A.CurrentlyPlaying?.Data.Title == title && A.PlayingStatus == PlayingState.Playing);
    /// <summary>
    /// A locally paused player reports Loaded; the casting test checks Paused on
    /// CastingPlayingStatus instead.
    /// </summary>
    protected static void Paused() => Until(() => A.PlayingStatus == PlayingState.Loaded);
    /// <summary>
    /// Titles in queue order; the tests expect the episode being played at index 0.
    /// </summary>
    protected static string[] Queue() => Ui(() => A.PlayQueue.Select(i => i.Data.Title).ToArray());
    protected static void Seek(int seconds) => Ui(() => A.SeekToAsync(seconds)).Wait();
}

public class PlaybackTests : UserTest
{
    const string Cc = "1700000002";

    /// <summary> The Player tab, this episode of Tech Talk Daily played from its podcast's page, the others queued </summary>
    static void Player(string title, params string[] queued)
    {
        Open(Ttd);
        Touch(title);
        Playing(title);
        foreach (var q in queued) More(q, T.Episode_AddToQueue);
        // The playing episode counts as the first queue item, hence queued.Length + 1; Home(0)
        // then shows the Player tab.
        Until(() => Queue().Length == queued.Length + 1);
        Home(0);
    }

    static void Pick(string picker, string item)
    {
        var p = (Picker)FindByName(picker)!;
        // Turns the label into its index among the picker's items.
        SelectPickerItem(p, PickerItems(p).ToList().IndexOf(item));
    }

    /// <summary>
    /// Last throws when no notification with this id was posted, so the player must have been
    /// started before.
    /// </summary>
    static PostedNotification Notification() => Notifications.Last(n => n.Id == 2222);
    static string Stop(string when) => T.Global_AutomaticStop + ": " + when;
    /// <summary>
    /// Null when the episode has no listened record.
    /// </summary>
    static ListenedOrigin? Seen(string title) => Db.FindAsync<SeenEpisode>(Episode(title).Data.Guid).Result?.Origin;
    /// <summary>
    /// Accepts a three-second window: At(645) passes at 645, 646 or 647 s.
    /// </summary>
    static void At(int seconds) => Until(() => A.CurrentlyPlayingPosition >= seconds && A.CurrentlyPlayingPosition < seconds + 3);

    [Fact]
    public void PlayingShowsOnThePlayerTabNotificationAndSession()
    {
        Player(B);
        // 1805000 ms is 1805 s, shown as 30:05; 00:02 then waits for two seconds of progress.
        Shown("30:05");
        Until(() => Shows("00:02") && Shows(B));
        Assert.Equal((B, "Tech Talk Daily - Orbit Studio", true), (Notification().Title, Notification().Text, Notification().Ongoing));
        var session = MediaSessions.Last(s => s.Active);
        Assert.Equal((B, 1805000L, Android.Media.Session.PlaybackStateCode.Playing), (session.Title, session.DurationMs, session.State));
    }

    [Fact]
    public void WhileOnePlaysAnotherIsPlayedQueuedOrPlayedNext()
    {
        Open(Ttd);
        Touch(W);
        Playing(W);
        Touch(K);
        // While W plays, touching another episode offers three choices: Add appends K,
        // play-after-current puts B right behind W, and Play moves Q to the front with W next.
        var sheet = Answer(T.Episode_AddToQueue);
        Assert.Equal([T.Episode_Play, T.Episode_PlayAfterCurrent, T.Episode_AddToQueue], sheet.Buttons);
        Touch(B);
        Answer(T.Episode_PlayAfterCurrent);
        Until(() => Queue().SequenceEqual([W, B, K]));
        Touch(Q);
        Answer(T.Episode_Play);
        Playing(Q);
        Assert.Equal([Q, W, B, K], Queue());
    }

    [Fact]
    public void PauseAndResume()
    {
        Player(B);
        Touch("PlayPauseButton");
        Paused();
        var at = A.CurrentlyPlayingPosition;
        // A little over a second proves the position does not advance while paused.
        Thread.Sleep(1100);
        Assert.Equal(at, A.CurrentlyPlayingPosition);
        Touch("PlayPauseButton");
        Playing(B);
        Until(() => A.CurrentlyPlayingPosition > at);
    }

    [Fact]
    public void StopLeavesNothingPlaying()
    {
        Player(B);
        Touch("StopButton");
        // Stopping clears the current episode and removes every notification with id 2222.
        Until(() => A.CurrentlyPlaying == null && A.PlayingStatus == PlayingState.Stopped && Notifications.All(n => n.Id != 2222));
        Assert.False(((Button)FindByName("StopButton")!).IsEnabled);
    }

    [Fact]
    public void SeekThenStepForwardAndBackward()
    {
        SettingsService.FastForwardStepInSeconds = 45;
        SettingsService.FastBackwardStepInSeconds = 15;
        Player(Q);
        // Trace: 600, +45 gives 645, −15 gives 630; at 630 s the label reads 10:30 (630 − 600 = 30
        // s past minute ten).
        SetSliderValue((Slider)FindByName("PositionSlider")!, 600);
        At(600);
        // These buttons carry the step lengths set above as their text.
        Touch("45″");
        At(645);
        Touch("15″");
        At(630);
        Until(() => Shows($"10:{A.CurrentlyPlayingPosition - 600}"));
    }

    [Fact]
    public void NextPlaysTheFollowingEpisodeTheSkippedOneIsSkipped()
    {
        Player(K, L);
        Touch("NextButton");
        Playing(L);
        Assert.Equal([L], Queue());
        // The skipped K leaves the queue and is recorded as Skip, not Player.
        Assert.Equal(ListenedOrigin.Skip, Seen(K));
    }

    static void QueueButton(string title, string button)
        => Assert.True(Tap(Find<Button>(b => b.Text == button, ItemViews(Find<CollectionView>()!).First(r => (r.Item as PlayQueueItemViewModel)?.Data.Title == title).View)!));

    [Fact]
    public async Task QueueAndPositionAreSavedAndBackAfterARestart()
    {
        Player(W, K, B);
        // From W,K,B: K down gives W,B,K, K up restores W,K,B, and ✕ drops B, leaving W at 300 s
        // and K at 0 in the saved rows.
        QueueButton(K, T.CurrentlyPlaying_PlayqueueDown);
        Until(() => Queue()[2] == K);
        QueueButton(K, T.CurrentlyPlaying_PlayqueueUp);
        Until(() => Queue()[1] == K);
        QueueButton(B, "✕");
        Until(() => Queue().Length == 2);
        Seek(300);
        Touch("PlayPauseButton");
        Paused();
        Assert.Equal([(W, 300), (K, 0)], (await new GetPlayQueueQuery().ExecuteAsync()).Select(i => (i.Title, i.CurrentPosition)));

        // Stopping the running audio service and initializing again must rebuild from the
        // database: W at 300 s (05:00), Loaded rather than Playing, same queue.
        StopService(RunningServices.First(s => s is AudioServiceBase).GetType());
        await Ui(() => A.EnsureInitializedAsync());
        Until(() => A.CurrentlyPlaying?.Data.Title == W && Shows("05:00"));
        Assert.Equal((300, PlayingState.Loaded, $"{W}|{K}"), (A.CurrentlyPlayingPosition, A.PlayingStatus, string.Join("|", Queue())));
        // Clearing must also empty the saved queue rows.
        Touch(T.CurrentlyPlaying_ClearPlayqueue);
        Until(() => Shows(T.CurrentlyPlaying_Empty));
        Assert.Empty(await new GetPlayQueueQuery().ExecuteAsync());
    }

    [Fact]
    public void SpeedPickedMakesTheEpisodeGoFaster()
    {
        Player(L);
        Pick("SpeedPicker", "5.0x");
        Assert.Equal(5f, SettingsService.PlayingSpeed);
        var from = A.CurrentlyPlayingPosition;
        Until(() => A.CurrentlyPlayingPosition >= from + 10, 4); // 10 s in 2
    }

    [Fact]
    public void MoreOrFewerSpeedChoicesKeepTheSpeed()
    {
        Player(L);
        Pick("SpeedPicker", "1.5x");
        // Each round switches the choice list: with more choices the same speed is labelled 1.50x,
        // with fewer 1.5x; the speed stays 1.5 and playback keeps advancing.
        foreach (var (choice, selected) in new[] { (T.Global_MoreChoice, "1.50x"), (T.Global_LessChoice, "1.5x") })
        {
            var at = A.CurrentlyPlayingPosition;
            Pick("SpeedPicker", choice);
            Until(() => ((AvailableValue<float>)((Picker)FindByName("SpeedPicker")!).SelectedItem!).Label == selected);
            Assert.Equal((1.5f, choice == T.Global_MoreChoice), (SettingsService.PlayingSpeed, SettingsService.MoreChoicesForPlayingSpeed));
            Until(() => A.CurrentlyPlayingPosition > at);
        }
    }

    [Fact]
    public void VolumeBoostPickedIsKeptAndShownAsCurrent()
    {
        Player(L);
        Pick("VolumePicker", "+100%");
        Assert.Equal(3f, SettingsService.VolumeIncreaseMultiplicationFactor);
        // The value in use is marked in the item list by a suffix, and playback must go on.
        Until(() => PickerItems((Picker)FindByName("VolumePicker")!).Contains("+100% - " + T.Global_CurrentValue));
        Playing(L);
    }

    [Fact]
    public void SleepTimerCountsMinutesOrWaitsForTheEpisodeEndThenIsPickedAgain()
    {
        Player(K, L);
        Pick("AutomaticStopPicker", T.Global_AutomaticStop_5minutes);
        // Either label passes because the countdown may already have ticked; the next check
        // requires it to keep counting.
        Until(() => Shows(Stop("05:00")) || Shows(Stop("04:59")));
        Until(() => Shows(Stop("04:58")) || Shows(Stop("04:57")), 4);
        Pick("AutomaticStopPicker", T.Global_AutomaticStop_AfterThisEpisode);
        Until(() => Shows(Stop(T.Global_AutomaticStop_AfterThisEpisode)));
        Seek(1322); // it has run: the next one waits; the same choice again
        // Once K ends, L is current and the after-this-episode label is gone; picking the same
        // choice again must still take effect.
        Until(() => A.CurrentlyPlaying?.Data.Title == L && !Shows(Stop(T.Global_AutomaticStop_AfterThisEpisode)));
        Pick("AutomaticStopPicker", T.Global_AutomaticStop_AfterThisEpisode);
        Until(() => Shows(Stop(T.Global_AutomaticStop_AfterThisEpisode)));
    }

    [Fact]
    public void AnEpisodeEndedIsListenedByThePlayerTheNextStarts()
    {
        Player(W, Q);
        // Seeking to 752 s is expected to reach W's end, so the player records it with origin
        // Player and starts Q.
        Seek(752);
        Playing(Q);
        Assert.Equal([Q], Queue());
        Assert.Equal(ListenedOrigin.Player, Seen(W));
    }

    [Fact]
    public void PlayHistoryListsTheChosenOrigin()
    {
        Open(Cc);
        // Unmarking then marking again makes this episode listened by the user, whatever its state
        // before.
        Listened("Soldering Without Tears", false);
        Listened("Soldering Without Tears", true);
        Player(W, K);
        Seek(752);
        Playing(K);
        Touch(T.Player_AccessYourFullPlayHistory);
        var history = (PlayHistoryPage)VisiblePage!;
        // Requires the title both in the view model's groups and on screen.
        bool Lists(string title) => Ui(() => history.ViewModel.EpisodesGroups?.SelectMany(g => g).Any(e => e.Data.Title == title) == true) && Shows(" " + title);
        void Origin(int choice)
        {
            Touch(T.ResourceManager.GetString("Global_Change")!);
            // Answers the latest dialog with the item at the given index.
            AnswerDialogItem(Dialogs.Count - 1, choice);
        }

        // The default listing holds W, finished by the player, and not the user-marked episode.
        Until(() => Lists(W) && !Lists("Soldering Without Tears"));
        Origin(2); // marked by the user
        Until(() => Lists("Soldering Without Tears") && !Lists(W));
        Origin(1); // the player, as before
        Open(Cc);
        // Leaves the episode unlistened again.
        Listened("Soldering Without Tears", false);
    }

    [Fact]
    public void NotificationActionsPauseResumeStepAndSkip()
    {
        Player(Q, L);
        // Action 1 toggles pause and play, its label turning to Play while paused; from 100 s
        // action 2 lands in [130,133), action 0 then in [120,123), and action 3 skips to L.
        PressNotificationAction(2222, 1);
        Until(() => A.PlayingStatus == PlayingState.Loaded && Notification().Actions[1] == T.Global_Play);
        PressNotificationAction(2222, 1);
        Playing(Q);
        Seek(100);
        PressNotificationAction(2222, 2);
        At(130);
        PressNotificationAction(2222, 0);
        At(120);
        PressNotificationAction(2222, 3);
        Playing(L);
    }

    [Fact]
    public void MediaSessionCallbacksPauseResumeSeekAndSkip()
    {
        Player(B, K);
        var controls = MediaSessionCallback!;
        Run(controls.OnPause);
        Paused();
        Run(controls.OnPlay);
        Playing(B);
        // OnSeekTo takes milliseconds: 1,000,000 ms is 1000 s.
        Run(() => controls.OnSeekTo(1_000_000));
        At(1000);
        Run(controls.OnSkipToNext);
        Playing(K);
    }

    [Fact]
    public async Task AndroidAutoBrowsesAndPlays()
    {
        var page = Open(Cc);
        // The browse root holds exactly one item for this podcast, keyed by its feed URL and
        // browsable; its children must be the page's unlistened episodes in the same order, each
        // playable.
        var podcast = Assert.Single(await BrowseAsync(), p => p.MediaId == Server.FeedUrl(Cc));
        Assert.Equal((page.ViewModel.Podcast.Title, true), (podcast.Title, podcast.Browsable));
        var episodes = await BrowseAsync(podcast.MediaId);
        Assert.Equal(page.ViewModel.Episodes.Where(e => !e.IsListened).Select(e => e.Data.Title), episodes.Select(e => e.Title));
        Assert.All(episodes, e => Assert.True(e.Playable));
        // ^1 is the last child; playing it by media id must start that episode.
        Run(() => MediaSessionCallback!.OnPlayFromMediaId(episodes[^1].MediaId, null));
        Playing("Your First Blinking Light");
    }

    [Fact]
    public async Task VoiceSearchPlaysTheNamedPodcast()
    {
        Open(Cc);
        // A play-from-search intent naming a word of the subscribed podcast plays Sensors
        // Everywhere.
        NewIntent(new Intent("android.media.action.MEDIA_PLAY_FROM_SEARCH").PutExtra("query", "circuits"));
        Playing("Sensors Everywhere");
        // nothing found in the library (the latest episode is of a podcast only looked at), nothing queued: the library's
        // latest episode plays, the next ones queued after it; so for a search of the phone and one of Android Auto
        Open("1700000003", subscribe: false);
        foreach (var p in (await new GetAllPodcastLocalQuery().ExecuteAsync()).Where(p => !p.FeedUrl.StartsWith(Server.BaseUrl)))
            await new RemovePodcastFromLibraryQuery(p.FeedUrl).ExecuteAsync(); // other tests' podcasts: their episodes are newer, and no server has them
        // Expected result of a search with no match: the ten newest library episodes, the first
        // playing and all of them queued.
        var latest = (await new GetAllEpisodesListLocalQuery(true).ExecuteAsync()).Take(10).Select(e => e.Title).ToArray();
        foreach (var search in new Action[] { () => NewIntent(new Intent("android.media.action.MEDIA_PLAY_FROM_SEARCH").PutExtra("query", "zzz")),
            () => Run(() => MediaSessionCallback!.OnPlayFromSearch("zzz", null)) })
        {
            // Each path starts from an empty, stopped player so the queue comparison is exact.
            await Ui(() => A.ClearPlayQueueAsync());
            Until(() => A.IsEmpty && A.PlayingStatus == PlayingState.Stopped);
            search();
            Playing(latest[0]);
            Until(() => Queue().SequenceEqual(latest));
        }
    }

    [Fact]
    public void BecomingNoisyAndAnIncomingCallPauseAlsoOnAndroid12()
    {
        Player(B);
        // Becoming noisy pauses; the user then resumes.
        SendBecomingNoisy();
        Paused();
        Touch("PlayPauseButton");
        Playing(B);
        SimulateRecording(true); // another app records: paused until it ends, then not played again by a later change
        Paused();
        SimulateRecording(false);
        Playing(B);
        Touch("PlayPauseButton");
        Paused();
        // Another end of recording while paused by the user must not resume, checked after a short
        // wait.
        SimulateRecording(false);
        Thread.Sleep(1100);
        Assert.Equal(PlayingState.Loaded, A.PlayingStatus);
        Touch("PlayPauseButton");
        Playing(B);
        SimulateCall(CallState.Ringing, "0123");
        Paused();
        SimulateCall(CallState.Idle);
        SdkInt = Android.OS.BuildVersionCodes.S; // the app started again on Android 12
        try
        {
            DestroyActivity();
            LaunchMainActivity();
            Touch("PlayPauseButton");
            Playing(B);
            SimulateCall(CallState.Ringing, "0123");
            Paused();
            SimulateCall(CallState.Idle);
        }
        finally
        {
            // Restored in finally so later tests run with the R value even if this one fails.
            SdkInt = Android.OS.BuildVersionCodes.R;
        }
    }

    [Fact]
    public void OnWifiOnlyStreamingWaitsForWifi()
    {
        SettingsService.AllowedStreamingMode = StreamingModes.Wifi_DownloadedItems;
        Network = NetworkKind.Mobile;
        Open(Ttd);
        Touch(K);
        Home(0);
        // On mobile data with Wi-Fi-only streaming, the touched episode waits:
        // WaitingForPlayerLoad status, with the reason shown on screen and as notification text;
        // Wi-Fi then lets it play.
        Until(() => Shows(T.BufferingReason_WaitingForWifi) && A.PlayingStatus == PlayingState.WaitingForPlayerLoad && Notifications.Any(n => n.Text == T.BufferingReason_WaitingForWifi));
        Network = NetworkKind.Wifi;
        Playing(K);
    }

    [Fact]
    public void CastingPlaysOnTheDeviceItsProgressComesBackNextAndTheEndGoOnThere()
    {
        Player(W, K, B);
        Assert.True(Tap(Find<Podcasts.Controls.CastButton>()!)); // no device: the chooser says so, the phone plays
        Until(() => Dialogs.Any(d => d.Message == "No devices found"));
        AnswerDialog(Dialogs.Count - 1, false);
        Assert.False(A.IsCasting);
        AddCastDevice("Living room");
        Assert.True(Tap(Find<Podcasts.Controls.CastButton>()!));
        // With one device added, the chooser lists only it; item 0 starts the session.
        Until(() => Dialogs.Any(d => d.Items.SequenceEqual(["Living room"])));
        AnswerDialogItem(Dialogs.Count - 1, 0);
        Until(() => A.IsCasting && A.CastingPlayingStatus == PlayingState.Playing && Toasts.Any(t => t.Text == "Session started"));
        Seek(500);
        Until(() => A.CurrentlyPlayingPosition > 500);
        // Counts the toasts so that only those after the key press are checked for the 40 percent
        // volume message.
        var volume = Toasts.Count;
        Assert.True(PressKey(Android.Views.Keycode.VolumeDown)); // the device's volume, not the phone's
        Until(() => Toasts.Skip(volume).Any(t => t.Text == string.Format(T.Cast_VolumeSetToPercentFormat, 40)));
        Touch("NextButton"); // the device plays the next one from its start
        // A position from 1 to 99 s shows K started from its beginning on the device.
        Until(() => A.CurrentlyPlaying?.Data.Title == K && A.CastingPlayingStatus == PlayingState.Playing && A.CurrentlyPlayingPosition is >= 1 and < 100);
        Seek(1320); // it ends on the device: the next one plays there
        Until(() => A.CurrentlyPlaying?.Data.Title == B && A.CastingPlayingStatus == PlayingState.Playing && A.CurrentlyPlayingPosition is >= 1 and < 100);
        Assert.Equal([B], Queue());
        // W, left with Next, is Skip; K, which ended, is Player.
        Assert.Equal((ListenedOrigin.Skip, ListenedOrigin.Player), (Seen(W), Seen(K)));
        Touch("PlayPauseButton");
        Until(() => A.CastingPlayingStatus == PlayingState.Paused);
        EndCastSession();
        Until(() => !A.IsCasting);
    }

    /// <summary> The episodes of Tech Talk Daily as the player takes them, by their first letter: W, K, B, T(he quiet...), L </summary>
    static Dictionary<char, PlayQueueItem> Items()
    {
        var page = Open(Ttd);
        // Keys are first letters, so The Quiet Server Room is under 'T'; ToDictionary throws if
        // two titles share a first letter.
        return page.ViewModel.Episodes.ToDictionary(e => e.Data.Title[0], e => new PlayQueueItem(page.ViewModel.Podcast, e.Data));
    }

    [Fact]
    public async Task QueueOrderAfterEachOperation()
    {
        var e = Items();
        await Ui(() => A.PlayAsync(e['W']));
        // Orders as first letters, current first. Re-adding a queued item changes nothing.
        // Play-after-current moves an item right behind the current one (WTKB → WBTK). Up on index
        // 1, down on index 0 and down on the last index change nothing. Up on index 2 swaps it
        // with index 1 (WBTK → WTBK). Playing a queued item moves it to the front with the former
        // current next (WBK → KWB), and removing the current one leaves WB.
        foreach (var (change, order) in new (Func<Task>, string)[]
        {
            (() => A.AddToQueueAsync(e['K']), "WK"), (() => A.AddToQueueAsync(e['B']), "WKB"), (() => A.AddToQueueAsync(e['K']), "WKB"),
            (() => A.PlayAfterCurrentAsync(e['T']), "WTKB"), (() => A.PlayAfterCurrentAsync(e['B']), "WBTK"), (() => A.PlayAfterCurrentAsync(e['W']), "WBTK"),
            (() => A.UpEpisodeAsync(A.PlayQueue[1]), "WBTK"), (() => A.DownEpisodeAsync(A.PlayQueue[0]), "WBTK"), (() => A.DownEpisodeAsync(A.PlayQueue[3]), "WBTK"),
            (() => A.UpEpisodeAsync(A.PlayQueue[2]), "WTBK"), (() => A.DownEpisodeAsync(A.PlayQueue[1]), "WBTK"),
            (() => A.RemoveAsync(e['T']), "WBK"), (() => A.PlayAsync(e['K']), "KWB"), (() => A.RemoveAsync(e['K']), "WB"),
        })
        {
            await Ui(change);
            Assert.Equal(order, string.Concat(Queue().Select(t => t[0])));
        }

        Playing(W);
        // With W current and only B behind it, the test expects no item to be movable.
        Until(() => Ui(() => A.PlayQueue.All(i => !i.CanGoUp && !i.CanGoDown)));
        Assert.Equal([W, B], (await new GetPlayQueueQuery().ExecuteAsync()).Select(i => i.Title));
    }

    [Fact]
    public async Task LeftEpisodesKeepTheirPosition()
    {
        var e = Items();
        await Ui(() => A.PlayAsync(e['T']));
        Playing(Q);
        Seek(200);
        At(202); // played on from there
        await Ui(() => A.PlayAsync(e['L']));
        Playing(L);
        // Switching away saves Q's position within [202, 204], and returning resumes within one
        // second of it.
        var saved = (await new GetPlayQueueQuery().ExecuteAsync()).Single(i => i.Title == Q).CurrentPosition;
        Assert.InRange(saved, 202, 204);
        await Ui(() => A.PlayAsync(e['T']));
        Playing(Q);
        Assert.InRange(A.CurrentlyPlayingPosition, saved, saved + 1);
    }

    [Fact]
    public async Task EndsOfEpisodesWithTheSleepTimer()
    {
        var e = Items();
        // Adding to an empty queue starts K.
        foreach (var c in "KBL") await Ui(() => A.AddToQueueAsync(e[c]));
        Playing(K);
        Run(() => A.SelectAutoShutdown(AutomaticShutdown.AfterNextOne));
        // AfterNextOne reads as after 2 episodes, then as after this episode once K ends; when B
        // ends, L is loaded but not played and the label is empty.
        Until(() => A.DisplayableAutomaticStop == Stop(T.Global_AutomaticStop_After2Episodes));
        Seek(1321);
        Playing(B);
        Until(() => A.DisplayableAutomaticStop == Stop(T.Global_AutomaticStop_AfterThisEpisode));
        Seek(1804);
        Until(() => A.CurrentlyPlaying?.Data.Title == L && A.PlayingStatus == PlayingState.Loaded && A.DisplayableAutomaticStop == "");

        // With AtPlayqueueEnd, L plays to its end: the queue empties, the player stops and L is
        // recorded as listened by the player.
        Run(() => A.SelectAutoShutdown(AutomaticShutdown.AtPlayqueueEnd));
        await Ui(() => A.ResumeAsync());
        Seek(3724);
        Until(() => A.IsEmpty && A.PlayingStatus == PlayingState.Stopped && A.DisplayableAutomaticStop == "", 5);
        Assert.Equal(ListenedOrigin.Player, Seen(L));
    }

    [Fact]
    public async Task StreamingModeDecidesWhenToPlay()
    {
        var e = Items();
        // On mobile data with the mode set before the test, B plays; switching to Wi-Fi-only while
        // it plays makes it wait for Wi-Fi.
        Network = NetworkKind.Mobile;
        await Ui(() => A.PlayAsync(e['B']));
        Playing(B);
        SettingsService.AllowedStreamingMode = StreamingModes.Wifi_DownloadedItems;
        Until(() => A.PlayingStatus == PlayingState.WaitingForPlayerLoad && A.BufferingReason == T.BufferingReason_WaitingForWifi);
        Network = NetworkKind.Wifi;
        Playing(B);

        // With DownloadedItems, W is downloaded before playing, and no HEAD request appears after
        // the count taken here.
        SettingsService.AllowedStreamingMode = StreamingModes.DownloadedItems;
        var asked = Server.Requests.Count;
        await Ui(() => A.PlayAsync(e['W']));
        Playing(W);
        Assert.NotNull(await Db.FindAsync<DownloadedItem>(e['W'].Id));
        Assert.DoesNotContain(Server.Requests.Skip(asked), r => r.StartsWith("HEAD")); // the player did not stream it
    }
}
