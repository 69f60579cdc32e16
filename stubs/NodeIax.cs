/*
 * STAND-IN for an AllStar node's IAX2 port, on 127.0.0.1 only. It takes calls to its node number
 * from the user it was given, challenges them with MD5 and checks the answer (REJECT with a cause
 * when it is wrong), accepts and answers, and then works like a parrot: the voice a caller sends
 * between the radio key and unkey control frames is played back to that caller after the unkey.
 * It answers PING and LAGRQ, ACKs what it receives, and prints and keeps (Heard) the DTMF digits
 * and text frames. Tests and other stand-ins can send text to every caller and drop the calls.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using IaxTest;

namespace Stubs;

public sealed class NodeIax : IDisposable
{
    sealed class Caller(IaxLink link, string user)
    {
        public IaxLink Link => link;
        public string User => user;
        public string Challenge = "";
        public bool Answered, Keyed;
        public List<byte[]> Recorded = [];
    }

    readonly UdpClient udp;
    readonly string node;
    readonly ConcurrentDictionary<(IPEndPoint, int), Caller> calls = new();
    readonly CancellationTokenSource stop = new();
    int nextCall;

    NodeIax(int port, string user, string secret, string node)
    {
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Port = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        this.node = node;
        SecretFor = u => u == user ? secret : null;
        _ = LoopAsync();
        Console.WriteLine($"node: IAX2 on 127.0.0.1:{Port}, node {node}, user {user}");
    }

    public static NodeIax Start(Func<string, string, string> opt) =>
        new(int.Parse(opt("iax-port", "4569")), opt("user", "iaxrpt"), opt("secret", ""), opt("node", "2000"));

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
            if (c is { Keyed: true }) c.Recorded.Add(f.Data);
            return;
        }
        if (f.Type == Iax2.Iax && f.Sub == Iax2.New)
        {
            if (c != null) return;
            var ies = IaxIes.Parse(f.Data);
            var link = new IaxLink(udp, from, Interlocked.Increment(ref nextCall) % 0x7FFF + 1) { RemoteCall = f.Source };
            link.Received(f);
            string user = ies.Text(Iax2.IeUsername) ?? "", called = ies.Text(Iax2.IeCalledNumber) ?? "";
            if (called != node) Reject(link, $"Node {called} is not here");
            else if (SecretFor(user) == null) Reject(link, $"No such user: {user}");
            else
            {
                c = new Caller(link, user) { Challenge = Random.Shared.Next(100000000, 999999999).ToString() };
                calls[key] = c;
                link.Send(Iax2.Iax, Iax2.AuthReq, new IaxIes().Add(Iax2.IeAuthMethods, Iax2.AuthMd5)
                    .Add(Iax2.IeChallenge, c.Challenge).Add(Iax2.IeUsername, user));
            }
            return;
        }
        if (c == null) return;
        c.Link.Received(f);
        if (f.Type == Iax2.Iax)
        {
            switch (f.Sub)
            {
                case Iax2.Ack: return;
                case Iax2.Ping: c.Link.Send(Iax2.Iax, Iax2.Pong, null, f.Timestamp); return;
                case Iax2.LagRq: c.Link.Send(Iax2.Iax, Iax2.LagRp, null, f.Timestamp); return;
                case Iax2.AuthRep:
                    if (IaxIes.Parse(f.Data).Text(Iax2.IeMd5Result) != Iax2.Md5Answer(c.Challenge, SecretFor(c.User) ?? ""))
                    {
                        calls.TryRemove(key, out _);
                        Reject(c.Link, "Authentication failed");
                        return;
                    }
                    c.Link.Send(Iax2.Iax, Iax2.Accept, new IaxIes().Add(Iax2.IeFormat, Iax2.FormatUlaw));
                    c.Link.Send(Iax2.Control, Iax2.Answer);
                    c.Answered = true;
                    Console.WriteLine($"node: answered {c.User} from {from}");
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
        else if (f.Type == Iax2.Voice && c.Keyed) c.Recorded.Add(f.Data);
        else if (f.Type is Iax2.DtmfBegin or Iax2.DtmfEnd)
            Hear((f.Type == Iax2.DtmfBegin ? "DTMF begin " : "DTMF ") + (char)f.Sub);
        else if (f.Type == Iax2.Text) Hear("TEXT " + f.TextData);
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
        udp.Dispose();
    }
}
