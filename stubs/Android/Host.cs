// The host's side of the Android stand-in (not an Android API): the static AndroidHost does what the Android system
// and the user do on a device. It starts the [Application], launches the MainLauncher activity and drives its
// lifecycle, delivers intents and broadcasts, creates and starts [Service]s, runs scheduled jobs, shows what the app
// posted (notifications, toasts, dialogs, started activities) and acts on it, and simulates the device (network,
// API level, night mode, calls, audio focus, recordings, becoming noisy, cast devices, a test purchase).
using System.Reflection;
using Android.App;
using Android.App.Job;
using Android.Content;
using Android.Content.Res;
using CastDevice = Android.Gms.Cast.CastDevice;
using Android.Gms.Cast.Framework;
using Android.Media;
using Android.Media.Session;
using Android.OS;
using Android.Runtime;
using Android.Service.Media;
using Android.Telephony;
using Android.Views;
using Plugin.InAppBilling;

namespace Android.StandIn;

public enum NetworkKind { None, Wifi, Mobile }

public sealed record PostedNotification(int Id, string? ChannelId, string? Title, string? Text, string? BigText, bool Ongoing,
    int Progress, int ProgressMax, IReadOnlyList<string?> Actions, bool HasContentIntent, bool Foreground);
public sealed record ShownToast(string? Text, bool Long);
public sealed record StartedActivity(string? Action, string? Data, string? MimeType, Type? Component, int RequestCode,
    IReadOnlyDictionary<string, object?> Extras, IReadOnlyList<string> Categories);
public sealed record ShownDialog(string? Title, string? Message, string? PositiveButton, string? NegativeButton, IReadOnlyList<string> Items);
public sealed record PermissionRequest(IReadOnlyList<string> Permissions, int RequestCode);
public sealed record ScheduledJob(int Id, Type Service, TimeSpan Period, bool Persisted);
public sealed record MediaSessionInfo(bool Active, string? Title, string? Album, string? Artist, long DurationMs,
    PlaybackStateCode State, long PositionMs, string? ErrorMessage);
public sealed record BrowsedItem(string? MediaId, string? Title, string? Subtitle, bool Browsable, bool Playable);

public static class AndroidHost
{
    static readonly object Lock = new();
    static Application? _application;
    static Activity? _currentActivity;
    static int _lastStartId, _lastContentId;
    static readonly Dictionary<string, Java.Lang.Object> SystemServices = new();
    static readonly Dictionary<Type, Android.App.Service> Services = new();
    static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> Receivers = new();
    static readonly List<ShownToast> ToastList = new();
    static readonly List<StartedActivity> StartedList = new();
    static readonly List<AlertDialog> DialogList = new();
    static readonly List<PermissionRequest> PermissionList = new();
    static readonly List<MediaSession> Sessions = new();
    internal static readonly List<CastDevice> CastDevicesInternal = new();

    // ---- The device's settings ----

    public static string PackageName { get; set; } = "com.lorvavex.podcasts";
    public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.R;
    public static NetworkKind Network { get; set; } = NetworkKind.Wifi;
    public static bool IgnoringBatteryOptimizations { get; set; }
    public static bool AudioFocusDenied { get; set; }
    public static ISet<string> DeniedPermissions { get; } = new HashSet<string>();

    // Runs an action on the app's main thread (RunOnUiThread, receivers, lifecycle calls): inline unless the host
    // (e.g. the MAUI stand-in's dispatcher) sets another way.
    public static Action<Action> MainThread { get; set; } = action => action();
    internal static void RunOnMainThread(Action action) => MainThread(action);

