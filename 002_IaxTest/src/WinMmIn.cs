namespace IaxTest;

public sealed class WinMmIn
{
    public static IReadOnlyList<string> ListDevices() => throw new NotImplementedException();
}
