/*
 * Push-to-talk against the node stand-in on 127.0.0.1, with WAV-file devices: the refusals, the TX
 * timeout and its latch, a transmission's report, the level check and the mic test; and the rules
 * without a session: ParrotScale's grades and the mic test's judgement.
 */
using Stubs;

namespace IaxTest.Tests;

[Collection("Shared state")]
public sealed class PttTests : IDisposable
{
    readonly NodeIax node = NodeIax.Start((name, dflt) => name switch
    {
        "iax-port" => "0", "user" => "iaxrpt", "secret" => "s3cret", "node" => "2000", _ => dflt,
    });
    /// <summary>
    /// Holds the tone WAV files that ToneWav writes for this test.
    /// </summary>
    readonly string dir = TestHome.NewDir();

    public void Dispose() => node.Dispose();

    NodeProfile Profile() => new() { Host = "127.0.0.1", Port = node.Port, User = "iaxrpt", Secret = "s3cret", CallerId = "W1AW", Node = "2000" };

    /// <summary>A session whose microphone plays <paramref name="seconds"/> of a 1 kHz tone at
    /// about -26 dB RMS (silence after), connected with <paramref name="s"/>.</summary>
    async Task<Session> Connected(AppSettings s, double seconds, bool monitorOnly = false, IAudioOut? speaker = null)
    {
        var session = new Session(speaker, new WavMicrophone(ToneWav(seconds)));
        await session.ConnectAsync(Profile(), s, -1, -1, null, monitorOnly);
        // Fails at once if the call did not come up, so each test starts from a connected session.
        Assert.True(session.Connected);
        return session;
    }

    /// <summary>
    /// A sine's RMS is its peak divided by √2: 20·log10(0.0708 / 1.414) ≈ 20·log10(0.05) = -26 dB,
    /// and 20·log10(0.0708) ≈ -23 dB for the peak.
    /// </summary>
    const double Amplitude = 0.0708;   // RMS -26 dB, peak -23 dB

    /// <summary>
    /// Frames are 20 ms, so there are 50 per second: 3 seconds gives 150 frames of 160 samples. The
    /// Guid name keeps several files in one test apart. The using closes the writer when the method
    /// returns, before the caller opens the file.
    /// </summary>
    string ToneWav(double seconds)
    {
        string path = Path.Combine(dir, Guid.NewGuid() + ".wav");
        using var w = new WavWriter(path);
        foreach (var f in Tone(1000, Amplitude, (int)(seconds * 50))) w.Write(f);
        return path;
    }

