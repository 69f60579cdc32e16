/*
 * Encodes mono float audio (±1 full scale) to a constant-bitrate MP3 through LAME's C library:
 * libmp3lame.so.0 on Linux, libmp3lame.dll beside the program on Windows. It writes no ID3 tag
 * and no Xing/LAME info frame: Id3.Apply tags the file afterwards.
 */
using System.Runtime.InteropServices;

namespace IaxTest;

/// <summary>
/// Call Write for each block of audio, then Finish once so the encoder's last frames reach the
/// file, then Dispose to close the encoder and the file.
/// </summary>
public sealed class Mp3Writer : IDisposable
{
    const string Lib = "mp3lame";

    static Mp3Writer()
    {
        // The DllImport name "mp3lame" is mapped to the platform's file names, tried in order;
        // returning IntPtr.Zero for any other name, or when none loads, lets .NET fall back to its
        // default search.
        NativeLibrary.SetDllImportResolver(typeof(Mp3Writer).Assembly, (name, asm, path) =>
        {
            if (name != Lib) return IntPtr.Zero;
            foreach (var candidate in new[] { "libmp3lame.so.0", "libmp3lame", "mp3lame" })
                if (NativeLibrary.TryLoad(candidate, asm, path, out var h)) return h;
            return IntPtr.Zero;
        });
    }

    [DllImport(Lib)] static extern IntPtr lame_init();
    [DllImport(Lib)] static extern int lame_set_in_samplerate(IntPtr h, int rate);
    [DllImport(Lib)] static extern int lame_set_out_samplerate(IntPtr h, int rate);
    [DllImport(Lib)] static extern int lame_set_num_channels(IntPtr h, int channels);
    [DllImport(Lib)] static extern int lame_set_mode(IntPtr h, int mode);
    [DllImport(Lib)] static extern int lame_set_brate(IntPtr h, int kbps);
    [DllImport(Lib)] static extern int lame_set_write_id3tag_automatic(IntPtr h, int on);
    [DllImport(Lib)] static extern int lame_set_bWriteVbrTag(IntPtr h, int on);
    [DllImport(Lib)] static extern int lame_init_params(IntPtr h);
    [DllImport(Lib)] static extern int lame_encode_buffer_ieee_float(IntPtr h, float[] left, float[] right, int n, byte[] buf, int size);
    [DllImport(Lib)] static extern int lame_encode_flush(IntPtr h, byte[] buf, int size);
    [DllImport(Lib)] static extern int lame_close(IntPtr h);

    /// <summary>
    /// The mode number LAME uses for single-channel output.
    /// </summary>
    const int Mono = 3;
    readonly IntPtr lame;
    readonly FileStream file;
    readonly int rate;
    long samples;
    bool finished, disposed;

    /// <summary>The encoded length in seconds.</summary>
    public double Seconds => samples / (double)rate;

    public Mp3Writer(string path, int sampleRate, int kbps)
    {
        rate = sampleRate;
        lame = lame_init();
        if (lame == IntPtr.Zero) throw new InvalidOperationException("The MP3 encoder could not start.");
        lame_set_in_samplerate(lame, sampleRate);
        lame_set_out_samplerate(lame, sampleRate);
        lame_set_num_channels(lame, 1);
        lame_set_mode(lame, Mono);
        lame_set_brate(lame, kbps);
        lame_set_write_id3tag_automatic(lame, 0);
        lame_set_bWriteVbrTag(lame, 0);
        if (lame_init_params(lame) < 0)
        {
            // The constructor throws before any FileStream exists, so no caller can Dispose this
            // instance and the handle is closed here instead.
            lame_close(lame);
            throw new InvalidOperationException($"The MP3 encoder refused {sampleRate} Hz at {kbps} kbps.");
        }
        // The file is opened only after LAME accepts the settings, so a refused rate or bitrate
        // creates no file.
        file = new FileStream(path, FileMode.Create, FileAccess.Write);
    }

    public void Write(float[] block)
    {
        // This is the worst-case output size LAME needs: 1.25 bytes per input sample plus 7200, so
        // 960 samples need 1200 + 7200 = 8400 bytes.
        var buf = new byte[block.Length * 5 / 4 + 7200];
        // The same block fills both channel arguments, since only one channel is configured.
        int n = lame_encode_buffer_ieee_float(lame, block, block, block.Length, buf, buf.Length);
        if (n < 0) throw new InvalidOperationException($"The MP3 encoder failed ({n}).");
        file.Write(buf, 0, n);
        // This counts input samples, so Seconds gives the input's length: 48000 samples at 8000 Hz
        // is 6 s.
        samples += block.Length;
    }

    public void Finish()
    {
        // The flag stops a second flush from appending frames to the file again.
        if (finished) return;
        finished = true;
        var buf = new byte[7200];
        int n = lame_encode_flush(lame, buf, buf.Length);
        if (n > 0) file.Write(buf, 0, n);
        file.Flush();
    }

    public void Dispose()
    {
        if (disposed) return;
        // The flag stops a second Dispose from calling lame_close twice on the same handle.
        disposed = true;
        lame_close(lame);
        file.Dispose();
    }
}
