// Stand-in for Android.OS (Build, Bundle, Binder, PowerManager, Environment, Handler/Looper), Android.Net (Uri, Wifi),
// Android.Database (cursors), Android.Provider, Android.Telephony, Android.Util and Android.Manifest.
// A Looper is a real background thread running posted actions in order.
using System.Collections.Concurrent;
using Android.Content;
using Android.StandIn;

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        Lollipop = 21, M = 23, N = 24, O = 26, P = 28, Q = 29, R = 30, S = 31, Tiramisu = 33,
    }

    public static class Build
    {
        public static class VERSION
        {
            // The device's API level: AndroidHost.SdkInt (R by default).
            public static BuildVersionCodes SdkInt => AndroidHost.SdkInt;
        }
    }

    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object?> Values = new();
        public Bundle() { }
        public Bundle(int capacity) { }
        public void PutBoolean(string key, bool value) => Values[key] = value;
        public void PutInt(string key, int value) => Values[key] = value;
        public void PutString(string key, string? value) => Values[key] = value;
    }

    public interface IBinder { }
    public class Binder : Java.Lang.Object, IBinder { }

    [Flags]
    public enum WakeLockFlags { Partial = 1 }

    public sealed class PowerManager : Java.Lang.Object
    {
        /// <summary>
        /// The package name is ignored here: the answer is
        /// AndroidHost.IgnoringBatteryOptimizations, whereas Android checks the named package.
        /// </summary>
        public bool IsIgnoringBatteryOptimizations(string packageName) => AndroidHost.IgnoringBatteryOptimizations;
    }

    public static class Environment
    {
        public const string MediaMounted = "mounted";
        public static string DirectoryPodcasts { get; } = "Podcasts";
        /// <summary>
        /// The state is always "mounted" here, whereas Android reports the storage's actual state.
        /// </summary>
        public static string ExternalStorageState => MediaMounted;
    }

    // A message loop on its own background thread.
    public sealed class Looper : Java.Lang.Object
    {
        readonly BlockingCollection<System.Action> _queue = new();
        readonly Thread _thread;

        internal Looper(string name)
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "Looper " + name };
            _thread.Start();
        }

        public bool IsCurrentThread => Thread.CurrentThread == _thread;

        internal void Post(System.Action action) => _queue.Add(action);

        void Loop()
        {
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception e) { AndroidHost.RaiseUnhandledException(e); }
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper _looper;
        internal Handler(Looper looper) => _looper = looper;
        public bool Post(System.Action action) { _looper.Post(action); return true; }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object, IParcelable
    {
        readonly string _text;
        Uri(string text) => _text = text;
        public static Uri Parse(string? uriString) => new(uriString ?? throw new ArgumentNullException(nameof(uriString)));
        public static Uri WithAppendedPath(Uri baseUri, string? pathSegment) => new(baseUri._text.TrimEnd('/') + "/" + pathSegment);
        public override string ToString() => _text;
    }
}

namespace Android.Net.Wifi
{
    public enum WifiMode { Full = 1, FullHighPerf = 3 }

    public sealed class WifiManager : Java.Lang.Object
    {
        public WifiLock CreateWifiLock(WifiMode lockType, string tag) => new();

        /// <summary>
        /// This lock keeps no count: Release after two Acquire calls leaves it unheld, whereas
        /// Android's WifiLock is reference-counted by default.
        /// </summary>
        public sealed class WifiLock : Java.Lang.Object
        {
            public bool IsHeld { get; private set; }
            public void Acquire() => IsHeld = true;
            public void Release() => IsHeld = false;
        }
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        int Count { get; }
        bool IsAfterLast { get; }
        bool MoveToFirst();
        bool MoveToNext();
        int GetColumnIndex(string columnName);
        int GetColumnIndexOrThrow(string columnName);
        string? GetString(int columnIndex);
        int GetInt(int columnIndex);
        long GetLong(int columnIndex);
    }

    // A cursor over rows copied when the query ran.
    sealed class RowCursor : Java.Lang.Object, ICursor
    {
        readonly string[] _columns;
        readonly IReadOnlyList<object?[]> _rows;
        int _position = -1;

        internal RowCursor(string[] columns, IReadOnlyList<object?[]> rows) { _columns = columns; _rows = rows; }

