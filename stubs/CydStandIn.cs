/*
 * STAND-IN for the CYD display (an ESP32 board with a screen, on a USB serial port). It opens a
 * pseudo-terminal, keeps its own end of it open, and prints the /dev/pts/N path to give the
 * program as the CYD's port. On it:
 *  - it counts the spectrum frames it receives (the format is at the top of
 *    IaxTest/src/CydSender.cs): a frame counts when its sync, length and checksum are right;
 *  - it answers the ESP32 ROM bootloader's serial protocol (SLIP frames; SYNC, answered several
 *    times as the ROM does, SPI_ATTACH, SPI_SET_PARAMS, FLASH_BEGIN, FLASH_DATA with its checksum
 *    and sequence checked), keeps the image it is sent once its last block is in and writes it to
 *    --image-out when that is given.
 * A pseudo-terminal has no DTR/RTS lines, so there is no reset: the stand-in takes both at any
 * time. Bytes that start with 0xC0 outside a spectrum frame are read as the bootloader's.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using IaxTest;

namespace Stubs;

public sealed class CydStandIn : IDisposable
{
    const int ReadWrite = 2, NoControllingTerminal = 0x100;   // O_RDWR, O_NOCTTY on Linux
    const short PollIn = 1;

    [StructLayout(LayoutKind.Sequential)]
    struct PollFd { public int Fd; public short Events; public short Returned; }

    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fds, nuint count, int timeoutMs);
    [DllImport("libc")] static extern int close(int fd);

    readonly int master, slave;
    readonly string imageOut;
    readonly Thread reader;
    volatile bool stopping;
    int frames;
    readonly List<byte> frame = new();   // a spectrum frame being received
    List<byte>? slip;                    // a bootloader message being received
    bool escaped;
    byte[]? flash;                       // from FLASH_BEGIN to the last block
    int blockSize, nextBlock;
    volatile byte[]? image;

    /// <summary>The pseudo-terminal to open as the CYD's serial port.</summary>
    public string Path { get; }
    public int Frames => Volatile.Read(ref frames);
    /// <summary>The last image flashed completely, or null.</summary>
    public byte[]? Image => image;

    public static CydStandIn Start(Func<string, string, string> opt)
    {
        var cyd = new CydStandIn(opt("image-out", ""));
        Console.WriteLine($"CYD stand-in: the display's serial port is {cyd.Path}");
        return cyd;
    }

    CydStandIn(string imageOut)
    {
        this.imageOut = imageOut;
        master = posix_openpt(ReadWrite | NoControllingTerminal);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            throw new IOException($"No pseudo-terminal (error {Marshal.GetLastPInvokeError()}).");
        Path = Marshal.PtrToStringAnsi(ptsname(master))!;
        // Held open so the master side never sees a hang-up between two users of the port.
        slave = open(Path, ReadWrite | NoControllingTerminal);
        reader = new Thread(Run) { IsBackground = true, Name = "CYD stand-in" };
        reader.Start();
    }

    void Run()
    {
        var buffer = new byte[4096];
        var fds = new PollFd { Fd = master, Events = PollIn };
        while (!stopping)
        {
            if (poll(ref fds, 1, 100) <= 0) continue;
            int n = (int)read(master, buffer, buffer.Length);
            for (int i = 0; i < n; i++) Take(buffer[i]);
        }
    }

    void Take(byte b)
    {
        if (slip != null)
        {
            if (b == 0xC0)
            {
                if (slip.Count > 0) { Bootloader(slip.ToArray()); slip = null; }
            }
            else if (escaped)
            {
                slip.Add(b == 0xDC ? (byte)0xC0 : b == 0xDD ? (byte)0xDB : b);
                escaped = false;
            }
            else if (b == 0xDB) escaped = true;
            else slip.Add(b);
            return;
        }
        if (frame.Count == 0 && b == 0xC0)
        {
            slip = new();
            return;
        }
        frame.Add(b);
        if ((frame.Count == 1 && b != CydSender.Sync1) || (frame.Count == 2 && b != CydSender.Sync2)
            || (frame.Count == 3 && b != CydSender.Levels))
        {
            frame.Clear();
            return;
        }
        if (frame.Count < CydSender.Levels + 4) return;
        int sum = 0;
        for (int i = 3; i < frame.Count - 1; i++) sum += frame[i];
        if ((byte)sum == frame[^1]) Interlocked.Increment(ref frames);
        frame.Clear();
    }

    void Bootloader(byte[] packet)
    {
        if (packet.Length < 8 || packet[0] != 0x00) return;
        byte command = packet[1];
        var data = packet.AsSpan(8);
        byte error = BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(2)) != data.Length ? (byte)0x05 : command switch
        {
            0x08 => (byte)(IsSync(data) ? 0 : 0x05),
            0x0D or 0x0B => (byte)0,
            0x02 => Begin(data),
            0x03 => Data(data, BinaryPrimitives.ReadUInt32LittleEndian(packet.AsSpan(4))),
            _ => (byte)0x05,   // "invalid message", as the ROM says to what it doesn't know
        };
        // The ROM answers a good SYNC several times over.
        for (int i = command == 0x08 && error == 0 ? 8 : 1; i > 0; i--)
        {
            // No byte of a reply is 0xC0 or 0xDB, so none needs escaping.
            byte[] reply = [0xC0, 0x01, command, 4, 0, 0, 0, 0, 0, error == 0 ? (byte)0 : (byte)1, error, 0, 0, 0xC0];
            write(master, reply, reply.Length);
        }
    }

    static bool IsSync(ReadOnlySpan<byte> data)
    {
        if (data.Length != 36 || data[0] != 0x07 || data[1] != 0x07 || data[2] != 0x12 || data[3] != 0x20) return false;
        foreach (byte b in data[4..]) if (b != 0x55) return false;
        return true;
    }

    byte Begin(ReadOnlySpan<byte> data)
    {
        if (data.Length < 16) return 0x05;
        int size = BinaryPrimitives.ReadInt32LittleEndian(data), blocks = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
        blockSize = BinaryPrimitives.ReadInt32LittleEndian(data[8..]);
        if (size < 0 || blockSize <= 0 || (long)blocks * blockSize < size) return 0x05;
        flash = new byte[size];
        Array.Fill(flash, (byte)0xFF);   // erased
        nextBlock = 0;
        return 0;
    }

    byte Data(ReadOnlySpan<byte> data, uint checksum)
    {
        if (flash == null || data.Length < 16) return 0x05;
        uint sum = 0xEF;
        foreach (byte b in data[16..]) sum ^= b;
        if (sum != checksum) return 0x07;   // "invalid CRC"
        int length = BinaryPrimitives.ReadInt32LittleEndian(data), sequence = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
        if (sequence != nextBlock || length != data.Length - 16 || length > blockSize) return 0x05;
        int at = sequence * blockSize;
        data.Slice(16, Math.Clamp(flash.Length - at, 0, length)).CopyTo(flash.AsSpan(Math.Min(at, flash.Length)));
        if ((long)++nextBlock * blockSize < flash.Length) return 0;
        image = flash;
        flash = null;
        if (imageOut.Length > 0) File.WriteAllBytes(imageOut, image);
        Console.WriteLine($"CYD stand-in: flashed {image.Length} bytes");
        return 0;
    }

    public void Dispose()
    {
        stopping = true;
        reader.Join();
        close(slave);
        close(master);
    }
}
