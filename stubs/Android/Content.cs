// Stand-in for Android.Content (Context, Intent, IntentFilter, BroadcastReceiver, ComponentName, ContentResolver,
// ContentProvider), Android.Content.PM and Android.Content.Res: contexts share the device's state kept by
// Android.StandIn.AndroidHost (system services, app data folder, receivers, running services).
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.OS;
using Android.Runtime;
using Android.StandIn;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        public const string AudioService = "audio";
        public const string WifiService = "wifi";
        public const string PowerService = "power";
        public const string TelephonyService = "phone";
        public const string DownloadService = "download";
        public const string JobSchedulerService = "jobscheduler";

        public Context() { }
        protected Context(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public virtual Java.Lang.Object? GetSystemService(string name) => AndroidHost.GetSystemService(name);
        public virtual string PackageName => AndroidHost.PackageName;
        public virtual PackageManager PackageManager => PackageManager.Instance;
        public virtual Context ApplicationContext => Application.Context;
        public virtual Resources Resources => Resources.System;
        public virtual ContentResolver ContentResolver => ContentResolver.Instance;

        // Folders: FilesDir is the app data folder itself (as FileSystem.AppDataDirectory), the others lie below it.
        public virtual Java.IO.File FilesDir => new(AndroidHost.DataDirectory);
        public virtual Java.IO.File CacheDir => Folder("cache");
        public virtual Java.IO.File? GetExternalFilesDir(string? type) => Folder(Path.Combine("external", "files", type ?? ""));
        /// <summary>
        /// Always one folder here, whereas Android returns one folder per storage volume.
        /// </summary>
        public virtual Java.IO.File[] GetExternalFilesDirs(string? type) => [GetExternalFilesDir(type)!];

        static Java.IO.File Folder(string relative)
        {
            var path = Path.Combine(AndroidHost.DataDirectory, relative);
            Directory.CreateDirectory(path);
            return new Java.IO.File(path);
        }

        // Runs what it is given on the main thread (API 28).
        public virtual Java.Util.Concurrent.IExecutor MainExecutor => new MainThreadExecutor();

        sealed class MainThreadExecutor : Java.Lang.Object, Java.Util.Concurrent.IExecutor
        {
            public void Execute(Action action) => AndroidHost.RunOnMainThread(action);
        }

        public virtual void SetTheme(int resid) => ThemeId = resid;
        internal int ThemeId { get; private set; }

        public virtual void StartActivity(Intent intent) => AndroidHost.StartActivity(intent, this, -1);

        /// <summary>
        /// Always returns null here, unlike Android, which returns the last sticky broadcast that
        /// matches the filter; a null receiver registers nothing here, while on Android it still
        /// returns that sticky intent.
        /// </summary>
        public virtual Intent? RegisterReceiver(BroadcastReceiver? receiver, IntentFilter? filter)
        {
            if (receiver != null && filter != null)
                AndroidHost.RegisterReceiver(receiver, filter);
            return null;
        }

        /// <summary>
        /// Throws a plain Java.Lang.Exception for a receiver that is not registered, where Android
        /// throws IllegalArgumentException.
        /// </summary>
        public virtual void UnregisterReceiver(BroadcastReceiver receiver)
        {
            if (!AndroidHost.UnregisterReceiver(receiver))
                throw new Java.Lang.Exception("Receiver not registered: " + receiver);
        }

        public virtual void SendBroadcast(Intent intent) => AndroidHost.SendBroadcast(intent);
        public virtual ComponentName? StartService(Intent service) => AndroidHost.StartService(service);
        /// <summary>
        /// Does the same as StartService here: Android also requires the started service to call
        /// StartForeground soon after or the system stops it, and this stub checks nothing.
        /// </summary>
        public virtual ComponentName? StartForegroundService(Intent service) => AndroidHost.StartService(service);
    }

    public interface IParcelable { }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        ClearTop = 0x4000000,
        NewTask = 0x10000000,
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";

        internal readonly Dictionary<string, object?> Extras = new();
        internal readonly List<string> Categories = new();
        internal string? MimeType;
        internal ActivityFlags FlagsValue;
        internal Type? Component;

        public Intent() { }
        public Intent(string? action) => Action = action;
        public Intent(Context packageContext, Type type) => Component = type;

        public string? Action { get; set; }
        public Android.Net.Uri? Data { get; set; }

        public Intent SetAction(string? action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri? data) { Data = data; return this; }
        /// <summary>
        /// SetType and SetData each keep the other's value here, while Android's setType clears the
        /// data and setData clears the type.
        /// </summary>
        public Intent SetType(string? type) { MimeType = type; return this; }
        public Intent SetFlags(ActivityFlags flags) { FlagsValue = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { FlagsValue |= flags; return this; }
        public Intent AddCategory(string category) { Categories.Add(category); return this; }

        public Intent PutExtra(string name, string? value) => Put(name, value);
        public Intent PutExtra(string name, int value) => Put(name, value);
        public Intent PutExtra(string name, long value) => Put(name, value);
        public Intent PutExtra(string name, bool value) => Put(name, value);
        public Intent PutExtra(string name, IParcelable? value) => Put(name, value);
        Intent Put(string name, object? value) { Extras[name] = value; return this; }

        public string? GetStringExtra(string name) => Extras.GetValueOrDefault(name) as string;
        public int GetIntExtra(string name, int defaultValue) => Extras.GetValueOrDefault(name) is int i ? i : defaultValue;
        /// <summary>
        /// An int stored under the name is widened to long here; Android's Bundle gives the default
        /// when the stored value is not a long.
        /// </summary>
        public long GetLongExtra(string name, long defaultValue) => Extras.GetValueOrDefault(name) switch { long l => l, int i => i, _ => defaultValue };
        public bool GetBooleanExtra(string name, bool defaultValue) => Extras.GetValueOrDefault(name) is bool b ? b : defaultValue;
        public Java.Lang.Object? GetParcelableExtra(string name) => Extras.GetValueOrDefault(name) as Java.Lang.Object;

        public static Intent CreateChooser(Intent target, string? title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.Extras[ExtraIntent] = target;
            chooser.Extras[ExtraTitle] = title;
            return chooser;
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly string Action;
        public IntentFilter(string action) => Action = action;
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context? context, Intent? intent);
        // Keeps the broadcast active after OnReceive returns, until Finish (no process is killed here)
        public PendingResult? GoAsync() => new();

        public sealed class PendingResult : Java.Lang.Object
        {
            public void Finish() { }
        }
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        internal Type Type { get; }
        public ComponentName(Context context, Java.Lang.Class cls) => Type = cls.Type;
        internal ComponentName(Type type) => Type = type;
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName? name, IBinder? service);
        void OnServiceDisconnected(ComponentName? name);
    }

    public class DialogClickEventArgs : EventArgs
    {
        internal DialogClickEventArgs(int which) => Which = which;
        public int Which { get; }
    }

    // Content the device knows: files the host added (AndroidHost.AddContent) and file:// paths.
    public sealed class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new();
        internal readonly Dictionary<string, (string Path, string DisplayName)> Entries = new();

        public ICursor? Query(Android.Net.Uri uri, string[]? projection, string? selection, string[]? selectionArgs, string? sortOrder)
        {
            if (!TryResolve(uri, out var path, out var name))
                return null;
            var columns = projection ?? [Android.Provider.OpenableColumns.DisplayName, Android.Provider.OpenableColumns.Size];
            var row = columns.Select(c => c switch
            {
                Android.Provider.OpenableColumns.DisplayName => (object?)name,
                Android.Provider.OpenableColumns.Size => File.Exists(path) ? new FileInfo(path).Length : null,
                _ => null
            }).ToArray();
            return new RowCursor(columns, [row]);
        }

        public Stream? OpenInputStream(Android.Net.Uri uri)
        {
            if (!TryResolve(uri, out var path, out _) || !File.Exists(path))
                throw new Java.IO.FileNotFoundException("No content provider: " + uri);
            return File.OpenRead(path);
        }

        bool TryResolve(Android.Net.Uri uri, out string path, out string displayName)
        {
            var text = uri.ToString();
            lock (Entries)
            {
                if (Entries.TryGetValue(text, out var entry))
                {
                    (path, displayName) = entry;
                    return true;
                }
            }
            if (text.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                path = System.Uri.UnescapeDataString(text["file://".Length..]);
                displayName = Path.GetFileName(path);
                return true;
            }
            path = displayName = "";
            return false;
        }
    }

    public class ContentProvider : Java.Lang.Object { }
}

