/*
 * Push-to-talk: the inputs (the GUI button, F12, the footswitch), the rules that refuse keying,
 * the TX timeout, the report after each transmission, the level check, the mic test and the
 * spectrum.
 * Keying core: the audio loop in Session.cs asks WantKey() for each processed mic frame. When the
 * answer changes it sends IAX2's radio key or unkey control frame, sets Keyed and calls OnKeyStart
 * or OnKeyEnd; while keyed every frame goes out as µ-law, to RecordTap.Tx and to OnTxFrame. The
 * hooks below all run on the audio thread:
 *   OnMicFrame(frame, limited)  each processed mic frame (gain, low cut, limiter; before µ-law),
 *                               keyed or not; limited = the limiter acted in it
 *   OnKeyStart()                keying started (logs "TX  >>> keyed")
 *   OnTxFrame(frame)            each frame sent while keyed
 *   OnKeyEnd()                  keying ended (logs "TX  <<< unkeyed")
 *   OnRxFrame(frame, heard)     every 20 ms from connect to hang-up (connecting and retrying too):
 *                               the received frame before volume, or silence (heard = false)
 */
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
    long keyedAtMs;

    /// <summary>The keying decision, asked for each processed mic frame.</summary>
    bool WantKey() => Ptt.GuiDown && Connected && !MonitorOnly;

    void OnMicFrame(short[] frame, bool limited) { }

    void OnKeyStart()
    {
        keyedAtMs = Environment.TickCount64;
        Log("TX  >>> keyed");
    }

    void OnTxFrame(short[] frame) { }

    void OnKeyEnd() => Log("TX  <<< unkeyed");

    void OnRxFrame(short[] frame, bool heard) { }
    public bool PttPressed { get; private set; }

    public double? LastTxRmsDb { get; private set; }
    public double LastTxPeakDb { get; private set; } = -90;
    public string LastTxVerdict { get; private set; } = "";
    public double LastTxLimitedPct { get; private set; }

    public bool StartLevelCheck() => throw new NotImplementedException();
    public double? FinishLevelCheck() => throw new NotImplementedException();
    public Task<MicTest.Result> RunMicTestAsync(Action<string> warn, Action<string> warn2, Action<double> levelDb,
        Action<string> state, CancellationToken ct) => throw new NotImplementedException();

    public string SpectrumSource { get; set; } = DafSpectrum.FromDownlink;
    public bool SpectrumIsMic { get; private set; }
    public (double[] Smoothed, double[] Raw) CurrentSpectrum => (new double[160], new double[160]);
}
