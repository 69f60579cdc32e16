namespace IaxTest;

public sealed class HttpWtHttp : IDisposable
{
    public HttpWtHttp(string userAgent, int timeoutMs) => throw new NotImplementedException();
    public void Dispose() { }
}
