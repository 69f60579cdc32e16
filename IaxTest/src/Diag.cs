/*
 * Failures from background threads and native calls, reported instead of thrown; the app writes
 * them to crash.log through Error.
 */
namespace IaxTest;

public static class Diag
{
    public static event Action<string>? Error;

    public static void Report(string context, Exception ex)
    {
        try { Error?.Invoke(context + ": " + ex); } catch { }
    }
}
