// The console example (the host's part, not the app): it boots the app as Android does, prints the screen as text and
// reads commands from standard input.
//   dotnet run --project stubs/Device -- [--server PORT] [--data FOLDER]
using Android.Content;
using Android.StandIn;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.StandIn;
using Podcasts.Device;

var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PodcastsTracker");
int? serverPort = null;
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--data") data = args[++i];
    else if (args[i] == "--server") serverPort = int.Parse(args[++i]);
}

Phone.UseDataFolder(data);
if (serverPort is int port)
{
    var server = Phone.StartServer(port);
    Console.WriteLine($"stand-in server: {server.BaseUrl} (catalogue {server.DataFile})");
}

Phone.Boot();
Console.WriteLine(Phone.Screen());
Console.WriteLine(Help);

while (Console.ReadLine() is { } line)
{
    var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        Console.WriteLine(Phone.Screen());
        continue;
    }

    var rest = words.Length > 1 ? words[1] : "";
    try
    {
        switch (words[0])
        {
            case "quit": return;
            case "tap": Done(StandInHost.Tap(Element(rest))); break;
            case "row": StandInHost.TapItem(StandInHost.Find<ItemsView>()!, int.Parse(rest)); break;
            case "type": // NAME may be words (a placeholder): the most leading words that find an element
                var parts = rest.Split(' ');
                var nameWords = Enumerable.Range(1, parts.Length).Last(n => n == 1 || Find(string.Join(' ', parts[..n])) is not null);
                StandInHost.EnterText((InputView)Element(string.Join(' ', parts[..nameWords])), string.Join(' ', parts[nameWords..]));
                break;
            case "submit": StandInHost.Submit((InputView)Element(rest)); break;
            case "pick":
                var pick = rest.Split(' ', 2);
                StandInHost.SelectPickerItem((Picker)Element(pick[0]), int.Parse(pick[1]));
                break;
            case "swipe":
                var swipe = rest.Split(' ', 2);
                Done(StandInHost.Swipe(Element(swipe[1]), swipe[0] == "left" ? SwipeDirection.Left : SwipeDirection.Right));
                break;
            case "slide":
                var slide = rest.Split(' ', 2);
                StandInHost.SetSliderValue((Slider)Element(slide[0]), double.Parse(slide[1], System.Globalization.CultureInfo.InvariantCulture));
                break;
            case "more": // the button or switch of the row showing this text (an episode's ⋮, a setting's switch)
                Element? row = Element(rest), control = null;
                while (row is not null && (control = StandInHost.Find<View>(v => v is Button or Switch, row)) is null) row = row.Parent;
                Done(control is not null && StandInHost.Tap(control));
                break;
            case "pull": Done(StandInHost.PullToRefresh(StandInHost.Find<ItemsView>()!)); break;
            case "tab": StandInHost.SelectTab(int.Parse(rest)); break;
            case "back": Done(StandInHost.Back()); break;
            case "answer": StandInHost.PendingDialogs.First().Answer(rest.Length == 0 ? null : rest); break;
            case "choose": // a line of the last Android dialog, or its ok / cancel button
                var last = AndroidHost.Dialogs.Count - 1;
                if (rest is "ok" or "cancel") AndroidHost.AnswerDialog(last, rest == "ok");
                else AndroidHost.AnswerDialogItem(last, int.Parse(rest));
                break;
            case "open": // a file as a file manager opens it: a content uri
                AndroidHost.NewIntent(new Intent(Intent.ActionView).SetData(File.Exists(rest) ? AndroidHost.AddContent(rest) : Android.Net.Uri.Parse(rest)));
                break;
            case "notifications":
                foreach (var n in AndroidHost.Notifications)
                    Console.WriteLine($"#{n.Id} {n.Title} - {n.Text} [{string.Join(" | ", n.Actions)}]");
                break;
            case "action":
                var action = rest.Split(' ');
                AndroidHost.PressNotificationAction(int.Parse(action[0]), int.Parse(action[1]));
                break;
            case "sent":
                foreach (var sent in StandInHost.Outbox) Console.WriteLine($"{sent.Kind}: {sent.Uri ?? sent.Text ?? sent.File}");
                foreach (var toast in AndroidHost.Toasts) Console.WriteLine($"toast: {toast.Text}");
                foreach (var started in AndroidHost.StartedActivities) // a chooser: the intent it offers
                {
                    var inner = started.Extras.GetValueOrDefault(Intent.ExtraIntent) as Intent;
                    Console.WriteLine($"activity: {started.Action} {inner?.Action} {started.Data ?? inner?.Data?.ToString() ?? inner?.GetParcelableExtra(Intent.ExtraStream)?.ToString()}");
                }
                break;
            case "file": // the file picked in the chooser the app opened for a result
                AndroidHost.AnswerActivityResult(AndroidHost.StartedActivities.Last(a => a.RequestCode >= 0).RequestCode, Android.App.Result.Ok, new Intent().SetData(AndroidHost.AddContent(rest)));
                break;
            case "network": AndroidHost.Network = Enum.Parse<NetworkKind>(rest, true); break;
            case "background": AndroidHost.PauseActivity(); break;
            case "foreground": AndroidHost.ResumeActivity(); break;
            case "unplug": AndroidHost.SendBecomingNoisy(); break;
            case "call": AndroidHost.SimulateCall(Enum.Parse<Android.Telephony.CallState>(rest, true)); break;
            case "focus": AndroidHost.SimulateAudioFocusChange(Enum.Parse<Android.Media.AudioFocus>(rest, true)); break;
            case "recording": AndroidHost.SimulateRecording(rest == "on"); break;
            case "castdevice": AndroidHost.AddCastDevice(rest); break;
            case "voice": AndroidHost.NewIntent(new Intent("android.media.action.MEDIA_PLAY_FROM_SEARCH").PutExtra("query", rest)); break;
            case "auto": // Android Auto browses the root or a media id
                foreach (var item in AndroidHost.BrowseAsync(rest.Length == 0 ? null : rest).Result)
                    Console.WriteLine($"{item.MediaId} : {item.Title} - {item.Subtitle}{(item.Browsable ? " [browse]" : "")}{(item.Playable ? " [play]" : "")}");
                break;
            case "autoplay": StandInHost.Run(() => AndroidHost.MediaSessionCallback!.OnPlayFromMediaId(rest, null)); break;
            case "link": Done(StandInHost.FollowLink(StandInHost.Find<WebView>()!, rest)); break;
            case "jobs":
                foreach (var job in AndroidHost.ScheduledJobs) Console.WriteLine($"job {job.Id}: {job.Service.Name} every {job.Period}");
                break;
            case "job": AndroidHost.RunJobAsync(int.Parse(rest)).Wait(TimeSpan.FromMinutes(2)); break;
            case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture))); break;
            default: Console.WriteLine(Help); break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"! {e.GetBaseException().Message}");
    }

    StandInHost.WaitIdle(TimeSpan.FromSeconds(10));
    Console.WriteLine(Phone.Screen());
}

