/*
 * The CYD display: the session sends its spectrum to the display's serial port through CydSender.
 * CydStatus is "off" when stopped, "<port> · N fps" while sending, and otherwise a short problem:
 * the port was not found or could not be opened, or sending stopped. StartCyd and StopCyd may be
 * called in any state; StartCyd while running closes the old port first.
 */
using System.IO.Ports;

namespace IaxTest;

public sealed partial class Session
{
    readonly object cydGate = new();
    volatile CydSender? cyd;
    volatile string? cydProblem;   // why the last StartCyd isn't sending

    public string CydStatus
    {
        get
        {
            var sender = cyd;
            if (sender == null) return cydProblem ?? "off";
            return sender.Problem ?? $"{sender.Port} · {sender.Fps} fps";
        }
    }

    public void StartCyd(string port)
    {
        lock (cydGate)
        {
            StopCyd();
            port = port.Trim();
            if (port.Length == 0)
            {
                cydProblem = "no port chosen";
                return;
            }
            try
            {
                cyd = new CydSender(port, () => CurrentSpectrum.Smoothed);
                Log($"CYD display: sending the spectrum to {port}.");
            }
            catch (Exception ex)
            {
                bool there = File.Exists(port) || SerialPort.GetPortNames().Contains(port);
                cydProblem = there ? $"{port} could not be opened" : $"{port} not found";
                Log($"CYD display: {port} could not be opened: {ex.Message}");
            }
        }
    }

    public void StopCyd()
    {
        lock (cydGate)
        {
            cyd?.Dispose();
            cyd = null;
            cydProblem = null;
        }
    }
}
