/*
 * Turns 8 kHz 16-bit speech into processed float samples through `PodcastAudio.Process`. The
 * samples are normalised, their BS.1770 loudness is measured by `Loudness`, long silences are
 * optionally shortened, and each over's speech is levelled. A single programme gain then brings
 * the take to the target, and a look-ahead limiter caps the peaks. Silence detection, trimming and
 * levelling all share one 160-sample frame grid and one noise-based threshold, which is taken from
 * the untrimmed take. `ResampleChunks` converts the result to another rate afterwards, and
 * `PodcastReport` carries the before-and-after figures.
 */
using System.Collections.Generic;
using System.Linq;

namespace IaxTest;

/// <summary>
/// Summary of one processed recording: its length before and after silence
/// trimming, the overs evened out with the largest gains applied, the
/// loudness before and after, and the final peak.
/// </summary>
public sealed record PodcastReport(
    double InSeconds, double OutSeconds, double RemovedSilence,
    int Overs, double LoudnessBefore, double LoudnessAfter,
    double PeakDb, double MaxBoostDb, double MaxCutDb)
{
    /// <summary>
    /// Renders the report for display; silent loudness shows as the word "silent" rather than as
    /// negative infinity.
    /// </summary>
    public override string ToString() =>
        $"{Fmt(InSeconds)} -> {Fmt(OutSeconds)} (dead air removed {Fmt(RemovedSilence)}), " +
        $"{Overs} overs evened out (boost up to {MaxBoostDb:0.#} dB, cut up to {MaxCutDb:0.#} dB), " +
        $"loudness {Show(LoudnessBefore)} -> {Show(LoudnessAfter)} LUFS, peak {PeakDb:0.0} dBFS";

    static string Fmt(double s)
    {
        // Takes over an hour switch to an h:mm:ss format, so the minutes field never has to show
        // 60 or more.
        var t = System.TimeSpan.FromSeconds(s);
        return t.ToString(s >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
    }

    static string Show(double l) =>
        double.IsInfinity(l) ? "silent" : l.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Broadcasting's loudness math (ITU-R BS.1770 K-weighting and gating, LUFS),
/// the same weighting a radio station measures against.
/// </summary>
public static class Loudness
{
    /// <summary>
    /// ITU-R BS.1770-4 integrated loudness in LUFS: K-weight, average the
    /// squared signal over 400 ms blocks every 100 ms, drop anything below
    /// -70 LUFS (silence), then -10 LU off the result, then average again
    /// over the survivors only. The two thresholds are what keep a long
    /// pause from dragging the whole programme down.
    /// </summary>
    public static double Integrated(System.ReadOnlySpan<float> x, int fs)
    {
        // At 8 kHz each block is 3200 samples, with a new one starting every 800, so consecutive
        // blocks overlap by three quarters.
        var blocks = BlockPowers(x, fs);
        if (blocks.Count == 0) return double.NegativeInfinity;
        // Absolute gate: blocks at or below -70 LUFS are dropped before the relative threshold is
        // computed, so silence cannot lower it.
        var abs = blocks.Where(p => Lufs(p) > -70).ToList();
        if (abs.Count == 0) return double.NegativeInfinity;
        // The relative gate comes from the mean power of the survivors, not the mean of their LUFS
        // values; for example, survivors averaging -20 LUFS give a gate at -30.
        double rel = Lufs(abs.Average()) - 10;
        var gated = abs.Where(p => Lufs(p) > rel).ToList();
        // Every stage returns negative infinity when nothing passes, which callers test with
        // `double.IsInfinity`.
        return gated.Count == 0 ? double.NegativeInfinity : Lufs(gated.Average());
    }

    /// <summary>
    /// Loudness directly from a block's mean square, without gating.
    /// </summary>
    public static double Lufs(double meanSquare) =>
        meanSquare <= 0 ? double.NegativeInfinity : -0.691 + 10 * System.Math.Log10(meanSquare);

    /// <summary>
    /// Mean K-weighted square of each 400 ms block, the powers the gate
    /// decides on. Exposed so what the gating discards can be seen rather
    /// than taken on trust.
    /// </summary>
    public static System.Collections.Generic.List<double> BlockPowers(System.ReadOnlySpan<float> x, int fs)
    {
        // At 8 kHz a block is 3200 samples and a hop is 800, so each block sums `perBlock` = 4 hop
        // energies.
        int block = (int)(0.4 * fs), hop = (int)(0.1 * fs);
        var powers = new System.Collections.Generic.List<double>();
        if (x.Length < block)
        {
            // Input shorter than one block yields a single power over all of it, so even a clip of
            // a few samples gets a loudness.
            if (x.Length > 0) powers.Add(KEnergies(x, fs, x.Length)[0] / x.Length);
            return powers;
        }
        // Energies are taken per hop and then summed into blocks, so each sample is filtered and
        // squared once rather than four times.
        double[] e = KEnergies(x, fs, hop);
        // A trailing partial hop is dropped so every block spans whole hops; for example, 4100
        // samples give six hop windows, cut to five.
        if (x.Length % hop != 0) System.Array.Resize(ref e, x.Length / hop);
        int perBlock = block / hop;
        for (int f = 0; f + perBlock <= e.Length; f++)
        {
            double sum = 0;
            for (int k = 0; k < perBlock; k++) sum += e[f + k];
            // Dividing by `perBlock * hop` rather than by `block` matches the samples actually
            // summed when 0.4·fs is not a whole number of hops.
            powers.Add(sum / (perBlock * hop));
        }
        return powers;
    }

    /// <summary>
    /// K-weighted energy in each consecutive window of <paramref name="len"/>
    /// samples: squared and summed per window. The last window counts only
    /// the samples it holds.
    /// </summary>
    public static double[] KEnergies(System.ReadOnlySpan<float> x, int fs, int len)
    {
        // Window count is rounded up, so a final short window exists and holds only its own
        // samples.
        var e = new double[(x.Length + len - 1) / len];
        // The filter runs once over the whole signal, and its state carries across window
        // boundaries.
        KWeightEach(x, fs, (i, v) => e[i / len] += v * v);
        return e;
    }

    /// <summary>
    /// ITU-R BS.1770-4 K-weighting: a high shelf that models the head, then a
    /// revised low-cut, each a biquad. Returns the filtered signal.
    /// </summary>
    public static float[] KWeight(System.ReadOnlySpan<float> x, int fs)
    {
        var y = new float[x.Length];
        // Same filter pass as `KEnergies`, but each filtered sample is stored instead of squared.
        KWeightEach(x, fs, (i, v) => y[i] = (float)v);
        return y;
    }

    /// <summary>
    /// The two RLB stages (stage 1 shelf, stage 2 low-cut), passed through
    /// both so a caller can measure a loudness without keeping the filtered
    /// signal.
    /// </summary>
    static void KWeightEach(System.ReadOnlySpan<float> x, int fs, System.Action<int, double> put)
    {
        // Stage 1, the RLB shelf
        double f0 = 1681.974450955533, G = 3.999843853973347, Q = 0.7071752369554196;
        // Coefficients are derived for the given sample rate through a prewarped bilinear
        // transform, so any `fs` gets the same curve.
        double K = System.Math.Tan(System.Math.PI * f0 / fs);
        double Vh = System.Math.Pow(10, G / 20), Vb = System.Math.Pow(Vh, 0.4996667741545416);
        double a0 = 1 + K / Q + K * K;
        double b0 = (Vh + Vb * K / Q + K * K) / a0, b1 = 2 * (K * K - Vh) / a0, b2 = (Vh - Vb * K / Q + K * K) / a0;
        double a1 = 2 * (K * K - 1) / a0, a2 = (1 - K / Q + K * K) / a0;
        // Stage 2, high-pass (the revised low-cut)
        double f2 = 38.13547087602444, Q2 = 0.5003270373238773;
        double K2 = System.Math.Tan(System.Math.PI * f2 / fs), c0 = 1 + K2 / Q2 + K2 * K2;
        double hp1 = 2 * (K2 * K2 - 1) / c0, hp2 = (1 - K2 / Q2 + K2 * K2) / c0;

        // The two biquads keep separate histories: x and y for the shelf, s and t for the
        // high-pass, whose input is the shelf output.
        double x1 = 0, x2 = 0, y1 = 0, y2 = 0, s1 = 0, s2 = 0, t1 = 0, t2 = 0;
        for (int i = 0; i < x.Length; i++)
        {
            double s = x[i];
            double y = b0 * s + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
            (x2, x1, y2, y1) = (x1, s, y1, y);
            // High-pass numerator of 1, -2, 1 applied to the shelf output, with feedback from its
            // own previous outputs.
            double v = y - 2 * s1 + s2 - hp1 * t1 - hp2 * t2;
            (s2, s1, t2, t1) = (s1, y, t1, v);
            // The callback sees each value in sample order, index first, so callers can bucket or
            // store it.
            put(i, v);
        }
    }
}

/// <summary>
/// Broadcast-style conditioning for the spoken word: keep dialogue intelligible
/// at a sane loudness rather than making it loud. Long silences are cut down,
/// each stretch of speech is brought to a common level, the whole take is set
/// to the target loudness and its peaks are limited.
/// </summary>
public static class PodcastAudio
{
    /// <summary>
    /// `Frame` is 160 samples, which is 20 ms at `Rate`; every frame count below is in these units.
    /// </summary>
    public const int Rate = 8000, Frame = 160, OutRate = 44100;
    /// <summary>
    /// `MaxBoost` is the ceiling, in dB, on the boost `EvenOvers` gives any one over.
    /// </summary>
    const double MaxBoost = 10, MaxCut = 12;
    const float PeakCeiling = 0.84f; // ~-1.5 dBFS
    const double OverGap = 0.6;

    /// <summary>A normalized sample as 16-bit PCM.</summary>
    public static short ToPcm(float v) =>
        (short)System.Math.Clamp(System.Math.Round(v * 32767), short.MinValue, short.MaxValue);

    /// <summary>
    /// Trim dead air and even out levels as the recording settings ask, then
    /// bring the whole take to the target loudness and limit its peaks.
    /// </summary>
    public static float[] Process(short[] pcm, RecordingSettings o, out PodcastReport report)
    {
        var x = new float[pcm.Length];
        // Dividing by 32768 maps the full 16-bit range into [-1, 1).
        for (int i = 0; i < pcm.Length; i++) x[i] = pcm[i] / 32768f;

        double loudnessBefore = Loudness.Integrated(x, Rate);
        double secondsIn = x.Length / (double)Rate;
        // The threshold is taken before trimming and reused for levelling, so both stages judge
        // speech against the same floor.
        double threshold = SilenceThreshold(x);

        if (o.TrimSilence) x = TrimSilence(x, threshold, o.LongSilence, o.KeepSilence);
        double secondsOut = x.Length / (double)Rate;

        int overs = 0;
        double maxBoost = 0, maxCut = 0;
        if (o.EvenLevels) x = EvenOvers(x, threshold, o.TargetLufs, out overs, out maxBoost, out maxCut);

        // One gain for the whole programme, so speech comes out at the one
        // level the presenter asked for rather than wherever it started.
        double measured = Loudness.Integrated(x, Rate);
        // A silent or fully gated take is left unscaled rather than multiplied by an infinite
        // gain.
        if (!double.IsInfinity(measured))
        {
            // Converts the dB shortfall to a linear factor; for example, measured -28 and target
            // -16 give +12 dB, about ×3.98.
            float g = (float)System.Math.Pow(10, (o.TargetLufs - measured) / 20);
            for (int i = 0; i < x.Length; i++) x[i] *= g;
        }
        // Limiting comes after the programme gain, since that gain can push peaks past the
        // ceiling.
        Limit(x, PeakCeiling, Rate);
        double loudnessAfter = Loudness.Integrated(x, Rate);

        double peak = x.Length == 0 ? 0 : x.Max(v => System.Math.Abs(v));
        report = new PodcastReport(secondsIn, secondsOut, secondsIn - secondsOut, overs,
            loudnessBefore, loudnessAfter, peak <= 0 ? -90 : 20 * System.Math.Log10(peak), maxBoost, maxCut);
        return x;
    }

    static double FrameDb(float[] x, int f)
    {
        double sum = 0; int n = 0;
        // The last frame may be short; it is averaged over only the samples it holds.
        for (int i = f * Frame; i < System.Math.Min(x.Length, (f + 1) * Frame); i++)
        { sum += x[i] * (double)x[i]; n++; }
        // An empty or all-zero frame reads as -120 dB, well below any threshold the clamp allows.
        return n == 0 || sum <= 0 ? -120 : 10 * System.Math.Log10(sum / n);
    }

    /// <summary>
    /// An open microphone is never silent: it carries fan and preamp noise,
    /// so the threshold comes from the recording's own floor rather than a
    /// fixed level. -50 dB for a take shorter than one frame.
    /// </summary>
    public static double SilenceThreshold(float[] x)
    {
        // Only whole frames count here, so a trailing partial frame never sets the floor.
        int nF = x.Length / Frame;
        if (nF == 0) return -50;
        var d = new double[nF];
        for (int f = 0; f < nF; f++) d[f] = FrameDb(x, f);
        // 10 dB above the 10th-percentile frame, held between -55 and -40 dB.
        var q = d.OrderBy(v => v).ToArray();
        // For example, a quietest tenth at -62 dB gives -52, while a floor of -70 would give -60
        // and is raised to -55.
        return System.Math.Clamp(q[nF / 10] + 10, -55, -40);
    }

    /// <summary>
    /// Frames above the silence floor, with a lone quiet frame between two
    /// voiced ones read as voiced.
    /// </summary>
    static bool[] Voiced(float[] x, double thresholdDb)
    {
        // Frame count rounds up, unlike `SilenceThreshold`, so a trailing partial frame is still
        // classified.
        int n = (x.Length + Frame - 1) / Frame;
        var v = new bool[n];
        for (int f = 0; f < n; f++) v[f] = FrameDb(x, f) > thresholdDb;
        // Frames are checked in order, so a frame bridged on the left can count as voiced when
        // judging the next one; this fills single-frame dips but never a gap of two.
        for (int f = 1; f + 1 < n; f++) if (!v[f] && v[f - 1] && v[f + 1]) v[f] = true;
        return v;
    }

    /// <summary>
    /// Split the take into talk runs and silent runs. A silent run longer
    /// than <paramref name="longSec"/> keeps half of <paramref name="keepSec"/>
    /// at either end, so a word keeps its first and last sounds; shorter ones
    /// go untouched. Regions join on an 80-sample fade, since a splice on a
    /// zero crossing is still a click, just a quieter one.
    /// </summary>
    public static float[] TrimSilence(float[] x, double thresholdDb, double longSec, double keepSec)
    {
        var v = Voiced(x, thresholdDb);
        // Seconds convert to frames at 50 per second; for example, a `longSec` of 1 gives 50
        // frames.
        int longF = System.Math.Max(1, (int)(longSec * Rate / Frame));
        // The kept silence is split between both ends; for example, a `keepSec` of 0.5 gives 12
        // frames, 240 ms, on each side.
        int keepF = System.Math.Max(1, (int)(keepSec * Rate / Frame / 2));

        // A long silence at the very start or end of the take goes entirely.
        var regions = new System.Collections.Generic.List<(int Start, int End)>();
        for (int f = 0; f < v.Length; )
        {
            int e = f; while (e < v.Length && v[e] == v[f]) e++;
            int run = f * Frame, end = System.Math.Min(x.Length, e * Frame);
            // Only unvoiced runs strictly longer than `longF` are cut; voiced runs and shorter
            // pauses are copied whole.
            if (!v[f] && e - f > longF)
            {
                // A take that is silent throughout is both start and end, so nothing of it is kept
                // and the output is empty.
                bool isStart = f == 0, isEnd = e == v.Length;
                if (!isStart) regions.Add((run, System.Math.Min(end, run + keepF * Frame)));
                if (!isEnd) regions.Add((System.Math.Max(run, end - keepF * Frame), end));
            }
            else regions.Add((run, end));
            f = e;
        }

        const int fade = 80;
        // Capacity is the exact output length, so the list never reallocates.
        var o = new System.Collections.Generic.List<float>(regions.Sum(r => r.End - r.Start));

        int prevEnd = -1;
        foreach (var (s, end) in regions)
        {
            // Regions that abut the previous one are copied without a fade; only a real cut is
            // faded.
            bool joined = prevEnd >= 0 && s != prevEnd;
            // The fade-out is applied to samples already in the output, so it must run before the
            // next region is appended.
            if (joined) FadeTail(o, fade); // end the outgoing words cleanly
            int before = o.Count;
            for (int i = s; i < end; i++) o.Add(x[i]);
            if (joined)
                for (int i = 0; i < System.Math.Min(fade, o.Count - before); i++)
                    o[before + i] *= i / (float)fade;
            prevEnd = end;
        }
        return o.ToArray();
    }

    static void FadeTail(System.Collections.Generic.List<float> o, int fade)
    {
        int n = System.Math.Min(fade, o.Count);
        // Indexing from the end scales the last n samples from (n-1)/n down to exactly 0 on the
        // final sample.
        for (int k = 0; k < n; k++) o[^(n - k)] *= (float)(n - 1 - k) / n;
    }

    /// <summary>
    /// Set each over's speech to a common level. An over is a run of voiced
    /// frames bridged across pauses shorter than 600 ms; its loudness is the
    /// K-weighted loudness of its voiced frames. An over with less than half a
    /// second of speech takes the gain of its nearest measured neighbour.
    /// Gains are taken relative to the median over, limited to a 12 dB cut or
    /// a 10 dB boost, and ridden smoothly so a phrase moves whole.
    /// </summary>
    public static float[] EvenOvers(float[] x, double thresholdDb, double target,
        out int overs, out double maxBoost, out double maxCut)
    {
        overs = 0; maxBoost = 0; maxCut = 0;
        var v = Voiced(x, thresholdDb);
        int n = v.Length;
        // 30 frames of 20 ms each make the 600 ms gap.
        int gapFrames = 30; // 600 ms of quiet ends an over
        var frameGain = new double[n];
        // Energies are K-weighted per frame, so their count matches `v` and an over's loudness is
        // measured like programme loudness.
        var frameEnergy = Loudness.KEnergies(x, Rate, Frame); // square sum
        // An over ends at its last voiced frame before a pause of at least
        // `gapFrames` frames, or before the end of the take.
        var overSpans = new System.Collections.Generic.List<(int Start, int End)>();
        for (int f = 0; f < n; )
        {
            if (!v[f]) { f++; continue; }
            int start = f, last = f;
            while (f < n)
            {
                if (v[f]) { last = f; f++; continue; }
                int q = f; while (q < n && !v[q]) q++;
                // A gap of `gapFrames` frames or more ends the over, and so does a gap that runs to the
                // end of the take; a shorter gap is skipped and the over continues.
                if (q - f >= gapFrames || q >= n) break;
                f = q;
            }
            overSpans.Add((start, last + 1));
            // The scan resumes just after the last voiced frame, so the terminating gap is
            // revisited and skipped by the `!v[f]` test.
            f = last + 1;
        }
        var rawGain = new double[overSpans.Count];
        for (int s = 0; s < overSpans.Count; s++)
        {
            var (start, end) = overSpans[s];
            double e = 0; int count = 0;
            // Only voiced frames contribute; `count` is in samples, so a short final frame is
            // weighted by its actual length.
            for (int f = start; f < end; f++) if (v[f] && f < frameEnergy.Length) { e += frameEnergy[f]; count += System.Math.Min(Frame, x.Length - f * Frame); }
            // 4000 samples is half a second at 8 kHz; such overs are marked NaN and are not
            // counted in `overs`.
            if (count < 4000) { rawGain[s] = double.NaN; continue; }
            // The raw gain is the dB distance from the target; subtracting the median later
            // cancels the target, leaving only the spread between overs.
            rawGain[s] = target - Loudness.Lufs(e / count);
            overs++;
        }
        // Overs too short to measure take the nearest measured gain, or the
        // average of all measured ones when there is none.
        double fill = rawGain.Where(r => !double.IsNaN(r)).DefaultIfEmpty(0).Average();
        for (int s = 0; s < overSpans.Count; s++)
            if (double.IsNaN(rawGain[s])) rawGain[s] = Nearest(rawGain, s, fill);
        // Relative to the median over; the programme gain afterwards sets the level.
        double level = rawGain.Length == 0 ? 0 : rawGain.OrderBy(r => r).ElementAt(rawGain.Length / 2);
        for (int s = 0; s < overSpans.Count; s++)
        {
            // The cut is limited to 12 dB and the boost to `MaxBoost` dB relative to the median
            // over.
            double g = System.Math.Clamp(rawGain[s] - level, -MaxCut, MaxBoost);
            // `maxCut` is reported as a positive number of dB.
            maxBoost = System.Math.Max(maxBoost, g); maxCut = System.Math.Max(maxCut, -g);
            rawGain[s] = g;
        }
        {
            int sp = 0;
            for (int f = 0; f < n; f++)
            {
                while (sp < overSpans.Count - 1 && f >= overSpans[sp].End) sp++;
                // Frames in a gap take the gain of the following over, frames after the last over
                // keep its gain, and with no overs every frame stays at 0 dB.
                frameGain[f] = overSpans.Count == 0 ? 0 : rawGain[sp];
            }
        }

        // Ride the gain smoothly rather than jumping it at a frame boundary,
        // so a change of level does not click or chop a word.
        double smooth = n > 0 ? frameGain[0] : 0;
        // The time constant is 400 samples, which is 50 ms at 8 kHz, and each sample moves the
        // gain about 0.25% of the way toward its frame's target.
        double alpha = System.Math.Exp(-1.0 / 400); // ~50 ms
        for (int i = 0; i < x.Length; i++)
        {
            // The `Min` guards the final partial frame, so the frame index never runs past
            // `frameGain`.
            double gg = frameGain[System.Math.Min(n - 1, i / Frame)];
            smooth = gg + (smooth - gg) * alpha;
            // The smoothed gain is in dB and is converted to a linear factor on every sample.
            x[i] = (float)(x[i] * System.Math.Pow(10, smooth / 20));
        }
        return x;
    }

    /// <summary>
    /// The gain of the nearest measured over to over s, or the fallback when
    /// no over was measured.
    /// </summary>
    static double Nearest(double[] g, int s, double fallback)
    {
        // The search widens one over at a time, checking the earlier side first, so a tie goes to
        // the preceding over.
        for (int k = 1; k < g.Length; k++)
        {
            if (s - k >= 0 && !double.IsNaN(g[s - k])) return g[s - k];
            if (s + k < g.Length && !double.IsNaN(g[s + k])) return g[s + k];
        }
        return fallback;
    }

    /// <summary>
    /// A hard ceiling with a 2 ms look-ahead and an 80 ms recovery: the gain
    /// comes down before a peak arrives, so the peak is not simply clipped.
    /// </summary>
    public static void Limit(float[] x, float ceiling, int fs)
    {
        // The needed gain is 1 at or below the ceiling; for example, a peak of 1.0 against 0.84
        // needs ×0.84.
        float Need(int m) { float a = System.Math.Abs(x[m]); return a > ceiling ? ceiling / a : 1; }
        // At 8 kHz the look-ahead is 16 samples, which is 2 ms.
        int look = System.Math.Max(1, fs / 500);
        var need = new float[x.Length];
        // Sliding-window minimum of the needed gain, O(1) per sample.
        int capN = look + 2; var idx = new int[capN]; int head = 0, cnt = 0;
        for (int i = x.Length - 1; i >= 0; i--)
        {
            float ne = Need(i);
            while (cnt > 0 && Need(idx[(head + cnt - 1) % capN]) >= ne) cnt--;
            idx[(head + cnt) % capN] = i; cnt++;
            // Indices more than `look` samples ahead fall out of the window, so `need[i]` is the
            // smallest gain needed over samples i to i+look.
            while (idx[head] > i + look) { head = (head + 1) % capN; cnt--; }
            need[i] = Need(idx[head]);
        }
        // The release coefficient gives an 80 ms time constant; at 8 kHz, `k` is about 1/640.
        float k = (float)(1 - System.Math.Exp(-1.0 / (0.08 * fs))), smooth = 1;
        for (int i = 0; i < x.Length; i++)
        {
            // The attack is instant, dropping straight to any lower need, while recovery is
            // exponential; since `need` already anticipates the peak, the gain is down before it
            // arrives.
            smooth = need[i] < smooth ? need[i] : smooth + (need[i] - smooth) * k;
            // The final clamp bounds any residue during release, so no output sample exceeds the
            // ceiling.
            x[i] = System.Math.Clamp(x[i] * smooth, -ceiling, ceiling);
        }
    }

    /// <summary>Whole-buffer convenience over the sinc filter.</summary>
    public static float[] Resample(float[] x, int fromRate = Rate, int toRate = OutRate) =>
        ResampleChunks(x, fromRate, toRate, int.MaxValue).SelectMany(c => c).ToArray();

    /// <summary>
    /// Windowed-sinc resampling, yielded in chunks so a long recording need
    /// not be rendered at the output rate in one piece. Every chunk reads the
    /// whole input, so there is no seam at a chunk boundary.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<float[]> ResampleChunks(
        float[] x, int fromRate = Rate, int toRate = OutRate, int chunk = 44100)
    {
        // For 8000 to 44100 the GCD is 100, giving `up` = 441 and `down` = 80.
        int g = Gcd(fromRate, toRate), up = toRate / g, down = fromRate / g;
        double cutoff = 0.9; // just under the input's Nyquist frequency
        const int half = 16;
        // One tap table per output phase, not one per sample.
        var table = new float[up, 2 * half];
        for (int phase = 0; phase < up; phase++)
        {
            double frac = phase / (double)up, sum = 0;
            var w = new double[2 * half];
            for (int k = 0; k < 2 * half; k++)
            {
                // `t` is the distance in input samples from tap k to the fractional read position;
                // taps run from i-15 to i+16.
                double t = (k - half + 1) - frac;
                double s = System.Math.Abs(t) < 1e-9 ? 1 : System.Math.Sin(System.Math.PI * cutoff * t) / (System.Math.PI * cutoff * t);
                // Blackman window over ±`half` samples; taps at or beyond that distance are
                // zeroed.
                double win = 0.42 + 0.5 * System.Math.Cos(System.Math.PI * t / half) + 0.08 * System.Math.Cos(2 * System.Math.PI * t / half);
                w[k] = System.Math.Abs(t) >= half ? 0 : s * win;
                sum += w[k];
            }
            // Each phase's taps are scaled to sum to 1, so a constant input passes through
            // unchanged.
            for (int k = 0; k < 2 * half; k++) table[phase, k] = (float)(w[k] / sum);
        }
        // Output length is floored; for example, 8000 input samples give 44100 output samples.
        long outLen = (long)x.Length * up / down;
        for (long n0 = 0; n0 < outLen; n0 += chunk)
        {
            // Only the final chunk can be shorter than `chunk`.
            var y = new float[(int)System.Math.Min(chunk, outLen - n0)];
            for (int j = 0; j < y.Length; j++)
            {
                long pos = (n0 + j) * down;
                // Output sample n sits at input position n·down/up, split into an integer sample
                // `i` and one of `up` phases.
                int i = (int)(pos / up), phase = (int)(pos % up);
                double acc = 0;
                for (int k = 0; k < 2 * half; k++)
                {
                    int idx = i + k - half + 1;
                    // The unsigned compare rejects both negative indices and indices past the end,
                    // treating samples outside the input as zero.
                    if ((uint)idx < (uint)x.Length) acc += x[idx] * table[phase, k];
                }
                y[j] = (float)acc;
            }
            yield return y;
        }
    }

    /// <summary>
    /// Euclid's algorithm, used only to reduce the rate ratio.
    /// </summary>
    static int Gcd(int a, int b) { while (b != 0) (a, b) = (b, a % b); return a; }
}
