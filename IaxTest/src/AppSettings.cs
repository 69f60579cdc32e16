/*
 * Keeps every saved setting in one indented JSON file, settings.json, under the app's data folder.
 * Load returns defaults when the file is missing or broken, and it runs UpgradeFrom on the raw
 * text after deserializing. Save writes to a temporary file first and then moves it into place.
 * ToSafeJson produces a masked copy for export. One shared options object allows named
 * floating-point literals, so the NaN window position and a muted -∞ VolumeDb survive a write and
 * a read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IaxTest;

// A button on the remote: a label and the DTMF digits it sends.
public sealed class DtmfMacro
{
    public string Label { get; set; } = "";
    public string Digits { get; set; } = "";
}

public sealed class AppSettings
{
    public List<NodeProfile> Profiles { get; set; } = new();
    public string? LastProfile { get; set; }
    public string? PlaybackDevice { get; set; } = "";
    public string? MicDevice { get; set; } = "";
    public double Volume { get; set; } = 1.0;
    public double MicGain { get; set; } = 1.0;  // digital trim on top of the level control, 1.0 = unity

    public double MicGainDb { get; set; } = 0.0;

    /// <summary>Input leveling on: the device sits at <see cref="MicLevelPercent"/> and digital gain
    /// (<see cref="MicGainDb"/>) makes up the rest.</summary>
    public bool LockMicLevel { get; set; } = AudioLevel.DefaultLockMicLevel;

    /// <summary>The input device's own capture level, 0-100.</summary>
    public int MicLevelPercent { get; set; } = AudioLevel.DefaultMicLevelPercent;
    public double VolumeDb { get; set; } = 0.0;   // playback gain, dB; -∞ (mute) round-trips through JSON
    public bool VoiceFilter { get; set; } = false;
    public int LowCutHz { get; set; } = 40;
    public int TxTimeout { get; set; } = 60;
    public string DtmfMethod { get; set; } = "rpt";
    public List<FavoriteNode> Favorites { get; set; } = new();
    public string SpectrumSource { get; set; } = SpectrumAnalyzer.FromDownlink;
    public string SpectrumView { get; set; } = SpectrumAnalyzer.BarsView;
    // Which channel events the screen reader reads aloud.
    public string SpeakEvents { get; set; } = "keys";
    // Soft tones marking state the text also carries. On by default.
    public bool SoundCues { get; set; } = true;
    // Optional CYD device on a serial port. Off by default.
    public bool CydEnabled { get; set; } = false;
    public string CydPort { get; set; } = "";
    public bool BlockWhenLinked { get; set; } = false;
    public bool FullDuplex { get; set; } = false;   // talk over incoming audio
    public bool PostStats { get; set; } = true;
    public bool MicTestDone { get; set; } = false;   // a settings file written before this field existed counts as already run
    public List<string> BigHubsSeen { get; set; } = new();   // big stations already warned about, by node number, so the warning happens once per station
    public bool BigHubNever { get; set; } = false;   // one off switch for the whole warning
    public bool HotkeyF12 { get; set; } = false;
    public bool AlwaysOnTop { get; set; } = false;
    public bool MiniMode { get; set; } = false;
    // Interface palette. "system" (default) follows Windows apps light/dark; "light"/"dark" pin it.
    public string Skin { get; set; } = "system";
    public RecordingSettings Recording { get; set; } = new();
    // Last-known window placement. NaN means no saved position.
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;

    // Identifies this install; generated on first use.
    public string ClientId { get; set; } = "";
    /// <summary>
    /// Any value that does not parse as a Guid, including the empty default, is replaced with a new
    /// one. The method does not save, so the caller must call Save to keep the new id.
    /// </summary>
    public string EnsureClientId()
    {
        if (!Guid.TryParse(ClientId, out _))
        {
            ClientId = Guid.NewGuid().ToString();
        }
        return ClientId;
    }

    /// <summary>
    /// With the deserializer's default replace behaviour, these four buttons appear only when the
    /// file has no Macros key. A saved list, even an empty one, replaces them.
    /// </summary>
    public List<DtmfMacro> Macros { get; set; } = new()
    {
        new DtmfMacro { Label = "Unkey", Digits = "80#" },
        new DtmfMacro { Label = "Pull Up Statistics", Digits = "873" },
        new DtmfMacro { Label = "Apollo Speech", Digits = "950", },
        new DtmfMacro { Label = "Toggle Courtesy Tones", Digits = "535" },
    };

    /// <summary>
    /// Without AllowNamedFloatingPointLiterals, serializing NaN or infinity throws. With it, they
    /// are written as the strings "NaN" and "-Infinity" and read back the same way.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public static string Dir => Path.Combine(AppIdentity.AppData, "AllStarDesktop");
    public static string FilePath => Path.Combine(Dir, "settings.json");

    /// <summary>
    /// When the file is missing, defaults come back and nothing on disk is touched. A file
    /// containing JSON null also yields defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var text = File.ReadAllText(FilePath);
                var loaded = JsonSerializer.Deserialize<AppSettings>(text, Json) ?? new AppSettings();
                // The upgrade takes the raw text because it checks whether a key is present, which
                // the deserialized object cannot show.
                loaded.UpgradeFrom(text);
                return loaded;
            }
        }
        catch { try { File.Copy(FilePath, FilePath + ".bad", true); } catch { } }
        return new AppSettings();
    }

    // Reads settings from another file; null when it cannot be read.
    public static AppSettings? LoadFrom(string path)
    {
        try
        {
            // Unlike Load, this makes no .bad copy. It returns null on any failure, or when the
            // file holds JSON null.
            var text = File.ReadAllText(path);
            var loaded = JsonSerializer.Deserialize<AppSettings>(text, Json);
            loaded?.UpgradeFrom(text);
            return loaded;
        }
        catch { return null; }
    }

    public void UpgradeFrom(string json)
    {
        // Files written before MicTestDone existed count as having run the first-run mic test.
        if (!json.Contains("\"MicTestDone\"", StringComparison.OrdinalIgnoreCase))
        {
            // The match is a plain text search for the quoted name, so the name appearing anywhere
            // in the file, even inside a string value, counts as present.
            MicTestDone = true;
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        // The whole file goes to .tmp first and is then moved over settings.json. An interrupted
        // write therefore leaves the previous settings intact, and any I/O error is thrown to the
        // caller.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>Same settings with secrets replaced by placeholders that cannot decrypt, for support exports.</summary>
    public string ToSafeJson()
    {
        // Serializing and deserializing gives separate profile objects, so masking them leaves
        // this instance's secrets untouched.
        var copy = JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(this, Json), Json)!;
        foreach (var p in copy.Profiles)
        {
            // The placeholders carry neither the "b64:" nor the "dpapi:" prefix, so
            // Dpapi.Unprotect turns them into "".
            p.SecretProtected = p.SecretProtected.Length > 0 ? "(set)" : "(empty)";
            p.AmiSecretProtected = p.AmiSecretProtected.Length > 0 ? "(set)" : "(empty)";
        }
        return JsonSerializer.Serialize(copy, Json);
    }
}