    /// <summary>
    /// Polls every 20 ms. Waited counts only the delays, so the real wait can run longer than ms.
    /// With the default 5000 it throws once waited reaches 5020.
    /// </summary>
    static async Task Until(Func<bool> condition, int ms = 5000)
    {
        for (int waited = 0; !condition(); waited += 20)
        {
            if (waited > ms) throw new TimeoutException("The condition did not come true in time.");
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// Counts matching log lines, so a message logged twice gives 2.
    /// </summary>
    static int Count(Session s, string text) => s.LogLines.Count(l => l.Contains(text));

    [Theory]
    [InlineData("monitor", "NOT KEYING: This link is monitor only.")]
    [InlineData("no mic test", "NOT KEYING: Run the mic test first")]
    [InlineData("linked", "NOT KEYING: The node is linked")]
    public async Task ARefusedPressIsLoggedOnceAndNeverKeys(string why, string line)
    {
        // BlockWhenLinked is on in every case, and MicTestDone is off only for the "no mic test"
        // case.
        var settings = new AppSettings { MicTestDone = why != "no mic test", BlockWhenLinked = true };
        var s = await Connected(settings, 1, monitorOnly: why == "monitor");
        try
        {
            if (why == "linked")
            {
                node.SendTextToAll("L T2001");
                // The press comes only after the session has taken in the link report. Otherwise
                // the "linked" refusal could not be expected.
                await Until(() => s.LinkedRaw == "T2001");
            }
            s.Ptt.GuiDown = true;
            await Until(() => s.PttPressed);
            // Gives a second log line for the same press time to appear. The assert then proves
            // there is none.
            await Task.Delay(200);
            Assert.Equal(1, Count(s, line));
            s.Ptt.GuiDown = false;
            await Until(() => !s.PttPressed);
            // Pressing again after release logs the refusal again, so it is logged once per press.
            s.Ptt.GuiDown = true;
            await Until(() => Count(s, line) == 2);
            Assert.False(s.Keyed);
            Assert.Equal(0, Count(s, "TX  >>> keyed"));
        }
        finally { await s.DisconnectAsync(); }
    }

    [Fact]
    public async Task ATransmissionIsReportedAndNoKeyingOverItsEcho()
    {
        // With the low cut at 0 the tone is not filtered, so the measured levels should match
        // Amplitude.
        var s = await Connected(new AppSettings { MicTestDone = true, LowCutHz = 0 }, 3);
        // In "auto" the spectrum is expected to show the microphone only while keyed.
        s.SpectrumSource = "auto";
        try
        {
            Assert.False(s.SpectrumIsMic);
            s.Ptt.GuiDown = true;
            await Until(() => s.Keyed);
            await Task.Delay(1000);
            Assert.True(s.SpectrumIsMic);
            var raw = s.CurrentSpectrum.Raw;
            // The strongest bin must lie within 50 Hz of the 1 kHz tone.
            Assert.InRange(SpectrumAnalyzer.BinHz(Array.IndexOf(raw, raw.Max())), 950, 1050);
            s.Ptt.GuiDown = false;
            await Until(() => Count(s, "TX  <<< unkeyed") == 1);   // the report is logged just after Keyed drops
            Assert.False(s.Keyed);
            // Both windows are ±0.3 dB around Amplitude's -26 dB RMS and -23 dB peak.
            Assert.InRange(s.LastTxRmsDb!.Value, -26.3, -25.7);
            Assert.InRange(s.LastTxPeakDb, -23.3, -22.7);
            Assert.Equal("just right", s.LastTxVerdict);
            Assert.Equal(0, s.LastTxLimitedPct);
            Assert.Equal(1, Count(s, "TX  <<< unkeyed"));
            Assert.Equal(0, Count(s, "TX timeout"));

            // The node parrots the transmission back: with full duplex off a press is refused.
            await Until(() => s.RxActive);
            s.Ptt.GuiDown = true;
            await Until(() => s.PttPressed);
            Assert.Equal(1, Count(s, "NOT KEYING: Audio is coming in"));
            Assert.False(s.Keyed);
        }
        finally { await s.DisconnectAsync(); }
    }

    [Fact]
    public async Task TheTxTimeoutWarnsUnkeysAndLatchesUntilRelease()
    {
        // With TxTimeout 11, the "in 10 s" warning is due about 1 s after keying, which the 1500
        // ms wait allows for. FullDuplex is on so that the parrot's echo cannot refuse the later
        // re-press.
        var s = await Connected(new AppSettings { MicTestDone = true, TxTimeout = 11, FullDuplex = true }, 1);
        try
        {
            s.Ptt.GuiDown = true;
            await Until(() => s.Keyed);
            await Until(() => Count(s, "TX timeout in 10 s") == 1, 1500);
            Assert.True(s.Keyed);
            // The mic tone lasts only 1 s, but the press is still held, so the unkey comes from
            // the timeout.
            await Until(() => Count(s, "TX  <<< unkeyed") == 1, 11000);
            Assert.False(s.Keyed);
            Assert.Equal(1, s.LogLines.Count(l => l.Contains("TX  <<< unkeyed") && l.Contains("TX timeout")));
            // The press is still held here. The latch must keep it from keying again, and its
            // refusal is logged once.
            await Until(() => s.PttPressed);
            await Task.Delay(300);
            Assert.False(s.Keyed);
            Assert.Equal(1, Count(s, "NOT KEYING: The transmission timed out"));
            // Only a release clears the latch; the next press keys normally and its unkey line
            // carries no timeout text.
            s.Ptt.GuiDown = false;
            await Until(() => !s.PttPressed);
            s.Ptt.GuiDown = true;
            await Until(() => s.Keyed);
            s.Ptt.GuiDown = false;
            await Until(() => Count(s, "TX  <<< unkeyed") == 2);
            Assert.Equal(1, s.LogLines.Count(l => l.Contains("TX  <<< unkeyed") && !l.Contains("TX timeout")));
        }
        finally { await s.DisconnectAsync(); }
    }

    [Fact]
    public async Task TheLevelCheckMeasuresSpeechAndNeedsTwoSecondsOfIt()
    {
        var s = new Session(null, new WavMicrophone(ToneWav(3)));
        // Without a connection the level check refuses to start.
        Assert.False(s.StartLevelCheck());
        await s.ConnectAsync(Profile(), new AppSettings { LowCutHz = 0 }, -1, -1, null, false);
        try
        {
            Assert.True(s.StartLevelCheck());
            // 2.5 s of the 3 s tone gives more than the two seconds of speech the check needs.
            await Task.Delay(2500);
            Assert.InRange(s.FinishLevelCheck()!.Value, -26.3, -25.7);
            await Task.Delay(600);             // past the tone: silence
            Assert.True(s.StartLevelCheck());
            // One second of silence is not enough speech, so the check gives no level.
            await Task.Delay(1000);
            Assert.Null(s.FinishLevelCheck());
            // The level check never keys the transmitter.
            Assert.Equal(0, Count(s, "TX  >>> keyed"));
        }
        finally { await s.DisconnectAsync(); }
    }

    [Fact]
    public async Task TheMicTestRecordsThroughTheTransmitPathPlaysItBackAndCanBeCancelled()
    {
        string speakerWav = Path.Combine(dir, "speaker.wav");
        var speaker = new WavLoudspeaker(speakerWav);
        var s = new Session(speaker, new WavMicrophone(ToneWav(6)));
        // Gain 0 dB and no low cut keep the recorded level at the tone's -26 dB.
        s.SetMicGainDb(0);
        s.SetLowCut(0);
        var states = new List<string>();
        var levels = new List<double>();
        var r = await s.RunMicTestAsync(_ => { }, _ => { }, levels.Add, states.Add, CancellationToken.None);
        speaker.Dispose();

        Assert.False(r.Cancelled);
        Assert.True(r.Live);
        // About 5 s of the 6 s tone is heard live.
        Assert.InRange(r.LiveEndMs - r.LiveStartMs, 4700, 5500);
        Assert.InRange(r.RmsDb!.Value, -26.5, -25.5);
        Assert.Equal("Green", MicTest.ResultBrush(r));
        Assert.Contains(states, st => st.StartsWith("Playing"));
        Assert.Contains(levels, db => db is > -27 and < -25);
        // 250 frames × 160 samples = 40000 samples, which is 5 s at 8000 Hz.
        Assert.Equal(250 * 160, WavFile.Read(r.PathWav, out _).Length);
        // The tone's peak is 0.0708 × 32767 ≈ 2320, which is above the 2000 threshold. So nearly
        // every played-back frame counts as loud.
        Assert.InRange(WavFile.Read(speakerWav, out _).Chunk(160).Count(f => f.Max(v => Math.Abs((int)v)) > 2000), 249, 250);

        // The token fires after 300 ms, well inside the 6 s tone.
        using var cts = new CancellationTokenSource(300);
        var stopped = await new Session(null, new WavMicrophone(ToneWav(6))).RunMicTestAsync(_ => { }, _ => { }, _ => { }, _ => { }, cts.Token);
        Assert.True(stopped.Cancelled);
    }

    /// <summary>20 ms frames of a sine at <paramref name="amplitude"/> of full scale.</summary>
    internal static IEnumerable<short[]> Tone(double hz, double amplitude, int frames)
    {
        for (int f = 0; f < frames; f++)
        {
            var frame = new short[160];
            // The index f*160+i keeps the phase continuous across frames. 160 samples at 8000 Hz
            // make 20 ms, and amplitude 1.0 gives at most 32767, which fits a short.
            for (int i = 0; i < 160; i++) frame[i] = (short)(amplitude * 32767 * Math.Sin(2 * Math.PI * hz * (f * 160 + i) / 8000));
            yield return frame;
        }
    }

    [Theory]
    [InlineData(-23, 0, "just right")]
    [InlineData(-22, 1, "a little loud")]
    [InlineData(-31, 1, "a little quiet")]
    [InlineData(-15, 2, "too loud")]
    [InlineData(-40, 2, "too quiet")]
    public void ParrotScaleGradesAroundTheTarget(double db, int grade, string verdict)
    {
        // Grades are 0, 1 or 2 by distance from -23 dB. -22 and -31 are both grade 1, and -15 and
        // -40 are both grade 2.
        Assert.Equal(grade, ParrotScale.Grade(db));
        Assert.Equal(verdict, ParrotScale.Verdict(db));
    }

    [Theory]
    [InlineData(0.0, "Red", false)]      // nothing heard
    [InlineData(0.07, "Green", false)]   // about -26 dB RMS
    [InlineData(0.04, "Amber", false)]   // about -31 dB
    [InlineData(1.0, "Red", true)]       // full scale: clipping
    public void MicTestJudgesTheLevelHeard(double amplitude, string brush, bool towardsBusy)
    {
        var heard = new SpeechLevel();
        // 100 frames are 2 s of a 440 Hz tone.
        foreach (var frame in Tone(440, amplitude, 100)) heard.Add(frame);
        // The gain passed in, 3, comes back unchanged in GainDb.
        var r = MicTest.Judge(heard, 3);
        Assert.Equal(brush, MicTest.ResultBrush(r));
        Assert.Equal(towardsBusy, r.TowardsBusy);
        // Only silence leaves RmsDb null.
        Assert.Equal(amplitude == 0, r.RmsDb is null);
        Assert.Equal(3, r.GainDb);
    }
}
