namespace IaxTest;

public enum WtMethod { Auto }
public sealed record WtToken(string Token, WtMethod Method);
public sealed class WtAuthException(string message) : Exception(message);

public static class WtMethods
{
    public static WtMethod Parse(string? key) => throw new NotImplementedException();
    public static string Key(WtMethod m) => throw new NotImplementedException();
    public static string Label(WtMethod m) => throw new NotImplementedException();
}

public sealed class WtAuth
{
    public WtAuth(HttpWtHttp http, string clientId, Action<string> log, Func<string, bool>? confirmOtherDevice, string requestUrl, string portalUrl) => throw new NotImplementedException();
    public IReadOnlyList<WtMethod> Order(WtMethod m) => throw new NotImplementedException();
    public WtToken SignIn(string callsign, string password, string node, IReadOnlyList<WtMethod> order) => throw new NotImplementedException();
}
