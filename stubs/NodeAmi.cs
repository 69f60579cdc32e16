namespace Stubs;

public sealed class NodeAmi : IDisposable
{
    public static NodeAmi Start(Func<string, string, string> opt) => throw new NotImplementedException();
    public void Dispose() { }
}
