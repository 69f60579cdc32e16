/*
 * The Windows microphone through WinMM (waveIn): 8 kHz mono 16-bit captured into a ring of 20 ms
 * buffers that the driver fills in order; Read hands out the oldest filled one and gives its buffer
 * back to the driver. ListDevices names the input devices by index; off Windows it is empty.
 */
using System.Runtime.InteropServices;

namespace IaxTest;

public sealed unsafe class WinMmIn : IAudioIn
{
    const int Buffers = 10;
    readonly IntPtr handle;
    readonly WinMm.Ring ring = new(Buffers);
    int next;

    /// <summary>Opens input device <paramref name="index"/>; negative means the Windows default.</summary>
    public WinMmIn(int index)
    {
        var format = WinMm.Format;
        WinMm.Check(WinMm.waveInOpen(out handle, index < 0 ? WinMm.WaveMapper : (uint)index, ref format, 0, 0, 0), "open the microphone");
        for (int i = 0; i < Buffers; i++)
        {
            WinMm.waveInPrepareHeader(handle, ring[i], sizeof(WinMm.WaveHdr));
            WinMm.waveInAddBuffer(handle, ring[i], sizeof(WinMm.WaveHdr));
        }
        WinMm.Check(WinMm.waveInStart(handle), "start the microphone");
    }

    public static IReadOnlyList<string> ListDevices()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var names = new List<string>();
        for (uint i = 0, n = WinMm.waveInGetNumDevs(); i < n; i++)
            if (WinMm.waveInGetDevCapsW(i, out var caps, (uint)Marshal.SizeOf<WinMm.WaveInCaps>()) == 0) names.Add(caps.Name);
        return names;
    }

    public bool Read(short[] frame)
    {
        lock (ring)
        {
            var h = ring[next];
            if ((h->Flags & WinMm.Done) == 0) return false;
            next = (next + 1) % Buffers;
            Array.Clear(frame);
            Marshal.Copy(h->Data, frame, 0, (int)Math.Min(h->BytesRecorded / 2, (uint)Math.Min(frame.Length, WinMm.FrameSamples)));
            h->Flags &= ~WinMm.Done;
            WinMm.waveInAddBuffer(handle, h, sizeof(WinMm.WaveHdr));
            return true;
        }
    }

    public void Dispose()
    {
        lock (ring)
        {
            WinMm.waveInReset(handle);
            for (int i = 0; i < Buffers; i++) WinMm.waveInUnprepareHeader(handle, ring[i], sizeof(WinMm.WaveHdr));
            WinMm.waveInClose(handle);
            ring.Dispose();
        }
    }
}
