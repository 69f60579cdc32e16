/*
 * Links through the node's AMI (app_rpt's ilink commands and link status), the linked-node text a
 * called node reports, and the big-hub reminder.
 */
namespace IaxTest;

/// <summary>One direct link of the node: its number, "TX/RX" or "Monitor", and how long it has been up.</summary>
public sealed record LinkInfo(string Node, string Mode, string Time);

public sealed partial class Session
{
    public bool AmiReady { get; private set; }
    public string AmiStatus { get; private set; } = "";
    public IReadOnlyList<LinkInfo> DirectLinks { get; private set; } = [];
    public int BehindCount { get; private set; }
    public string LinkedRaw { get; private set; } = "";
    public string LinkedSummary { get; private set; } = "";

    public Task AmiLinkAsync(string node, bool monitorOnly) => throw new NotImplementedException();
    public Task AmiUnlinkAsync(string node) => throw new NotImplementedException();
    public Task AmiUnlinkAllAsync() => throw new NotImplementedException();
    public (string Hub, int Count, bool Cut)? BigHubCheck(AppSettings s) => throw new NotImplementedException();
    public static List<string> SplitLinks(string? raw) => throw new NotImplementedException();
    public static Task<string> TestAmiAsync(string host, int port, string user, string secret, string node) => throw new NotImplementedException();

    private partial Task AmiStartAsync(NodeProfile p) => Task.CompletedTask;
    private partial void AmiStop() { }
}
