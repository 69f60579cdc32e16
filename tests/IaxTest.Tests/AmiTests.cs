/*
 * The links through the node's AMI, against the node stand-in's AMI port: Setup's AMI test, the
 * linked-node list split, and (with a live call) link, monitor, unlink, unlink all, a refused login
 * and the big-hub reminder.
 */
using Stubs;

namespace IaxTest.Tests;

/// <summary>
/// xUnit runs the tests of one collection one at a time. NodeCallTests is in this same collection
/// and rewrites Session's static service URLs while it runs, so the two classes never overlap.
/// </summary>
[Collection("Shared state")]
public sealed class AmiTests : IDisposable
{
    readonly NodeStandIn node = NodeStandIn.Start((name, dflt) => name switch
    {
        "iax-port" or "ami-port" => "0",
        "user" => "iaxrpt",
        "secret" => "iaxsecret",
        "ami-user" => "admin",
        "ami-secret" => "s3cret",
        "node" => "2000",
        _ => dflt
    });

    public void Dispose() => node.Dispose();

    /// <summary>
    /// Points at this instance's ports. The amiUser and amiSecret overrides let a test give a wrong
    /// secret, or an empty user for a session with no AMI.
    /// </summary>
    NodeProfile Profile(string amiUser = "admin", string amiSecret = "s3cret") => new()
    {
        Host = "127.0.0.1", Port = node.Iax.Port, User = "iaxrpt", Secret = "iaxsecret", Node = "2000",
        AmiPort = node.Ami.Port, AmiUser = amiUser, AmiSecret = amiSecret, AutoReconnect = false,
    };

    /// <summary>
    /// Polls every 20 ms and throws once more than ms has been waited. With the default 5000, the
    /// throw comes on the check at waited = 5020, after 251 delays.
    /// </summary>
    static async Task Until(Func<bool> condition, int ms = 5000)
    {
        for (int waited = 0; !condition(); waited += 20)
        {
            if (waited > ms) throw new TimeoutException("The condition did not come true in time.");
            await Task.Delay(20);
        }
    }

    /// <summary>Links through a second AMI login, as another user of the node would.</summary>
    async Task LinkElsewhere(params string[] targets)
    {
        // This is a separate AMI connection from the session's own, so the session only learns of
        // the link through its polling or the node's link text.
        using var c = await AmiClient.ConnectAsync("127.0.0.1", node.Ami.Port, TimeSpan.FromSeconds(5));
        await c.LoginAsync("admin", "s3cret");
        // The test later expects each target linked this way to show with mode TX/RX.
        foreach (var t in targets) await c.CommandAsync($"rpt cmd 2000 ilink 3 {t}");
    }

    [Fact]
    public async Task LinksMonitorsUnlinksAndUnlinksAll_ThroughTheNodesAmi()
    {
        // The session has no loudspeaker and no microphone, which is enough for the AMI work here.
        var s = new Session(null, null);
        await s.ConnectAsync(Profile(), new AppSettings(), -1, -1, null, false);
        try
        {
            // Linking needs the session's AMI login to have finished first.
            await Until(() => s.AmiReady);
            // A link made by someone else shows on the next poll.
            await LinkElsewhere("2009");
            await Until(() => s.DirectLinks.Count == 1, 4000);

            await s.AmiLinkAsync("2001", monitorOnly: false);
            await s.AmiLinkAsync("2002", monitorOnly: true);
            // 2009 was linked first but is listed last, so the test expects DirectLinks ordered by
            // node number. TX/RX and Monitor here correspond to the T and R prefixes in LinkedRaw.
            Assert.Equal([("2001", "TX/RX"), ("2002", "Monitor"), ("2009", "TX/RX")], s.DirectLinks.Select(l => (l.Node, l.Mode)));
            Assert.All(s.DirectLinks, l => Assert.Matches(@"^\d\d:\d\d:\d\d$", l.Time));
            Assert.Equal(["T2001", "R2002", "T2009"], Session.SplitLinks(s.LinkedRaw));
            Assert.Equal("2001, 2002, 2009", s.LinkedSummary);

            await s.AmiUnlinkAsync("2001");
            // Unlinking 2001 leaves the other two links in place.
            Assert.Equal(["2002", "2009"], s.DirectLinks.Select(l => l.Node));
            await s.AmiUnlinkAllAsync();
            Assert.Empty(s.DirectLinks);
            Assert.Empty(Session.SplitLinks(s.LinkedRaw));
            // Only the unlink all removed 2002, so this log line shows that unlink all sends a
            // command for each remaining link.
            Assert.Contains(s.LogLines, l => l.Contains("AMI: rpt cmd 2000 ilink 2 2002"));
            // A command the node answers with a reason was not carried out.
            await s.AmiLinkAsync("2000", monitorOnly: false);
            Assert.Contains(s.LogLines, l => l.Contains("AMI: link 2000 failed: "));
        }
        finally { await s.DisconnectAsync(); }
        // Disconnecting also ends the AMI login.
        Assert.False(s.AmiReady);
    }

