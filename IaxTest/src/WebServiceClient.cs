/*
 * The HTTP side of the AllStarLink web services (App Authentication, node registration, node
 * lookup): one plain JSON request and one JSON answer per exchange. Every exchange is synchronous,
 * because its callers already run on a worker thread. Network failures and the timeout throw
 * (HttpRequestException, TaskCanceledException); any HTTP status comes back to the caller.
 */
using System.Text;
using System.Text.Json;

namespace IaxTest;

public sealed class WebServiceClient : IDisposable
{
    readonly HttpClient client;

    public WebServiceClient(string userAgent, int timeoutMs)
    {
        client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
    }

    /// <summary>POSTs the request serialized as JSON, or GETs the URL when it is null, and gives the
    /// HTTP status with the JSON answer (an empty object when the body is not JSON).</summary>
    public (int Status, JsonElement Answer) Send(string url, object? request)
    {
        using var message = new HttpRequestMessage(request is null ? HttpMethod.Get : HttpMethod.Post, url);
        if (request is not null)
            message.Content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
        using var response = client.Send(message);
        using var reader = new StreamReader(response.Content.ReadAsStream());
        string body = reader.ReadToEnd();
        JsonElement answer;
        try { answer = JsonDocument.Parse(body).RootElement.Clone(); }
        catch (JsonException) { answer = JsonDocument.Parse("{}").RootElement.Clone(); }
        return ((int)response.StatusCode, answer);
    }

    /// <summary>A string or number field of a JSON answer as text; "" when it is missing.</summary>
    public static string Field(JsonElement answer, string name) =>
        answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString()! : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : ""
            : "";

    public void Dispose() => client.Dispose();
}
