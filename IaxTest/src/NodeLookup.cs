/*
 * Finds the IAX2 address of a node to call: one GET of the lookup URL with the node number added,
 * answered in plain JSON:
 *   200 {"host":"<host or ip>","port":4569}
 *   anything else {"error":"<sentence>"}
 * A node the service doesn't know, or an answer without an address, throws an
 * InvalidOperationException with a sentence to show; network failures throw as WebServiceClient's do.
 */
namespace IaxTest;

public static class NodeLookup
{
    public static (string Host, int Port) Find(WebServiceClient http, string url, string node)
    {
        var (status, answer) = http.Send(url + Uri.EscapeDataString(node), null);
        string host = WebServiceClient.Field(answer, "host"), error = WebServiceClient.Field(answer, "error");
        if (status != 200 || host.Length == 0 || !int.TryParse(WebServiceClient.Field(answer, "port"), out int port))
            throw new InvalidOperationException(error.Length > 0 ? error : $"The lookup of node {node} failed (HTTP {status}).");
        return (host, port);
    }
}
