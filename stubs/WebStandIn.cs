namespace Stubs;

public sealed class WebStandIn : IDisposable
{
    public static WebStandIn Start(Func<string, string, string> opt) => throw new NotImplementedException();
    public void Dispose() { }
}
