namespace IaxTest;

public static class Joystick
{
    public static IReadOnlyList<int> Connected() => throw new NotImplementedException();
}
