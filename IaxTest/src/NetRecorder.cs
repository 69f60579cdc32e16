/*
 * Transmitted frames enter through PutTx, which queues a copy. Received frames enter through
 * PutRx, which takes at most one queued transmit frame, mixes it in, writes the result under the
 * lock and updates the sound stamp. Stop closes the WAV under the same lock, fills Info and writes
 * the JSON sidecar. Only its first call does this, so Dispose and later Stops just return Info.
 * The frame counters assume 20 ms per frame.
 */
using System.Collections.Concurrent;
using System.IO;

namespace IaxTest;

// Records the link: what comes in from the network plus what the user transmits,
// mixed per frame. Same 8 kHz mono / 20 ms grid everywhere, so mixing is
// a straight sum with clamping, nobody resamples. Transmitted frames are queued
// and mixed into the next received frame.
public sealed class NetRecorder : IDisposable
{
    readonly WavWriter wav;
    // Outgoing audio waiting to be mixed into RX. 25 frames is half a second;
    // beyond that the oldest frames are dropped.
    const int MaxTxQueue = 25;
    bool closed;                                 // flipped under gate
    readonly ConcurrentQueue<short[]> txQueue = new();
    readonly object gate = new();
    long frames;     // frames written
    long txFrames;   // those that carried transmitted audio

    // A mixed frame louder than this (RMS, dBFS) counts as sound.
    public const double SoundDb = -45;

    // When this recording last heard sound: transmitted audio or a received
    // frame above SoundDb.
    long lastSoundTicks = DateTime.UtcNow.Ticks;
    /// <summary>
    /// The stamp starts when the recorder is constructed, so a recording that never hears sound
    /// measures its quiet from its creation. It is read with Interlocked because PutRx updates it
    /// from another thread.
    /// </summary>
    public DateTime LastSoundUtc => new(Interlocked.Read(ref lastSoundTicks), DateTimeKind.Utc);
    public string WavPath { get; }
    public RecordingInfo Info { get; }

    /// <summary>
    /// For example, 3000 frames × 20 ms gives 60 seconds, whatever each frame's actual sample
    /// count.
    /// </summary>
    public TimeSpan Length => TimeSpan.FromMilliseconds(Interlocked.Read(ref frames) * 20);
    public TimeSpan TxLength => TimeSpan.FromMilliseconds(Interlocked.Read(ref txFrames) * 20);
    public bool HasAudio => Interlocked.Read(ref frames) > 0;
    public NetRecorder(string wavPath, RecordingInfo info)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(wavPath))!);
        WavPath = wavPath;
        Info = info;
        wav = new WavWriter(wavPath);
    }

    public void PutRx(short[] rx)
    {
        // Only one transmit frame is taken per received frame. With no incoming frames, transmit
        // audio waits in the queue and, past 25 frames, the oldest is dropped unrecorded.
        txQueue.TryDequeue(out var tx);
        var mixed = new short[rx.Length];
        if (tx is null)
        {
            Array.Copy(rx, mixed, rx.Length);
        }
        else
        {
            for (var i = 0; i < rx.Length; i++)
            {
                // The sum is computed as an int and then clamped, so 30000 + 10000 gives 32767
                // rather than wrapping. A shorter transmit frame is padded with silence, and its
                // samples beyond rx.Length are dropped.
                mixed[i] = (short)Math.Clamp(rx[i] + (i < tx.Length ? tx[i] : 0), short.MinValue, short.MaxValue);
            }
        }

        lock (gate)
        {
            if (closed) return;   // frames can arrive after Stop
            wav.Write(mixed);
            frames++;
            if (tx is not null) txFrames++;
        }
        // Any frame carrying transmit audio counts as sound, even a silent one. A closed recorder
        // has already returned above, so it never reaches this line.
        if (tx is not null || RmsDb(mixed) > SoundDb) Interlocked.Exchange(ref lastSoundTicks, DateTime.UtcNow.Ticks);
    }

    // RMS level of a frame in dBFS; -120 for silence.
    static double RmsDb(short[] f)
    {
        double sum = 0;
        foreach (var s in f) sum += (double)s * s;
        // This is the mean square relative to full scale squared. A frame with every sample at
        // magnitude 185 reads about -44.97 dBFS and counts as sound; at 184 it reads about -45.01
        // and does not. An all-zero or empty frame returns -120 without taking a log of zero.
        return sum > 0 ? 10 * Math.Log10(sum / f.Length / (32768.0 * 32768.0)) : -120;
    }

    public void PutTx(short[] tx)
    {
        // The check takes no lock, so a frame may be queued just after Stop. It is never written,
        // because PutRx returns once closed is set.
        if (closed) return;
        if (txQueue.Count >= MaxTxQueue) txQueue.TryDequeue(out _);
        // The frame is cloned so that later reuse of the caller's array cannot change audio still
        // waiting in the queue.
        txQueue.Enqueue((short[])tx.Clone());
    }

    public RecordingInfo Stop()
    {
        lock (gate)
        {
            if (!closed)
            {
                closed = true;
                wav.Dispose();
                // For example, 1234 frames is 24.68 seconds, which is stored as 24.7.
                Info.Seconds = Math.Round(Length.TotalSeconds, 1);
                Info.Wav = Path.GetFileName(WavPath);
                // The sidecar has the WAV's name with a .json extension, in the same folder.
                Info.Save(RecordingInfo.PathFor(WavPath));
            }
        }
        return Info;
    }

    public void Dispose() => Stop();
}
