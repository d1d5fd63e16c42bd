// Stand-in for MAUI's Android platform layer (Microsoft.Maui.MauiApplication, MauiAppCompatActivity and
// Microsoft.Maui.ApplicationModel.Platform; no rendering), on top of the Android stand-in: when Android creates the
// application, it builds the MauiApp; when Android creates the activity, it opens the app's window through the host
// (StandInHost.Start). Android's main thread is the stand-in's UI thread.
using Android.StandIn;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.StandIn;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application
    {
        protected MauiApplication(IntPtr handle, Android.Runtime.JniHandleOwnership ownership) : base(handle, ownership) { }

        protected abstract MauiApp CreateMauiApp();

        internal static MauiApp? BuiltApp { get; private set; }

        public override void OnCreate()
        {
            AndroidHost.MainThread = UiThread.Invoke;
            BuiltApp = CreateMauiApp();
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        protected override void OnCreate(Android.OS.Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            if (StandInHost.App is null && MauiApplication.BuiltApp is { } app)
                StandInHost.Start(app);
        }
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class Platform
    {
        public static Android.App.Activity? CurrentActivity => AndroidHost.CurrentActivity;

        // The activity is the host's current one: nothing to keep.
        public static void Init(Android.App.Activity activity, Android.OS.Bundle? bundle) { }
    }
}
