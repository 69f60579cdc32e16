/*
 * Where each call goes: PlanCallAsync turns the profile (and the node typed, for the profiles that
 * call any node) into one IAX2 call's parameters and its retry plan. It runs before every attempt,
 * retries included, with the connection's IAX2 socket already bound (IaxLocalPort). IAX user
 * profiles call their own node directly. The two that call any node ask the AllStarLink services
 * first (each at its settable address, AppAuthRequestUrl and the others): App Authentication signs
 * the callsign in (AppAuthClient) and calls as the callsign with the token as the secret; node mode
 * registers this PC as the profile's node on the IAX2 socket's port (NodeRegistrar) and calls as
 * that node number, with the node password as the secret. Both then look up the called node's
 * address (NodeLookup). A monitor-only link is the same call; the session keeps PTT off for it.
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
    private async Task<CallPlan?> PlanCallAsync(NodeProfile p, AppSettings s, string? target, bool monitorOnly)
    {
        if (!p.CallsAnyNode)
            return new CallPlan(p.Host, p.Port, p.User, p.Secret, p.CallerId, p.Node, ReconnectPlan.OwnNode);
        string called = Target, what = p.IsNodeMode ? "Node mode" : "App Authentication";
        try
        {
            return await Task.Run(() =>
            {
                using var http = new WebServiceClient(ClientName.Replace(" ", "") + "/" + ClientVersion + " (Windows)", 10000);
                string user, secret;
                if (p.IsNodeMode)
                {
                    user = new string(p.Node.Where(char.IsAsciiDigit).ToArray());
                    secret = p.Secret;
                    var registered = new NodeRegistrar(user, secret, http, Log, ConfirmOtherDevice, RegisterUrl).Register(IaxLocalPort, true);
                    if (!registered.Registered)
                    {
                        callProblem = $"{what}: {registered.Message.TrimEnd('.')}";
                        return null;
                    }
                }
                else
                {
                    user = p.CallerId.Trim().ToUpperInvariant();
                    var auth = new AppAuthClient(http, s.ClientId, Log, ConfirmOtherDevice, AppAuthRequestUrl, AppAuthPortalUrl);
                    secret = auth.SignIn(user, p.Secret, called, auth.Order(AppAuthMethods.Parse(p.SignInMethod))).Token;
                }
                var (host, port) = NodeLookup.Find(http, NodeLookupUrl, called);
                return new CallPlan(host, port, user, secret, p.CallerId, called, ReconnectPlan.PublicNode);
            });
        }
        catch (Exception e) when (e is AppAuthException or InvalidOperationException or HttpRequestException or IOException or OperationCanceledException)
        {
            callProblem = $"{what}: {e.Message.TrimEnd('.')}";
            return null;
        }
    }
}
