namespace IaxTest;

public static class MicTest
{
    public sealed class Result
    {
        public bool Cancelled { get; init; }
        public bool Live { get; init; }
        public bool TowardsBusy { get; init; }
        public long LiveStartMs { get; init; }
        public long LiveEndMs { get; init; }
        public double PeakDb { get; init; }
        public double GainDb { get; init; }
        public string PeakLevel { get; init; } = "";
        public string Reason { get; init; } = "";
        public string PathWav { get; init; } = "";
        public string Summary { get; init; } = "";
    }
    public static string ResultBrush(Result r) => throw new NotImplementedException();
}
