namespace IaxTest.Tests;

public class PttTests
{
    /// <summary>20 ms frames of a sine at <paramref name="amplitude"/> of full scale.</summary>
    internal static IEnumerable<short[]> Tone(double hz, double amplitude, int frames)
    {
        for (int f = 0; f < frames; f++)
        {
            var frame = new short[160];
            for (int i = 0; i < 160; i++) frame[i] = (short)(amplitude * 32767 * Math.Sin(2 * Math.PI * hz * (f * 160 + i) / 8000));
            yield return frame;
        }
    }

    [Theory]
    [InlineData(-26, 0, "just right")]
    [InlineData(-23, 0, "just right")]
    [InlineData(-22, 1, "a little loud")]
    [InlineData(-31, 1, "a little quiet")]
    [InlineData(-15, 2, "too loud")]
    [InlineData(-40, 2, "too quiet")]
    public void ParrotScaleGradesAroundTheTarget(double db, int grade, string verdict)
    {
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
        foreach (var frame in Tone(440, amplitude, 100)) heard.Add(frame);
        var r = MicTest.Judge(heard, 3);
        Assert.Equal(brush, MicTest.ResultBrush(r));
        Assert.Equal(towardsBusy, r.TowardsBusy);
        Assert.Equal(amplitude == 0, r.RmsDb is null);
        Assert.Equal(3, r.GainDb);
    }
}
