/*
 * Push-to-talk: the inputs (the GUI button, F12 when HotkeyF12 is on, the footswitch), the rules
 * that refuse keying, the TX timeout, the report after each transmission, the level check, the mic
 * test, the spectrum and the held mic level.
 * Keying core: the audio loop in Session.cs asks WantKey() for each processed mic frame. When the
 * answer changes it sends IAX2's radio key or unkey control frame, sets Keyed and calls OnKeyStart
 * or OnKeyEnd; while keyed every frame goes out as µ-law, to RecordTap.Tx and to OnTxFrame. The
 * hooks below all run on the audio thread:
 *   OnMicFrame(frame, limited)  each processed mic frame (gain, low cut, limiter; before µ-law),
 *                               keyed or not; limited = the limiter acted in it
 *   OnKeyStart()                keying started (logs "TX  >>> keyed")
 *   OnTxFrame(frame)            each frame sent while keyed
 *   OnKeyEnd()                  keying ended (logs "TX  <<< unkeyed" and the transmission's report)
 *   OnRxFrame(frame, heard)     every 20 ms from connect to hang-up (connecting and retrying too):
 *                               the received frame before volume, or silence (heard = false)
 * A refused press logs "NOT KEYING: <reason>" once and stays refused until every input is
 * released. The TX timeout warns ten seconds ahead, then unkeys and latches the same way. The PTT
 * settings are taken at connect; MicTestDone is read live from the settings object.
 */
using System.Diagnostics;

namespace IaxTest;

public sealed partial class Session
{
    /// <summary>The push-to-talk inputs the window sets; the session decides whether to key.</summary>
    public sealed class PttInputs
    {
        volatile bool guiDown;
        public bool GuiDown { get => guiDown; set => guiDown = value; }
    }

    public PttInputs Ptt { get; } = new();
    public bool Keyed { get; private set; }
    public double KeyedSeconds => Keyed ? (Environment.TickCount64 - keyedAtMs) / 1000.0 : 0;
    /// <summary>An input is held and the session will not key.</summary>
    public bool PttPressed { get; private set; }

    public double? LastTxRmsDb { get; private set; }
    public double LastTxPeakDb { get; private set; } = -90;
    public string LastTxVerdict { get; private set; } = "";
    public double LastTxLimitedPct { get; private set; }

    // Taken at connect.
    int txTimeoutSeconds = 60;
    bool hotkeyF12, blockWhenLinked, fullDuplex, lockMicLevel;
    int micLevelPercent;
    string micDeviceName = "";
    (int Id, int Button)? footswitchPin;
    // The devices the last ConnectAsync picked (the mic test uses them); a false ...Given means
    // no ConnectAsync or Set... call has given that level yet, so the mic test takes the saved one.
    int? playIdxGiven, micIdxGiven;
    volatile bool gainGiven, volumeGiven, lowCutGiven;

    // Audio thread only.
    long keyedAtMs;
    bool pressRefused, timedOut, timeoutWarned, lastFrameLimited, spectrumWasMic;
    SpeechLevel txLevel = new();

    // The joysticks PollDevices last found, and its timer.
    volatile IReadOnlyList<int> joysticks = [];
    Timer? devicePoll;

    volatile SpeechLevel? levelCheck;
    readonly SpectrumAnalyzer spectrum = new();

    void TakePttSettings(AppSettings s, int playIdx, int micIdx)
    {
        (playIdxGiven, micIdxGiven) = (playIdx, micIdx);
        (txTimeoutSeconds, hotkeyF12, blockWhenLinked, fullDuplex) = (s.TxTimeout, s.HotkeyF12, s.BlockWhenLinked, s.FullDuplex);
        (lockMicLevel, micLevelPercent, micDeviceName) = (s.LockMicLevel, s.MicLevelPercent, s.MicDevice ?? "");
        footswitchPin = Joystick.ReadPin(Path.Combine(AppSettings.Dir, "footswitch.cfg"));
        if (OperatingSystem.IsWindows()) devicePoll ??= new Timer(_ => PollDevices(), null, 0, 2000);
    }

    /// <summary>Every 2 s while a connection runs, off the audio thread: looks again for joysticks
    /// (asking absent ones is slow) and holds the mic level.</summary>
    void PollDevices()
    {
        if (life == null) return;
        joysticks = Joystick.Connected();
        if (lockMicLevel && WinMicLevel.Get(micDeviceName) is { } level && level.Percent != micLevelPercent)
            WinMicLevel.Set(micDeviceName, micLevelPercent);
    }

    /// <summary>Any input held: the button, F12 when it is the hotkey, the footswitch.</summary>
    bool InputHeld()
    {
        if (Ptt.GuiDown || hotkeyF12 && Hotkey.F12Down()) return true;
        return OperatingSystem.IsWindows() && Joystick.Down(joysticks, footswitchPin);
    }

