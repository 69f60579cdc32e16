/*
 * Where each call goes: PlanCallAsync turns the profile (and the node typed, for the profiles that
 * call any node) into one IAX2 call's parameters and its retry plan. It runs before every attempt,
 * retries included, with the connection's IAX2 socket already bound (IaxLocalPort). IAX user
 * profiles call their own node directly; App Authentication and node mode are not written yet.
 */
namespace IaxTest;

/// <summary>The parameters of one IAX2 call, and the plan for retries after a drop.</summary>
internal sealed record CallPlan(string Host, int Port, string User, string Secret, string CallerId, string Called, ReconnectPlan Retry);

public sealed partial class Session
{
    /// <summary>Why the last call could not be placed (PlanCallAsync or CallOnceAsync returned
    /// null); shown as the failure.</summary>
    string callProblem = "";

    /// <summary>The call for this profile, or null with callProblem set.</summary>
    private Task<CallPlan?> PlanCallAsync(NodeProfile p, AppSettings s, string? target, bool monitorOnly)
    {
        if (p.IsNodeMode || p.IsAppAuth)
        {
            callProblem = (p.IsNodeMode ? "Node mode" : "App Authentication") + " is not available yet";
            return Task.FromResult<CallPlan?>(null);
        }
        return Task.FromResult<CallPlan?>(new CallPlan(p.Host, p.Port, p.User, p.Secret, p.CallerId, p.Node, ReconnectPlan.OwnNode));
    }
}
