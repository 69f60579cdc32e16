/*
 * The Windows loudspeaker through WinMM (waveOut): 8 kHz mono 16-bit, one 20 ms frame per buffer,
 * a ring of buffers in native memory that the driver plays in order; a frame that finds no free
 * buffer is dropped. ListDevices names the output devices by index; off Windows it is empty.
 * WinMm holds the native declarations both directions share.
 */
using System.Runtime.InteropServices;

namespace IaxTest;

public sealed unsafe class WinMmOut : IAudioOut
{
    /// <summary>
    /// Ten buffers of 20 ms each let at most 200 ms of sound wait in the driver at once.
    /// </summary>
    const int Buffers = 10;
    readonly IntPtr handle;
    readonly WinMm.Ring ring = new(Buffers);
    /// <summary>
    /// Index of the next buffer to fill. It wraps modulo Buffers and moves on only when a frame is
    /// actually taken, so buffers go to the driver in the same order it plays them.
    /// </summary>
    int next;

    /// <summary>Opens output device <paramref name="index"/>; negative means the Windows default.</summary>
    public WinMmOut(int index)
    {
        var format = WinMm.Format;
        // No callback is given, so Play learns that a buffer has finished by polling the Done bit
        // in its header.
        WinMm.Check(WinMm.waveOutOpen(out handle, index < 0 ? WinMm.WaveMapper : (uint)index, ref format, 0, 0, 0), "open the loudspeaker");
        for (int i = 0; i < Buffers; i++)
        {
            WinMm.waveOutPrepareHeader(handle, ring[i], sizeof(WinMm.WaveHdr));
            // Play treats Done as "free", so marking every prepared header Done makes the whole
            // ring available before the first frame.
            ring[i]->Flags |= WinMm.Done;
        }
    }

    public static IReadOnlyList<string> ListDevices()
    {
        if (!OperatingSystem.IsWindows()) return [];
        var names = new List<string>();
        for (uint i = 0, n = WinMm.waveOutGetNumDevs(); i < n; i++)
            if (WinMm.waveOutGetDevCapsW(i, out var caps, (uint)Marshal.SizeOf<WinMm.WaveOutCaps>()) == 0) names.Add(caps.Name);
        return names;
    }

    public void Play(short[] frame)
    {
        // The lock is shared with Dispose, so the ring cannot be freed while a frame is being
        // copied into it.
        lock (ring)
        {
            var h = ring[next];
            // The ring is strictly ordered, so if the next buffer is still playing the frame is
            // dropped; later buffers are not searched.
            if ((h->Flags & WinMm.Done) == 0) return;
            next = (next + 1) % Buffers;
            h->Flags &= ~WinMm.Done;
            // Only the first 160 samples of the frame are copied; any beyond that are ignored.
            Marshal.Copy(frame, 0, h->Data, Math.Min(frame.Length, WinMm.FrameSamples));
            // A buffer the driver did not take stays free for the next frame.
            if (WinMm.waveOutWrite(handle, h, sizeof(WinMm.WaveHdr)) != 0) h->Flags |= WinMm.Done;
        }
    }

    public void Dispose()
    {
        lock (ring)
        {
            // The reset stops playback and hands queued buffers back first, because WinMM refuses
            // to unprepare a header the driver still holds.
            WinMm.waveOutReset(handle);
            for (int i = 0; i < Buffers; i++) WinMm.waveOutUnprepareHeader(handle, ring[i], sizeof(WinMm.WaveHdr));
            WinMm.waveOutClose(handle);
            // The native memory is freed last, after the device is closed and the driver can no
            // longer touch the headers.
            ring.Dispose();
        }
    }
}

internal static unsafe class WinMm
{
    /// <summary>
    /// 160 samples is 20 ms at 8000 Hz, which is 320 bytes per buffer at 16 bits.
    /// </summary>
    public const int FrameSamples = 160;
    /// <summary>
    /// WaveMapper is WinMM's WAVE_MAPPER device id, and Done is the WHDR_DONE bit the driver sets
    /// in WaveHdr.Flags.
    /// </summary>
    public const uint WaveMapper = 0xFFFFFFFF, Done = 1;