namespace Android.Content.PM
{
    public enum Permission { Denied = -1, Granted = 0 }
    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, UiMode = 0x200, ScreenSize = 0x400 }

    [Flags]
    public enum PackageInfoFlags { MetaData = 0x80 }

    public sealed class PackageInfo : Java.Lang.Object
    {
        internal PackageInfo(long firstInstallTime) => FirstInstallTime = firstInstallTime;
        public long FirstInstallTime { get; }
    }

    public sealed class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new();

        public Intent? GetLaunchIntentForPackage(string packageName)
        {
            var launcher = AndroidHost.MainLauncherType;
            if (packageName != AndroidHost.PackageName || launcher == null)
                return null;
            var intent = new Intent(Intent.ActionMain) { Component = launcher };
            return intent.AddCategory(Intent.CategoryLauncher);
        }

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != AndroidHost.PackageName)
                throw new Java.Lang.Exception("NameNotFoundException: " + packageName);
            return new PackageInfo(new DateTimeOffset(AndroidHost.FirstInstallTime).ToUnixTimeMilliseconds());
        }
    }
}

namespace Android.Content.Res
{
    [Flags]
    public enum UiMode { NightUndefined = 0, NightNo = 0x10, NightYes = 0x20, NightMask = 0x30 }

    public sealed class Configuration : Java.Lang.Object
    {
        public UiMode UiMode { get; internal set; } = UiMode.NightNo;
    }

    public sealed class Resources : Java.Lang.Object
    {
        public static Resources System { get; } = new();
        public Configuration Configuration { get; } = new();
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new();
    }
}