    // The app data folder: PODCASTS_DATA_DIR, else <local application data>/PodcastsTracker (as FileSystem.AppDataDirectory).
    public static string DataDirectory
    {
        get
        {
            var dir = System.Environment.GetEnvironmentVariable("PODCASTS_DATA_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "PodcastsTracker");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    // When the app was installed (PackageInfo.FirstInstallTime): kept in the data folder, set at first reading.
    public static DateTime FirstInstallTime
    {
        get
        {
            var file = Path.Combine(DataDirectory, "first_install_time");
            if (File.Exists(file) && long.TryParse(File.ReadAllText(file), out var ticks))
                return new DateTime(ticks, DateTimeKind.Utc);
            var now = DateTime.UtcNow;
            File.WriteAllText(file, now.Ticks.ToString());
            return now;
        }
        set => File.WriteAllText(Path.Combine(DataDirectory, "first_install_time"), value.ToUniversalTime().Ticks.ToString());
    }

    // ---- The app's components ----

    public static Assembly? AppAssembly { get; private set; }
    public static Activity? CurrentActivity => _currentActivity;
    public static IReadOnlyList<Android.App.Service> RunningServices { get { lock (Lock) return Services.Values.ToList(); } }

    // Creates the app's [Application] class (a plain Application if it has none) and calls its OnCreate.
    public static Application StartApplication(Assembly appAssembly)
    {
        AppAssembly = appAssembly;
        var type = AppTypes().FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && t.IsDefined(typeof(ApplicationAttribute)));
        var app = type != null ? (Application)CreateComponent(type) : new Application();
        _application = app;
        RunOnMainThread(app.OnCreate);
        return app;
    }

    // Launches the [Activity(MainLauncher = true)] with the intent (the launcher's MAIN intent by default):
    // OnCreate, OnStart, OnResume.
    public static Activity LaunchMainActivity(Intent? intent = null)
    {
        var type = MainLauncherType ?? throw new InvalidOperationException("The app has no [Activity(MainLauncher = true)]; call StartApplication first.");
        intent ??= new Intent(Intent.ActionMain).AddCategory(Intent.CategoryLauncher);
        intent.Component ??= type;
        return Launch(type, intent);
    }

    // Delivers an intent to the running activity as the system does for a single-instance activity (OnNewIntent).
    public static void NewIntent(Intent intent)
    {
        var current = _currentActivity ?? throw new InvalidOperationException("No activity is running.");
        intent.Component = current.GetType();
        StartActivity(intent, current, -1);
    }

    public static void PauseActivity() => OnActivity(a => { if (a.IsResumed) a.PerformPause(); a.PerformStop(); });
    public static void ResumeActivity() => OnActivity(a => { if (!a.IsResumed) { a.PerformStart(); a.PerformResume(); } });

    public static void DestroyActivity()
    {
        var activity = _currentActivity;
        if (activity == null)
            return;
        RunOnMainThread(() => { if (activity.IsResumed) activity.PerformPause(); activity.PerformStop(); activity.PerformDestroy(); });
        _currentActivity = null;
    }

    // Answers a StartActivityForResult of the running activity (e.g. a file picked in the chooser).
    public static void AnswerActivityResult(int requestCode, Result result, Intent? data = null) =>
        OnActivity(a => a.PerformActivityResult(requestCode, result, data));

    public static void SetNightMode(bool night)
    {
        Resources.System.Configuration.UiMode = night ? UiMode.NightYes : UiMode.NightNo;
        OnActivity(a => a.OnConfigurationChanged(Resources.System.Configuration));
    }

    public static bool PressKey(Keycode key)
    {
        var handled = false;
        OnActivity(a => handled = a.OnKeyDown(key, new KeyEvent(KeyEventActions.Down, key)));
        return handled;
    }

    public static void StopService(Type serviceType)
    {
        Android.App.Service? service;
        lock (Lock)
            if (Services.Remove(serviceType, out service))
                service.ForegroundNotificationId = null;
        if (service != null)
            RunOnMainThread(service.OnDestroy);
    }

    // ---- What the app posted, and the user's answers ----

    public static IReadOnlyList<PostedNotification> Notifications
    {
        get
        {
            var manager = NotificationManager;
            List<(int Id, Notification N)> posted;
            lock (manager.Lock)
                posted = manager.Posted.ToList();
            HashSet<int?> foreground;
            lock (Lock)
                foreground = Services.Values.Select(s => s.ForegroundNotificationId).ToHashSet();
            return posted.Select(p => new PostedNotification(p.Id, p.N.ChannelId, p.N.Title, p.N.Text, p.N.BigText, p.N.Ongoing,
                p.N.Progress, p.N.ProgressMax, p.N.Actions.Select(a => a.Title).ToList(), p.N.ContentIntent != null,
                foreground.Contains(p.Id))).ToList();
        }
    }

    public static void TapNotification(int id) => Posted(id).ContentIntent?.Send();

    public static void PressNotificationAction(int id, int actionIndex) =>
        (Posted(id).Actions[actionIndex].Intent ?? throw new InvalidOperationException("The action has no intent.")).Send();

    public static IReadOnlyList<ShownToast> Toasts { get { lock (Lock) return ToastList.ToList(); } }
    internal static IReadOnlyList<CastDevice> CastDevices { get { lock (Lock) return CastDevicesInternal.ToList(); } }
    public static IReadOnlyList<StartedActivity> StartedActivities { get { lock (Lock) return StartedList.ToList(); } }
    public static IReadOnlyList<PermissionRequest> PermissionRequests { get { lock (Lock) return PermissionList.ToList(); } }

    public static IReadOnlyList<ShownDialog> Dialogs
    {
        get { lock (Lock) return DialogList.Select(d => new ShownDialog(d.Title, d.Message, d.PositiveText, d.NegativeText, d.Items)).ToList(); }
    }

    // Presses a button of the shown dialog at that index of Dialogs; the dialog closes.
    public static void AnswerDialog(int index, bool positive)
    {
        AlertDialog dialog;
        lock (Lock)
        {
            dialog = DialogList[index];
            DialogList.RemoveAt(index);
        }
        var handler = positive ? dialog.Positive : dialog.Negative;
        RunOnMainThread(() => handler?.Invoke(dialog, new DialogClickEventArgs(positive ? -1 : -2)));
    }

    // A choice in the list of a dialog shown with items (a picker's list).
    public static void AnswerDialogItem(int index, int item)
    {
        AlertDialog dialog;
        lock (Lock)
        {
            dialog = DialogList[index];
            DialogList.RemoveAt(index);
        }
        RunOnMainThread(() => dialog.ItemChosen?.Invoke(dialog, new DialogClickEventArgs(item)));
    }

    // ---- Broadcasts, jobs, media ----

    // Delivers the intent to the receivers registered at run time whose filter has its action and to the app's
    // [BroadcastReceiver] classes whose [IntentFilter] has it (or to the one class an explicit intent names).
    public static void SendBroadcast(Intent intent)
    {
        var targets = new List<BroadcastReceiver>();
        if (intent.Component != null)
        {
            if (typeof(BroadcastReceiver).IsAssignableFrom(intent.Component) && intent.Component.IsDefined(typeof(BroadcastReceiverAttribute)))
                targets.Add((BroadcastReceiver)CreateComponent(intent.Component));
        }
        else if (intent.Action != null)
        {
            lock (Lock)
                targets.AddRange(Receivers.Where(r => r.Filter.Action == intent.Action).Select(r => r.Receiver));
            targets.AddRange(AppTypes()
                .Where(t => typeof(BroadcastReceiver).IsAssignableFrom(t) && !t.IsAbstract && t.IsDefined(typeof(BroadcastReceiverAttribute))
                            && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)))
                .Select(t => (BroadcastReceiver)CreateComponent(t)));
        }
        foreach (var receiver in targets)
            RunOnMainThread(() => receiver.OnReceive(Application, intent));
    }

