namespace IaxTest;

public static class OnAirTips
{
    public static IReadOnlyList<string> Points { get; } = [];
}
