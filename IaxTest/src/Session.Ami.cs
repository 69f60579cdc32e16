/*
 * Links through the node's AMI (app_rpt's ilink commands and link status), the linked-node text a
 * called node reports, and the big-hub reminder.
 * With an AMI user in an iax profile, AmiStartAsync logs in to Host:AmiPort once the call is up and
 * polls "rpt lstats <node>" (the direct links and their times) and "rpt nodes <node>" (every linked
 * node with its mode letter) every 2 s and right after each link command. Without AMI, the called
 * node's link-list text frames give the linked nodes: "L " followed by comma-separated entries, a
 * mode letter and the node number ("L T2001,R2002"; "L" alone for none), ending in ",..." when the
 * node cut the list short.
 * LinkedRaw is always that comma-separated list ("T2001,R2002"), so SplitLinks reads both sources.
 * Every log line here starts with "AMI:"; the failures say failed, error or refused.
 */
namespace IaxTest;

/// <summary>One direct link of the node: its number, "TX/RX" or "Monitor", and how long it has been up.</summary>
public sealed record LinkInfo(string Node, string Mode, string Time);

public sealed partial class Session
{
    /// <summary>A node with at least this many nodes linked counts as a big hub.</summary>
    public const int BigHubNodes = 25;
    static readonly TimeSpan AmiTimeout = TimeSpan.FromSeconds(5);
    static readonly TimeSpan AmiPollEvery = TimeSpan.FromSeconds(2);

    readonly object amiLock = new();
    AmiClient? ami;
    string amiNode = "";
    CancellationTokenSource? amiPollStop;
    int linkedCount;
    bool linkedCut;
    readonly HashSet<string> hubsReported = [];

    public bool AmiReady { get; private set; }
    public string AmiStatus { get; private set; } = "";
    public IReadOnlyList<LinkInfo> DirectLinks { get; private set; } = [];
    public int BehindCount { get; private set; }
    public string LinkedRaw { get; private set; } = "";
    public string LinkedSummary { get; private set; } = "";

    public Task AmiLinkAsync(string node, bool monitorOnly) => IlinkAsync(monitorOnly ? 2 : 3, node, monitorOnly ? "monitor" : "link");
    public Task AmiUnlinkAsync(string node) => IlinkAsync(1, node, "unlink");
    public Task AmiUnlinkAllAsync() => IlinkAsync(6, "", "unlink all");

    async Task IlinkAsync(int n, string node, string what)
    {
        var c = ami;
        what = (what + " " + node).Trim();
        if (c == null || !AmiReady) { Log($"AMI: {what} failed: not logged in to the node's AMI."); return; }
        if (n != 6 && (node.Length == 0 || !node.All(char.IsDigit))) { Log($"AMI: {what} failed: not a node number."); return; }
        // app_rpt's "rpt cmd" takes an argument even for ilink 6, which ignores it.
        string cmd = $"rpt cmd {amiNode} ilink {n} {(n == 6 ? "0" : node)}";
        try
        {
            // The command answers nothing when it is carried out; any text is why it was not.
            string output = (await c.CommandAsync(cmd)).Trim();
            Log(output.Length == 0 ? $"AMI: {cmd}" : $"AMI: {what} failed: {output}");
            await RefreshLinksAsync(c);
        }
        catch (Exception ex) { Log($"AMI: {what} failed: {ex.Message}"); }
    }

    private partial async Task AmiStartAsync(NodeProfile p)
    {
        if (p.AmiUser.Length == 0) return;
        AmiStatus = "AMI: logging in";
        AmiClient? c = null;
        try
        {
            c = await AmiClient.ConnectAsync(p.Host, p.AmiPort, AmiTimeout);
            await c.LoginAsync(p.AmiUser, p.AmiSecret);
            var poll = new CancellationTokenSource();
            lock (amiLock) { ami = c; amiNode = p.Node; amiPollStop = poll; }
            Log($"AMI: logged in to {p.Host}:{p.AmiPort} as {p.AmiUser}, node {p.Node}.");
            await RefreshLinksAsync(c);
            lock (amiLock)
                if (ami == c)
                {
                    AmiReady = true;
                    AmiStatus = $"AMI ready on node {p.Node}";
                }
            _ = Task.Run(() => PollLinksAsync(c, poll.Token));
        }
        catch (Exception ex)
        {
            AmiDrop(c, "AMI " + (ex is AmiException ? ex.Message.Split(':')[0] : "not reachable"));
            Log($"AMI: {p.Host}:{p.AmiPort} as {p.AmiUser} failed: {(ex is OperationCanceledException ? "no answer" : ex.Message)}.");
        }
    }