        public int Count => _rows.Count;
        public bool IsAfterLast => _rows.Count == 0 || _position >= _rows.Count;
        public bool MoveToFirst() { _position = 0; return _rows.Count > 0; }
        public bool MoveToNext() { if (_position < _rows.Count) _position++; return _position < _rows.Count; }
        public int GetColumnIndex(string columnName) => Array.IndexOf(_columns, columnName);

        public int GetColumnIndexOrThrow(string columnName)
        {
            var index = GetColumnIndex(columnName);
            return index >= 0 ? index : throw new ArgumentException("column '" + columnName + "' does not exist");
        }

        object? Value(int column)
        {
            if (_position < 0 || _position >= _rows.Count)
                throw new IndexOutOfRangeException("CursorIndexOutOfBoundsException: index " + _position + ", size " + _rows.Count);
            return _rows[_position][column];
        }

        public string? GetString(int columnIndex) => Value(columnIndex)?.ToString();
        public int GetInt(int columnIndex) => Convert.ToInt32(Value(columnIndex) ?? 0);
        public long GetLong(int columnIndex) => Convert.ToInt64(Value(columnIndex) ?? 0L);
    }
}

namespace Android.Provider
{
    public static class OpenableColumns
    {
        public const string DisplayName = "_display_name";
        public const string Size = "_size";
    }

    public static class MediaStore
    {
        public static class Audio
        {
            public static class Genres { public const string EntryContentType = "vnd.android.cursor.item/genre"; }
            public static class Artists { public const string EntryContentType = "vnd.android.cursor.item/artist"; }
            public static class Albums { public const string EntryContentType = "vnd.android.cursor.item/album"; }
            public static class Playlists { public const string EntryContentType = "vnd.android.cursor.item/playlist"; }
            public static class Media { public const string EntryContentType = "vnd.android.cursor.item/audio"; }
        }
    }
}

namespace Android.Telephony
{
    public enum CallState { Idle = 0, Ringing = 1, Offhook = 2 }

    [Flags]
    public enum PhoneStateListenerFlags { None = 0, CallState = 0x20 }

    public class PhoneStateListener : Java.Lang.Object
    {
        public virtual void OnCallStateChanged([Android.Runtime.GeneratedEnum] CallState state, string? phoneNumber) { }
    }

    // API 31+ call callback, registered with TelephonyManager.RegisterTelephonyCallback.
    public abstract class TelephonyCallback : Java.Lang.Object
    {
        public interface ICallStateListener { void OnCallStateChanged(int state); }
    }

    // The calls the host simulates (AndroidHost.SimulateCall) reach, below API 31, the listeners and, from API 31, the
    // callbacks through their executor: the API of each level (a real device still serves the old listeners from 31;
    // here they stay out, so that a host moving the level hears what the app registered for the new one).
    public sealed class TelephonyManager : Java.Lang.Object
    {
        internal readonly List<PhoneStateListener> Listeners = new();
        internal readonly List<(Java.Util.Concurrent.IExecutor Executor, TelephonyCallback Callback)> Callbacks = new();

        public void RegisterTelephonyCallback(Java.Util.Concurrent.IExecutor executor, TelephonyCallback callback)
        {
            lock (Callbacks)
                Callbacks.Add((executor, callback));
        }

        public void Listen(PhoneStateListener? listener, PhoneStateListenerFlags events)
        {
            if (listener == null)
                return;
            lock (Listeners)
            {
                Listeners.Remove(listener);
                if (events.HasFlag(PhoneStateListenerFlags.CallState))
                    Listeners.Add(listener);
            }
        }
    }
}

namespace Android.Util
{
    public static class Log
    {
        /// <summary>
        /// The message goes to System.Diagnostics.Debug and 0 is returned, whereas Android's Log.d
        /// writes to logcat and returns the number of bytes written.
        /// </summary>
        public static int Debug(string tag, string message)
        {
            System.Diagnostics.Debug.WriteLine($"D/{tag}: {message}");
            return 0;
        }
    }

    /// <summary>
    /// The size is fixed at 1080 by 2340 here, whereas Android reports the actual display.
    /// </summary>
    public sealed class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; } = 1080;
        public int HeightPixels { get; } = 2340;
    }

    public interface IAttributeSet { }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
        }
    }
}
