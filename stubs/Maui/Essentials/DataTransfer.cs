// Stand-in for Microsoft.Maui.ApplicationModel.DataTransfer's Share and Clipboard (MAUI Essentials): share requests are
// recorded in the host's outbox (Microsoft.Maui.StandIn.StandInHost.Outbox); the clipboard holds what the host put there.
using Microsoft.Maui.StandIn;

namespace Microsoft.Maui.ApplicationModel.DataTransfer;

/// <summary>
/// Mirrors MAUI's share and clipboard types; Share hands each request to the host as a SentRequest
/// and completes at once, showing no share sheet.
/// </summary>
public abstract class ShareRequestBase
{
    public string? Title { get; set; }
}

public class ShareTextRequest : ShareRequestBase
{
    public ShareTextRequest() { }

    public ShareTextRequest(string? text, string? title)
    {
        Text = text;
        Title = title;
    }

    public string? Text { get; set; }
    public string? Uri { get; set; }
}

public class ShareFile(string fullPath)
{
    public string FullPath { get; } = fullPath;
}

public class ShareFileRequest : ShareRequestBase
{
    public ShareFile? File { get; set; }
}

public static class Share
{
    public static Task RequestAsync(string? text, string? title) => RequestAsync(new ShareTextRequest(text, title));

    public static Task RequestAsync(ShareTextRequest request)
    {
        StandInHost.Send(new SentRequest("ShareText", request.Uri, request.Text, request.Title, null));
        return Task.CompletedTask;
    }

    public static Task RequestAsync(ShareFileRequest request)
    {
        StandInHost.Send(new SentRequest("ShareFile", null, null, request.Title, request.File?.FullPath));
        return Task.CompletedTask;
    }
}

public static class Clipboard
{
    public static Task<string?> GetTextAsync() => Task.FromResult(StandInHost.ClipboardText);
}
