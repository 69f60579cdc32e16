/*
 * A client for Asterisk's manager interface (AMI) over TCP: read the banner, Login, Command and
 * Logoff. A packet is "Key: Value" lines ended by a blank line; each action carries an ActionID
 * and the answer with the same ActionID is its response (event packets in between are skipped).
 * Command output comes either as "Output:" lines in the response or, from older servers, as the
 * body of a "Response: Follows" packet ended by "--END COMMAND--"; both come back as one text.
 * One action is in flight at a time. Failures throw: AmiException when the server answers with an
 * error, IOException/SocketException/OperationCanceledException (the timeout) otherwise.
 */
using System.Net.Sockets;
using System.Text;

namespace IaxTest;

public sealed class AmiException(string message) : Exception(message);

public sealed class AmiClient : IDisposable
{
    readonly TcpClient tcp;
    readonly StreamReader reader;
    readonly Stream stream;
    readonly TimeSpan timeout;
    readonly SemaphoreSlim gate = new(1, 1);
    int nextId;

    /// <summary>The server's first line, e.g. "Asterisk Call Manager/5.0.1".</summary>
    public string Banner { get; private set; } = "";

    AmiClient(TcpClient tcp, TimeSpan timeout)
    {
        this.tcp = tcp;
        this.timeout = timeout;
        stream = tcp.GetStream();
        reader = new StreamReader(stream, Encoding.UTF8);
    }

    /// <summary>Connects and reads the banner; throws on no answer within the timeout.</summary>
    public static async Task<AmiClient> ConnectAsync(string host, int port, TimeSpan timeout)
    {
        var tcp = new TcpClient();
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            await tcp.ConnectAsync(host, port, cts.Token);
            var c = new AmiClient(tcp, timeout);
            c.Banner = await c.reader.ReadLineAsync(cts.Token) ?? throw new IOException("the connection closed before the banner");
            return c;
        }
        catch
        {
            tcp.Dispose();
            throw;
        }
    }

    /// <summary>Logs in with events off; throws AmiException when the server refuses.</summary>
    public async Task LoginAsync(string user, string secret)
    {
        var r = await SendAsync("Login", ("Username", user), ("Secret", secret), ("Events", "off"));
        if (!r.TryGetValue("Response", out var resp) || !resp.Equals("Success", StringComparison.OrdinalIgnoreCase))
            throw new AmiException("login refused" + (r.TryGetValue("Message", out var m) ? ": " + m : ""));
    }

    /// <summary>Runs a CLI command and gives its output lines joined by "\n".</summary>
    public async Task<string> CommandAsync(string command)
    {
        var r = await SendAsync("Command", ("Command", command));
        if (r.TryGetValue("Response", out var resp) && resp.Equals("Error", StringComparison.OrdinalIgnoreCase))
            throw new AmiException("command error" + (r.TryGetValue("Message", out var m) ? ": " + m : ""));
        return r.TryGetValue("Output", out var o) ? o : "";
    }

    public async Task LogoffAsync() => await SendAsync("Logoff");

    /// <summary>Sends one action and waits for the packet with its ActionID. Repeated keys (Output) are joined by "\n".</summary>
    public async Task<Dictionary<string, string>> SendAsync(string action, params (string Key, string Value)[] fields)
    {
        await gate.WaitAsync();
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            string id = (++nextId).ToString();
            var sb = new StringBuilder($"Action: {action}\r\nActionID: {id}\r\n");
            foreach (var (k, v) in fields) sb.Append($"{k}: {v}\r\n");
            sb.Append("\r\n");
            await stream.WriteAsync(Encoding.UTF8.GetBytes(sb.ToString()), cts.Token);
            while (true)
            {
                var p = await ReadPacketAsync(cts.Token);
                if (p.TryGetValue("ActionID", out var got) && got == id) return p;
            }
        }
        finally { gate.Release(); }
    }

    async Task<Dictionary<string, string>> ReadPacketAsync(CancellationToken ct)
    {
        var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        bool follows = false;
        var body = new List<string>();
        while (true)
        {
            string line = await reader.ReadLineAsync(ct) ?? throw new IOException("the AMI connection closed");
            if (follows && !(body.Count == 0 && (line.StartsWith("ActionID:") || line.StartsWith("Privilege:"))))
            {
                // An old-style command body after its header lines: everything up to the end mark,
                // which may end the last line.
                int end = line.IndexOf("--END COMMAND--", StringComparison.Ordinal);
                if (end < 0) { body.Add(line); continue; }
                if (end > 0) body.Add(line[..end]);
                p["Output"] = string.Join("\n", body);
                follows = false;
                continue;
            }
            if (line.Length == 0)
            {
                if (p.Count > 0) return p;
                continue;
            }
            int colon = line.IndexOf(':');
            if (colon < 0) continue;
            string key = line[..colon].Trim(), value = line[(colon + 1)..].Trim();
            if (key.Equals("Output", StringComparison.OrdinalIgnoreCase) && p.TryGetValue(key, out var before)) value = before + "\n" + value;
            p[key] = value;
            if (key.Equals("Response", StringComparison.OrdinalIgnoreCase) && value.Equals("Follows", StringComparison.OrdinalIgnoreCase)) follows = true;
        }
    }

    public void Dispose()
    {
        tcp.Dispose();
        gate.Dispose();
    }
}
