namespace IaxTest.Tests;

public class Placeholder
{
    [Fact] public void Builds() => Assert.Equal("rx", IaxTest.DafSpectrum.FromDownlink);
}