    public static void SendBecomingNoisy() => SendBroadcast(new Intent(AudioManager.ActionAudioBecomingNoisy));

    public static IReadOnlyList<ScheduledJob> ScheduledJobs
    {
        get
        {
            var scheduler = (JobScheduler)GetSystemService(Context.JobSchedulerService)!;
            lock (scheduler.Jobs)
                return scheduler.Jobs.Values.Select(j => new ScheduledJob(j.Id, j.Service.Type, TimeSpan.FromMilliseconds(j.IntervalMillis), j.IsPersisted)).ToList();
        }
    }

    // Runs a scheduled job as the system would: its JobService (created once) gets OnStartJob; the task ends when the
    // service calls JobFinished (at once if OnStartJob returned false).
    public static async Task RunJobAsync(int jobId)
    {
        var job = ScheduledJobs.FirstOrDefault(j => j.Id == jobId) ?? throw new InvalidOperationException($"No job {jobId} is scheduled.");
        var service = (JobService)GetOrCreateService(job.Service);
        var parameters = new JobParameters(jobId);
        var pending = false;
        RunOnMainThread(() => pending = service.OnStartJob(parameters));
        if (pending)
            await parameters.Finished.Task;
    }

    public static void SimulateCall(CallState state, string phoneNumber = "")
    {
        var telephony = (TelephonyManager)GetSystemService(Context.TelephonyService)!;
        if (SdkInt >= BuildVersionCodes.S)
        {
            (Java.Util.Concurrent.IExecutor Executor, TelephonyCallback Callback)[] callbacks;
            lock (telephony.Callbacks)
                callbacks = telephony.Callbacks.ToArray();
            foreach (var (executor, callback) in callbacks)
                if (callback is TelephonyCallback.ICallStateListener listener)
                    executor.Execute(() => listener.OnCallStateChanged((int)state));
            return;
        }
        PhoneStateListener[] listeners;
        lock (telephony.Listeners)
            listeners = telephony.Listeners.ToArray();
        foreach (var listener in listeners)
            RunOnMainThread(() => listener.OnCallStateChanged(state, phoneNumber));
    }