    async Task PollLinksAsync(AmiClient c, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                await Task.Delay(AmiPollEvery, ct);
                await RefreshLinksAsync(c);
            }
        }
        catch (Exception ex)
        {
            if (ct.IsCancellationRequested) return;   // AmiStop ended it
            AmiDrop(c, "AMI connection lost");
            Log($"AMI: link status failed: {(ex is OperationCanceledException ? "no answer" : ex.Message)}.");
        }
    }

    /// <summary>Gives up this client after a failure.</summary>
    void AmiDrop(AmiClient? c, string status)
    {
        c?.Dispose();
        lock (amiLock)
        {
            ami = null;
            amiPollStop?.Cancel();
            AmiReady = false;
            AmiStatus = status;
        }
    }

    /// <summary>Reads the node's link status and publishes it, unless this client was stopped meanwhile.</summary>
    async Task RefreshLinksAsync(AmiClient c)
    {
        string lstats = await c.CommandAsync($"rpt lstats {amiNode}");
        string nodes = await c.CommandAsync($"rpt nodes {amiNode}");
        // "rpt nodes": the entries after the CONNECTED NODES heading, "<NONE>" when there are none.
        if (!nodes.Contains("CONNECTED NODES")) throw new AmiException($"node {amiNode} gave no link status: {nodes.Trim().Split('\n')[0]}");
        var all = nodes.Split('\n').SkipWhile(l => !l.Contains("CONNECTED NODES")).Skip(1)
            .SelectMany(l => l.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries))
            .Where(e => e.Length > 1 && char.IsDigit(e[^1])).ToList();
        // "rpt lstats": one row per direct link, NODE PEER RECONNECTS DIRECTION CONNECT-TIME STATE.
        var direct = new List<LinkInfo>();
        foreach (var row in lstats.Split('\n'))
        {
            var w = row.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length < 5 || !w[0].All(char.IsDigit)) continue;
            char mode = all.FirstOrDefault(e => Digits(e) == w[0])?[0] ?? ' ';
            direct.Add(new LinkInfo(w[0], mode == 'R' ? "Monitor" : mode == 'T' ? "TX/RX" : "Connecting", w[4]));
        }
        lock (amiLock)
        {
            if (ami != c) return;
            DirectLinks = direct;
            BehindCount = all.Count(e => direct.All(d => d.Node != Digits(e)));
            SetLinked(string.Join(",", all), false);
        }
    }

    private partial void AmiStop()
    {
        AmiClient? c;
        lock (amiLock)
        {
            c = ami;
            ami = null;
            amiPollStop?.Cancel();
            amiPollStop = null;
            AmiReady = false;
            AmiStatus = "";
            DirectLinks = [];
            BehindCount = 0;
            SetLinked("", false);
            hubsReported.Clear();
        }
        if (c == null) return;
        _ = Task.Run(async () =>
        {
            try { await c.LogoffAsync(); } catch (Exception) { }   // the node may be gone already
            c.Dispose();
        });
        Log("AMI: logged off.");
    }

    /// <summary>The called node's link-list text (see the top of this file); used unless an AMI login gives the links.</summary>
    partial void OnNodeText(string text)
    {
        if (text != "L" && !text.StartsWith("L ")) return;
        string list = text[1..].Trim();
        bool cut = list.EndsWith("...");
        lock (amiLock)
            if (ami == null) SetLinked(string.Join(",", SplitLinks(cut ? list[..^3] : list)), cut);
    }

    void SetLinked(string raw, bool cut)
    {
        var entries = SplitLinks(raw);
        var numbers = entries.Select(Digits).ToList();
        // LinkedRaw goes last, so a reader that sees the new list sees its summary and count too.
        LinkedSummary = numbers.Count <= 10 ? string.Join(", ", numbers)
            : string.Join(", ", numbers.Take(10)) + $" and {numbers.Count - 10} more";
        linkedCount = entries.Count;
        linkedCut = cut;
        LinkedRaw = raw;
    }

    /// <summary>
    /// A reminder is due when the station can transmit into a list of at least BigHubNodes linked
    /// nodes. The hub is the called node, or the one direct link everything is behind, or else the
    /// profile's own node. Each hub is reported once per connection, never when it is in
    /// BigHubsSeen or BigHubNever is set.
    /// </summary>
    public (string Hub, int Count, bool Cut)? BigHubCheck(AppSettings s)
    {
        if (s.BigHubNever || !Connected || MonitorOnly || linkedCount < BigHubNodes) return null;
        var links = DirectLinks;
        string hub = CallsAnyNode ? Target : links.Count == 1 ? links[0].Node : Profile?.Node ?? "";
        if (hub.Length == 0 || s.BigHubsSeen.Contains(hub)) return null;
        lock (amiLock)
            if (!hubsReported.Add(hub)) return null;
        return (hub, linkedCount, linkedCut);
    }

    /// <summary>An entry's node number: the entry without its mode letter.</summary>
    static string Digits(string entry) => entry.Length > 1 && char.IsLetter(entry[0]) ? entry[1..] : entry;

    /// <summary>The entries of a linked-node list as the node reports them, mode letter included ("T2000").</summary>
    public static List<string> SplitLinks(string? raw) =>
        raw == null ? [] : [.. raw.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

    /// <summary>Setup's Test AMI: logs in, asks the node for its links and logs off. Gives a ✓ or ✗ sentence.</summary>
    public static async Task<string> TestAmiAsync(string host, int port, string user, string secret, string node)
    {
        try
        {
            using var c = await AmiClient.ConnectAsync(host, port, AmiTimeout);
            await c.LoginAsync(user, secret);
            string output = await c.CommandAsync($"rpt nodes {node}");
            try { await c.LogoffAsync(); } catch (Exception) { }   // the answer is known already
            return output.Contains("CONNECTED NODES")
                ? $"✓ AMI login as {user} works and node {node} answers."
                : $"✗ AMI login as {user} works, but node {node} did not answer: {output.Trim().Split('\n')[0]}";
        }
        catch (AmiException ex) { return $"✗ {host}:{port} refused the AMI login as {user} ({ex.Message}). Check the AMI user and secret."; }
        catch (OperationCanceledException) { return $"✗ No AMI answer from {host}:{port} within {AmiTimeout.TotalSeconds:0} seconds."; }
        catch (Exception ex) { return $"✗ Could not reach the AMI at {host}:{port}: {ex.Message}"; }
    }
}
