// Stand-in for AndroidX.Core (App: NotificationCompat, ActivityCompat; Content: ContextCompat, FileProvider;
// OS: HandlerCompat; SplashScreen) : NotificationCompat builds the same recorded Notification as Android.App's
// builder; permission checks and requests go to the host (AndroidHost.DeniedPermissions, PermissionRequests).
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.StandIn;

namespace AndroidX.Core.App
{
    public sealed class NotificationCompat
    {
        NotificationCompat() { }

        public class Builder : Java.Lang.Object
        {
            readonly Notification _n = new();
            public Builder(Context context) { }
            public Builder(Context context, string channelId) => _n.ChannelId = channelId;

            public Builder SetContentTitle(string? title) { _n.Title = title; return this; }
            public Builder SetContentText(string? text) { _n.Text = text; return this; }
            public Builder SetSmallIcon(int icon) { _n.SmallIcon = icon; return this; }
            public Builder SetContentIntent(PendingIntent? intent) { _n.ContentIntent = intent; return this; }
            public Builder SetColor(int argb) { _n.Color = argb; return this; }
            public Builder AddAction(Action? action) { if (action != null) _n.Actions.Add((action.Icon, action.Title, action.Intent)); return this; }
            public Builder SetStyle(Style? style) { style?.Apply(_n); return this; }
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

        public class BigTextStyle : Style
        {
            string? _title, _text;
            public BigTextStyle SetBigContentTitle(string? title) { _title = title; return this; }
            public BigTextStyle BigText(string? text) { _text = text; return this; }
            internal override void Apply(Notification notification) { notification.BigTitle = _title; notification.BigText = _text; }
        }
    }

    public static class ActivityCompat
    {
        /// <summary>
        /// Only records the request with the host: no dialog appears and no result reaches the
        /// activity, unlike Android, which prompts the user and reports back through
        /// OnRequestPermissionsResult.
        /// </summary>
        public static void RequestPermissions(Activity? activity, string[] permissions, int requestCode) =>
            AndroidHost.RecordPermissionRequest(permissions, requestCode);
    }
}

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        /// <summary>
        /// Any permission the host has not listed as denied reads as granted, even one the app
        /// never declared; Android answers from what the app was actually granted.
        /// </summary>
        public static Permission CheckSelfPermission(Context context, string permission) =>
            AndroidHost.DeniedPermissions.Contains(permission) ? Permission.Denied : Permission.Granted;

        // The app's colour resources are not compiled here: every colour reads as opaque black.
        public static int GetColor(Context context, int id) => unchecked((int)0xFF000000);
    }

    public class FileProvider : ContentProvider { }
}

namespace AndroidX.Core.OS
{
    public static class HandlerCompat
    {
        public static Handler CreateAsync(Looper looper) => new(looper);
    }
}

namespace AndroidX.Core.SplashScreen
{
    public sealed class SplashScreen : Java.Lang.Object
    {
        SplashScreen() { }
        public static SplashScreen InstallSplashScreen(Activity activity) => new();
    }
}

namespace AndroidX.Core.Graphics.Drawable
{
    // Nothing is drawn: a tint changes nothing
    public static class DrawableCompat
    {
        public static Android.Graphics.Drawables.Drawable Wrap(Android.Graphics.Drawables.Drawable drawable) => drawable;
        public static void SetTintMode(Android.Graphics.Drawables.Drawable drawable, Android.Graphics.PorterDuff.Mode mode) { }
        public static void SetTint(Android.Graphics.Drawables.Drawable drawable, int tint) { }
    }
}
