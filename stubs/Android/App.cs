// Stand-in for Android.App: Application, Activity, Service (lifecycles called by Android.StandIn.AndroidHost),
// AlertDialog and Toast-like recorders, PendingIntent (sent by the host), notifications (recorded by the
// NotificationManager, read by the host) and Android.App.Job (JobScheduler keeps jobs; the host runs one).
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Media.Session;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Android.Views;

namespace Android.App
{
    public class Application : Context
    {
        public Application() { }
        protected Application(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        // The running application; a plain one is made on first use when the host started none.
        public static Context Context => AndroidHost.Application;

        public virtual void OnCreate() { }
    }

    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    public class Activity : Context
    {
        public Intent? Intent { get; set; }
        public Window Window { get; } = new();
        internal bool IsResumed;

        protected virtual void OnCreate(Bundle? savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent? intent) { }
        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent? data) { }
        public virtual void OnConfigurationChanged(Configuration newConfig) { }
        public virtual bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent? e) => false;

        internal void PerformCreate(Bundle? state) => OnCreate(state);
        internal void PerformStart() => OnStart();
        internal void PerformResume() { OnResume(); IsResumed = true; }
        internal void PerformPause() { OnPause(); IsResumed = false; }
        internal void PerformStop() => OnStop();
        internal void PerformDestroy() => OnDestroy();
        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        internal void PerformActivityResult(int requestCode, Result result, Intent? data) => OnActivityResult(requestCode, result, data);

