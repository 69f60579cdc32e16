/*
 * The CYD display (an ESP32 board with a screen) on a serial port. ListPorts names the serial
 * ports, shorter names first and then alphabetically (COM3 before COM10), so the last is most
 * likely the USB plug. An instance opens one port and, on its own thread, sends a frame of the spectrum it
 * reads from the function it was given FramesPerSecond times a second. Fps is the rate measured
 * over the last second; Problem says why sending stopped when a frame could not be made or sent.
 *
 * The frame (115200 baud, 8N1), 68 bytes:
 *   0xA5 0x5A  sync
 *   0x40       the number of levels (64)
 *   64 bytes   the levels, lowest frequency first: each the peak of its group of the spectrum's
 *              bins (dB), scaled so that 0 is -80 dB or lower and 255 is -10 dB or higher
 *   1 byte     checksum: the sum of the 64 level bytes, modulo 256
 */
using System.Diagnostics;
using System.IO.Ports;

namespace IaxTest;

public sealed class CydSender : IDisposable
{
    public const int Baud = 115200, FramesPerSecond = 25;
    public const byte Sync1 = 0xA5, Sync2 = 0x5A, Levels = 64;
    const double FloorDb = -80, CeilDb = -10;

    readonly SerialPort serial;
    readonly Func<double[]> spectrum;
    readonly ManualResetEventSlim stop = new();
    readonly Thread thread;
    volatile int fps;
    volatile string? problem;

    public string Port { get; }
    public int Fps => fps;
    public string? Problem => problem;

    public static IEnumerable<string> ListPorts() =>
        SerialPort.GetPortNames().Distinct().OrderBy(p => p.Length).ThenBy(p => p, StringComparer.Ordinal).ToList();

    /// <summary>Opens the port (throws when it can't) and starts sending.</summary>
    public CydSender(string port, Func<double[]> spectrum)
    {
        Port = port;
        this.spectrum = spectrum;
        serial = new SerialPort(port, Baud) { WriteTimeout = 500 };
        serial.Open();
        thread = new Thread(Run) { IsBackground = true, Name = "CYD sender" };
        thread.Start();
    }

    public static byte[] Frame(double[] spectrum)
    {
        var frame = new byte[Levels + 4];
        frame[0] = Sync1;
        frame[1] = Sync2;
        frame[2] = Levels;
        int sum = 0;
        for (int i = 0; i < Levels; i++)
        {
            // The same grouping as the window's bars: every level gets at least one bin.
            int lo = i * spectrum.Length / Levels, hi = Math.Max(lo + 1, (i + 1) * spectrum.Length / Levels);
            double peak = FloorDb;
            for (int j = lo; j < hi && j < spectrum.Length; j++) peak = Math.Max(peak, spectrum[j]);
            frame[3 + i] = (byte)Math.Round(Math.Clamp((peak - FloorDb) / (CeilDb - FloorDb), 0, 1) * 255);
            sum += frame[3 + i];
        }
        frame[^1] = (byte)sum;
        return frame;
    }

    void Run()
    {
        var clock = Stopwatch.StartNew();
        long next = 0, windowStart = 0;
        int sent = 0;
        do
        {
            try
            {
                var frame = Frame(spectrum());
                serial.Write(frame, 0, frame.Length);
            }
            catch (Exception ex)
            {
                fps = 0;
                problem = $"{Port} stopped: {ex.Message}";
                return;
            }
            long now = clock.ElapsedMilliseconds;
            if (now - windowStart >= 1000)
            {
                fps = (int)Math.Round(sent * 1000.0 / (now - windowStart));
                sent = 0;
                windowStart = now;
            }
            sent++;   // this frame opens the next window or counts in this one
            next += 1000 / FramesPerSecond;
            if (next < now) next = now;   // fell behind: don't send a burst to catch up
        }
        while (!stop.Wait((int)Math.Max(0, next - clock.ElapsedMilliseconds)));
    }

    /// <summary>Stops sending and closes the port.</summary>
    public void Dispose()
    {
        stop.Set();
        thread.Join();
        serial.Dispose();
        stop.Dispose();
    }
}
