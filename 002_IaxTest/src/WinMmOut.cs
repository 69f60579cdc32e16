namespace IaxTest;

public sealed class WinMmOut
{
    public static IReadOnlyList<string> ListDevices() => throw new NotImplementedException();
}
