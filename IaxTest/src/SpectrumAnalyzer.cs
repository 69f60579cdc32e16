/*
 * The spectrum's settings defaults (the node's received audio, drawn as bars) and the analyser
 * behind Session.CurrentSpectrum: 160 bins spaced logarithmically from 100 Hz to 4 kHz, each the
 * level (dBFS, held to -80..-10) of a Hann-windowed Goertzel filter over the last 512 samples,
 * plus a smoothed copy that rises fast and falls slowly. Every read returns fresh arrays.
 */
namespace IaxTest;

public sealed class SpectrumAnalyzer
{
    public const string FromDownlink = "rx";
    public const string BarsView = "bars";

    public const int Bins = 160, Window = 512, Rate = 8000;
    public const double LowHz = 100, HighHz = 4000, FloorDb = -80, CeilDb = -10;

    static readonly double[] Hann = Enumerable.Range(0, Window).Select(n => 0.5 - 0.5 * Math.Cos(2 * Math.PI * n / (Window - 1))).ToArray();
    static readonly double[] Coef = Enumerable.Range(0, Bins).Select(i => 2 * Math.Cos(2 * Math.PI * BinHz(i) / Rate)).ToArray();

    readonly object gate = new();
    readonly double[] samples = new double[Window];
    double[] raw = Floor(), smoothed = Floor();

    /// <summary>The centre frequency of bin <paramref name="i"/>.</summary>
    public static double BinHz(int i) => LowHz * Math.Pow(HighHz / LowHz, i / (double)(Bins - 1));

    static double[] Floor() => Enumerable.Repeat(FloorDb, Bins).ToArray();

    /// <summary>Takes the next frame of 8 kHz audio and updates both spectra.</summary>
    public void Push(short[] frame)
    {
        lock (gate)
        {
            int n = Math.Min(frame.Length, Window);
            Array.Copy(samples, n, samples, 0, Window - n);
            for (int i = 0; i < n; i++) samples[Window - n + i] = frame[frame.Length - n + i] / 32768.0;
            var newRaw = new double[Bins];
            var newSmoothed = new double[Bins];
            for (int b = 0; b < Bins; b++)
            {
                double c = Coef[b], s1 = 0, s2 = 0;
                for (int k = 0; k < Window; k++) { double s0 = samples[k] * Hann[k] + c * s1 - s2; s2 = s1; s1 = s0; }
                double power = Math.Max(1e-20, s1 * s1 + s2 * s2 - c * s1 * s2);
                // A full-scale sine gives |X| = N/4 through the Hann window: that reads 0 dB.
                double db = Math.Clamp(10 * Math.Log10(power) - 20 * Math.Log10(Window / 4.0), FloorDb, CeilDb);
                newRaw[b] = db;
                newSmoothed[b] = smoothed[b] + (db > smoothed[b] ? 0.6 : 0.15) * (db - smoothed[b]);
            }
            raw = newRaw;
            smoothed = newSmoothed;
        }
    }

    public (double[] Smoothed, double[] Raw) Current
    {
        get { lock (gate) return ((double[])smoothed.Clone(), (double[])raw.Clone()); }
    }

    public void Clear()
    {
        lock (gate) { Array.Clear(samples); raw = Floor(); smoothed = Floor(); }
    }
}
