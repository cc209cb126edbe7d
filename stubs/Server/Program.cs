// Stand-in for the JALLAVAN server, for running and testing the add-in on this machine.
// Starts the server on loopback and runs until Ctrl+C or the process is killed:
//   dotnet run --project stubs/Server [-- --port 5080]      (port 0 picks a free port)
namespace JALLAVAN.Server;

static class Program
{
    static async Task Main(string[] args)
    {
        var at = Array.IndexOf(args, "--port");
        var port = at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 5080;
        using var server = LibraryServer.Start(port);
        server.Log = line => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");
        Console.WriteLine($"JALLAVAN stand-in server at {server.Address}");
        Console.WriteLine($"Demo account: {LibraryServer.DemoEmail}  password: {LibraryServer.DemoPassword}");
        Console.WriteLine("Ctrl+C stops it.");

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
        await stop.Task;
    }
}
