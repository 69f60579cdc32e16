/*
 * STAND-IN for the AllStarLink web services that the library's AppAuthClient, NodeRegistrar and NodeLookup
 * use. A small HTTP/1.1 server on 127.0.0.1 (--port, 0 = a free one, which Port gives), one plain
 * JSON request and answer per connection, in the formats documented at the top of AppAuthClient.cs,
 * NodeRegistrar.cs and NodeLookup.cs:
 *   POST /appauth/request and POST /portal: the sign-in. It gives a fresh token for --callsign with
 *        --password and refuses any other pair. The client id that signed in last holds the
 *        callsign's sign-in; another client id gets 409 unless it asks to take it over.
 *   POST /register: the registration of --node with --node-password. It records the IP the request
 *        came from with the port sent. The same IP is the same device, so its new port is taken;
 *        another IP gets 409 unless it asks to take over.
 *   GET  /lookup/<node>: a registered node's recorded address; any other node is the node stand-in,
 *        at --node-host and --node-port.
 *   GET  /token/<callsign>: for the node stand-in (NodeIax) only, which checks a token call with it:
 *        200 {"token":"<text>","node":"2000"}, the last token given to the callsign and the node it
 *        was asked for (only the device holding the sign-in has a valid token), or 404 {"error":...}.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Stubs;

public sealed class WebStandIn : IDisposable
{
    readonly TcpListener listener;
    readonly string callsign, password, node, nodePassword, nodeHost;
    readonly int nodePort;
    readonly object gate = new();
    readonly Dictionary<string, (string ClientId, string Token, string Node)> signedIn = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, (string Host, int Port)> registered = [];

    public int Port { get; }

    WebStandIn(Func<string, string, string> opt)
    {
        callsign = opt("callsign", "N0CALL");
        password = opt("password", "portal-password");
        node = opt("node", "1999");
        nodePassword = opt("node-password", "node-password");
        nodeHost = opt("node-host", "127.0.0.1");
        nodePort = int.Parse(opt("node-port", "4569"));
        listener = new TcpListener(IPAddress.Loopback, int.Parse(opt("port", "0")));
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Console.WriteLine($"web: http://127.0.0.1:{Port}/ (sign-in appauth/request and portal, register, lookup/<node>, token/<callsign>)");
        _ = AcceptAsync();
    }

    public static WebStandIn Start(Func<string, string, string> opt) => new(opt);

    async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
            _ = ServeAsync(client);
        }
    }

    async Task ServeAsync(TcpClient client)
    {
        using (client)
            try
            {
                var stream = client.GetStream();
                var head = new List<byte>();
                var one = new byte[1];
                while (head.Count < 4 || head[^4] != '\r' || head[^3] != '\n' || head[^2] != '\r' || head[^1] != '\n')
                {
                    if (await stream.ReadAsync(one) == 0) return;
                    head.Add(one[0]);
                }
                string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
                string[] request = lines[0].Split(' ');
                int length = lines.Select(l => l.Split(':', 2))
                                  .Where(h => h.Length == 2 && h[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                                  .Select(h => int.Parse(h[1])).FirstOrDefault();
                var body = new byte[length];
                await stream.ReadExactlyAsync(body);
                var query = length > 0 ? JsonDocument.Parse(body).RootElement : default;
                string from = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();
                var (status, answer) = Answer(request[0], request[1], query, from);
                Console.WriteLine($"web: {request[0]} {request[1]} -> {status}");
                byte[] json = JsonSerializer.SerializeToUtf8Bytes(answer);
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\n"
                    + $"Content-Type: application/json\r\nContent-Length: {json.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(json);
            }
            catch (Exception ex) when (ex is IOException or JsonException or FormatException or IndexOutOfRangeException) { }
    }

    (int Status, object Answer) Answer(string verb, string path, JsonElement query, string from)
    {
        string Text(string name) => query.ValueKind == JsonValueKind.Object && query.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText() : "";
        bool takeOver = Text("takeOver") == "true";
        lock (gate)
        {
            if (verb == "POST" && path is "/appauth/request" or "/portal")
            {
                if (!Text("callsign").Equals(callsign, StringComparison.OrdinalIgnoreCase) || Text("password") != password)
                    return (401, new { error = "The callsign or password is wrong." });
                string clientId = Text("clientId");
                if (signedIn.TryGetValue(callsign, out var holder) && holder.ClientId != clientId && !takeOver)
                    return (409, new { error = $"Another device is signed in as {callsign}." });
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                signedIn[callsign] = (clientId, token, Text("node"));
                return (200, new { token });
            }
            if (verb == "GET" && path.StartsWith("/token/"))
            {
                if (!signedIn.TryGetValue(path["/token/".Length..], out var held))
                    return (404, new { error = $"{path["/token/".Length..]} is not signed in." });
                return (200, new { token = held.Token, node = held.Node });
            }
            if (verb == "POST" && path == "/register")
            {
                if (Text("node") != node || Text("password") != nodePassword)
                    return (403, new { error = $"Node {Text("node")} or its password is wrong." });
                if (!int.TryParse(Text("port"), out int port) || port is < 1 or > 65535)
                    return (400, new { error = "The registration carries no valid port." });
                if (registered.TryGetValue(node, out var was) && was.Host != from && !takeOver)
                    return (409, new { error = $"Node {node} is registered from {was.Host}:{was.Port}." });
                registered[node] = (from, port);
                return (200, new { address = $"{from}:{port}" });
            }
            if (verb == "GET" && path.StartsWith("/lookup/"))
            {
                string wanted = path["/lookup/".Length..];
                if (wanted.Length == 0 || !wanted.All(char.IsAsciiDigit))
                    return (404, new { error = $"There is no node {wanted}." });
                if (registered.TryGetValue(wanted, out var at))
                    return (200, new { host = at.Host, port = at.Port });
                return (200, new { host = nodeHost, port = nodePort });
            }
            return (404, new { error = $"There is no service at {verb} {path}." });
        }
    }

    public void Dispose() => listener.Stop();
}
