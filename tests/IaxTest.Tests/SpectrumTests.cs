/*
 * Feeds 30 frames of a 1 kHz tone at amplitude 0.1 through SpectrumAnalyzer, then checks the raw
 * and smoothed levels at the peak bin, the floor at both ends and that Current hands out fresh
 * arrays.
 */
namespace IaxTest.Tests;

public class SpectrumTests
{
    [Fact]
    public void OneKilohertzTonePeaksInItsBinAndLeavesFarBinsAtTheFloor()
    {
        var spectrum = new SpectrumAnalyzer();
        foreach (var frame in PttTests.Tone(1000, 0.1, 30)) spectrum.Push(frame);
        var (smoothed, raw) = spectrum.Current;

        int peak = Array.IndexOf(raw, raw.Max());
        // Nearness is measured as a frequency ratio, so a bin at 2 kHz and one at 500 Hz count as
        // equally far from 1 kHz.
        int nearest = Enumerable.Range(0, SpectrumAnalyzer.Bins).MinBy(i => Math.Abs(Math.Log(SpectrumAnalyzer.BinHz(i) / 1000)));
        Assert.Equal(160, raw.Length);
        Assert.InRange(peak, nearest - 1, nearest + 1);
        // 20·log10(0.1) is −20 dB, and the test allows one dB either side of it.
        Assert.InRange(raw[peak], -21, -19);            // amplitude 0.1 of full scale
        Assert.InRange(smoothed[peak], -22, -19);
        Assert.Equal(SpectrumAnalyzer.FloorDb, raw[0]);       // 100 Hz
        Assert.Equal(SpectrumAnalyzer.FloorDb, raw[^1]);      // 4 kHz
        // A second read of Current gives a different array, so the array a caller holds is not the
        // same object as a later reading.
        Assert.NotSame(raw, spectrum.Current.Raw);
    }
}
