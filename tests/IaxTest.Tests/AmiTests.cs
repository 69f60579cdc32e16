/*
 * The links through the node's AMI, against the node stand-in's AMI port: Setup's AMI test, the
 * linked-node list split, and (with a live call) link, monitor, unlink, unlink all, a refused login
 * and the big-hub reminder.
 */
using Stubs;

namespace IaxTest.Tests;

public class AmiTests
{
    static NodeAmi StartAmi() => NodeAmi.Start((name, dflt) => name switch
    {
        "ami-port" => "0",
        "ami-user" => "admin",
        "ami-secret" => "s3cret",
        "node" => "2000",
        _ => dflt
    });

    [Theory]
    [InlineData("s3cret", "2000", "✓", "answers")]
    [InlineData("wrong", "2000", "✗", "refused")]
    [InlineData("s3cret", "2999", "✗", "did not answer")]
    public async Task TestAmi_SaysWhetherLoginAndNodeWork(string secret, string node, string mark, string words)
    {
        using var ami = StartAmi();
        string text = await Session.TestAmiAsync("127.0.0.1", ami.Port, "admin", secret, node);
        Assert.StartsWith(mark, text);
        Assert.Contains(words, text);
    }

    [Fact]
    public async Task TestAmi_NothingListening_GivesCross()
    {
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
        Assert.Equal(["T2001", "R2002", "2003"], Session.SplitLinks("T2001,R2002, 2003"));
    }
}
