/*
 * STAND-IN for an AllStar node's IAX2 port, on 127.0.0.1 only. Like Asterisk by default it wants a
 * call token: it answers a NEW with an empty CALLTOKEN element with a CALLTOKEN frame whose token
 * (the time and an HMAC of it and the caller's address under a random key of its own) it then
 * checks in the NEW sent again, and refuses a NEW without one. It takes calls to its node number
 * from the user it was given, challenges them with MD5 and checks the answer (REJECT with a cause
 * when it is wrong), accepts and answers, and then works like a parrot: the voice a caller sends
 * between the radio key and unkey control frames is played back to that caller after the unkey,
 * and passed on at once to every other call, as a node does between its links.
 * With --web (the web services stand-in's address, e.g. http://127.0.0.1:8080/) it also takes
 * App Authentication calls: a username that is not its user is a callsign, and the MD5 secret is
 * the token the web stand-in last gave that callsign for this node (its GET token/<callsign>).
 * And node-mode links: a username of digits is the linking node's number, and the link is accepted
 * without a challenge when it comes from the IP:port the registry recorded for that node (its
 * GET lookup/<node>).
 * It answers PING and LAGRQ, ACKs what it receives (a frame it already had is ACKed again, not
 * taken again), resends what a caller leaves unacknowledged (dropping a call after five tries,
 * or on an INVAL), and prints and keeps (Heard) the DTMF digits
 * and text frames. Tests and other stand-ins can send text to every caller and drop the calls.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IaxTest;

namespace Stubs;

public sealed class NodeIax : IDisposable
{
    sealed class Caller(IaxLink link, string user)
    {
        public IaxLink Link => link;
        public string User => user;
        public string Challenge = "", Secret = "";
        public bool Answered, Keyed;
        public List<byte[]> Recorded = [];
    }

    readonly UdpClient udp;
    readonly string node, web;
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(2) };
    readonly ConcurrentDictionary<(IPEndPoint, int), Caller> calls = new();
    readonly CancellationTokenSource stop = new();
    readonly byte[] tokenKey = RandomNumberGenerator.GetBytes(32);
    readonly Timer ticker;
    int nextCall;

    NodeIax(int port, string user, string secret, string node, string web)
    {
        this.web = web;
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        this.node = node;
        SecretFor = u => u == user ? secret : null;
        _ = LoopAsync();
        ticker = new Timer(_ => Tick(), null, 250, 250);
        Console.WriteLine($"node: IAX2 on 127.0.0.1:{Port}, node {node}, user {user}");
    }

    public static NodeIax Start(Func<string, string, string> opt) =>
        new(int.Parse(opt("iax-port", "4569")), opt("user", "iaxrpt"), opt("secret", ""), opt("node", "2000"), opt("web", ""));

    /// <summary>The bound UDP port.</summary>
    public int Port { get; }

    /// <summary>The one authentication check: the secret of a user, null for a caller it doesn't know.</summary>
    public Func<string, string?> SecretFor { get; set; }

    /// <summary>What callers sent, in order: "DTMF begin 5", "DTMF 5", "TEXT ...".</summary>
    public ConcurrentQueue<string> Heard { get; } = new();

    /// <summary>The calls answered and still up.</summary>
    public int Answered => calls.Values.Count(c => c.Answered);

    public void SendTextToAll(string text)
    {
        foreach (var c in calls.Values.Where(c => c.Answered)) c.Link.Send(Iax2.Text, 0, Encoding.UTF8.GetBytes(text + "\0"));
    }

    /// <summary>Drops every call with a HANGUP.</summary>
    public void HangupAll()
    {
        foreach (var (key, c) in calls)
        {
            calls.TryRemove(key, out _);
            c.Link.Send(Iax2.Iax, Iax2.Hangup);
            Console.WriteLine($"node: dropped the call from {c.User}");
        }
    }

    async Task LoopAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await udp.ReceiveAsync(stop.Token); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            if (IaxFrame.Parse(r.Buffer) is not { } f) continue;
            try { Handle(f, r.RemoteEndPoint); }
            catch (Exception e) { Console.WriteLine("node: " + e.Message); }
        }
    }

    void Handle(IaxFrame f, IPEndPoint from)
    {
        var key = (from, f.Source);
        calls.TryGetValue(key, out var c);
        if (!f.Full)
        {
            if (c is { Keyed: true })
            {
                c.Recorded.Add(f.Data);
                Relay(c, f.Data);
            }
            return;
        }
        if (c == null && f.Type == Iax2.Iax && f.Sub == Iax2.New)
        {
            var ies = IaxIes.Parse(f.Data);
            string? token = ies.Text(Iax2.IeCallToken);
            if (token == "")
            {
                new IaxLink(udp, from, 1) { RemoteCall = f.Source }.Send(Iax2.Iax, Iax2.CallToken,
                    new IaxIes().Add(Iax2.IeCallToken, CallToken(from, DateTimeOffset.UtcNow.ToUnixTimeSeconds())));
                return;
            }
            var link = new IaxLink(udp, from, Interlocked.Increment(ref nextCall) % 0x7FFF + 1) { RemoteCall = f.Source };
            link.Received(f);
            string user = ies.Text(Iax2.IeUsername) ?? "", called = ies.Text(Iax2.IeCalledNumber) ?? "";
            if (token == null || !long.TryParse(token.Split('?')[0], out long at)
                || DateTimeOffset.UtcNow.ToUnixTimeSeconds() - at is < 0 or > 10 || token != CallToken(from, at))
                Reject(link, "No valid call token");
            else if (called != node) Reject(link, $"Node {called} is not here");
            else if (SecretFor(user) == null && user.Length > 0 && user.All(char.IsAsciiDigit)) LinkNode(link, key, user, from);
            else if ((SecretFor(user) ?? TokenFor(user)) is not { } secret) Reject(link, $"No such user: {user}");
            else
            {
                c = new Caller(link, user) { Challenge = Random.Shared.Next(100000000, 999999999).ToString(), Secret = secret };
                calls[key] = c;
                link.Send(Iax2.Iax, Iax2.AuthReq, new IaxIes().Add(Iax2.IeAuthMethods, Iax2.AuthMd5)
                    .Add(Iax2.IeChallenge, c.Challenge).Add(Iax2.IeUsername, user));
            }
            return;
        }
        if (c == null || !c.Link.Received(f)) return;
        if (f.Type == Iax2.Iax)
        {
            switch (f.Sub)
            {
                case Iax2.Inval:
                    calls.TryRemove(key, out _);
                    return;
                case Iax2.CallToken: return;
                case Iax2.Ping: c.Link.Send(Iax2.Iax, Iax2.Pong, null, f.Timestamp); return;
                case Iax2.LagRq: c.Link.Send(Iax2.Iax, Iax2.LagRp, null, f.Timestamp); return;
                case Iax2.AuthRep:
                    if (IaxIes.Parse(f.Data).Text(Iax2.IeMd5Result) != Iax2.Md5Answer(c.Challenge, c.Secret))
                    {
                        calls.TryRemove(key, out _);
                        Reject(c.Link, "Authentication failed");
                        return;
                    }
                    Answer(c, from);
                    return;
            }
            c.Link.Ack(f);
            if (f.Sub == Iax2.Hangup)
            {
                calls.TryRemove(key, out _);
                Console.WriteLine($"node: {c.User} hung up");
            }
            return;
        }
        c.Link.Ack(f);
        if (f.Type == Iax2.Control && f.Sub == Iax2.Key)
        {
            c.Keyed = true;
            c.Recorded = [];
        }
        else if (f.Type == Iax2.Control && f.Sub == Iax2.Unkey && c.Keyed)
        {
            c.Keyed = false;
            _ = ParrotAsync(c, c.Recorded);
            c.Recorded = [];
        }
        else if (f.Type == Iax2.Voice && c.Keyed)
        {
            c.Recorded.Add(f.Data);
            Relay(c, f.Data);
        }
        else if (f.Type is Iax2.DtmfBegin or Iax2.DtmfEnd)
            Hear((f.Type == Iax2.DtmfBegin ? "DTMF begin " : "DTMF ") + (char)f.Sub);
        else if (f.Type == Iax2.Text) Hear("TEXT " + f.TextData);
    }

    void Answer(Caller c, IPEndPoint from)
    {
        c.Link.Send(Iax2.Iax, Iax2.Accept, new IaxIes().Add(Iax2.IeFormat, Iax2.FormatUlaw));
        c.Link.Send(Iax2.Control, Iax2.Answer);
        c.Answered = true;
        Console.WriteLine($"node: answered {c.User} from {from}");
    }

    /// <summary>A node-mode link, taken when it comes from where the registry says that node is.</summary>
    void LinkNode(IaxLink link, (IPEndPoint, int) key, string linking, IPEndPoint from)
    {
        var at = AskWeb("lookup/" + linking);
        if (at is not { } a || Field(a, "host") != from.Address.ToString() || Field(a, "port") != from.Port.ToString())
        {
            Reject(link, $"Node {linking} is not registered from {from}");
            return;
        }
        var c = new Caller(link, linking);
        calls[key] = c;
        Answer(c, from);
    }

    /// <summary>A call token for a caller's address at a time (Unix seconds): the time, '?', the HMAC.</summary>
    string CallToken(IPEndPoint from, long at) =>
        $"{at}?" + Convert.ToHexStringLower(HMACSHA256.HashData(tokenKey, Encoding.UTF8.GetBytes($"{from} {at}")));

    /// <summary>Resends what callers have not acknowledged, and drops a call that stopped acknowledging.</summary>
    void Tick()
    {
        foreach (var (key, c) in calls)
            if (!c.Link.ResendDue() && calls.TryRemove(key, out _)) Console.WriteLine($"node: {c.User} stopped acknowledging, the call is dropped");
    }

    /// <summary>The token the web stand-in last gave this callsign, when it was for this node.</summary>
    string? TokenFor(string callsign) =>
        AskWeb("token/" + Uri.EscapeDataString(callsign)) is { } t && Field(t, "node") == node ? Field(t, "token") : null;

    /// <summary>A GET of the web stand-in; null without --web, when it can't be reached or says no.</summary>
    JsonElement? AskWeb(string path)
    {
        if (web.Length == 0) return null;
        try
        {
            using var answer = http.Send(new HttpRequestMessage(HttpMethod.Get, web + path));
            return answer.IsSuccessStatusCode ? JsonDocument.Parse(answer.Content.ReadAsStream()).RootElement.Clone() : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { return null; }
    }

    static string Field(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText() : "";

    /// <summary>Passes a talker's voice on at once to every other answered call.</summary>
    void Relay(Caller talker, byte[] ulaw)
    {
        foreach (var o in calls.Values)
            if (o != talker && o.Answered) o.Link.SendVoice(ulaw);
    }

    void Hear(string what)
    {
        Heard.Enqueue(what);
        Console.WriteLine("node: heard " + what);
    }

    static void Reject(IaxLink link, string cause)
    {
        link.Send(Iax2.Iax, Iax2.Reject, new IaxIes().Add(Iax2.IeCause, cause).Add(Iax2.IeCauseCode, Iax2.CauseRejected));
        Console.WriteLine("node: rejected a call: " + cause);
    }

    /// <summary>Plays a transmission back to its caller in real time.</summary>
    async Task ParrotAsync(Caller c, List<byte[]> frames)
    {
        await Task.Delay(200);
        var clock = Stopwatch.StartNew();
        for (int i = 0; i < frames.Count && calls.Values.Contains(c); i++)
        {
            c.Link.SendVoice(frames[i]);
            long due = (i + 1) * 20 - clock.ElapsedMilliseconds;
            if (due > 0) await Task.Delay((int)due);
        }
        Console.WriteLine($"node: played back {frames.Count * 20} ms to {c.User}");
    }

    public void Dispose()
    {
        stop.Cancel();
        ticker.Dispose();
        udp.Dispose();
        http.Dispose();
    }
}
