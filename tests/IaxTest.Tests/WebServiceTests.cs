/*
 * The AllStarLink web services as the library uses them (AppAuthClient, NodeRegistrar, NodeLookup), against
 * the web stand-in: sign-in, its method order, registration, and another device holding either.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using IaxTest;
using Stubs;

namespace IaxTest.Tests;

/// <summary>
/// xUnit makes a new instance for each test, so each test starts its own web service and HTTP
/// client, and Dispose closes both.
/// </summary>
public sealed class WebServiceTests : IDisposable
{
    /// <summary>
    /// The lambda answers the service's settings by name. Any other name gets the default it was
    /// passed.
    /// </summary>
    readonly WebStandIn web = WebStandIn.Start((name, dflt) => name switch
    {
        "callsign" => "N0CALL", "password" => "portal-pw", "node" => "1999", "node-password" => "node-pw",
        "node-host" => "127.0.0.1", "node-port" => "4999", _ => dflt,
    });
    readonly WebServiceClient http = new("AllStarDesktop/test", 2000);
    /// <summary>
    /// The clients report their progress through log.Add; tests search these lines for what was
    /// said.
    /// </summary>
    readonly List<string> log = [];

    string Url(string path) => $"http://127.0.0.1:{web.Port}/{path}";

    /// <summary>
    /// The call binds port 0 to get a free port and frees it again, so a connection to the returned
    /// URL is refused and it serves as an address that can't be reached.
    /// </summary>
    static string DeadUrl()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    /// <summary>
    /// Both URLs default to the live service. A test passes DeadUrl for one of them to make that
    /// method fail.
    /// </summary>
    AppAuthClient Auth(string clientId, Func<string, bool>? confirm, string? requestUrl = null, string? portalUrl = null) =>
        new(http, clientId, log.Add, confirm, requestUrl ?? Url("appauth/request"), portalUrl ?? Url("portal"));

    NodeRegistrar Registrar(string password, Func<string, bool>? confirm) =>
        new("1999", password, http, log.Add, confirm, Url("register"));

    [Fact]
    public void SignInGivesATokenAndStopsAtAWrongPassword()
    {
        // The portal can't be reached, so an Auto sign-in can only succeed through Request.
        var auth = Auth("client-a", null, portalUrl: DeadUrl());
        var token = auth.SignIn("N0CALL", "portal-pw", "2000", auth.Order(AppAuthMethods.Parse("auto")));
        Assert.Equal(AppAuthMethod.Request, token.Method);
        Assert.NotEmpty(token.Token);
        // A refusal is final: the unreachable portal is not tried, so the service's sentence is the message.
        var refused = Assert.Throws<AppAuthException>(() => auth.SignIn("N0CALL", "wrong", "2000", auth.Order(AppAuthMethod.Auto)));
        Assert.Equal("The callsign or password is wrong.", refused.Message);
    }

    [Fact]
    public void SignInTriesTheMethodsInOrder()
    {
        Assert.Equal(AppAuthMethod.Portal, AppAuthMethods.Parse("Portal"));
        Assert.Equal(AppAuthMethod.Auto, AppAuthMethods.Parse(null));
        // Text that names no method parses as Auto, whose key is "auto".
        Assert.Equal("auto", AppAuthMethods.Key(AppAuthMethods.Parse("no such way")));
        var auth = Auth("client-a", null, requestUrl: DeadUrl());
        // Auto tries Request first, with Portal as the fallback. Choosing Portal swaps the two.
        Assert.Equal([AppAuthMethod.Request, AppAuthMethod.Portal], auth.Order(AppAuthMethod.Auto));
        Assert.Equal([AppAuthMethod.Portal, AppAuthMethod.Request], auth.Order(AppAuthMethod.Portal));
        // The sign-in service can't be reached, so the token comes from the portal and says so.
        Assert.Equal(AppAuthMethod.Portal, auth.SignIn("N0CALL", "portal-pw", "2000", auth.Order(AppAuthMethod.Auto)).Method);
        Assert.Contains(log, l => l.Contains("could not be reached"));
        // With only Request listed there is no fallback, so the unreachable service ends the
        // sign-in with an exception.
        var none = Assert.Throws<AppAuthException>(() => auth.SignIn("N0CALL", "portal-pw", "2000", [AppAuthMethod.Request]));
        Assert.StartsWith("Could not sign in: the sign-in service could not be reached", none.Message);
    }

    [Fact]
    public void SignInOnAnotherDeviceAsksBeforeTakingOver()
    {
        // client-a signs in first and so holds the callsign for the rest of the test.
        Auth("client-a", null).SignIn("N0CALL", "portal-pw", "2000", [AppAuthMethod.Request]);
        // With no confirm callback, a second client is refused without being asked.
        Assert.Throws<AppAuthException>(() => Auth("client-b", null).SignIn("N0CALL", "portal-pw", "2000", [AppAuthMethod.Request]));
        string? asked = null;
        // The callback sees the question and declines, and the sign-in fails with a message about
        // the session left on the other device.
        var no = Assert.Throws<AppAuthException>(() =>
            Auth("client-b", q => { asked = q; return false; }).SignIn("N0CALL", "portal-pw", "2000", [AppAuthMethod.Request]));
        Assert.Contains("Another device is signed in as N0CALL.", asked);
        Assert.Contains("left there", no.Message);
        // A callback that answers yes lets client-b take the sign-in over.
        Assert.NotEmpty(Auth("client-b", _ => true).SignIn("N0CALL", "portal-pw", "2000", [AppAuthMethod.Request]).Token);
        // Client b holds it now, so client a is the other device.
        Assert.Throws<AppAuthException>(() => Auth("client-a", null).SignIn("N0CALL", "portal-pw", "2000", [AppAuthMethod.Request]));
    }

    [Fact]
    public void RegistrationRecordsTheAddressThatTheLookupGives()
    {
        var result = Registrar("node-pw", null).Register(4570, true);
        Assert.True(result.Registered, result.Message);
        Assert.Equal("Node 1999 is registered at 127.0.0.1:4570.", result.Message);
        Assert.Equal(("127.0.0.1", 4570), NodeLookup.Find(http, Url("lookup/"), "1999"));
        // Node 2000 was never registered here, so the lookup returns the node-host and node-port
        // values configured above.
        Assert.Equal(("127.0.0.1", 4999), NodeLookup.Find(http, Url("lookup/"), "2000"));
        // A node that isn't a number makes Find throw instead of returning an address.
        Assert.Throws<InvalidOperationException>(() => NodeLookup.Find(http, Url("lookup/"), "x"));

        var refused = Registrar("wrong", null).Register(4570, true);
        Assert.False(refused.Registered);
        Assert.Equal("Node 1999 or its password is wrong.", refused.Message);
        // An unreachable service gives a failed result with a message instead of an exception.
        var unreachable = new NodeRegistrar("1999", "node-pw", http, log.Add, null, DeadUrl()).Register(4570, true);
        Assert.False(unreachable.Registered);
        Assert.StartsWith("Could not reach the registration service", unreachable.Message);
    }

    [Fact]
    public void RegistrationFromAnotherAddressAsksBeforeTakingOver()
    {
        // The earlier registration comes from another IP of this machine, so from another device.
        using (var other = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
        {
            other.Connect(IPAddress.Loopback, web.Port);
            string body = "{\"node\":\"1999\",\"password\":\"node-pw\",\"port\":4570}";
            other.GetStream().Write(Encoding.ASCII.GetBytes($"POST /register HTTP/1.1\r\nContent-Length: {body.Length}\r\n\r\n{body}"));
            // ReadToEnd returns only once the service closes the connection, so the first
            // registration is complete before the next step.
            Assert.StartsWith("HTTP/1.1 200", new StreamReader(other.GetStream()).ReadToEnd());
        }
        string? asked = null;
        // The new port 4571 differs, so the service asks before replacing the first registration.
        var no = Registrar("node-pw", q => { asked = q; return false; }).Register(4571, true);
        Assert.False(no.Registered);
        Assert.Contains("Node 1999 is registered from 127.0.0.2:4570.", asked);
        // The declined takeover leaves the first registration in place.
        Assert.Equal(("127.0.0.2", 4570), NodeLookup.Find(http, Url("lookup/"), "1999"));
        Assert.True(Registrar("node-pw", _ => true).Register(4571, true).Registered);
        // After confirming, the registration moves to this machine's address and the new port.
        Assert.Equal(("127.0.0.1", 4571), NodeLookup.Find(http, Url("lookup/"), "1999"));
    }

    public void Dispose()
    {
        http.Dispose();
        web.Dispose();
    }
}
