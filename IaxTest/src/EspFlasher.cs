/*
 * Writes a firmware image into an ESP32's flash through its ROM bootloader over the serial port
 * (115200 baud), in the bootloader's serial protocol:
 *  - Reset into the loader: on these boards RTS drives EN and DTR drives IO0, so EN goes low with
 *    IO0 high, then EN high with IO0 low, then IO0 high again. A port without modem lines (a
 *    pseudo-terminal refuses the ioctl) skips this; the board must then already be in the loader.
 *  - Every message travels as a SLIP frame: 0xC0 at both ends, 0xC0 and 0xDB inside sent as
 *    0xDB 0xDC and 0xDB 0xDD.
 *  - A command: 0x00, the command, the data length (16 bits), a checksum (32 bits; used by
 *    FLASH_DATA only: 0xEF xor every byte of the block), the data. All numbers little-endian.
 *  - A reply: 0x01, the command, the data length, a 32-bit value, the data, which starts with the
 *    status (0 = done) and the error code.
 *  - The steps: SYNC (0x07 0x07 0x12 0x20 and 32 times 0x55) until the loader answers, then
 *    SPI_ATTACH, SPI_SET_PARAMS (a 4 MB flash), FLASH_BEGIN (size, number of blocks, block size,
 *    address), one FLASH_DATA per 1 KB block (its length, its sequence number, two zero words, the
 *    block padded with 0xFF; each is written when the loader acknowledges it), and a reset through
 *    RTS that starts the new firmware. No FLASH_END: its "run the app" may leave without a reply.
 * Failures throw an exception whose message says what went wrong (a TimeoutException when the
 * loader stops answering, an IOException when it refuses a command or never answers SYNC).
 */
using System.Buffers.Binary;
using System.IO.Ports;

namespace IaxTest;

public static class EspFlasher
{
    public const int Baud = 115200, BlockSize = 0x400;
    const byte FlashBegin = 0x02, FlashData = 0x03, Sync = 0x08, SpiSetParams = 0x0B, SpiAttach = 0x0D;

    /// <summary>Writes image at the flash address; progress gets (bytes written, image size) after each block.</summary>
    public static void Flash(string port, byte[] image, int address, Action<int, int>? progress)
    {
        using var serial = new SerialPort(port, Baud) { WriteTimeout = 2000 };
        serial.Open();
        SetLines(serial, dtr: false, rts: true);
        Thread.Sleep(100);
        SetLines(serial, dtr: true, rts: false);
        Thread.Sleep(50);
        SetLines(serial, dtr: false, rts: false);
        serial.DiscardInBuffer();   // the boot messages

        SyncUp(serial, port);
        Command(serial, SpiAttach, new byte[8], 3000);
        Command(serial, SpiSetParams, Words(0, 4 << 20, 64 << 10, 4 << 10, 256, 0xFFFF), 3000);
        int blocks = (image.Length + BlockSize - 1) / BlockSize;
        // Erasing takes up to about 30 s per megabyte.
        Command(serial, FlashBegin, Words(image.Length, blocks, BlockSize, address), (int)Math.Max(3000, 30_000L * image.Length / (1 << 20)));
        for (int seq = 0; seq < blocks; seq++)
        {
            var data = new byte[16 + BlockSize];
            Words(BlockSize, seq, 0, 0).CopyTo(data, 0);
            Array.Fill(data, (byte)0xFF, 16, BlockSize);
            int n = Math.Min(BlockSize, image.Length - seq * BlockSize);
            Array.Copy(image, seq * BlockSize, data, 16, n);
            uint checksum = 0xEF;
            for (int i = 16; i < data.Length; i++) checksum ^= data[i];
            Command(serial, FlashData, data, 5000, checksum);
            progress?.Invoke(seq * BlockSize + n, image.Length);
        }
        SetLines(serial, dtr: false, rts: true);
        Thread.Sleep(100);
        SetLines(serial, dtr: false, rts: false);
    }

    static void SyncUp(SerialPort serial, string port)
    {
        var data = new byte[36];
        data[0] = 0x07; data[1] = 0x07; data[2] = 0x12; data[3] = 0x20;
        Array.Fill(data, (byte)0x55, 4, 32);
        for (int attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                Command(serial, Sync, data, 300);
            }
            catch (TimeoutException)
            {
                continue;
            }
            // The loader answers one SYNC several times: let the extra answers go by.
            long quiet = Environment.TickCount64 + 100;
            while (ReadFrame(serial, quiet) != null) { }
            return;
        }
        throw new IOException($"No ESP32 bootloader answered on {port}. Hold the board's BOOT button while the flash starts, then try again.");
    }

    static void SetLines(SerialPort serial, bool dtr, bool rts)
    {
        try
        {
            serial.DtrEnable = dtr;
            serial.RtsEnable = rts;
        }
        catch (IOException)
        {
            // No modem lines here (a pseudo-terminal): nothing to reset with.
        }
    }

    static byte[] Words(params int[] words)
    {
        var bytes = new byte[words.Length * 4];
        for (int i = 0; i < words.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(i * 4), words[i]);
        return bytes;
    }

    /// <summary>Sends one command and returns its reply; throws TimeoutException without one, IOException on a refusal.</summary>
    static byte[] Command(SerialPort serial, byte command, byte[] data, int timeoutMs, uint checksum = 0)
    {
        var packet = new byte[8 + data.Length];
        packet[1] = command;
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), (ushort)data.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), checksum);
        data.CopyTo(packet, 8);
        var frame = new List<byte>(packet.Length + 16) { 0xC0 };
        foreach (byte b in packet)
        {
            if (b == 0xC0) frame.AddRange([0xDB, 0xDC]);
            else if (b == 0xDB) frame.AddRange([0xDB, 0xDD]);
            else frame.Add(b);
        }
        frame.Add(0xC0);
        serial.Write(frame.ToArray(), 0, frame.Count);

        long deadline = Environment.TickCount64 + timeoutMs;
        while (ReadFrame(serial, deadline) is { } reply)
        {
            if (reply.Length < 10 || reply[0] != 0x01 || reply[1] != command) continue;   // an answer to something earlier
            if (reply[8] != 0) throw new IOException($"The bootloader refused {Name(command)} (error 0x{reply[9]:X2}).");
            return reply;
        }
        throw new TimeoutException($"The bootloader did not answer {Name(command)}.");
    }

    static string Name(byte command) => command switch
    {
        FlashBegin => "FLASH_BEGIN",
        FlashData => "FLASH_DATA",
        Sync => "SYNC",
        SpiSetParams => "SPI_SET_PARAMS",
        _ => "SPI_ATTACH",
    };

    /// <summary>The next SLIP frame, decoded, or null when none is complete by the deadline.</summary>
    static byte[]? ReadFrame(SerialPort serial, long deadline)
    {
        var frame = new List<byte>();
        bool inside = false, escaped = false;
        while (true)
        {
            long left = deadline - Environment.TickCount64;
            if (left <= 0) return null;
            serial.ReadTimeout = (int)left;
            int b;
            try
            {
                b = serial.ReadByte();
            }
            catch (TimeoutException)
            {
                return null;
            }
            if (b == 0xC0)
            {
                if (inside && frame.Count > 0) return frame.ToArray();
                inside = true;   // a start (or an empty frame)
            }
            else if (!inside) continue;   // text outside a frame, e.g. the boot messages
            else if (escaped)
            {
                frame.Add(b == 0xDC ? (byte)0xC0 : b == 0xDD ? (byte)0xDB : (byte)b);
                escaped = false;
            }
            else if (b == 0xDB) escaped = true;
            else frame.Add((byte)b);
        }
    }
}
