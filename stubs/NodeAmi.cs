/*
 * STAND-IN for an AllStar node's AMI port (Asterisk's manager interface with app_rpt's commands),
 * on 127.0.0.1 only. Options: --ami-port (0 = any free port; Port gives the bound one), --ami-user,
 * --ami-secret, --node. It sends the banner, takes Login with that user and secret only (others
 * get Response: Error), Logoff, and Action: Command for these CLI commands on its node:
 *   rpt cmd <node> ilink 3 <n>   link n, transceive      rpt cmd <node> ilink 2 <n>   link n, monitor
 *   rpt cmd <node> ilink 1 <n>   unlink n                rpt cmd <node> ilink 6 <any> unlink all
 *   rpt lstats <node>            the direct links with their connect times
 *   rpt nodes <node>             the linked nodes with their mode letters (T transceive, R monitor)
 * The links are a real list that these commands change; each change raises LinksChanged with the
 * link-list text a node sends its called clients ("L T2001,R2002", "L" for none).
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs;

public sealed class NodeAmi : IDisposable
{
    readonly TcpListener listener;
    readonly string user, secret, node;
    readonly CancellationTokenSource stop = new();
    readonly Dictionary<string, (char Mode, DateTime Since)> links = new();

    public int Port { get; }
    public event Action<string>? LinksChanged;

    NodeAmi(TcpListener listener, string user, string secret, string node)
    {
        this.listener = listener;
        this.user = user;
        this.secret = secret;
        this.node = node;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static NodeAmi Start(Func<string, string, string> opt)
    {
        var l = new TcpListener(IPAddress.Loopback, int.Parse(opt("ami-port", "5038")));
        l.Start();
        var ami = new NodeAmi(l, opt("ami-user", "admin"), opt("ami-secret", "secret"), opt("node", "2000"));
        Console.WriteLine($"node: AMI on 127.0.0.1:{ami.Port}, node {ami.node}, user {ami.user}");
        _ = ami.AcceptLoop();
        return ami;
    }

    /// <summary>The link-list text for called clients.</summary>
    public string LinkText()
    {
        lock (links) return ("L " + string.Join(",", links.OrderBy(l => l.Key).Select(l => l.Value.Mode + l.Key))).TrimEnd();
    }

    async Task AcceptLoop()
    {
        try
        {
            while (true) _ = Serve(await listener.AcceptTcpClientAsync(stop.Token));
        }
        catch (Exception) when (stop.IsCancellationRequested) { }
    }

    async Task Serve(TcpClient client)
    {
        using var _ = client;
        using var s = client.GetStream();
        using var reader = new StreamReader(s, Encoding.UTF8);
        async Task Send(string text) => await s.WriteAsync(Encoding.UTF8.GetBytes(text), stop.Token);
        try
        {
            await Send("Asterisk Call Manager/5.0.1\r\n");
            bool loggedIn = false;
            var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            while (await reader.ReadLineAsync(stop.Token) is { } line)
            {
                if (line.Length > 0)
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) p[line[..colon].Trim()] = line[(colon + 1)..].Trim();
                    continue;
                }
                if (p.Count == 0) continue;
                string action = p.GetValueOrDefault("Action", ""), id = p.TryGetValue("ActionID", out var a) ? $"ActionID: {a}\r\n" : "";
                string reply;
                if (action.Equals("Login", StringComparison.OrdinalIgnoreCase))
                {
                    loggedIn = p.GetValueOrDefault("Username") == user && p.GetValueOrDefault("Secret") == secret;
                    reply = loggedIn ? "Response: Success\r\n" + id + "Message: Authentication accepted\r\n"
                                     : "Response: Error\r\n" + id + "Message: Authentication failed\r\n";
                }
                else if (action.Equals("Logoff", StringComparison.OrdinalIgnoreCase))
                {
                    await Send("Response: Goodbye\r\n" + id + "Message: Thanks for all the fish.\r\n\r\n");
                    return;
                }
                else if (!loggedIn) reply = "Response: Error\r\n" + id + "Message: Permission denied\r\n";
                else if (action.Equals("Command", StringComparison.OrdinalIgnoreCase))
                    reply = "Response: Success\r\n" + id + "Message: Command output follows\r\n"
                            + string.Concat(Cli(p.GetValueOrDefault("Command", "")).Select(o => "Output: " + o + "\r\n"));
                else reply = "Response: Error\r\n" + id + "Message: Invalid/unknown command\r\n";
                await Send(reply + "\r\n");
                p.Clear();
            }
        }
        catch (Exception) { }   // the client went away or the stand-in stopped
    }

    /// <summary>Runs one CLI command and gives its output lines.</summary>
    List<string> Cli(string command)
    {
        var w = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length < 3 || w[0] != "rpt" || w[1] is not ("cmd" or "lstats" or "nodes"))
            return [$"No such command '{command}' (type 'core show help {command}' for other possible commands)"];
        if (w[2] != node) return [$"Node {w[2]} not found"];
        var now = DateTime.UtcNow;
        if (w[1] == "lstats")
        {
            var rows = new List<string> { "NODE       PEER                RECONNECTS  DIRECTION  CONNECT TIME        CONNECT STATE",
                                          "----       ----                ----------  ---------  ------------        -------------" };
            lock (links)
                foreach (var (linked, l) in links.OrderBy(l => l.Key))
                    rows.Add($"{linked,-10} {"127.0.0.1",-19} {0,-11} {"OUT",-10} {now - l.Since:hh\\:mm\\:ss}            ESTABLISHED");
            return rows;
        }
        if (w[1] == "nodes")
        {
            string list;
            lock (links) list = links.Count == 0 ? "<NONE>" : string.Join(", ", links.OrderBy(l => l.Key).Select(l => l.Value.Mode + l.Key));
            return ["", "************************* CONNECTED NODES *************************", "", "     " + list, ""];
        }
        if (w.Length != 6 || w[3] != "ilink" || !int.TryParse(w[4], out int n))
            return ["Usage: rpt cmd <nodename> <cmd-name> <cmd-index> <cmd-args>"];
        lock (links)
        {
            if (n is 2 or 3 && w[5].All(char.IsDigit) && w[5] != node) links[w[5]] = (n == 3 ? 'T' : 'R', links.TryGetValue(w[5], out var l) ? l.Since : now);
            else if (n == 1) links.Remove(w[5]);
            else if (n == 6) links.Clear();
            else return [$"ilink {n} {w[5]} not done"];
        }
        LinksChanged?.Invoke(LinkText());
        return [];
    }

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
    }
}
