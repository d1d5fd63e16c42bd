// Stand-in for Microsoft.Maui.ApplicationModel's MainThread, Browser, Launcher, AppInfo and AppTheme (MAUI
// Essentials): the main thread is the stand-in's UI thread; opened links are recorded in the host's outbox
// (Microsoft.Maui.StandIn.StandInHost.Outbox) instead of leaving the device; the version is the app assembly's.
using Microsoft.Maui.Controls;
using Microsoft.Maui.StandIn;

namespace Microsoft.Maui.ApplicationModel;

public enum AppTheme { Unspecified, Light, Dark }

public enum BrowserLaunchMode { SystemPreferred, External }

public static class MainThread
{
    // Runs at once when already on the UI thread, else queued to it.
    public static void BeginInvokeOnMainThread(Action action)
    {
        if (UiThread.IsCurrent)
            action();
        else
            UiThread.Post(action);
    }
}

public static class Browser
{
    public static Task<bool> OpenAsync(string uri) => OpenAsync(uri, BrowserLaunchMode.SystemPreferred);

    public static Task<bool> OpenAsync(string uri, BrowserLaunchMode launchMode)
    {
        StandInHost.Send(new SentRequest("Browser", uri, null, null, null));
        return Task.FromResult(true);
    }
}

public static class Launcher
{
    public static Task<bool> TryOpenAsync(Uri uri)
    {
        StandInHost.Send(new SentRequest("Launcher", uri.ToString(), null, null, null));
        return Task.FromResult(true);
    }
}

public static class AppInfo
{
    static Version AppVersion => Application.Current?.GetType().Assembly.GetName().Version ?? new Version(1, 0);

    public static Version Version => AppVersion;

    public static string BuildString => AppVersion.Build.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