    /// <summary>
    /// Pack = 2 gives the packed layout of WAVEFORMATEX; Size stays 0, as it does for plain PCM.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct WaveFormat { public ushort Tag, Channels; public uint SamplesPerSec, AvgBytesPerSec; public ushort BlockAlign, BitsPerSample, Size; }

    /// <summary>
    /// The IntPtr fields give this struct the WAVEHDR layout on both 32-bit and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WaveHdr { public IntPtr Data; public uint BufferLength, BytesRecorded; public IntPtr User; public uint Flags, Loops; public IntPtr Next, Reserved; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WaveOutCaps
    {
        public ushort Mid, Pid; public uint DriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        public uint Formats; public ushort Channels, Reserved; public uint Support;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WaveInCaps
    {
        public ushort Mid, Pid; public uint DriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        /// <summary>
        /// WaveInCaps has no Support field because the input capabilities structure ends after its
        /// Reserved field.
        /// </summary>
        public uint Formats; public ushort Channels, Reserved;
    }

    /// <summary>
    /// Tag 1 is PCM, and AvgBytesPerSec is 8000 samples × BlockAlign 2 = 16000.
    /// </summary>
    public static WaveFormat Format => new() { Tag = 1, Channels = 1, SamplesPerSec = 8000, AvgBytesPerSec = 16000, BlockAlign = 2, BitsPerSample = 16 };

    public static void Check(int result, string what)
    {
        // Any nonzero MMRESULT becomes an IOException that names the step which failed.
        if (result != 0) throw new IOException($"Could not {what} (WinMM error {result}).");
    }

    /// <summary>Frame buffers and their headers in native memory, where the driver can reach them.</summary>
    public sealed class Ring : IDisposable
    {
        readonly WaveHdr*[] headers;
        public Ring(int count)
        {
            headers = new WaveHdr*[count];
            for (int i = 0; i < count; i++)
            {
                // Headers and data live in native memory because the driver keeps their addresses
                // after the call returns, and the garbage collector could move managed arrays.
                headers[i] = (WaveHdr*)NativeMemory.AllocZeroed((nuint)sizeof(WaveHdr));
                headers[i]->Data = (IntPtr)NativeMemory.AllocZeroed(FrameSamples * 2);
                headers[i]->BufferLength = FrameSamples * 2;
            }
        }
        /// <summary>
        /// The pointer stays valid until Dispose frees it.
        /// </summary>
        public WaveHdr* this[int i] => headers[i];
        public void Dispose()
        {
            foreach (var h in headers)
            {
                NativeMemory.Free((void*)h->Data);
                // Each data block is freed before the header that holds its address.
                NativeMemory.Free(h);
            }
        }
    }

    [DllImport("winmm.dll")] public static extern uint waveOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] public static extern int waveOutGetDevCapsW(nuint id, out WaveOutCaps caps, uint size);
    [DllImport("winmm.dll")] public static extern int waveOutOpen(out IntPtr handle, uint id, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] public static extern int waveOutPrepareHeader(IntPtr handle, WaveHdr* hdr, int size);
    [DllImport("winmm.dll")] public static extern int waveOutUnprepareHeader(IntPtr handle, WaveHdr* hdr, int size);
    [DllImport("winmm.dll")] public static extern int waveOutWrite(IntPtr handle, WaveHdr* hdr, int size);
    [DllImport("winmm.dll")] public static extern int waveOutReset(IntPtr handle);
    [DllImport("winmm.dll")] public static extern int waveOutClose(IntPtr handle);
    [DllImport("winmm.dll")] public static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] public static extern int waveInGetDevCapsW(nuint id, out WaveInCaps caps, uint size);
    [DllImport("winmm.dll")] public static extern int waveInOpen(out IntPtr handle, uint id, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] public static extern int waveInPrepareHeader(IntPtr handle, WaveHdr* hdr, int size);
    [DllImport("winmm.dll")] public static extern int waveInUnprepareHeader(IntPtr handle, WaveHdr* hdr, int size);
    [DllImport("winmm.dll")] public static extern int waveInAddBuffer(IntPtr handle, WaveHdr* hdr, int size);
    [DllImport("winmm.dll")] public static extern int waveInStart(IntPtr handle);
    [DllImport("winmm.dll")] public static extern int waveInReset(IntPtr handle);
    [DllImport("winmm.dll")] public static extern int waveInClose(IntPtr handle);
}
