/*
 * The mic test's result and its judgement: the speech level heard through the transmit path, as a
 * node would get it, graded on ParrotScale, with a note for the user and the colour to show it in.
 * Session.RunMicTestAsync records and plays the test; Judge reads what it recorded.
 */
namespace IaxTest;

public static class MicTest
{
    public sealed record Result
    {
        public bool Cancelled { get; init; }
        /// <summary>The recording went through the transmit path and was played back.</summary>
        public bool Live { get; init; }
        /// <summary>The peaks reach full scale or the speech is far too loud.</summary>
        public bool TowardsBusy { get; init; }
        public long LiveStartMs { get; init; }
        public long LiveEndMs { get; init; }
        public double PeakDb { get; init; } = -90;
        public double GainDb { get; init; }
        public string PeakLevel { get; init; } = "";
        /// <summary>Why the test was not live.</summary>
        public string Reason { get; init; } = "";
        public string PathWav { get; init; } = "";
        public string Summary { get; init; } = "";
        /// <summary>The speech RMS (dBFS); null when no speech was heard.</summary>
        public double? RmsDb { get; init; }
    }

    /// <summary>Grades what the test heard, recorded at mic gain <paramref name="gainDb"/>.</summary>
    public static Result Judge(SpeechLevel heard, double gainDb)
    {
        double peak = heard.PeakDb;
        double? rms = heard.SpeechSeconds >= 0.5 ? heard.RmsDb : null;
        string summary = rms is not double db
            ? "I didn't hear you: nothing louder than background noise came through. Check the microphone chosen in Setup and that it isn't muted."
            : $"You came through at {db:0} dB, {ParrotScale.Verdict(db)}"
              + (peak >= -1 ? ", and the peaks hit the top" : "")
              + (ParrotScale.Grade(db) == 0 ? ". That's on target."
                  : db > -23 ? $". Turn the mic gain down about {db - ParrotScale.Target:0} dB."
                  : $". Turn the mic gain up about {ParrotScale.Target - db:0} dB.");
        return new Result
        {
            PeakDb = peak,
            GainDb = gainDb,
            RmsDb = rms,
            TowardsBusy = peak >= -1 || rms > -19,
            PeakLevel = peak >= -1 ? "clipping" : peak >= -6 ? "hot" : peak >= -30 ? "good" : peak >= -50 ? "low" : "silent",
            Summary = summary,
        };
    }

    /// <summary>"Green" on target, "Red" for no speech, clipping or far off, "Amber" otherwise.</summary>
    public static string ResultBrush(Result r) =>
        r.Cancelled ? "Amber"
        : r.RmsDb is not double db || r.TowardsBusy ? "Red"
        : ParrotScale.Grade(db) switch { 0 => "Green", 1 => "Amber", _ => "Red" };
}
