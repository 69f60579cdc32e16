namespace IaxTest;

public sealed record RegisterResult(bool Registered, string Message);

public sealed class NodeRegistrar
{
    public NodeRegistrar(string node, string password, HttpWtHttp http, Action<string> log, Func<string, bool>? confirmOtherDevice, string url) => throw new NotImplementedException();
    public RegisterResult Register(int udpPort, bool checkAddress) => throw new NotImplementedException();
}