        public void RunOnUiThread(System.Action action) => AndroidHost.RunOnMainThread(action);
        public virtual void StartActivityForResult(Intent intent, int requestCode) => AndroidHost.StartActivity(intent, this, requestCode);
    }

    public enum StartCommandResult { Sticky = 1, NotSticky = 2, RedeliverIntent = 3 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public class Service : Context
    {
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent? intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public virtual void OnDestroy() { }

        internal int? ForegroundNotificationId;

        /// <summary>
        /// Only posts the notification; Android also moves the service into the foreground state.
        /// </summary>
        public void StartForeground(int id, Notification notification)
        {
            ForegroundNotificationId = id;
            ((NotificationManager)AndroidHost.GetSystemService(NotificationService)!).Notify(id, notification);
        }

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification && ForegroundNotificationId is int id)
                ((NotificationManager)AndroidHost.GetSystemService(NotificationService)!).Cancel(id);
            ForegroundNotificationId = null;
        }
    }

    // Shown dialogs are listed by AndroidHost.Dialogs and answered by AndroidHost.AnswerDialog.
    public class AlertDialog : Java.Lang.Object
    {
        internal string? Title, Message, PositiveText, NegativeText;
        internal EventHandler<DialogClickEventArgs>? Positive, Negative, ItemChosen;
        internal string[] Items = [];
        internal bool CanceledOnTouchOutside;

        public void SetCanceledOnTouchOutside(bool cancel) => CanceledOnTouchOutside = cancel;
        public void Show() => AndroidHost.ShowDialog(this);

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog _dialog = new();
            public Builder(Context context) { }
            public Builder SetTitle(string? title) { _dialog.Title = title; return this; }
            public Builder SetMessage(string? message) { _dialog.Message = message; return this; }
            public Builder SetPositiveButton(string? text, EventHandler<DialogClickEventArgs> handler) { _dialog.PositiveText = text; _dialog.Positive = handler; return this; }
            public Builder SetNegativeButton(string? text, EventHandler<DialogClickEventArgs> handler) { _dialog.NegativeText = text; _dialog.Negative = handler; return this; }
            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) { _dialog.Items = items; _dialog.ItemChosen = handler; return this; }
            public AlertDialog Create() => _dialog;
            public AlertDialog Show() { _dialog.Show(); return _dialog; }
        }
    }

    [Flags]
    public enum PendingIntentFlags { Mutable = 0x2000000, Immutable = 0x4000000, UpdateCurrent = 0x8000000 }

    public sealed class PendingIntent : Java.Lang.Object
    {
        internal readonly Intent Intent;
        internal readonly bool IsBroadcast;
        internal readonly int RequestCode;

        PendingIntent(Intent intent, bool isBroadcast, int requestCode) { Intent = intent; IsBroadcast = isBroadcast; RequestCode = requestCode; }

        /// <summary>
        /// Context and flags are ignored and every call makes a new object, whereas Android returns
        /// the existing PendingIntent for an equal intent and request code, and UpdateCurrent
        /// replaces its extras.
        /// </summary>
        public static PendingIntent GetActivity(Context? context, int requestCode, Intent intent, PendingIntentFlags flags) => new(intent, false, requestCode);
        public static PendingIntent GetBroadcast(Context? context, int requestCode, Intent intent, PendingIntentFlags flags) => new(intent, true, requestCode);

        // Performs the operation as the system would when the user acts on it (used by the host).
        public void Send()
        {
            if (IsBroadcast)
                AndroidHost.SendBroadcast(Intent);
            else
                AndroidHost.StartActivity(Intent, Application.Context, -1);
        }
    }

    public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4 }
    public enum NotificationVisibility { Secret = -1, Private = 0, Public = 1 }

    [Flags]
    public enum NotificationDefaults { None = 0, Sound = 1, Vibrate = 2, Lights = 4 }

    // The content of a posted notification; AndroidHost.Notifications shows it to the host.
    public class Notification : Java.Lang.Object, IParcelable
    {
        internal string? ChannelId, Title, Text, BigTitle, BigText;
        internal int SmallIcon, Color, Progress, ProgressMax;
        internal bool Ongoing, UsesChronometer;
        internal NotificationVisibility Visibility;
        internal PendingIntent? ContentIntent;
        internal Bitmap? LargeIcon;
        internal long When;
        internal List<(int Icon, string? Title, PendingIntent? Intent)> Actions = new();

        internal Notification Copy()
        {
            var copy = (Notification)MemberwiseClone();
            copy.Actions = new(Actions);
            return copy;
        }

        public class Builder : Java.Lang.Object
        {
            readonly Notification _n = new();
            public Builder(Context context) { }
            public Builder(Context context, string channelId) => _n.ChannelId = channelId;

            /// <summary>
            /// Sound, vibration and light defaults are dropped here; Android's builder would apply
            /// them to the notification.
            /// </summary>
            public Builder SetDefaults(NotificationDefaults defaults) => this;
            public Builder SetSmallIcon(int icon) { _n.SmallIcon = icon; return this; }
            public Builder SetContentTitle(string? title) { _n.Title = title; return this; }
            public Builder SetContentText(string? text) { _n.Text = text; return this; }
            public Builder SetVisibility(NotificationVisibility visibility) { _n.Visibility = visibility; return this; }
            /// <summary>
            /// The indeterminate flag is ignored, so an indeterminate bar is recorded as a
            /// determinate one with the given numbers.
            /// </summary>
            public Builder SetProgress(int max, int progress, bool indeterminate) { _n.ProgressMax = max; _n.Progress = progress; return this; }
            public Builder SetUsesChronometer(bool uses) { _n.UsesChronometer = uses; return this; }
            public Builder SetContentIntent(PendingIntent? intent) { _n.ContentIntent = intent; return this; }
            public Builder SetOngoing(bool ongoing) { _n.Ongoing = ongoing; return this; }
            public Builder SetStyle(Style? style) { style?.Apply(_n); return this; }
            public Builder SetLargeIcon(Bitmap? icon) { _n.LargeIcon = icon; return this; }
            public Builder SetWhen(long when) { _n.When = when; return this; }
            public Builder AddAction(Action? action) { if (action != null) _n.Actions.Add((action.Icon, action.Title, action.Intent)); return this; }
            public Notification Build() => _n.Copy();
        }

        public class Action : Java.Lang.Object
        {
            internal readonly int Icon;
            internal readonly string? Title;
            internal readonly PendingIntent? Intent;
            public Action(int icon, string? title, PendingIntent? intent) { Icon = icon; Title = title; Intent = intent; }
        }

        public abstract class Style : Java.Lang.Object
        {
            internal abstract void Apply(Notification notification);
        }

        public class MediaStyle : Style
        {
            public MediaStyle SetMediaSession(MediaSession.Token? token) => this;
            public MediaStyle SetShowActionsInCompactView(params int[] actions) => this;
            /// <summary>
            /// The media session token and compact-view actions are not kept, so a media
            /// notification here carries neither, unlike Android's MediaStyle.
            /// </summary>
            internal override void Apply(Notification notification) { }
        }

        public class BigTextStyle : Style
        {
            string? _text;
            public BigTextStyle BigText(string? text) { _text = text; return this; }
            internal override void Apply(Notification notification) => notification.BigText = _text;
        }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        internal readonly string Id, Name;
        internal readonly NotificationImportance Importance;
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
        public NotificationVisibility LockscreenVisibility { get; set; }
        /// <summary>
        /// Vibration, lights and badge settings are not stored on the channel, while Android keeps
        /// them as channel properties.
        /// </summary>
        public void EnableVibration(bool vibration) { }
        public void EnableLights(bool lights) { }
        public void SetShowBadge(bool showBadge) { }
    }

    public sealed class NotificationManager : Java.Lang.Object
    {
        internal readonly object Lock = new();
        internal readonly List<(int Id, Notification Notification)> Posted = new();
        readonly Dictionary<string, NotificationChannel> _channels = new();

        public void Notify(int id, Notification? notification)
        {
            if (notification == null)
                return;
            lock (Lock)
            {
                Posted.RemoveAll(p => p.Id == id);
                Posted.Add((id, notification));
            }
        }

        public void Cancel(int id)
        {
            lock (Lock)
                Posted.RemoveAll(p => p.Id == id);
        }

        public NotificationChannel? GetNotificationChannel(string channelId)
        {
            lock (Lock)
                return _channels.GetValueOrDefault(channelId);
        }

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (Lock)
                _channels[channel.Id] = channel;
        }
    }
}

