// The host's part (not the app, not a stand-in of a library): a phone that boots the app the way Android does
// (the Application, then the launcher activity with its intent) and shows its screen as text. Used by the console
// example (Program.cs) and by the tests.
using Android.Content;
using Android.StandIn;
using Microsoft.Maui.StandIn;
using Podcasts.StandIns;

namespace Podcasts.Device;

public static class Phone
{
    /// <summary>
    /// The app data folder (PODCASTS_DATA_DIR). On Android the app's documents folder is its files folder: HOME points there too.
    /// </summary>
    public static void UseDataFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("PODCASTS_DATA_DIR", folder);
        Environment.SetEnvironmentVariable("HOME", folder);
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", folder); // .NET's MyDocuments on Linux, else HOME/Documents or "" when missing
    }

    /// <summary>
    /// The stand-in of Apple and of the podcast hosts, and the setting that points the app's Apple hosts at it
    /// </summary>
    public static AppleServer StartServer(int port, string? catalogue = null)
    {
        var server = AppleServer.Start(port, catalogue);
        Environment.SetEnvironmentVariable("PODCASTS_HOSTS", server.HostsSetting);
        return server;
    }

    /// <summary>
    /// Android creates the application (MainApplication.OnCreate builds the MauiApp), then the launcher activity
    /// (MainActivity.OnCreate opens the app's window)
    /// </summary>
    public static void Boot(Intent? intent = null)
    {
        AndroidHost.StartApplication(typeof(Podcasts.Droid.MainApplication).Assembly);
        AndroidHost.LaunchMainActivity(intent);
        StandInHost.WaitIdle(TimeSpan.FromSeconds(10));
    }

    public static string Screen()
    {
        var page = StandInHost.VisiblePage;
        if (page is null)
        {
            return "(no page)";
        }

        var text = StandInHost.Dump(page);
        foreach (var dialog in StandInHost.PendingDialogs)
        {
            text += $"\n[{dialog.Kind}] {dialog.Title} - {dialog.Message} : {string.Join(" | ", new[] { dialog.Accept, dialog.Destruction }.Concat(dialog.Buttons).Append(dialog.Cancel).Where(b => b != null))}";
        }

        foreach (var dialog in AndroidHost.Dialogs)
        {
            text += $"\n[Android dialog] {dialog.Title} - {dialog.Message} : {string.Join(" | ", dialog.Items.Select((item, i) => $"{i}. {item}").Concat(new[] { dialog.PositiveButton, dialog.NegativeButton }.Where(b => b != null)))}";
        }

        return text;
    }
}