    // Another app takes (Loss, LossTransient, LossTransientCanDuck) or gives back (Gain) the audio focus.
    public static void SimulateAudioFocusChange(AudioFocus change)
    {
        var audio = (AudioManager)GetSystemService(Context.AudioService)!;
        var holder = audio.FocusHolder;
        if (change == AudioFocus.Loss)
            audio.FocusHolder = null;
        if (holder != null)
            RunOnMainThread(() => holder.OnAudioFocusChange(change));
    }

    // Another app starts or stops recording from the microphone.
    public static void SimulateRecording(bool recording)
    {
        var audio = (AudioManager)GetSystemService(Context.AudioService)!;
        AudioManager.AudioRecordingCallback[] callbacks;
        lock (audio.RecordingCallbacks)
            callbacks = audio.RecordingCallbacks.ToArray();
        IList<AudioRecordingConfiguration> configs = recording ? [new AudioRecordingConfiguration(AudioSource.Mic)] : [];
        foreach (var callback in callbacks)
            RunOnMainThread(() => callback.OnRecordingConfigChanged(configs));
    }

    public static IReadOnlyList<MediaSessionInfo> MediaSessions
    {
        get
        {
            lock (Lock)
                return Sessions.Select(s => new MediaSessionInfo(s.Active,
                    s.Metadata?.Values.GetValueOrDefault(MediaMetadata.MetadataKeyTitle) as string,
                    s.Metadata?.Values.GetValueOrDefault(MediaMetadata.MetadataKeyAlbum) as string,
                    s.Metadata?.Values.GetValueOrDefault(MediaMetadata.MetadataKeyArtist) as string,
                    s.Metadata?.Values.GetValueOrDefault(MediaMetadata.MetadataKeyDuration) as long? ?? 0,
                    s.State?.Code ?? PlaybackStateCode.None, s.State?.Position ?? 0, s.State?.ErrorMessage)).ToList();
        }
    }

    // The callback of the active media session (else of the last one): the host calls it as the system's media
    // controls, a headset or Android Auto would (OnPlay, OnPause, OnSkipToNext, OnPlayFromSearch, ...).
    public static MediaSession.Callback? MediaSessionCallback
    {
        get { lock (Lock) return (Sessions.LastOrDefault(s => s.Active) ?? Sessions.LastOrDefault())?.CallbackValue; }
    }

