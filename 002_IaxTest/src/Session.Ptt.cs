/*
 * Push-to-talk: the inputs (the GUI button, F12, the footswitch), the rules that refuse keying,
 * the TX timeout, the report after each transmission, the level check, the mic test and the
 * spectrum.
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
    public double KeyedSeconds => throw new NotImplementedException();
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