    [Fact]
    public async Task ARefusedLoginIsLoggedAndLinkingSaysWhy()
    {
        var s = new Session(null, null);
        await s.ConnectAsync(Profile(amiSecret: "wrong"), new AppSettings(), -1, -1, null, false);
        try
        {
            // A wrong secret is first seen as a log line, so the test waits for that line and not
            // for a state change.
            await Until(() => s.LogLines.Any(l => l.Contains("AMI:") && l.Contains("refused")));
            Assert.False(s.AmiReady);
            await s.AmiLinkAsync("2001", monitorOnly: false);
            Assert.Contains(s.LogLines, l => l.Contains("AMI: link 2001 failed: not logged in"));
            Assert.Equal("L", node.Ami.LinkText());
        }
        finally { await s.DisconnectAsync(); }
    }

    [Fact]
    public async Task WithoutAmi_TheNodesLinkTextGivesTheList_AndABigHubIsReportedOnce()
    {
        var s = new Session(null, null);
        await s.ConnectAsync(Profile(amiUser: ""), new AppSettings(), -1, -1, null, false);
        try
        {
            // The node's own link-list text, sent when its links change.
            await LinkElsewhere("2001");
            // The node's "L " prefix is gone from LinkedRaw; only the list itself is kept.
            await Until(() => s.LinkedRaw == "T2001");
            Assert.False(s.AmiReady);
            Assert.Equal("2001", s.LinkedSummary);

            // For example, List(3) gives "T3000,T3001,T3002".
            string List(int n) => string.Join(",", Enumerable.Range(3000, n).Select(i => "T" + i));
            node.Iax.SendTextToAll("L " + List(Session.BigHubNodes - 1));
            await Until(() => Session.SplitLinks(s.LinkedRaw).Count == Session.BigHubNodes - 1);
            // One below BigHubNodes is not a big hub.
            Assert.Null(s.BigHubCheck(new AppSettings()));

            // The trailing ",..." entry is not counted: the next wait expects exactly BigHubNodes
            // links.
            node.Iax.SendTextToAll("L " + List(Session.BigHubNodes) + ",...");
            await Until(() => Session.SplitLinks(s.LinkedRaw).Count == Session.BigHubNodes);
            Assert.EndsWith("and 15 more", s.LinkedSummary);
            Assert.Null(s.BigHubCheck(new AppSettings { BigHubNever = true }));
            Assert.Null(s.BigHubCheck(new AppSettings { BigHubsSeen = ["2000"] }));
            // The fresh settings in the check above and this one are identical. Only this second
            // report returns null, so the session itself remembers that it already reported the
            // hub.
            Assert.Equal(("2000", Session.BigHubNodes, true), s.BigHubCheck(new AppSettings()));
            Assert.Null(s.BigHubCheck(new AppSettings()));
        }
        finally { await s.DisconnectAsync(); }
    }

    [Theory]
    [InlineData("s3cret", "2000", "✓", "answers")]
    [InlineData("wrong", "2000", "✗", "refused")]
    [InlineData("s3cret", "2999", "✗", "did not answer")]
    public async Task TestAmi_SaysWhetherLoginAndNodeWork(string secret, string nodeNumber, string mark, string words)
    {
        string text = await Session.TestAmiAsync("127.0.0.1", node.Ami.Port, "admin", secret, nodeNumber);
        Assert.StartsWith(mark, text);
        Assert.Contains(words, text);
    }

    [Fact]
    public async Task TestAmi_NothingListening_GivesCross()
    {
        // Takes a free port and releases it at once, so nothing is listening there when
        // TestAmiAsync tries it.
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        Assert.StartsWith("✗", await Session.TestAmiAsync("127.0.0.1", port, "admin", "s3cret", "2000"));
    }

    [Fact]
    public void SplitLinks_KeepsModeLetters_AndNullIsEmpty()
    {
        Assert.Empty(Session.SplitLinks(null));
        // Spaces are trimmed, mode letters stay, and an entry with no letter stays bare.
        Assert.Equal(["T2001", "R2002", "2003"], Session.SplitLinks("T2001,R2002, 2003"));
    }
}
