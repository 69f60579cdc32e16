/*
 * Recording and podcast tests: a recording through RecordTap and NetRecorder, the WAV reader's
 * rules, and PodcastMaker.Make from a recording to a tagged MP3 (the real Mp3Writer over
 * libmp3lame) and its feed, with Make's refusals.
 */
namespace IaxTest.Tests;

/// <summary>
/// RecordTap.Active is set on the type, so tests that use it must not run in parallel with others
/// in this collection.
/// </summary>
[Collection("Shared state")]
public class RecordingTests
{
    static short[] Frame(short value, int length = 160) => Enumerable.Repeat(value, length).ToArray();

    [Fact]
    public void RecordingMixesQueuedTransmitFramesIntoReceivedOnesAndStopWritesWavAndSidecar()
    {
        string wav = Path.Combine(TestHome.NewDir(), "net.wav");
        var recorder = new NetRecorder(wav, new RecordingInfo { Show = "Net", Node = "2000" });
        // Reset in the finally block, so a failing assert cannot leave the tap set for other
        // tests.
        RecordTap.Active = recorder;
        try
        {
            var tx = Frame(30000);
            // The trace: the queued 30000 frame meets the first received 10000 frame, giving
            // 40000, which is clamped to 32767. The 80-sample -500 frame gives 9500 for 80 samples
            // and 10000 after its silent padding. The third frame has nothing to mix.
            RecordTap.Tx(tx);
            Array.Fill(tx, (short)0);            // the caller reuses its buffer: the queued copy stays
            RecordTap.Tx(Frame(-500, 80));       // a short frame is padded with silence
            for (int i = 0; i < 3; i++) RecordTap.Rx(Frame(10000));
        }
        finally { RecordTap.Active = null; }
        // Two queued frames of 20 ms each, the short one counted whole.
        Assert.Equal(TimeSpan.FromMilliseconds(40), recorder.TxLength);

        var info = recorder.Stop();
        recorder.PutRx(Frame(1));                // frames after Stop are not written
        // A second Stop gives back the same info object.
        Assert.Same(info, recorder.Stop());

        var pcm = WavFile.Read(wav, out int rate);
        Assert.Equal(8000, rate);
        // Only the three received frames set the length: 3 × 160 = 480 samples.
        Assert.Equal(480, pcm.Length);
        Assert.All(pcm[..160], s => Assert.Equal(short.MaxValue, s));   // 30000 + 10000, clamped
        Assert.All(pcm[160..240], s => Assert.Equal(9500, s));
        Assert.All(pcm[240..], s => Assert.Equal(10000, s));

        var saved = RecordingInfo.Load(Path.ChangeExtension(wav, ".json"))!;
        // 480 samples are 0.06 s, which the sidecar holds as 0.1.
        Assert.Equal(("Net", "2000", "net.wav", 0.1), (saved.Show, saved.Node, saved.Wav, saved.Seconds));
    }

    [Fact]
    public void OnlyTransmitAudioOrAReceivedFrameAboveTheSoundLevelMovesTheSoundStamp()
    {
        using var recorder = new NetRecorder(Path.Combine(TestHome.NewDir(), "q.wav"), new RecordingInfo());
        // The stamp starts at construction; the sleep makes a later stamp tell apart from it.
        var start = recorder.LastSoundUtc;
        Thread.Sleep(20);
        // 20·log10(184/32768) ≈ -45.01 and 20·log10(185/32768) ≈ -44.97, so the sound threshold
        // lies between these two values.
        recorder.PutRx(Frame(184));              // about -45.01 dBFS: quiet
        Assert.Equal(start, recorder.LastSoundUtc);
        recorder.PutRx(Frame(185));              // about -44.97 dBFS: sound
        var heard = recorder.LastSoundUtc;
        Assert.True(heard > start);
        Thread.Sleep(20);
        // A transmit frame moves the stamp whatever its level.
        recorder.PutTx(Frame(0));                // silent transmit audio still counts
        recorder.PutRx(Frame(0));
        Assert.True(recorder.LastSoundUtc > heard);
    }

    [Fact]
    public void WavFileReadsACutShortRecordingToItsEndAndRefusesOtherFiles()
    {
        string dir = TestHome.NewDir(), path = Path.Combine(dir, "cut.wav");
        // 800 samples are 1600 bytes of data behind a 44-byte header.
        using (var w = new WavWriter(path)) w.Write(Frame(7, 800));
        using (var f = new FileStream(path, FileMode.Open))
        {
            // Offset 40 is the data-size field of a 44-byte RIFF header. The appended 320 bytes
            // are 160 more samples, so reading to the end gives 800 + 160 = 960.
            f.Position = 40; f.Write(new byte[4]);                   // data size 0, as a crash leaves it
            f.Seek(0, SeekOrigin.End); f.Write(new byte[320]);
        }
        Assert.Equal(960, WavFile.Read(path, out _).Length);

        string text = Path.Combine(dir, "notes.wav");
        File.WriteAllText(text, "not a recording at all");
        // A file that is not RIFF/WAV throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => WavFile.Read(text, out _));
    }
}

public class PodcastTests
{
    // Four seconds of a 300 Hz tone, three of silence, four of tone: the podcast shortens the gap to one second.
    static IEnumerable<short> Net() =>
        Tone(4).Concat(new short[3 * 8000]).Concat(Tone(4));

    /// <summary>
    /// Amplitude 8000 of full scale, so Make does not take it for silence.
    /// </summary>
    static IEnumerable<short> Tone(double seconds, int rate = 8000) =>
        Enumerable.Range(0, (int)(seconds * rate)).Select(i => (short)(8000 * Math.Sin(2 * Math.PI * 300 * i / rate)));

