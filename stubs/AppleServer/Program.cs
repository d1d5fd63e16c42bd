// Stand-in for Apple's podcast endpoints and podcast hosts: the command line of the stand-in server.
//   dotnet run --project stubs/AppleServer -- --port 5080 [--data path/to/catalogue.json]
// prints the base URL (and the PODCASTS_HOSTS value for it), then serves until killed (or Ctrl+C).
namespace Podcasts.StandIns;

internal static class Program
{
    private static int Main(string[] args)
    {
        int port = 5080;
        string? data = null;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port" when i + 1 < args.Length && int.TryParse(args[i + 1], out var p): port = p; i++; break;
                case "--data" when i + 1 < args.Length: data = args[++i]; break;
                default:
                    Console.Error.WriteLine("usage: AppleServer [--port N (0 = any free port; default 5080)] [--data catalogue.json]");
                    return 2;
            }
        }
        using var server = AppleServer.Start(port, data);
        Console.WriteLine(server.BaseUrl);
        Console.WriteLine($"PODCASTS_HOSTS={server.HostsSetting}");
        Console.WriteLine($"catalogue: {server.DataFile}");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
        stop.Wait();
        return 0;
    }
}
