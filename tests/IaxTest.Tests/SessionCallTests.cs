/*
 * Session's calls against the node stand-in on 127.0.0.1: connect and hang up, talking through
 * the stand-in's parrot, a wrong secret, nothing answering, DTMF in each method, the retry
 * after the node drops the call, and a lost and a repeated frame on the way.
 */
using System.Net;
using System.Net.Sockets;
using IaxTest;
using Stubs;

namespace IaxTest.Tests;

/// <summary>
/// Session.ConnectTimeout and RecordTap.Active are set on the types, so this class shares the
/// collection with other tests that use them.
/// </summary>
[Collection("Shared state")]
public sealed class SessionCallTests : IDisposable
{
    readonly NodeIax node = NodeIax.Start((name, dflt) => name switch
    {
        "iax-port" => "0", "user" => "iaxrpt", "secret" => "s3cret", "node" => "2000", _ => dflt,
    });
    /// <summary>
    /// Deleted in Dispose along with everything written into it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("sessioncall").FullName;

    public void Dispose()
    {
        node.Dispose();
        Directory.Delete(dir, true);
    }

    NodeProfile Profile(string secret = "s3cret", bool autoReconnect = false) => new()
    {
        Host = "127.0.0.1", Port = node.Port, User = "iaxrpt", Secret = secret, CallerId = "W1AW", Node = "2000",
        AutoReconnect = autoReconnect,
    };