namespace Android.App.Job
{
    public enum NetworkType { None = 0, Any = 1, Unmetered = 2 }

    public sealed class JobInfo : Java.Lang.Object
    {
        internal int Id;
        internal ComponentName Service = null!;
        internal long IntervalMillis;
        internal bool IsPersisted;
        internal NetworkType NetworkType;

        public sealed class Builder : Java.Lang.Object
        {
            readonly JobInfo _job = new();
            public Builder(int jobId, ComponentName jobService) { _job.Id = jobId; _job.Service = jobService; }
            public Builder SetPersisted(bool persisted) { _job.IsPersisted = persisted; return this; }
            /// <summary>
            /// Battery, idle and charging requirements are ignored, so a job here has only its
            /// network type and period as conditions.
            /// </summary>
            public Builder SetRequiresBatteryNotLow(bool requires) => this;
            public Builder SetRequiresDeviceIdle(bool requires) => this;
            public Builder SetRequiresCharging(bool requires) => this;
            public Builder SetPeriodic(long intervalMillis) { _job.IntervalMillis = intervalMillis; return this; }
            public Builder SetRequiredNetworkType(NetworkType networkType) { _job.NetworkType = networkType; return this; }
            public JobInfo Build() => _job;
        }
    }

    // Keeps the scheduled jobs; the host lists them (AndroidHost.ScheduledJobs) and runs one (AndroidHost.RunJobAsync).
    public sealed class JobScheduler : Java.Lang.Object
    {
        public const int ResultFailure = 0;
        public const int ResultSuccess = 1;
        internal readonly Dictionary<int, JobInfo> Jobs = new();

        /// <summary>
        /// Always returns ResultSuccess and keeps the period exactly as set; Android can refuse a
        /// job and raises any period under 15 minutes to that minimum.
        /// </summary>
        public int Schedule(JobInfo job)
        {
            lock (Jobs)
                Jobs[job.Id] = job;
            return ResultSuccess;
        }

        public void CancelAll()
        {
            lock (Jobs)
                Jobs.Clear();
        }
    }

    public sealed class JobParameters : Java.Lang.Object
    {
        internal JobParameters(int jobId) => JobId = jobId;
        public int JobId { get; }
        internal readonly TaskCompletionSource<bool> Finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public abstract class JobService : Service
    {
        public abstract bool OnStartJob(JobParameters? @params);
        public abstract bool OnStopJob(JobParameters? @params);
        public void JobFinished(JobParameters @params, bool wantsReschedule) => @params.Finished.TrySetResult(wantsReschedule);
    }
}
