namespace IaxTest;

public sealed class CydSender
{
    public static IEnumerable<string> ListPorts() => throw new NotImplementedException();
}
