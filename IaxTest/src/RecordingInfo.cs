/*
 * Holds one recording's details as a JSON sidecar. NetRecorder.Stop fills Seconds and Wav and
 * saves it beside the audio through PathFor. Load returns null on any failure, and it uses default
 * options, which read back the property names Save writes.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IaxTest;

// The details recorded with a file, saved beside the audio as JSON.
public sealed class RecordingInfo
{
    public string Title { get; set; } = "";
    public string Show { get; set; } = "Recordings";
    public string Node { get; set; } = "";
    public string Callsign { get; set; } = "";
    public DateTimeOffset Started { get; set; } = DateTimeOffset.Now;
    public double Seconds { get; set; }
    public string Wav { get; set; } = "";
    public string Mp3 { get; set; } = "";
    public bool Scheduled { get; set; }
    public long Mp3Bytes { get; set; }
    public double Mp3Seconds { get; set; }
    public string Description { get; set; } = "";

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>
    /// For example, "net.wav" becomes "net.json" in the same folder.
    /// </summary>
    public static string PathFor(string audioPath) => Path.ChangeExtension(audioPath, ".json");

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));

    public static RecordingInfo? Load(string path)
    {
        // A missing file, bad JSON or JSON null all come back as null.
        try { return JsonSerializer.Deserialize<RecordingInfo>(File.ReadAllText(path)); }
        catch { return null; }
    }

    public string DefaultTitle()
    {
        // The invariant culture keeps the day and month abbreviations in English whatever the
        // machine's locale. The date is Started in its own stored offset.
        return Show + " - " + Started.ToString("ddd MMM d, yyyy", CultureInfo.InvariantCulture);
    }
}
