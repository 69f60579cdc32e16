/*
 * The transmit level scale: a verdict and a grade for a speech RMS level around the level check's
 * -26 dB target, and SpeechLevel, which measures a run of 20 ms frames the way the transmission
 * report, the level check and the mic test read them.
 */
namespace IaxTest;

public static class ParrotScale
{
    public const double Target = -26;

    /// <summary>A few words for a speech RMS level (dBFS).</summary>
    public static string Verdict(double db) => db switch
    {
        > -19 => "too loud",
        > -23 => "a little loud",
        >= -29 => "just right",
        >= -33 => "a little quiet",
        _ => "too quiet",
    };

    /// <summary>0 on target (-29 to -23 dB), 1 a little off, 2 far off.</summary>
    public static int Grade(double txDb) => txDb is >= -29 and <= -23 ? 0 : txDb is >= -33 and <= -19 ? 1 : 2;
}

/// <summary>
/// Measures frames of 16-bit audio: the peak, the RMS over the frames loud enough to be speech, how
/// long the speech lasted, and the share of frames the limiter acted on.
/// </summary>
public sealed class SpeechLevel
{
    /// <summary>A frame whose RMS is above this (dBFS) counts as speech.</summary>
    public const double SpeechGateDb = -50;
    int frames, speechFrames, limitedFrames, peak;
    double speechSquares;

    public void Add(short[] frame, bool limited = false)
    {
        double sum = 0;
        foreach (var s in frame) { sum += (double)s * s; peak = Math.Max(peak, Math.Abs((int)s)); }
        frames++;
        if (limited) limitedFrames++;
        if (frame.Length > 0 && Db(sum / frame.Length) > SpeechGateDb) { speechFrames++; speechSquares += sum / frame.Length; }
    }

    public double SpeechSeconds => speechFrames * 0.02;
    /// <summary>The speech RMS in dBFS; null when no frame was speech.</summary>
    public double? RmsDb => speechFrames > 0 ? Db(speechSquares / speechFrames) : null;
    public double PeakDb => peak > 0 ? Math.Max(-90, 20 * Math.Log10(peak / 32768.0)) : -90;
    public double LimitedPct => frames > 0 ? 100.0 * limitedFrames / frames : 0;

    /// <summary>A mean square of 16-bit samples as dBFS, floored at -90.</summary>
    public static double Db(double meanSquare) => meanSquare > 0 ? Math.Max(-90, 10 * Math.Log10(meanSquare / (32768.0 * 32768.0))) : -90;
}
