namespace IaxTest;

public static class ParrotScale
{
    public static string Verdict(double db) => throw new NotImplementedException();
    public static int Grade(double txDb) => throw new NotImplementedException();
}
