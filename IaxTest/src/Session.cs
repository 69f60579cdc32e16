/*
 * One call to an AllStar node and everything it carries: the IAX2 call, the audio path between the
 * node and the devices, push-to-talk, the node's AMI, the CYD display and the log. The main window
 * holds the only instance and polls it every 33 ms, so every getter is a cheap snapshot and every
 * async member reports failures through Log, State and StatusText instead of throwing.
 * The class is split by area: Session.cs (connection and audio), Session.Calls.cs (where each call
 * goes), Session.Ptt.cs (push-to-talk, the transmit report, level check, mic test, spectrum),
 * Session.Ami.cs (links), Session.Cyd.cs. The IAX2 protocol itself is in Iax2.cs and IaxCall.cs.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IaxTest;

public sealed partial class Session
{
    public const string ClientName = "AllStar Desktop";
    public static string ClientVersion { get; } = (typeof(Session).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    // The AllStarLink services: settable so tests and runs point at the stand-ins.
    public static string AppAuthRequestUrl { get; set; } = "https://api.allstarlink.org/v1/appauth/request";
    public static string AppAuthPortalUrl { get; set; } = "https://www.allstarlink.org/portal";
    public static string RegisterUrl { get; set; } = "https://register.allstarlink.org/";
    public static string NodeLookupUrl { get; set; } = "https://stats.allstarlink.org/api/stats/";

    readonly IAudioOut? speakerGiven;
    readonly IAudioIn? micGiven;

    /// <summary>Null means the WinMM devices that ConnectAsync's indexes pick.</summary>
    public Session(IAudioOut? speaker, IAudioIn? mic)
    {
        speakerGiven = speaker;
        micGiven = mic;
    }

    public ConcurrentQueue<string> LogLines { get; } = new();
    public void Log(string line) => LogLines.Enqueue(DateTime.Now.ToString("HH:mm:ss ") + line);

    public SessionState State { get; private set; }
    public bool Connected => State == SessionState.Connected;
    public string StatusText { get; private set; } = "Not connected";
    public NodeProfile? Profile { get; private set; }
    public string Target { get; private set; } = "";
    public bool CallsAnyNode { get; private set; }
    public bool IsNodeMode { get; private set; }
    public bool MonitorOnly { get; private set; }
    public int RttMs => Connected && call is { } c ? c.RttMs : -1;
    public Func<string, bool>? ConfirmOtherDevice { get; set; }

    public double RxDb { get; private set; } = -90;
    public double MicDb { get; private set; } = -90;
    public bool RxActive { get; private set; }
    public double CurrentGainDb { get; private set; }

    /// <summary>How long a call may take to be answered before it counts as "nothing answers".</summary>
    public static TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>The WinMM index of the named device; negative (the Windows default) for no name or
    /// a name not in the list.</summary>
    public static int DeviceIndex(IEnumerable<string> devices, string? name)
    {
        if (string.IsNullOrEmpty(name)) return -1;
        int i = 0;
        foreach (var d in devices)
        {
            if (string.Equals(d, name, StringComparison.OrdinalIgnoreCase)) return i;
            i++;
        }
        return -1;
    }

    public static string ModeBadge(NodeProfile p) =>
        p.IsNodeMode ? "NODE " + new string(p.Node.Where(char.IsAsciiDigit).ToArray()) : p.IsAppAuth ? "APP AUTH" : "IAX USER";

    public static string ModeDescription(NodeProfile p, string target) =>
        p.IsNodeMode ? $"Node mode: this PC is node {p.Node}" + (target.Length > 0 ? $", linked to node {target}." : ".")
        : p.IsAppAuth ? $"App Authentication as {p.CallerId}" + (target.Length > 0 ? $", calling node {target}." : ".")
        : $"IAX user {p.User} on node {p.Node} at {p.Host}.";

    // One connection, from ConnectAsync to DisconnectAsync or a failure that is not retried.
    CancellationTokenSource? life;
    Task lifeTask = Task.CompletedTask;
    UdpClient? udp;
    volatile IaxCall? call;
    volatile IAudioOut? speaker;
    IAudioIn? mic;
    AppSettings? settings;          // the settings given to ConnectAsync
    string callerIdInUse = "";
    int nextCallNumber = Random.Shared.Next(1, 0x7000);
    int textSeq;

    /// <summary>The local UDP port of the connection's IAX2 socket; 0 when there is none.</summary>
    internal int IaxLocalPort => (udp?.Client.LocalEndPoint as IPEndPoint)?.Port ?? 0;

    void SetState(SessionState st, string text)
    {
        StatusText = text;
        State = st;
    }

    public async Task ConnectAsync(NodeProfile p, AppSettings settings, int playIdx, int micIdx, string? target, bool monitorOnly)
    {
        await DisconnectAsync();
        Profile = p;
        Target = new string((target ?? "").Where(char.IsAsciiDigit).ToArray());
        CallsAnyNode = p.CallsAnyNode;
        IsNodeMode = p.IsNodeMode;
        MonitorOnly = monitorOnly;
        this.settings = settings;
        SetMicGainDb(settings.MicGainDb);
        SetVolumeDb(settings.VolumeDb);
        SetLowCut(settings.LowCutHz);
        TakePttSettings(settings, playIdx, micIdx);
        SetState(SessionState.Connecting, "Connecting");
        var cts = new CancellationTokenSource();
        life = cts;
        var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lifeTask = Task.Run(() => RunAsync(p, settings, target, monitorOnly, playIdx, micIdx, cts, first));
        await first.Task;
    }

    /// <summary>Hangs up, stops retries and audio; Closing then Idle. Does nothing when no
    /// connection is running (an idle or failed session).</summary>
    public async Task DisconnectAsync()
    {
        var cts = Interlocked.Exchange(ref life, null);
        if (cts == null) return;
        SetState(SessionState.Closing, "Hanging up");
        cts.Cancel();
        try { await lifeTask; } catch (Exception e) { Log("Hang-up problem: " + e.Message); }
        SetState(SessionState.Idle, "Not connected");
        Log("Disconnected.");
    }

    /// <summary>
    /// The connection: the socket, the devices and the audio loop for its whole life, and the
    /// calls: the first, and after a drop the retries that ReconnectPlan (or NodeLinkRetry for a
    /// call accepted and then dropped) allows when the profile's AutoReconnect is on. Completes
    /// <paramref name="first"/> when the first call is up, when retrying starts, or at the end.
    /// </summary>
    async Task RunAsync(NodeProfile p, AppSettings s, string? target, bool monitorOnly, int playIdx, int micIdx,
        CancellationTokenSource cts, TaskCompletionSource first)
    {
        var ct = cts.Token;
        using var stopAudio = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Task audio = Task.CompletedTask, receiver = Task.CompletedTask;
        try
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            (speaker, mic) = (speakerGiven, micGiven);
            if (OperatingSystem.IsWindows())
            {
                speaker ??= new WinMmOut(playIdx);
                mic ??= new WinMmIn(micIdx);
            }
            receiver = ReceiveLoopAsync(udp);
            audio = Task.Factory.StartNew(() => AudioLoop(stopAudio.Token), TaskCreationOptions.LongRunning);
            bool wasUp = false;
            int attempt = 0;
            long droppedAt = 0;
            while (!ct.IsCancellationRequested)
            {
                callProblem = "";
                var plan = await PlanCallAsync(p, s, target, monitorOnly);
                var c = plan == null ? null : await CallOnceAsync(p, plan, ct, () =>
                {
                    wasUp = true;
                    attempt = 0;
                    SetState(SessionState.Connected, $"Connected to node {plan.Called}");
                    Log($"Connected to node {plan.Called}.");
                    first.TrySetResult();
                });
                if (ct.IsCancellationRequested) break;
                string reason = c?.Reason ?? callProblem;
                bool kick = c != null && NodeLinkRetry.IsAcceptedThenDropped(c.Accepted, c.Answered, c.RejectCause,
                    c.HangupCause, c.Kind, Environment.TickCount64 - c.StartMs);
                TimeSpan? wait = null;
                if (p.AutoReconnect && (wasUp || kick))
                {
                    if (attempt++ == 0) droppedAt = Environment.TickCount64;
                    var retry = plan?.Retry ?? (p.CallsAnyNode ? ReconnectPlan.PublicNode : ReconnectPlan.OwnNode);
                    if (kick) wait = attempt <= NodeLinkRetry.Delays.Count ? NodeLinkRetry.Delays[attempt - 1] : null;
                    else if (ReconnectPlan.Retryable(c?.Kind ?? EndKind.Refused))
                        wait = retry.DelayBefore(attempt, TimeSpan.FromMilliseconds(Environment.TickCount64 - droppedAt));
                }
                Log(reason + ".");
                if (wait is not { } w)
                {
                    SetState(SessionState.ErrorState, reason);
                    break;
                }
                SetState(SessionState.Connecting, $"{reason}. Trying again in {w.TotalSeconds:0} s");
                Log($"Trying again in {w.TotalSeconds:0} s (attempt {attempt}).");
                first.TrySetResult();
                try { await Task.Delay(w, ct); } catch (OperationCanceledException) { break; }
            }
        }
        catch (Exception e)
        {
            Log("The connection failed: " + e.Message);
            if (!ct.IsCancellationRequested) SetState(SessionState.ErrorState, "The connection failed: " + e.Message);
        }
        finally
        {
            stopAudio.Cancel();
            try { await audio; } catch { }
            call = null;
            var u = udp;
            udp = null;
            u?.Dispose();
            try { await receiver; } catch { }
            if (speakerGiven == null) speaker?.Dispose();
            if (micGiven == null) mic?.Dispose();
            (speaker, mic) = (null, null);
            (RxDb, MicDb, RxActive) = (-90, -90, false);
            Interlocked.CompareExchange(ref life, null, cts);
            first.TrySetResult();
        }
    }

    /// <summary>One call: placed, answered (then <paramref name="up"/> runs and the AMI starts),
    /// and held until it ends or the connection is cancelled. Null with callProblem set when the
    /// host cannot be found.</summary>
    async Task<IaxCall?> CallOnceAsync(NodeProfile p, CallPlan plan, CancellationToken ct, Action up)
    {
        IPAddress? ip = null;
        if (!IPAddress.TryParse(plan.Host, out ip))
        {
            try { ip = (await Dns.GetHostAddressesAsync(plan.Host, ct)).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork); }
            catch (Exception e) when (e is SocketException or ArgumentException) { }
        }
        if (ip == null)
        {
            callProblem = $"Cannot find the host \"{plan.Host}\"";
            return null;
        }
        var c = new IaxCall(udp!, new IPEndPoint(ip, plan.Port), Interlocked.Increment(ref nextCallNumber) % 0x7FFF + 1,
            plan.User, plan.Secret, plan.CallerId, plan.Called);
        c.Voice = OnNetworkVoice;
        c.Text = t => OnNodeText(t);
        callerIdInUse = plan.CallerId;
        call = c;
        Log($"Calling node {plan.Called} at {plan.Host}:{plan.Port} as {plan.User}.");
        c.Start();
        await Task.WhenAny(c.Up, Task.Delay(ConnectTimeout, ct));
        if (!c.Answered)
        {
            c.Hangup(ct.IsCancellationRequested ? "Cancelled" : $"Nothing answered at {plan.Host}:{plan.Port}");
            return c;
        }
        up();
        if (!p.CallsAnyNode && p.AmiUser.Length > 0)
        {
            try { await AmiStartAsync(p); }
            catch (Exception e) { Log("AMI: login failed: " + e.Message); }
        }
        await Task.WhenAny(c.Ended, Task.Delay(Timeout.Infinite, ct));
        c.Hangup("Hung up by the user");
        AmiStop();
        return c;
    }

    /// <summary>Hands every frame for the current call to it.</summary>
    async Task ReceiveLoopAsync(UdpClient u)
    {
        while (true)
        {
            UdpReceiveResult r;
            try { r = await u.ReceiveAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { if (udp != u) return; continue; }   // ICMP unreachable also lands here
            var c = call;
            if (IaxFrame.Parse(r.Buffer) is not { } f || c == null) continue;
            if (f.Full ? f.Dest == c.LocalCall : f.Source == c.RemoteCall)
            {
                try { c.Handle(f); }
                catch (Exception e) { Log("A received frame failed: " + e.Message); }
            }
        }
    }

    // ---------------- audio ----------------

    const int FrameSamples = 160;
    const double LimitLevel = 29000;   // about -1 dBFS
    readonly ConcurrentQueue<short[]> rxFrames = new(), toneFrames = new();
    volatile bool audioRunning;
    double micGain = 1, volumeGain = 1;
    volatile int lowCutHz;
    // Audio thread only (and the mic test, which runs while no connection does): the high-pass
    // biquad, the limiter's gain, the receive buffer state.
    int appliedLowCut = -1;
    double b0, b1, b2, a1, a2, x1, x2, y1, y2, limiterGain = 1;
    bool rxPlaying;
    long lastRxMs = -100000;

    public void SetMicGainDb(double db)
    {
        CurrentGainDb = db;
        micGain = Math.Pow(10, db / 20);
        gainGiven = true;
    }

    public void SetVolumeDb(double db) => (volumeGain, volumeGiven) = (Math.Pow(10, db / 20), true);   // -∞ mutes
    public void SetLowCut(int hz) => (lowCutHz, lowCutGiven) = (hz, true);

    /// <summary>RMS level of a frame in dBFS, floor -90.</summary>
    internal static double LevelDb(short[] f)
    {
        double sum = 0;
        foreach (var s in f) sum += (double)s * s;
        return sum > 0 ? Math.Max(-90, 10 * Math.Log10(sum / f.Length / (32768.0 * 32768.0))) : -90;
    }

    /// <summary>Every 20 ms by the clock a received frame (or silence) goes out, written 40 ms
    /// ahead so the loudspeaker never runs dry between coarse timer wake-ups; mic frames are
    /// processed as the device delivers them.</summary>
    void AudioLoop(CancellationToken ct)
    {
        rxFrames.Clear();
        toneFrames.Clear();
        audioRunning = true;
        var clock = Stopwatch.StartNew();
        long ticks = 0;
        var buf = new short[FrameSamples];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                while (mic?.Read(buf) == true) MicFrame(buf);
                for (; ticks * 20 <= clock.ElapsedMilliseconds + 40; ticks++) RxTick();
                Thread.Sleep(5);
            }
        }
        catch (Exception e) { Log("Audio stopped: " + e.Message); }
        finally
        {
            audioRunning = false;
            if (Keyed) KeyEnd();
        }
    }

    void MicFrame(short[] raw)
    {
        var x = ProcessMic(raw, micGain, lowCutHz, out bool limited);
        MicDb = LevelDb(x);
        OnMicFrame(x, limited);
        bool want = WantKey();
        if (want && !Keyed) KeyStart();
        else if (!want && Keyed) KeyEnd();
        if (!Keyed) return;
        call?.SendVoice(Iax2.Encode(x));
        RecordTap.Tx(x);
        OnTxFrame(x);
    }

    /// <summary>The transmit path: gain <paramref name="g"/> (linear), the low cut and the limiter;
    /// <paramref name="limited"/> tells whether the limiter acted.</summary>
    short[] ProcessMic(short[] raw, double g, int lowCut, out bool limited)
    {
        if (lowCut != appliedLowCut) SetHighPass(appliedLowCut = lowCut);
        var x = new short[raw.Length];
        limited = false;
        for (int i = 0; i < x.Length; i++)
        {
            double v = raw[i] * g;
            if (appliedLowCut > 0)
            {
                double y = b0 * v + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                (x2, x1, y2, y1) = (x1, v, y1, y);
                v = y;
            }
            v *= limiterGain;
            if (Math.Abs(v) > LimitLevel)
            {
                limiterGain *= LimitLevel / Math.Abs(v);
                v = Math.CopySign(LimitLevel, v);
                limited = true;
            }
            limiterGain += (1 - limiterGain) * 0.001;
            x[i] = (short)v;
        }
        return x;
    }

    /// <summary>A 2nd-order Butterworth high-pass at <paramref name="hz"/> (0 = off).</summary>
    void SetHighPass(int hz)
    {
        if (hz <= 0) return;
        double w = 2 * Math.PI * hz / 8000, cos = Math.Cos(w), alpha = Math.Sin(w) / (2 * Math.Sqrt(0.5)), a0 = 1 + alpha;
        (b0, b1, b2, a1, a2) = ((1 + cos) / 2 / a0, -(1 + cos) / a0, (1 + cos) / 2 / a0, -2 * cos / a0, (1 - alpha) / a0);
    }

    void KeyStart()
    {
        call?.Send(Iax2.Control, Iax2.Key);
        Keyed = true;
        OnKeyStart();
    }

    void KeyEnd()
    {
        call?.Send(Iax2.Control, Iax2.Unkey);
        Keyed = false;
        OnKeyEnd();
    }

    void RxTick()
    {
        if (!rxPlaying && rxFrames.Count >= 2) rxPlaying = true;
        short[]? heard = null;
        if (rxPlaying && !rxFrames.TryDequeue(out heard)) rxPlaying = false;
        var frame = heard ?? new short[FrameSamples];
        long now = Environment.TickCount64;
        if (heard != null)
        {
            lastRxMs = now;
            RxDb = LevelDb(heard);
        }
        else if (now - lastRxMs > 200) RxDb = -90;
        RxActive = now - lastRxMs < 300;
        if (Connected) RecordTap.Rx(frame);
        OnRxFrame(frame, heard != null);
        if (speaker is not { } sp) return;
        toneFrames.TryDequeue(out var tone);
        var output = new short[FrameSamples];
        double v = volumeGain;
        for (int i = 0; i < output.Length; i++)
            output[i] = (short)Math.Clamp(frame[i] * v + (tone?[i] ?? 0), short.MinValue, short.MaxValue);
        sp.Play(output);
    }

    void OnNetworkVoice(byte[] ulaw)
    {
        var pcm = Iax2.Decode(ulaw);
        for (int i = 0; i < pcm.Length; i += FrameSamples)
        {
            var f = new short[FrameSamples];
            Array.Copy(pcm, i, f, 0, Math.Min(FrameSamples, pcm.Length - i));
            rxFrames.Enqueue(f);
        }
        while (rxFrames.Count > 25) rxFrames.TryDequeue(out _);
    }

    /// <summary>The connect confirmation on the loudspeaker (local only).</summary>
    public void Beep() => Tones((880, 150));

    /// <summary>Tones (0 Hz = a gap) on the loudspeaker, local only; nothing when no audio runs.</summary>
    public void Tones(params (int Hz, int Ms)[] seq)
    {
        if (!audioRunning || speaker == null) return;
        var samples = new List<short>();
        foreach (var (hz, ms) in seq)
            for (int i = 0; i < ms * 8; i++) samples.Add((short)(hz > 0 ? 8000 * Math.Sin(2 * Math.PI * hz * i / 8000.0) : 0));
        for (int i = 0; i < samples.Count; i += FrameSamples)
        {
            var f = new short[FrameSamples];
            samples.CopyTo(i, f, 0, Math.Min(FrameSamples, samples.Count - i));
            toneFrames.Enqueue(f);
        }
    }

    /// <summary>
    /// DTMF to the node: "end" sends end frames only, "text" app_rpt's text messages
    /// ("D 0 CALL seq digit"), anything else a begin and an end frame per digit. Characters other
    /// than 0-9, *, #, A-D are skipped.
    /// </summary>
    public async Task SendDtmfAsync(string digits, string method)
    {
        if (!Connected || call is not { } c)
        {
            Log("DTMF not sent: not connected.");
            return;
        }
        var sent = new StringBuilder();
        foreach (char d in digits.ToUpperInvariant())
        {
            if (!"0123456789*#ABCD".Contains(d)) continue;
            if (method == "end") c.Send(Iax2.DtmfEnd, (byte)d);
            else if (method == "text") c.Send(Iax2.Text, 0, Encoding.UTF8.GetBytes($"D 0 {callerIdInUse} {Interlocked.Increment(ref textSeq)} {d}\0"));
            else
            {
                c.Send(Iax2.DtmfBegin, (byte)d);
                await Task.Delay(100);
                c.Send(Iax2.DtmfEnd, (byte)d);
            }
            sent.Append(d);
            await Task.Delay(60);
        }
        Log(sent.Length > 0 ? $"DTMF sent: {sent}" : "DTMF not sent: no digits.");
    }

    // Hooks that the other parts implement and this file calls.
    /// <summary>After an iax profile's call is up, when the profile has an AMI user: log in to Host:AmiPort.</summary>
    private partial Task AmiStartAsync(NodeProfile p);
    /// <summary>On hang-up and on a drop: log off the AMI and clear the link lists.</summary>
    private partial void AmiStop();
    /// <summary>A text frame the called node sent (app_rpt's link lists among them).</summary>
    partial void OnNodeText(string text);
}
