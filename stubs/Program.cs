/*
 * STAND-IN. The one command that starts the stand-ins for what these machines lack, on 127.0.0.1
 * only:
 *   node  the AllStar node: its IAX2 port and its AMI port
 *   web   the AllStarLink web services: App Authentication sign-in, node registration, node lookup
 *   cyd   the CYD display, on a pseudo-terminal
 * Options are --name value pairs; each stand-in prints what it listens on and runs until Ctrl+C.
 */
namespace Stubs;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: stubs node|web|cyd [--option value ...]");
            return 2;
        }
        var o = new Dictionary<string, string>();
        for (int i = 1; i + 1 < args.Length; i += 2) o[args[i].TrimStart('-')] = args[i + 1];
        string Opt(string name, string dflt) => o.TryGetValue(name, out var v) ? v : dflt;
        IDisposable running;
        switch (args[0])
        {
            case "node": running = NodeStandIn.Start(Opt); break;
            case "web": running = WebStandIn.Start(Opt); break;
            case "cyd": running = CydStandIn.Start(Opt); break;
            default:
                Console.Error.WriteLine($"unknown stand-in: {args[0]}");
                return 2;
        }
        using var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        done.Wait();
        running.Dispose();
        return 0;
    }
}
