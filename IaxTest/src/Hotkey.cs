/*
 * F12 as a push-to-talk key that works from anywhere: polled with GetAsyncKeyState, so it needs no
 * window and sees the key whichever program has the focus. Off Windows it is never down.
 */
using System.Runtime.InteropServices;

namespace IaxTest;

public static class Hotkey
{
    const int VkF12 = 0x7B;
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);

    public static bool F12Down() => OperatingSystem.IsWindows() && (GetAsyncKeyState(VkF12) & 0x8000) != 0;
}