    /// <summary>The keying decision, asked for each processed mic frame.</summary>
    bool WantKey()
    {
        if (!InputHeld())
        {
            pressRefused = timedOut = PttPressed = false;
            return false;
        }
        if (!Connected) return false;
        if (Keyed)
        {
            long ms = Environment.TickCount64 - keyedAtMs;
            if (ms >= txTimeoutSeconds * 1000L)
            {
                timedOut = true;
                return false;
            }
            if (!timeoutWarned && ms >= (txTimeoutSeconds - 10) * 1000L)
            {
                timeoutWarned = true;
                Log($"TX timeout in 10 s (the limit is {txTimeoutSeconds} s).");
            }
            return true;
        }
        if (!pressRefused && Refusal() is { } reason)
        {
            pressRefused = true;
            Log("NOT KEYING: " + reason);
        }
        PttPressed = pressRefused;
        return !pressRefused;
    }

    /// <summary>Why a new press may not key, or null.</summary>
    string? Refusal()
    {
        if (MonitorOnly) return "This link is monitor only.";
        if (settings?.MicTestDone != true) return "Run the mic test first, while not connected.";
        if (blockWhenLinked && NodeHasLinks()) return "The node is linked, and Setup blocks transmitting while it is.";
        if (timedOut) return "The transmission timed out. Release PTT to reset.";
        if (!fullDuplex && RxActive) return "Audio is coming in, and full duplex is off.";
        return null;
    }

    /// <summary>The node has direct links, or the called node reports links other than this PC's node.</summary>
    bool NodeHasLinks()
    {
        string own = IsNodeMode ? Profile?.Node.Trim() ?? "" : "";
        return DirectLinks.Count > 0 || SplitLinks(LinkedRaw).Any(l => Digits(l) != own);
    }

    void OnMicFrame(short[] frame, bool limited)
    {
        lastFrameLimited = limited;
        levelCheck?.Add(frame, limited);
        Spectrum(frame, true);
    }

    void OnKeyStart()
    {
        keyedAtMs = Environment.TickCount64;
        timeoutWarned = false;
        txLevel = new SpeechLevel();
        Log("TX  >>> keyed");
    }

    void OnTxFrame(short[] frame) => txLevel.Add(frame, lastFrameLimited);

    /// <summary>Publishes the transmission's report: a transmission with no speech reads -90 dB.</summary>
    void OnKeyEnd()
    {
        double rms = txLevel.RmsDb ?? -90;
        LastTxPeakDb = txLevel.PeakDb;
        LastTxLimitedPct = txLevel.LimitedPct;
        LastTxVerdict = ParrotScale.Verdict(rms);
        LastTxRmsDb = rms;
        Log($"TX  <<< unkeyed after {(Environment.TickCount64 - keyedAtMs) / 1000.0:0.0} s" + (timedOut ? " by the TX timeout" : "")
            + $": {rms:0.0} dB RMS, peak {LastTxPeakDb:0.0} dBFS, \"{LastTxVerdict}\", limiter {LastTxLimitedPct:0}%.");
    }

    void OnRxFrame(short[] frame, bool heard) => Spectrum(frame, false);

    /// <summary>Starts measuring the mic through the transmit path; nothing is sent for it.</summary>
    public bool StartLevelCheck()
    {
        if (!Connected) return false;
        levelCheck = new SpeechLevel();
        return true;
    }

    /// <summary>The speech RMS heard since StartLevelCheck, or null for under 2 s of speech.</summary>
    public double? FinishLevelCheck() =>
        Interlocked.Exchange(ref levelCheck, null) is { SpeechSeconds: >= 2 } heard ? heard.RmsDb : null;

    public string SpectrumSource { get; set; } = SpectrumAnalyzer.FromDownlink;
    /// <summary>"mic" shows the mic; "auto" (any other value but "rx") the mic while keyed.</summary>
    public bool SpectrumIsMic => SpectrumSource == "mic" || SpectrumSource != "rx" && Keyed;
    public (double[] Smoothed, double[] Raw) CurrentSpectrum => spectrum.Current;

    void Spectrum(short[] frame, bool fromMic)
    {
        bool mic = SpectrumIsMic;
        if (mic != fromMic) return;
        if (mic != spectrumWasMic) spectrum.Clear();
        spectrumWasMic = mic;
        spectrum.Push(frame);
    }

