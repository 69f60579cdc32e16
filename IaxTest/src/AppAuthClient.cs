/*
 * App Authentication: signs a callsign in to the AllStarLink service with its portal password and
 * gets a token for calling one node. There are two ways in, tried in the order Order gives: the
 * sign-in service (requestUrl) and the portal (portalUrl). Both take the same exchange, plain JSON
 * over HTTP:
 *   POST {"callsign":"N0CALL","password":"...","node":"2000","clientId":"<guid>","takeOver":false}
 *   200 {"token":"<text>"}          signed in; the token goes with the call to that node
 *   409 {"error":"<sentence>"}      another device holds this callsign's sign-in: confirmOtherDevice
 *                                   is asked, and only a yes sends the request again with
 *                                   "takeOver":true
 *   401 or 403 {"error":"<sentence>"}  refused (a wrong callsign or password): no other way is tried
 * A way that can't be reached, or answers anything else, gives way to the next one; when none is
 * left, SignIn throws an AppAuthException naming what each said.
 */
namespace IaxTest;

public enum AppAuthMethod { Auto, Request, Portal }
public sealed record AppAuthToken(string Token, AppAuthMethod Method);
public sealed class AppAuthException(string message) : Exception(message);

public static class AppAuthMethods
{
    static readonly AppAuthMethod[] All = Enum.GetValues<AppAuthMethod>();

    /// <summary>The method with this key; null, "" and unknown keys give Auto.</summary>
    public static AppAuthMethod Parse(string? key) =>
        All.FirstOrDefault(m => Key(m).Equals(key?.Trim(), StringComparison.OrdinalIgnoreCase));

    public static string Key(AppAuthMethod m) => m switch
    {
        AppAuthMethod.Request => "request",
        AppAuthMethod.Portal => "portal",
        _ => "auto",
    };

    public static string Label(AppAuthMethod m) => m switch
    {
        AppAuthMethod.Request => "the sign-in service",
        AppAuthMethod.Portal => "the portal",
        _ => "automatic choice",
    };
}

public sealed class AppAuthClient(WebServiceClient http, string clientId, Action<string> log, Func<string, bool>? confirmOtherDevice,
                           string requestUrl, string portalUrl)
{
    /// <summary>The ways to try: the chosen one first, then the others; Auto tries them all in their
    /// usual order.</summary>
    public IReadOnlyList<AppAuthMethod> Order(AppAuthMethod m) => m == AppAuthMethod.Auto ? Ways : [m, .. Ways.Where(x => x != m)];

    static readonly AppAuthMethod[] Ways = [AppAuthMethod.Request, AppAuthMethod.Portal];

    public AppAuthToken SignIn(string callsign, string password, string node, IReadOnlyList<AppAuthMethod> order)
    {
        var problems = new List<string>();
        foreach (var method in order)
        {
            string url = method == AppAuthMethod.Portal ? portalUrl : requestUrl;
            bool takeOver = false;
            while (true)
            {
                int status;
                System.Text.Json.JsonElement answer;
                try { (status, answer) = http.Send(url, new { callsign, password, node, clientId, takeOver }); }
                catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
                {
                    problems.Add($"{AppAuthMethods.Label(method)} could not be reached ({ex.Message})");
                    log($"Sign-in: {problems[^1]}.");
                    break;
                }
                string token = WebServiceClient.Field(answer, "token"), error = WebServiceClient.Field(answer, "error");
                if (status == 200 && token.Length > 0)
                {
                    log($"Sign-in: signed in as {callsign} with {AppAuthMethods.Label(method)}.");
                    return new AppAuthToken(token, method);
                }
                if (status == 409 && !takeOver)
                {
                    log($"Sign-in: {error}");
                    if (confirmOtherDevice?.Invoke($"{error} Sign in on this computer instead?") != true)
                        throw new AppAuthException($"{error} The sign-in was left there.");
                    takeOver = true;
                    continue;
                }
                if (status is 401 or 403)
                    throw new AppAuthException(error.Length > 0 ? error : $"The sign-in was refused (HTTP {status}).");
                problems.Add($"{AppAuthMethods.Label(method)} answered HTTP {status}{(error.Length > 0 ? ": " + error : "")}");
                log($"Sign-in: {problems[^1]}.");
                break;
            }
        }
        throw new AppAuthException($"Could not sign in: {string.Join("; ", problems)}.");
    }
}
