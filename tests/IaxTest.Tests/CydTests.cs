/*
 * The CYD display against its stand-in on a pseudo-terminal: the session's spectrum frames reach
 * it at the rate CydStatus reports, StopCyd lets go of the port, a flash leaves the stand-in
 * holding the image, and a port that isn't there is a short problem. Plus the frame's levels.
 */
using System.IO.Ports;
using System.Text.RegularExpressions;
using Stubs;

namespace IaxTest.Tests;

public class CydTests
{
    static CydStandIn StartStandIn() => CydStandIn.Start((_, dflt) => dflt);

    [Fact]
    public void SpectrumFramesReachTheDisplayAndTheStatusShowsTheRate()
    {
        using var cyd = StartStandIn();
        var session = new Session(null, null);
        try
        {
            session.StartCyd(cyd.Path);
            Thread.Sleep(1300);
            var status = Regex.Match(session.CydStatus, "^(.+) · (\\d+) fps$");
            Assert.True(status.Success, session.CydStatus);
            Assert.Equal(cyd.Path, status.Groups[1].Value);
            Assert.InRange(int.Parse(status.Groups[2].Value), 15, 30);
            Assert.InRange(cyd.Frames, 10, 40);
        }
        finally
        {
            session.StopCyd();
        }
    }

    [Fact]
    public void StopCydGivesOffAndFreesThePortAndStartingAgainRestarts()
    {
        using var cyd = StartStandIn();
        var session = new Session(null, null);
        session.StopCyd();   // while off: nothing to stop
        Assert.Equal("off", session.CydStatus);
        session.StartCyd(cyd.Path);
        session.StartCyd(cyd.Path);   // while running: closes the port and opens it again
        Thread.Sleep(300);
        Assert.Contains("fps", session.CydStatus);
        session.StopCyd();
        Assert.Equal("off", session.CydStatus);
        Thread.Sleep(100);   // the last frame written may still be on its way
        int frames = cyd.Frames;
        Assert.True(frames > 0);
        Thread.Sleep(200);
        Assert.Equal(frames, cyd.Frames);
        using var again = new SerialPort(cyd.Path, CydSender.Baud);
        again.Open();
        var frame = CydSender.Frame(new double[160]);
        again.Write(frame, 0, frame.Length);
        Thread.Sleep(100);
        Assert.Equal(frames + 1, cyd.Frames);
    }

    [Fact]
    public void AFlashLeavesTheDisplayHoldingExactlyTheImage()
    {
        using var cyd = StartStandIn();
        // Not a whole number of blocks, and holding the bytes SLIP has to escape.
        var image = new byte[3 * EspFlasher.BlockSize + 517];
        new Random(7).NextBytes(image);
        image[10] = 0xC0;
        image[11] = 0xDB;
        var seen = new List<(int Done, int Total)>();
        EspFlasher.Flash(cyd.Path, image, 0, (done, total) => seen.Add((done, total)));
        Assert.Equal(image, cyd.Image);
        Assert.Equal(4, seen.Count);
        Assert.Equal((image.Length, image.Length), seen[^1]);
    }

    [Fact]
    public void APortThatIsNotThereGivesAShortProblem()
    {
        var session = new Session(null, null);
        session.StartCyd("/dev/ttyNoSuchCyd");
        Assert.Equal("/dev/ttyNoSuchCyd not found", session.CydStatus);
        session.StartCyd(" ");
        Assert.Equal("no port chosen", session.CydStatus);
        session.StopCyd();
        Assert.Equal("off", session.CydStatus);
    }

    [Fact]
    public void EachLevelIsThePeakOfItsBinsOnTheDisplayScale()
    {
        var spectrum = new double[160];
        Array.Fill(spectrum, -120.0);
        spectrum[0] = -45;     // level 0 holds bins 0 and 1: half way up the -80..-10 scale
        spectrum[1] = -70;
        spectrum[158] = 0;     // above the top of the scale
        var frame = CydSender.Frame(spectrum);
        Assert.Equal(CydSender.Levels + 4, frame.Length);
        Assert.Equal(new byte[] { 0xA5, 0x5A, 64 }, frame[..3]);
        Assert.Equal(128, frame[3]);
        Assert.Equal(0, frame[4]);
        Assert.Equal(255, frame[3 + 63]);
        Assert.Equal((128 + 255) % 256, frame[^1]);
    }
}
