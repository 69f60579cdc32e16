/*
 * Reconnect tests: which call ends are retried, the two backoff plans, and the kick test that
 * NodeLinkRetry applies to a call dropped just after it was accepted.
 */
namespace IaxTest.Tests;

public class ReconnectTests
{
    [Fact]
    public void PlansRetryDropsAndRefusalsButNotBusyAndStopAsTheySay()
    {
        // Busy ends are not retried; ordinary ends and refusals are.
        Assert.True(ReconnectPlan.Retryable(EndKind.Ended));
        Assert.True(ReconnectPlan.Retryable(EndKind.Refused));
        Assert.False(ReconnectPlan.Retryable(EndKind.Busy));

        var soon = TimeSpan.FromSeconds(3);
        // OwnNode waits 1 s before the first attempt and 30 s before the ninth. Attempt 0 gets no
        // delay, and with 10 minutes as the second argument it gives none either.
        Assert.Equal(TimeSpan.FromSeconds(1), ReconnectPlan.OwnNode.DelayBefore(1, soon));
        Assert.Equal(TimeSpan.FromSeconds(30), ReconnectPlan.OwnNode.DelayBefore(9, soon));
        Assert.Null(ReconnectPlan.OwnNode.DelayBefore(0, soon));
        Assert.Null(ReconnectPlan.OwnNode.DelayBefore(2, TimeSpan.FromMinutes(10)));
        // PublicNode still allows a third attempt, after 60 s, but not a fourth.
        Assert.Equal(TimeSpan.FromSeconds(60), ReconnectPlan.PublicNode.DelayBefore(3, soon));
        Assert.Null(ReconnectPlan.PublicNode.DelayBefore(4, soon));
    }

    /// <summary>
    /// Only the first row is expected true. The other rows change the kind, the timing, a cause
    /// text, answered or accepted.
    /// </summary>
    [Theory]
    [InlineData(true, false, "", "", EndKind.Busy, 4999, true)]
    [InlineData(true, false, "", "", EndKind.Ended, 5000, false)]
    [InlineData(true, false, "", "", EndKind.Refused, 100, false)]
    [InlineData(true, false, "", "Normal clearing", EndKind.Ended, 100, false)]
    [InlineData(true, false, "Busy", "", EndKind.Ended, 100, false)]
    [InlineData(true, true, "", "", EndKind.Ended, 100, false)]
    [InlineData(false, false, "", "", EndKind.Ended, 100, false)]
    public void AcceptedThenDroppedIsOnlyAQuietEarlyEndOfAnUnansweredCall(bool accepted, bool answered,
        string reject, string hangup, EndKind kind, long ms, bool expected)
        => Assert.Equal(expected, NodeLinkRetry.IsAcceptedThenDropped(accepted, answered, reject, hangup, kind, ms));
}
