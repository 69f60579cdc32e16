/*
 * Node registration: tells the AllStarLink registry that this PC is node `node` (checked with the
 * node password) and takes IAX2 calls on a UDP port, so that other nodes and their links find it.
 * One exchange, plain JSON over HTTP:
 *   POST url {"node":"1999","password":"...","port":4570,"takeOver":false}
 *   200 {"address":"<ip>:4570"}         registered; the address is the one the registry recorded
 *                                       (the IP it saw the request come from, and the port)
 *   409 {"error":"<sentence>"}          the node is registered from another address: the callback is
 *                                       asked, and only a yes sends it again with "takeOver":true
 *   anything else {"error":"<sentence>"}  refused
 * A registry that can't be reached or doesn't answer in time gives a result that isn't registered,
 * not an exception. With checkAddress, a recorded port other than the one sent (a router rewrote
 * it, so calls to it would not arrive) also counts as not registered.
 */
namespace IaxTest;

public sealed record RegisterResult(bool Registered, string Message);

public sealed class NodeRegistrar(string node, string password, WebServiceClient http, Action<string> log,
                                  Func<string, bool>? confirmOtherDevice, string url)
{
    public RegisterResult Register(int udpPort, bool checkAddress)
    {
        bool takeOver = false;
        while (true)
        {
            int status;
            System.Text.Json.JsonElement answer;
            try { (status, answer) = http.Send(url, new { node, password, port = udpPort, takeOver }); }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
            {
                return Result(false, $"Could not reach the registration service: {ex.Message}");
            }
            string error = WebServiceClient.Field(answer, "error"), address = WebServiceClient.Field(answer, "address");
            if (status == 409 && !takeOver)
            {
                log($"Registration: {error}");
                if (confirmOtherDevice?.Invoke($"{error} Register node {node} on this computer instead?") != true)
                    return Result(false, $"{error} It was left there.");
                takeOver = true;
                continue;
            }
            if (status != 200 || address.Length == 0)
                return Result(false, error.Length > 0 ? error : $"The registration was refused (HTTP {status}).");
            if (checkAddress && !address.EndsWith(":" + udpPort))
                return Result(false, $"The registry recorded node {node} at {address}, not on port {udpPort}: calls would not arrive.");
            return Result(true, $"Node {node} is registered at {address}.");
        }
    }

    RegisterResult Result(bool registered, string message)
    {
        log("Registration: " + message);
        return new RegisterResult(registered, message);
    }
}