    /// <summary>
    /// Polls every 20 ms and throws once the counted waits pass ms.
    /// </summary>
    static async Task Until(Func<bool> condition, int ms = 5000)
    {
        for (int waited = 0; !condition(); waited += 20)
        {
            if (waited > ms) throw new TimeoutException("The condition did not come true in time.");
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task ConnectsMeasuresRttAndHangsUp()
    {
        var s = new Session(null, null);
        var p = Profile();
        await s.ConnectAsync(p, new AppSettings(), -1, -1, null, false);
        Assert.Equal(SessionState.Connected, s.State);
        Assert.Same(p, s.Profile);
        Assert.Contains("2000", s.StatusText);
        // RttMs is -1 until a round trip has been measured, and goes back to -1 after
        // disconnecting.
        await Until(() => s.RttMs >= 0);
        await Until(() => node.Answered == 1);
        await s.DisconnectAsync();
        Assert.Equal(SessionState.Idle, s.State);
        Assert.Equal(-1, s.RttMs);
        await Until(() => node.Answered == 0);
    }

    [Fact]
    public async Task TalkComesBackThroughTheNodeToTheSpeakerAndTheRecording()
    {
        string micWav = Path.Combine(dir, "mic.wav"), speakerWav = Path.Combine(dir, "speaker.wav"), netWav = Path.Combine(dir, "net.wav");
        using (var w = new WavWriter(micWav))
            w.Write(Enumerable.Range(0, 8000 * 4).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 1000 * i / 8000.0))).ToArray());
        var speaker = new WavLoudspeaker(speakerWav);
        var recorder = new NetRecorder(netWav, new RecordingInfo());
        var s = new Session(speaker, new WavMicrophone(micWav));
        await s.ConnectAsync(Profile(), new AppSettings { LowCutHz = 0, MicTestDone = true }, -1, -1, null, false);
        // Set after connecting, so the recording holds only the talk.
        RecordTap.Active = recorder;
        try
        {
            s.Ptt.GuiDown = true;
            await Until(() => s.Keyed);
            // Holding for 1 s sends about 50 frames of 20 ms; the test asks for at least 45.
            await Task.Delay(1000);
            s.Ptt.GuiDown = false;
            await Until(() => !s.Keyed);
            await Until(() => s.RxActive);
            // Waits up to 3 s for the parrot's echo to end.
            await Until(() => !s.RxActive, 3000);
        }
        finally
        {
            // The tap is cleared before Stop, so no frame arrives at a stopped recorder from here.
            RecordTap.Active = null;
            await s.DisconnectAsync();
            recorder.Stop();
            speaker.Dispose();
        }
        var log = string.Join("\n", s.LogLines);
        Assert.Contains("TX  >>> keyed", log);
        Assert.Contains("TX  <<< unkeyed", log);
        int sent = (int)(recorder.TxLength.TotalMilliseconds / 20);
        Assert.True(sent >= 45, $"{sent} frames sent");
        // The tone comes back from the parrot for as long as it was sent; the recording holds it
        // twice, as sent and as heard back.
        int Loud(string wav) => WavFile.Read(wav, out _).Chunk(160).Count(f => f.Max(v => Math.Abs((int)v)) > 4000);
        Assert.InRange(Loud(speakerWav), sent - 5, sent + 2);
        Assert.InRange(Loud(netWav), 2 * sent - 10, 2 * sent + 4);
    }

    [Fact]
    public async Task AWrongSecretEndsInErrorStateWithTheReason()
    {
        var s = new Session(null, null);
        // Even with AutoReconnect on, the call ends in ErrorState once ConnectAsync returns.
        await s.ConnectAsync(Profile(secret: "wrong", autoReconnect: true), new AppSettings(), -1, -1, null, false);
        Assert.Equal(SessionState.ErrorState, s.State);
        Assert.Contains("Authentication failed", s.StatusText);
    }

    [Fact]
    public async Task NothingAnsweringTimesOutAndAConnectCanBeCancelled()
    {
        // A socket bound to a loopback port that receives but never answers.
        using var silent = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        var p = Profile();
        p.Port = ((System.Net.IPEndPoint)silent.Client.LocalEndPoint!).Port;
        // ConnectTimeout is set on the type. The old value is restored in the finally block so
        // other tests keep it.
        var old = Session.ConnectTimeout;
        Session.ConnectTimeout = TimeSpan.FromMilliseconds(400);
        try
        {
            var s = new Session(null, null);
            await s.ConnectAsync(p, new AppSettings(), -1, -1, null, false);
            Assert.Equal(SessionState.ErrorState, s.State);
            Assert.Contains("Nothing answered", s.StatusText);

            // With 30 s the connect is still pending; DisconnectAsync must end it and leave the
            // session Idle.
            Session.ConnectTimeout = TimeSpan.FromSeconds(30);
            var connecting = s.ConnectAsync(p, new AppSettings(), -1, -1, null, false);
            Assert.Equal(SessionState.Connecting, s.State);
            await s.DisconnectAsync();
            await connecting;
            Assert.Equal(SessionState.Idle, s.State);
        }
        finally { Session.ConnectTimeout = old; }
    }

    [Fact]
    public async Task DtmfReachesTheNodeInEachMethod()
    {
        var s = new Session(null, null);
        // Without a call the digit is only logged as not sent.
        await s.SendDtmfAsync("1", "beginend");
        Assert.Contains(s.LogLines, l => l.Contains("DTMF not sent"));
        await s.ConnectAsync(Profile(), new AppSettings(), -1, -1, null, false);
        await s.SendDtmfAsync("1x", "rpt");    // unknown method: begin + end; x skipped
        await s.SendDtmfAsync("#", "end");
        // In the text method the caller ID goes with each digit, the letter becomes upper case,
        // and the number after it counts up: 1 for A, 2 for 9.
        await s.SendDtmfAsync("a9", "text");
        await Until(() => node.Heard.Count >= 5);
        await s.DisconnectAsync();
        Assert.Equal(["DTMF begin 1", "DTMF 1", "DTMF #", "TEXT D 0 W1AW 1 A", "TEXT D 0 W1AW 2 9"], node.Heard.ToArray());
    }

    [Fact]
    public async Task ADroppedCallIsRetriedOnlyWithAutoReconnect()
    {
        var s = new Session(null, null);
        await s.ConnectAsync(Profile(autoReconnect: true), new AppSettings(), -1, -1, null, false);
        node.HangupAll();
        await Until(() => s.State == SessionState.Connecting);
        Assert.Contains("Trying again in 1 s", s.StatusText);
        await Until(() => s.State == SessionState.Connected, 4000);
        await s.DisconnectAsync();

        await s.ConnectAsync(Profile(autoReconnect: false), new AppSettings(), -1, -1, null, false);
        node.HangupAll();
        // Without AutoReconnect the same hangup ends in ErrorState.
        await Until(() => s.State == SessionState.ErrorState);
        Assert.Contains("The node ended the call", s.StatusText);
    }

    [Fact]
    public async Task ALostFrameIsSentAgainAndARepeatedOneIsTakenOnce()
    {
        // A relay between the session and the node that loses the first AUTHREP and sends the first DTMF frame twice.
        using var relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var nodeAt = new IPEndPoint(IPAddress.Loopback, node.Port);
        IPEndPoint? sessionAt = null;
        bool lost = false, doubled = false;
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var r = await relay.ReceiveAsync();
                    // Any packet not from the node comes from the session. The session's endpoint
                    // is remembered so that replies can be sent back to it.
                    bool toNode = !r.RemoteEndPoint.Equals(nodeAt);
                    if (toNode) sessionAt = r.RemoteEndPoint;
                    int copies = 1;
                    // Only full frames on their way to the node are looked at.
                    if (toNode && IaxFrame.Parse(r.Buffer) is { Full: true } f)
                    {
                        // Zero copies drop the first AUTHREP, so the session must send it again to
                        // connect.
                        if (f is { Type: Iax2.Iax, Sub: Iax2.AuthRep } && !lost) (lost, copies) = (true, 0);
                        if (f.Type == Iax2.DtmfEnd && !doubled) (doubled, copies) = (true, 2);
                    }
                    // Replies go to sessionAt, which the session's first packet has set by then.
                    for (int i = 0; i < copies; i++) await relay.SendAsync(r.Buffer, toNode ? nodeAt : sessionAt!);
                }
            }
            catch (ObjectDisposedException) { }
        });
        var p = Profile();
        p.Port = ((IPEndPoint)relay.Client.LocalEndPoint!).Port;
        var s = new Session(null, null);
        await s.ConnectAsync(p, new AppSettings(), -1, -1, null, false);
        Assert.Equal(SessionState.Connected, s.State);
        await s.SendDtmfAsync("5", "end");
        await s.SendDtmfAsync("6", "end");
        await Until(() => node.Heard.Count >= 2);
        await s.DisconnectAsync();
        Assert.True(lost && doubled);
        Assert.Equal(["DTMF 5", "DTMF 6"], node.Heard.ToArray());
    }
}
