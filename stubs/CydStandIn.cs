namespace Stubs;

public sealed class CydStandIn : IDisposable
{
    public static CydStandIn Start(Func<string, string, string> opt) => throw new NotImplementedException();
    public void Dispose() { }
}