// An element of the screen by its x:Name, else by its text, its placeholder or its type name
static Element? Find(string nameOrText) =>
    StandInHost.FindByName(nameOrText) ?? StandInHost.FindByText(nameOrText) ?? StandInHost.Find<InputView>(i => i.Placeholder == nameOrText)
    ?? StandInHost.Find<Element>(e => e.GetType().Name == nameOrText);

static Element Element(string nameOrText) => Find(nameOrText) ?? throw new ArgumentException($"nothing named or reading '{nameOrText}'");

static void Done(bool taken)
{
    if (!taken) Console.WriteLine("! nothing took it");
}

partial class Program
{
    const string Help = """
        commands: tap NAME|TEXT · row N · type NAME TEXT · submit NAME · pick NAME INDEX · swipe left|right NAME|TEXT · slide NAME VALUE · more TEXT
                  pull · tab N · back · answer CHOICE · choose N|ok|cancel · open URL|FILE · notifications · action ID INDEX · sent
                  jobs · job ID · file PATH · network wifi|mobile|none · background · foreground · unplug · call ringing|offhook|idle
                  focus loss|losstransient|gain · recording on|off · castdevice NAME · voice QUERY · auto [MEDIAID] · autoplay MEDIAID
                  link URL · wait SECONDS · (empty line: screen) · quit
        """;
}