    /// <summary>
    /// About 5 s of the mic through the transmit path and µ-law, as a node would get it, saved as
    /// mictest.wav and played back. Runs only while no connection does. warn is for the mic side,
    /// warnPlayback for saving and playback; cancelling, or a device that cannot be opened, gives Cancelled.
    /// </summary>
    public Task<MicTest.Result> RunMicTestAsync(Action<string> warn, Action<string> warnPlayback, Action<double> levelDb,
        Action<string> state, CancellationToken ct)
    {
        if (life != null)
        {
            warn("Hang up first: the mic test needs the microphone to itself.");
            return Task.FromResult(new MicTest.Result { Cancelled = true });
        }
        return Task.Run(() => MicTestAsync(warn, warnPlayback, levelDb, state, ct));
    }

    const int MicTestFrames = 250;

    async Task<MicTest.Result> MicTestAsync(Action<string> warn, Action<string> warnPlayback, Action<double> levelDb,
        Action<string> state, CancellationToken ct)
    {
        var saved = gainGiven && volumeGiven && lowCutGiven && micIdxGiven != null ? null : AppSettings.Load();
        double gainDb = gainGiven ? CurrentGainDb : saved!.MicGainDb;
        double volume = volumeGiven ? volumeGain : Math.Pow(10, saved!.VolumeDb / 20);
        int lowCut = lowCutGiven ? lowCutHz : saved!.LowCutHz;
        IAudioIn? input = micGiven;
        IAudioOut? output = speakerGiven;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                input ??= new WinMmIn(micIdxGiven ?? DeviceIndex(WinMmIn.ListDevices(), saved!.MicDevice));
                output ??= new WinMmOut(playIdxGiven ?? DeviceIndex(WinMmOut.ListDevices(), saved!.PlaybackDevice));
            }
            if (input == null)
            {
                warn("There is no microphone to test.");
                return new MicTest.Result { Cancelled = true };
            }

            var heard = new SpeechLevel();
            var sent = new List<short[]>();
            var clock = Stopwatch.StartNew();
            long start = -1, lastFrameMs = 0;
            var buffer = new short[FrameSamples];
            state("talk now, recording 5 seconds...");
            while (sent.Count < MicTestFrames)
            {
                if (ct.IsCancellationRequested) return new MicTest.Result { Cancelled = true };
                if (!input.Read(buffer))
                {
                    if (clock.ElapsedMilliseconds - lastFrameMs > 2000) break;
                    await Task.Delay(5, CancellationToken.None);
                    continue;
                }
                lastFrameMs = clock.ElapsedMilliseconds;
                if (start < 0) start = lastFrameMs;
                var asSent = Iax2.Decode(Iax2.Encode(ProcessMic(buffer, Math.Pow(10, gainDb / 20), lowCut, out bool limited)));
                heard.Add(asSent, limited);
                sent.Add(asSent);
                levelDb(LevelDb(asSent));
            }
            long end = clock.ElapsedMilliseconds;
            levelDb(-90);
            if (sent.Count < MicTestFrames) warn($"The microphone stopped delivering sound after {sent.Count * 20} ms.");

            string path = "";
            try
            {
                string dir = AppSettings.Dir;
                try { Directory.CreateDirectory(dir); }
                catch { dir = Path.GetTempPath(); }
                using var wav = new WavWriter(path = Path.Combine(dir, "mictest.wav"));
                foreach (var f in sent) wav.Write(f);
            }
            catch (Exception e) { warnPlayback("The mic test's WAV could not be saved: " + e.Message); path = ""; }

            string reason = sent.Count == 0 ? "the microphone gave no sound" : output == null ? "there is no loudspeaker to play it on" : "";
            if (reason.Length == 0)
            {
                state("Playing back what a node would hear...");
                var pace = Stopwatch.StartNew();
                for (int i = 0; i < sent.Count; i++)
                {
                    if (ct.IsCancellationRequested) return new MicTest.Result { Cancelled = true };
                    // Written 40 ms ahead, as the audio loop does, so the loudspeaker never runs dry.
                    while (pace.ElapsedMilliseconds + 40 < i * 20L) await Task.Delay(5, CancellationToken.None);
                    output!.Play(sent[i].Select(v => (short)Math.Clamp(v * volume, short.MinValue, short.MaxValue)).ToArray());
                }
                while (pace.ElapsedMilliseconds < sent.Count * 20L && !ct.IsCancellationRequested) await Task.Delay(5, CancellationToken.None);
                if (ct.IsCancellationRequested) return new MicTest.Result { Cancelled = true };
            }
            else warnPlayback("The mic test was not played back: " + reason + ".");
            return MicTest.Judge(heard, gainDb) with
            {
                Live = reason.Length == 0, Reason = reason, LiveStartMs = Math.Max(0, start), LiveEndMs = end, PathWav = path,
            };
        }
        catch (Exception e)
        {
            warn("The mic test could not use the audio devices: " + e.Message);
            return new MicTest.Result { Cancelled = true };
        }
        finally
        {
            levelDb(-90);
            if (micGiven == null) input?.Dispose();
            if (speakerGiven == null) output?.Dispose();
        }
    }
}