    // Browses the app's media browser service as Android Auto does: the root's children, or those of parentId.
    public static async Task<IReadOnlyList<BrowsedItem>> BrowseAsync(string? parentId = null)
    {
        var type = AppTypes().FirstOrDefault(t => typeof(MediaBrowserService).IsAssignableFrom(t) && !t.IsAbstract
            && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains("android.media.browse.MediaBrowserService")))
            ?? throw new InvalidOperationException("The app has no media browser service.");
        var service = (MediaBrowserService)GetOrCreateService(type);
        var root = service.OnGetRoot("com.google.android.projection.gearhead", 1000, null) ?? throw new InvalidOperationException("The service refused the browser.");
        var result = new MediaBrowserService.Result();
        RunOnMainThread(() => service.OnLoadChildren(parentId ?? root.RootId, result));
        var items = await result.Sent.Task.WaitAsync(TimeSpan.FromSeconds(30));
        return (items ?? []).Select(i => new BrowsedItem(i.Description.MediaId, i.Description.Title, i.Description.Subtitle,
            i.Flags.HasFlag(Android.Media.Browse.MediaItemFlags.Browsable), i.Flags.HasFlag(Android.Media.Browse.MediaItemFlags.Playable))).ToList();
    }

    // ---- Cast, billing, content ----

    public static CastDevice AddCastDevice(string friendlyName)
    {
        var device = new CastDevice(friendlyName);
        lock (Lock)
            CastDevicesInternal.Add(device);
        return device;
    }

    // The user picks the device in the cast dialog: a session starts and the app's session listeners hear it.
    public static void StartCastSession(CastDevice device)
    {
        lock (Lock)
            if (!CastDevicesInternal.Contains(device))
                throw new InvalidOperationException("Unknown cast device.");
        var context = (CastContext)CastContext.GetSharedInstance(Application, Java.Util.Concurrent.Executors.NewSingleThreadExecutor()).GetAwaiter().GetResult();
        context.SessionManager.Start(device);
    }

    public static void EndCastSession() => CastContext.Shared?.SessionManager.End(0);

    // The only way the billing stand-in owns a purchase: a test grants it (in memory, for this process only).
    public static void GrantPurchaseForTest(string productId, ItemType itemType = ItemType.InAppPurchase) =>
        CrossInAppBilling.Store.Grant(productId, itemType);

    // Makes a file of this machine readable as content (as a document picked by the user) and returns its content URI.
    public static Android.Net.Uri AddContent(string path, string? displayName = null)
    {
        var uri = Android.Net.Uri.Parse("content://android.standin.documents/document/" + Interlocked.Increment(ref _lastContentId));
        lock (ContentResolver.Instance.Entries)
            ContentResolver.Instance.Entries[uri.ToString()] = (Path.GetFullPath(path), displayName ?? Path.GetFileName(path));
        return uri;
    }

    // Forgets everything (components, services, receivers, records, downloads, jobs, devices, grants) and the
    // settings above: for tests that boot the app several times in one process.
    public static void Reset()
    {
        (GetSystemServiceIfCreated(Context.DownloadService) as DownloadManager)?.CancelAll();
        CastContext.ResetShared();
        lock (Lock)
        {
            _application = null;
            _currentActivity = null;
            AppAssembly = null;
            SystemServices.Clear();
            Services.Clear();
            Receivers.Clear();
            ToastList.Clear();
            StartedList.Clear();
            DialogList.Clear();
            PermissionList.Clear();
            Sessions.Clear();
            CastDevicesInternal.Clear();
        }
        lock (ContentResolver.Instance.Entries)
            ContentResolver.Instance.Entries.Clear();
        CrossInAppBilling.Store.Clear();
        DeniedPermissions.Clear();
        Resources.System.Configuration.UiMode = UiMode.NightNo;
        SdkInt = BuildVersionCodes.R;
        Network = NetworkKind.Wifi;
        IgnoringBatteryOptimizations = AudioFocusDenied = false;
    }

    // ---- Used by the stand-in's types ----

    internal static Application Application
    {
        get { lock (Lock) return _application ??= new Application(); }
    }

    internal static Type? MainLauncherType =>
        AppTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);

    internal static IEnumerable<Type> AppTypes()
    {
        var self = typeof(AndroidHost).Assembly;
        var assemblies = AppAssembly != null ? [AppAssembly]
            : AppDomain.CurrentDomain.GetAssemblies().Where(a => a != self && !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == self.GetName().Name));
        return assemblies.SelectMany(a =>
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); }
        });
    }

    internal static Java.Lang.Object? GetSystemService(string name)
    {
        lock (Lock)
        {
            if (SystemServices.TryGetValue(name, out var service))
                return service;
            Java.Lang.Object? created = name switch
            {
                Context.NotificationService => new NotificationManager(),
                Context.AudioService => new AudioManager(),
                Context.WifiService => new Android.Net.Wifi.WifiManager(),
                Context.PowerService => new PowerManager(),
                Context.TelephonyService => new TelephonyManager(),
                Context.DownloadService => new DownloadManager(),
                Context.JobSchedulerService => new JobScheduler(),
                _ => null,
            };
            if (created != null)
                SystemServices[name] = created;
            return created;
        }
    }

    static Java.Lang.Object? GetSystemServiceIfCreated(string name)
    {
        lock (Lock)
            return SystemServices.GetValueOrDefault(name);
    }

    static NotificationManager NotificationManager => (NotificationManager)GetSystemService(Context.NotificationService)!;

    static Notification Posted(int id)
    {
        var manager = NotificationManager;
        lock (manager.Lock)
            return manager.Posted.LastOrDefault(p => p.Id == id).Notification ?? throw new InvalidOperationException($"No notification {id} is shown.");
    }

    internal static void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
    {
        lock (Lock)
            Receivers.Add((receiver, filter));
    }

    internal static bool UnregisterReceiver(BroadcastReceiver receiver)
    {
        lock (Lock)
            return Receivers.RemoveAll(r => r.Receiver == receiver) > 0;
    }

    // Starts a [Service] named by the intent's component: created (and OnCreate) once, then OnStartCommand.
    internal static ComponentName? StartService(Intent intent)
    {
        var type = intent.Component;
        if (type == null || !typeof(Android.App.Service).IsAssignableFrom(type) || !type.IsDefined(typeof(ServiceAttribute)))
            return null;
        var service = GetOrCreateService(type);
        var startId = Interlocked.Increment(ref _lastStartId);
        RunOnMainThread(() => service.OnStartCommand(intent, 0, startId));
        return new ComponentName(type);
    }

    static Android.App.Service GetOrCreateService(Type type)
    {
        Android.App.Service service;
        lock (Lock)
        {
            if (Services.TryGetValue(type, out var running))
                return running;
            service = (Android.App.Service)CreateComponent(type);
            Services[type] = service;
        }
        RunOnMainThread(service.OnCreate);
        return service;
    }

    // An activity of the app is started (or gets the intent if it runs); any other intent is recorded for the host.
    internal static void StartActivity(Intent intent, Context from, int requestCode)
    {
        var type = intent.Component;
        if (type != null && typeof(Activity).IsAssignableFrom(type))
        {
            var current = _currentActivity;
            if (current != null && current.GetType() == type)
                RunOnMainThread(() => { current.PerformNewIntent(intent); if (!current.IsResumed) { current.PerformStart(); current.PerformResume(); } });
            else
                Launch(type, intent);
            return;
        }
        lock (Lock)
            StartedList.Add(new StartedActivity(intent.Action, intent.Data?.ToString(), intent.MimeType, type, requestCode,
                new Dictionary<string, object?>(intent.Extras), intent.Categories.ToList()));
    }

    static Activity Launch(Type type, Intent intent)
    {
        if (_application == null && AppAssembly != null)
            StartApplication(AppAssembly);
        var activity = (Activity)CreateComponent(type);
        activity.Intent = intent;
        var previous = _currentActivity;
        _currentActivity = activity;
        RunOnMainThread(() =>
        {
            if (previous is { IsResumed: true })
                previous.PerformPause();
            activity.PerformCreate(null);
            activity.PerformStart();
            activity.PerformResume();
        });
        return activity;
    }

    static void OnActivity(Action<Activity> action)
    {
        var activity = _currentActivity ?? throw new InvalidOperationException("No activity is running.");
        RunOnMainThread(() => action(activity));
    }

    static object CreateComponent(Type type)
    {
        var jniCtor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, [typeof(IntPtr), typeof(JniHandleOwnership)]);
        return jniCtor != null
            ? jniCtor.Invoke([IntPtr.Zero, JniHandleOwnership.DoNotTransfer])
            : Activator.CreateInstance(type, nonPublic: true)!;
    }

    internal static void AddToast(string? text, Android.Widget.ToastLength length)
    {
        lock (Lock)
            ToastList.Add(new ShownToast(text, length == Android.Widget.ToastLength.Long));
    }

    internal static void ShowDialog(AlertDialog dialog)
    {
        lock (Lock)
            if (!DialogList.Contains(dialog))
                DialogList.Add(dialog);
    }

    internal static void RecordPermissionRequest(string[] permissions, int requestCode)
    {
        lock (Lock)
            PermissionList.Add(new PermissionRequest(permissions, requestCode));
    }

    internal static void AddMediaSession(MediaSession session) { lock (Lock) Sessions.Add(session); }
    internal static void RemoveMediaSession(MediaSession session) { lock (Lock) Sessions.Remove(session); }

    // An exception thrown in a callback on a stand-in thread (as Android reports uncaught Java exceptions).
    internal static void RaiseUnhandledException(Exception e)
    {
        Console.Error.WriteLine("Android stand-in: unhandled exception in a callback: " + e);
        AndroidEnvironment.Raise(e);
    }
}
