/*
 * The joysticks Windows' multimedia joystick API sees (winmm joyGetNumDevs/joyGetPosEx), and
 * their buttons, for the footswitch: any button on any joystick, or the one button pinned in
 * footswitch.cfg. Off Windows there are none.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace IaxTest;

public static class Joystick
{
    [StructLayout(LayoutKind.Sequential)]
    struct JoyInfoEx
    {
        public int Size, Flags, X, Y, Z, R, U, V, Buttons, ButtonNumber, Pov, Reserved1, Reserved2;
    }

    const int ReturnButtons = 0x80;
    [DllImport("winmm.dll")] static extern int joyGetNumDevs();
    [DllImport("winmm.dll")] static extern int joyGetPosEx(int id, ref JoyInfoEx info);

    /// <summary>The 0-based ids of the joysticks plugged in now.</summary>
    public static IReadOnlyList<int> Connected()
    {
        var ids = new List<int>();
        if (!OperatingSystem.IsWindows()) return ids;
        try
        {
            for (int id = 0, n = Math.Min(joyGetNumDevs(), 16); id < n; id++)
                if (Buttons(id) is not null) ids.Add(id);
        }
        catch (Exception e) { Diag.Report("Joystick list", e); }
        return ids;
    }

    /// <summary>The buttons held on joystick <paramref name="id"/> (bit 0 is button 1), or null
    /// when it isn't there.</summary>
    public static int? Buttons(int id)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var info = new JoyInfoEx { Size = Marshal.SizeOf<JoyInfoEx>(), Flags = ReturnButtons };
        return joyGetPosEx(id, ref info) == 0 ? info.Buttons : null;
    }

    /// <summary>
    /// The button pinned in a footswitch.cfg file: two whole numbers, the joystick's id (0-based, as
    /// Connected lists it) and the button (1-based, as Windows' game controller settings number
    /// them), e.g. "0 3". Null when the file is missing or holds no such pair.
    /// </summary>
    public static (int Id, int Button)? ReadPin(string path)
    {
        try
        {
            var n = Regex.Matches(File.ReadAllText(path), @"\d+").Select(m => int.Parse(m.Value)).ToArray();
            return n.Length >= 2 && n[1] is >= 1 and <= 32 ? (n[0], n[1]) : null;
        }
        catch { return null; }
    }

    /// <summary>The footswitch is held: the pinned button of a joystick among <paramref name="ids"/>
    /// (an absent one is slow to ask), or with no pin any button of those joysticks.</summary>
    public static bool Down(IEnumerable<int> ids, (int Id, int Button)? pin) => pin is { } p
        ? ids.Contains(p.Id) && Buttons(p.Id) is int held && (held >> (p.Button - 1) & 1) != 0
        : ids.Any(id => Buttons(id) is int held && held != 0);
}
