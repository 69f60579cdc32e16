/*
 * The two small device interfaces the session plays and captures through: 8 kHz mono 16-bit
 * audio in 20 ms frames of 160 samples. WinMmOut and WinMmIn implement them on Windows; the
 * stand-ins in stubs/ implement them with WAV files.
 */
namespace IaxTest;

public interface IAudioOut : IDisposable
{
    /// <summary>Queues one 20 ms frame (160 samples) for the loudspeaker.</summary>
    void Play(short[] frame);
}

public interface IAudioIn : IDisposable
{
    /// <summary>Fills <paramref name="frame"/> (160 samples) with the next 20 ms captured; false
    /// when no frame is ready yet.</summary>
    bool Read(short[] frame);
}
