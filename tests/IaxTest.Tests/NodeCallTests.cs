/*
 * Session's calls to any node, against the web services stand-in and the node stand-in on
 * 127.0.0.1: an App Authentication call, a node-mode link and a monitor-only link, each carrying
 * audio, and the sign-in or registration refusing.
 */
using System.Net;
using System.Net.Sockets;
using IaxTest;
using Stubs;

namespace IaxTest.Tests;

/// <summary>
/// This class sets Session's static URLs, so it shares AmiTests' serial collection.
/// </summary>
[Collection("Shared state")]
public sealed class NodeCallTests : IDisposable
{
    readonly NodeIax node;
    readonly WebStandIn web;
    readonly string dir = TestHome.NewDir();
    /// <summary>
    /// Saves the real service URLs so that Dispose can put them back.
    /// </summary>
    readonly string[] urls = [Session.AppAuthRequestUrl, Session.AppAuthPortalUrl, Session.RegisterUrl, Session.NodeLookupUrl];

    public NodeCallTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int webPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        node = NodeIax.Start((name, dflt) => name switch
        {
            "iax-port" => "0", "user" => "iaxrpt", "secret" => "s3cret", "node" => "2000", "web" => $"http://127.0.0.1:{webPort}/", _ => dflt,
        });
        web = WebStandIn.Start((name, dflt) => name switch
        {
            "port" => webPort.ToString(), "callsign" => "N0CALL", "password" => "portal-pw", "node" => "1999",
            "node-password" => "node-pw", "node-port" => node.Port.ToString(), _ => dflt,
        });
        string at = $"http://127.0.0.1:{webPort}/";
        (Session.AppAuthRequestUrl, Session.AppAuthPortalUrl, Session.RegisterUrl, Session.NodeLookupUrl) =
            (at + "appauth/request", at + "portal", at + "register", at + "lookup/");
    }

    public void Dispose()
    {
        (Session.AppAuthRequestUrl, Session.AppAuthPortalUrl, Session.RegisterUrl, Session.NodeLookupUrl) = (urls[0], urls[1], urls[2], urls[3]);
        web.Dispose();
        node.Dispose();
    }

    static NodeProfile AppAuth(string password) => new() { Kind = "appauth", CallerId = "n0call", Secret = password, Node = "2000" };
    static NodeProfile NodeMode(string password) => new() { Kind = "node", CallerId = "N0CALL", Secret = password, Node = "1999", DefaultTarget = "2000" };
    /// <summary>
    /// Each call makes a new client id, so each station is a different device to the sign-in.
    /// </summary>
    static AppSettings Settings() => new() { ClientId = Guid.NewGuid().ToString(), LowCutHz = 0, MicTestDone = true };

    static async Task Until(Func<bool> condition, int ms = 5000)
    {
        for (int waited = 0; !condition(); waited += 20)
        {
            if (waited > ms) throw new TimeoutException("The condition did not come true in time.");
            await Task.Delay(20);
        }
    }

    (Session Session, WavLoudspeaker Speaker, string SpeakerWav) Station(string name)
    {
        // The microphone file holds 3 s of a 1 kHz tone at amplitude 8000: 24000 samples at 8 kHz.
        string micWav = Path.Combine(dir, name + "-mic.wav"), speakerWav = Path.Combine(dir, name + "-speaker.wav");
        using (var w = new WavWriter(micWav))
            w.Write(Enumerable.Range(0, 8000 * 3).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 1000 * i / 8000.0))).ToArray());
        var speaker = new WavLoudspeaker(speakerWav);
        return (new Session(speaker, new WavMicrophone(micWav)), speaker, speakerWav);
    }

    static async Task Talk(Session s, int ms)
    {
        // Presses PTT as the GUI would, holds it for ms once the session has keyed, then waits for
        // the session to unkey.
        s.Ptt.GuiDown = true;
        await Until(() => s.Keyed);
        await Task.Delay(ms);
        s.Ptt.GuiDown = false;
        await Until(() => !s.Keyed);
    }

    /// <summary>Waits until nothing has been heard for 600 ms.</summary>
    static async Task Quiet(Session s)
    {
        // The count goes back to 0 whenever something is heard, so this needs 30 checks in a row
        // that hear nothing.
        for (int quietMs = 0; quietMs < 600; quietMs = s.RxActive ? 0 : quietMs + 20) await Task.Delay(20);
    }

    /// <summary>
    /// Each 160-sample chunk is 20 ms at 8 kHz. A frame counts when its peak passes 4000, half the
    /// tone's amplitude. The cast to int keeps Math.Abs from overflowing on short.MinValue.
    /// </summary>
    static int LoudFrames(string wav) => WavFile.Read(wav, out _).Chunk(160).Count(f => f.Max(v => Math.Abs((int)v)) > 4000);

    [Theory]
    [InlineData("appauth")]
    [InlineData("node")]
    public async Task ACallToAnyNodeCarriesTalkBothWays(string kind)
    {
        var (s, speaker, speakerWav) = Station(kind);
        var (p, settings) = (kind == "node" ? NodeMode("node-pw") : AppAuth("portal-pw"), Settings());
        await s.ConnectAsync(p, settings, -1, -1, "2000", false);
        try
        {
            Assert.Equal(SessionState.Connected, s.State);
            Assert.Equal("2000", s.Target);
            Assert.True(s.CallsAnyNode);
            Assert.Equal(kind == "node", s.IsNodeMode);
            // 600 ms of talk is about 30 frames, which the node should play back. The test waits
            // for that reply to start and then to end.
            await Talk(s, 600);
            await Until(() => s.RxActive);
            await Quiet(s);
            if (kind == "node")
            {   // Connecting again binds another port; to the registry it is still this computer.
                await s.DisconnectAsync();
                await s.ConnectAsync(p, settings, -1, -1, "2000", true);
                Assert.Equal("Connected to node 2000", s.StatusText);
            }
        }
        finally
        {
            await s.DisconnectAsync();
            speaker.Dispose();
        }
        Assert.InRange(LoudFrames(speakerWav), 20, 40);   // the parrot's playback of about 30 frames
    }

    [Fact]
    public async Task AMonitorOnlyLinkHearsTheNodeAndNeverKeys()
    {
        var (monitor, speaker, speakerWav) = Station("monitor");
        var (talker, talkerSpeaker, _) = Station("talker");
        // Linked in node mode with the last argument true, which the test expects to make the link
        // monitor only.
        await monitor.ConnectAsync(NodeMode("node-pw"), Settings(), -1, -1, "2000", true);
        await talker.ConnectAsync(new NodeProfile { Host = "127.0.0.1", Port = node.Port, User = "iaxrpt", Secret = "s3cret", Node = "2000" },
                                  Settings(), -1, -1, null, false);
        try
        {
            Assert.True(monitor.MonitorOnly);
            // PTT stays down for the whole call. The test expects the monitor never to key and to
            // log why.
            monitor.Ptt.GuiDown = true;
            await Talk(talker, 600);
            await Quiet(monitor);
            Assert.False(monitor.Keyed);
        }
        finally
        {
            await talker.DisconnectAsync();
            await monitor.DisconnectAsync();
            speaker.Dispose();
            talkerSpeaker.Dispose();
        }
        Assert.Contains(monitor.LogLines, l => l.Contains("NOT KEYING: This link is monitor only."));
        Assert.DoesNotContain(monitor.LogLines, l => l.Contains("TX  >>> keyed"));
        Assert.InRange(LoudFrames(speakerWav), 20, 40);   // the talker's voice, passed on by the node
    }

    [Theory]
    [InlineData("appauth", "App Authentication: The callsign or password is wrong")]
    [InlineData("node", "Node mode: Node 1999 or its password is wrong")]
    public async Task ARefusedSignInOrRegistrationEndsInErrorState(string kind, string status)
    {
        var s = new Session(null, null);
        await s.ConnectAsync(kind == "node" ? NodeMode("wrong") : AppAuth("wrong"), Settings(), -1, -1, "2000", false);
        Assert.Equal(SessionState.ErrorState, s.State);
        Assert.Equal(status, s.StatusText);
        // A failed sign-in or registration ends the connect before any call reaches the node.
        Assert.Equal(0, node.Answered);
    }
}
