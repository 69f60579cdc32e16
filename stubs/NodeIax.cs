namespace Stubs;

public sealed class NodeIax : IDisposable
{
    public static NodeIax Start(Func<string, string, string> opt) => throw new NotImplementedException();
    public void Dispose() { }
}
