/*
 * The caller picks OwnNode or PublicNode, first checks Retryable on how the call ended, then asks
 * DelayBefore before each retry. It passes an attempt count starting at 1 and the time elapsed
 * since the drop. A null answer means stop retrying. The plans are immutable after initialization,
 * so the two shared instances can be used from anywhere.
 */
namespace IaxTest;

/// <summary>
/// Backoff for re-establishing the node link after the AllStar connection is lost,
/// by which node the caller had reached.
/// </summary>
/// <remarks>
/// The caller's own node retries quickly and keeps repeating its last delay.
/// The public node retries more slowly and stops after its last delay.
/// Both give up ten minutes after the drop.
/// </remarks>
public sealed class ReconnectPlan
{
    public static readonly ReconnectPlan OwnNode = new()
    {
        // After the last listed delay the plan repeats it until GiveUpAfter.
        Delays = [Sec(1), Sec(2), Sec(5), Sec(10), Sec(15), Sec(30)],
        RepeatLast = true,
        GiveUpAfter = TimeSpan.FromMinutes(10),
    };

    /// <summary>
    /// With this plan, attempts 1, 2 and 3 wait 5, 15 and 60 seconds, and attempt 4 gets null.
    /// </summary>
    public static readonly ReconnectPlan PublicNode = new()
    {
        Delays = [Sec(5), Sec(15), Sec(60)],
        RepeatLast = false,
        GiveUpAfter = TimeSpan.FromMinutes(10),
    };

    public required IReadOnlyList<TimeSpan> Delays { get; init; }
    public required bool RepeatLast { get; init; }
    public required TimeSpan GiveUpAfter { get; init; }

    static TimeSpan Sec(int s) => TimeSpan.FromSeconds(s);

    /// <summary>
    /// Whether a call that ended this way is worth retrying.
    /// </summary>
    public static bool Retryable(EndKind k) => k is EndKind.Ended or EndKind.Refused;

    /// <summary>
    /// How long to wait before retry <paramref name="attempt"/> (1-based),
    /// or null when the plan says stop (past the deadline or out of delays).
    /// </summary>
    public TimeSpan? DelayBefore(int attempt, TimeSpan sinceDrop)
    {
        // The deadline is checked before the list. For example, OwnNode attempt 2 at exactly ten
        // minutes since the drop returns null. An attempt of 0 or less also returns null.
        if (attempt < 1 || sinceDrop >= GiveUpAfter) return null;
        if (attempt <= Delays.Count) return Delays[attempt - 1];
        // For OwnNode, attempt 9 gets the last listed delay, 30 seconds. For PublicNode, attempt 4
        // and later get null.
        return RepeatLast ? Delays[^1] : null;
    }
}
