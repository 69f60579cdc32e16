/*
 * Defaults for input leveling: off, and the device's own level at 75% when it is on.
 */
namespace IaxTest;

public static class AudioLevel
{
    public const bool DefaultLockMicLevel = false;
    public const int DefaultMicLevelPercent = 75;
}
