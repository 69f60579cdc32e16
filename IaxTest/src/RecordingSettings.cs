/*
 * Holds the recording options nested in AppSettings.Recording. Its helpers choose folders and file
 * names, fill blank podcast text from the callsign, pick the profile a scheduled run joins, and
 * decide when a running recording should stop. ShouldEnd never ends before the slot's end or while
 * keyed. For example, with the defaults, a slot ending 22:00 and last sound at 22:03, it ends at
 * 22:05. With steady talking it ends at 22:30, and it waits past that for as long as someone is
 * keyed.
 */
namespace IaxTest;

// How recordings are kept, and how a finished recording becomes a podcast.
public sealed class RecordingSettings
{
    public string Folder { get; set; } = "";
    public bool   MakePodcast       { get; set; } = true;
    public bool   KeepWav           { get; set; } = true;
    public bool   EvenLevels        { get; set; } = true;
    public bool   TrimSilence       { get; set; } = true;
    public double LongSilence       { get; set; } = 2.0;    // seconds of quiet worth shortening
    public double KeepSilence       { get; set; } = 1.0;    // what a long quiet becomes
    public double TargetLufs        { get; set; } = -19.0;  // loudness target for the WHOLE file
    public int    Mp3Kbps           { get; set; } = 64;

    // Podcast details. Author and Description fall back to values built from
    // the callsign.
    public bool DetailsDeclined { get; set; }
    public string Author      { get; set; } = "";
    public string Website     { get; set; } = "";
    public string BaseUrl     { get; set; } = "";
    public string Artwork     { get; set; } = "";
    public string Email       { get; set; } = "";
    public string Category    { get; set; } = "Leisure";
    public string Subcategory { get; set; } = "Hobbies";
    public string Description { get; set; } = "";

    public bool   ScheduleEnabled    { get; set; } = true;
    public string ScheduleProfile    { get; set; } = "";   // node label to join for auto starts; empty = the one selected
    public string WhenBusy           { get; set; } = "skip";
    public int    ConnectEarlySeconds{ get; set; } = 60;
    public int    QuietSeconds       { get; set; } = 120;  // this long with nobody talking ends a recording once its slot is over
    public int    RunOverMinutes     { get; set; } = 30;   // stop by this long after the slot's own end regardless
    public int    MinPodcastSeconds  { get; set; } = 60;   // a recording shorter than this is never published whatever made it stop
    public List<ScheduledRecording> Schedule { get; set; } = new();

    /// <summary>
    /// A whitespace-only BaseUrl counts as no upload address.
    /// </summary>
    public bool HasUploadAddress => BaseUrl.Trim().Length > 0;

    // Blank Author or Description means "use the derived value"; a typed value
    // is used trimmed.
    public string AuthorFor(string callsign) => Author.Trim().Length > 0 ? Author.Trim() : callsign.Trim();
    /// <summary>
    /// With no typed Description, an empty author gives "Amateur radio nets on AllStarLink." and
    /// author N0CALL gives "Amateur radio nets on AllStarLink, recorded by N0CALL.".
    /// </summary>
    public string DescriptionFor(string author) => Description.Trim().Length > 0
        ? Description.Trim()
        : "Amateur radio nets on AllStarLink" + (author.Length > 0 ? ", recorded by " + author : "") + ".";

    // Clears the podcast defaults an earlier version shipped with, unless one of
    // the given callsigns is the shipped author. Returns whether anything was cleared.
    public bool ClearShippedDefaults(IEnumerable<string> callsigns)
    {
        // Clearing needs all three conditions: BaseUrl and Author match the built-in values
        // exactly, with case mattering, and no given callsign matches that author after trimming
        // and ignoring case. Otherwise nothing changes.
        if (BaseUrl != "https://cyrira.org/podcast/"
            || Author != "NORLAVEL"
            || callsigns.Any(c => c.Trim().Equals("NORLAVEL", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        BaseUrl = "";
        Author = "";
        // Website and Description are cleared only while they still hold their exact built-in
        // text, so edited values survive.
        if (Website == "https://cyrira.org") Website = "";
        if (Description == "Amateur radio nets on the AllStarLink network, recorded by NORLAVEL.") Description = "";
        return true;
    }

    // A recording ends once its slot is over and nobody is keyed: at once when
    // RunOverMinutes is 0, otherwise as soon as the channel has been quiet for
    // QuietSeconds, and no later than RunOverMinutes after the slot's end.
    public bool ShouldEnd(DateTime nowUtc, DateTime endUtc, DateTime lastSoundUtc, bool keyed)
        => nowUtc >= endUtc
           && !keyed
           && (RunOverMinutes <= 0
               || nowUtc >= endUtc.AddMinutes(RunOverMinutes)
               || (nowUtc - lastSoundUtc).TotalSeconds >= QuietSeconds);

    // The node profile a scheduled recording joins.
    public NodeProfile ProfileFor(IReadOnlyList<NodeProfile> profiles, NodeProfile selected,
        ScheduledRecording? net = null)
    {
        // The row's own Profile wins when it names an existing profile exactly, with case
        // mattering. A name that matches nothing falls through to ScheduleProfile and then to the
        // selected profile.
        if (net is not null && net.Profile.Length > 0)
        {
            var named = profiles.FirstOrDefault(p => p.Name == net.Profile);
            if (named is not null) return named;
        }
        if (ScheduleProfile.Length <= 0) return selected;
        return profiles.FirstOrDefault(p => p.Name == ScheduleProfile) ?? selected;
    }

    /// <summary>
    /// A blank or whitespace-only Folder means the "AllStar Desktop Recordings" folder under
    /// Documents.
    /// </summary>
    public string ResolvedFolder()
        => Folder.Trim().Length > 0
            ? Folder.Trim()
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "AllStar Desktop Recordings");

    public static string SafeName(string name)
    {
        // The fixed list is added so that these characters are replaced even where the platform
        // reports fewer invalid file name characters.
        var bad = Path.GetInvalidFileNameChars()
            .Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
        // For example, "Net: Tue/Thu" becomes "Net- Tue-Thu". Control characters also become '-'.
        // Leading and trailing dots and spaces are trimmed after the replacement.
        var s = new string(name.Trim().Select(c => bad.Contains(c) || c < 32 ? '-' : c).ToArray()).Trim(' ', '.');
        // A name that is empty, or only dots and spaces, becomes "Recordings".
        return s.Length > 0 ? s : "Recordings";
    }

    public string NewWavPath(string show, DateTime localStart)
    {
        var dir = Path.Combine(ResolvedFolder(), SafeName(show));
        // The file sits in a folder named after the show and is named after its local start minute
        // and the show, in the pattern "yyyy-MM-dd HHmm Show".
        var baseName = $"{localStart:yyyy-MM-dd HHmm} {SafeName(show)}";
        var path = Path.Combine(dir, baseName + ".wav");
        var n = 2;
        // A name is skipped when either its .wav or its .mp3 exists, so a name whose WAV was
        // removed but whose MP3 remains is not reused. Later tries append " (2)", " (3)" and so
        // on. The folder is not created here.
        while (File.Exists(path) || File.Exists(Path.ChangeExtension(path, ".mp3")))
            path = Path.Combine(dir, $"{baseName} ({n++}).wav");
        return path;
    }
}
