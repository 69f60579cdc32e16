/*
 * Writes 8 kHz mono 16-bit PCM WAV files. The RIFF and data sizes are patched every second of
 * audio and on Dispose, so a file cut short by a crash still plays up to its last patch.
 */
namespace IaxTest;

public sealed class WavWriter : IDisposable
{
    public const int Rate = 8000;
    readonly FileStream fs;
    readonly BinaryWriter w;
    long dataBytes;
    bool disposed;

    public WavWriter(string path, int rate = Rate)
    {
        fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        w = new BinaryWriter(fs);
        w.Write("RIFF"u8); w.Write(36); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(0);
    }

    public void Write(short[] samples)
    {
        foreach (var s in samples) w.Write(s);
        long before = dataBytes;
        dataBytes += samples.Length * 2L;
        if (before / (Rate * 2) != dataBytes / (Rate * 2)) Patch();
    }

    void Patch()
    {
        long at = fs.Position;
        fs.Position = 4; w.Write((int)(36 + dataBytes));
        fs.Position = 40; w.Write((int)dataBytes);
        fs.Position = at;
        w.Flush();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Patch();
        w.Dispose();
    }
}
