/*
 * Delays is a settable static that starts as Standard, so replacing it changes the timing for
 * every caller. IsAcceptedThenDropped is a pure test that needs non-null cause strings. For
 * example, accepted, unanswered, Busy, both causes empty and 4999 ms gives true, while 5000 ms or
 * any non-empty cause gives false.
 */
namespace IaxTest;

/// <summary>
/// Retry timing for node link attempts, and the test for a call that was
/// accepted and then dropped moments later.
/// </summary>
public static class NodeLinkRetry
{
    /// <summary>
    /// Attempts wait 20, 40 and then 60 seconds.
    /// </summary>
    public static readonly IReadOnlyList<TimeSpan> Standard =
    [
        TimeSpan.FromSeconds(20),
        TimeSpan.FromSeconds(40),
        TimeSpan.FromSeconds(60),
    ];

    /// <summary>
    /// Delays between link attempts, indexed by attempt. Defaults to <see cref="Standard"/>.
    /// </summary>
    public static IReadOnlyList<TimeSpan> Delays { get; set; } = Standard;

    /// <summary>
    /// A call that was accepted and then removed within five seconds of its start,
    /// without an answer or any stated cause, is a kick rather than a refusal or
    /// a person hanging up.
    /// </summary>
    public static bool IsAcceptedThenDropped(bool accepted, bool answered,
        string rejectCause, string hangupCause, EndKind kind, long msSinceStart)
        => accepted && !answered
           && kind is EndKind.Ended or EndKind.Busy
           && rejectCause.Length == 0 && hangupCause.Length == 0
           && msSinceStart < 5000;
}