    /// <summary>
    /// Goes through NetRecorder so a sidecar with show, node and callsign is written. The recorder
    /// is disposed when the method returns, before the caller passes the path to Make.
    /// </summary>
    static string Record(string dir, IEnumerable<short> samples)
    {
        string wav = Path.Combine(dir, "net.wav");
        using var recorder = new NetRecorder(wav, new RecordingInfo { Show = "Net", Node = "2000", Callsign = "N0CALL" });
        foreach (var frame in samples.Chunk(160)) recorder.PutRx(frame);
        return wav;
    }

    /// <summary>
    /// Writes a bare WAV with no sidecar, at any rate.
    /// </summary>
    static string WriteWav(string path, IEnumerable<short> samples, int rate = 8000)
    {
        using var w = new WavWriter(path, rate);
        w.Write(samples.ToArray());
        return path;
    }

    [Fact]
    public void PodcastFromARecordingIsATaggedMp3OfTheTrimmedLengthListedInTheFeed()
    {
        string dir = TestHome.NewDir(), wav = Record(dir, Net());
        var o = new RecordingSettings { BaseUrl = "http://127.0.0.1/pod/" };

        var result = PodcastMaker.Make(wav, o);

        Assert.InRange(result.Report.OutSeconds, 8.5, 9.5);
        var info = RecordingInfo.Load(RecordingInfo.PathFor(wav))!;
        // The sidecar holds the length rounded to one decimal.
        Assert.Equal(Math.Round(result.Report.OutSeconds, 1), info.Mp3Seconds, 0.11);
        byte[] mp3 = File.ReadAllBytes(result.Mp3Path);
        Assert.Equal(("net.mp3", mp3.Length), (info.Mp3, info.Mp3Bytes));

        // ID3v2 stores its size in bytes 6–9 as a synchsafe integer of 7 bits per byte. Adding the
        // 10-byte header gives the offset of the first audio byte.
        int tag = 10 + (mp3[6] << 21 | mp3[7] << 14 | mp3[8] << 7 | mp3[9]);
        // 0xFF followed by the top three bits set is the MPEG frame sync.
        Assert.True(mp3[tag] == 0xFF && (mp3[tag + 1] & 0xE0) == 0xE0, "audio follows the tag");
        // 64 kbps is 8000 bytes per second, so about 9 s is about 72000 bytes after the tag.
        Assert.Equal(info.Mp3Seconds, (mp3.Length - tag) * 8 / 64000.0, 0.2);   // 64 kbps constant
        var tags = Id3.ReadText(mp3);
        Assert.Equal(info.DefaultTitle(), tags["TIT2"]);
        Assert.Equal(("N0CALL", "Net"), (tags["TPE1"], tags["TALB"]));
        Assert.Equal("Net, recorded from AllStarLink node 2000 by N0CALL.", tags["COMM"]);

        Assert.Equal(Path.Combine(dir, "podcast.xml"), result.FeedPath);
        string feed = File.ReadAllText(result.FeedPath!);
        // Exactly one item for the one recording.
        Assert.Single(feed.Split("<item>").Skip(1));
        // The enclosure address is the base address, then the show, then the MP3 file name.
        Assert.Contains($"<enclosure url=\"http://127.0.0.1/pod/Net/net.mp3\" length=\"{mp3.Length}\"", feed);
        // Whole seconds, rounded.
        Assert.Contains($"<itunes:duration>{(int)Math.Round(info.Mp3Seconds)}</itunes:duration>", feed);
        Assert.True(File.Exists(wav), "KeepWav is on by default");
    }

    [Fact]
    public void WithoutUploadAddressNoFeedAndWithoutKeepWavTheWavGoes()
    {
        string dir = Directory.CreateDirectory(Path.Combine(TestHome.NewDir(), "Morning Net")).FullName;
        // With no sidecar, the show name comes from the folder.
        string wav = WriteWav(Path.Combine(dir, "take.wav"), Net());    // no sidecar: the show is the folder's name

        // No BaseUrl is set, so no feed is written.
        var result = PodcastMaker.Make(wav, new RecordingSettings { KeepWav = false });

        Assert.Null(result.FeedPath);
        Assert.False(File.Exists(Path.Combine(dir, "podcast.xml")));
        Assert.False(File.Exists(wav));
        Assert.Equal("Morning Net", Id3.ReadText(File.ReadAllBytes(result.Mp3Path))["TALB"]);
    }

    [Fact]
    public void TooShortAllSilentOrNot8000HzIsRefusedAndTheWavKept()
    {
        string dir = TestHome.NewDir();
        var o = new RecordingSettings { KeepWav = false, BaseUrl = "http://127.0.0.1/pod/" };
        // The cases are 4.9 s of tone, 6 s of zeros, and 6 s at 16000 Hz. Each is refused with its
        // reason, and its WAV stays even though KeepWav is off.
        foreach (var (wav, why) in new[]
        {
            (WriteWav(Path.Combine(dir, "short.wav"), Tone(4.9)), "shorter than 5 seconds"),
            (WriteWav(Path.Combine(dir, "silent.wav"), new short[6 * 8000]), "all silence"),
            (WriteWav(Path.Combine(dir, "wide.wav"), Tone(6, 16000), 16000), "16000 Hz"),
        })
        {
            var e = Assert.Throws<InvalidDataException>(() => PodcastMaker.Make(wav, o));
            Assert.Contains(why, e.Message);
            Assert.True(File.Exists(wav));
        }
        // No refused input leaves an MP3 behind.
        Assert.Empty(Directory.GetFiles(dir, "*.mp3"));
    }
}
