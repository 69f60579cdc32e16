/*
 * STAND-IN for the microphone and the loudspeaker, which these machines lack: a microphone that
 * plays an 8 kHz WAV file in real time (20 ms frames as the clock allows, silence after the end)
 * and a loudspeaker that writes what it is given to a WAV file.
 */
using System.Diagnostics;
using IaxTest;

namespace Stubs;

public sealed class WavMicrophone : IAudioIn
{
    readonly short[] samples;
    readonly Stopwatch clock = new();
    long delivered;

    public WavMicrophone(string path)
    {
        samples = WavFile.Read(path, out int rate);
        if (rate != WavWriter.Rate) throw new InvalidDataException("The microphone's WAV file must be 8 kHz.");
    }

    public bool Read(short[] frame)
    {
        if (!clock.IsRunning) clock.Start();
        if (delivered * 20 > clock.ElapsedMilliseconds) return false;
        Array.Clear(frame);
        long at = Math.Min(delivered * frame.Length, samples.Length);
        Array.Copy(samples, at, frame, 0, Math.Min(frame.Length, samples.Length - at));
        delivered++;
        return true;
    }

    public void Dispose() { }
}

public sealed class WavLoudspeaker(string path) : IAudioOut
{
    readonly WavWriter wav = new(path);
    bool closed;

    public void Play(short[] frame)
    {
        lock (wav) if (!closed) wav.Write(frame);
    }

    public void Dispose()
    {
        lock (wav)
        {
            closed = true;
            wav.Dispose();
        }
    }
}
