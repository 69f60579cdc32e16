/*
 * One call to an AllStar node and everything it carries: the IAX2 call, the audio path between the
 * node and the devices, push-to-talk, the node's AMI, the CYD display and the log. The main window
 * holds the only instance and polls it every 33 ms, so every getter is a cheap snapshot and every
 * async member reports failures through Log, State and StatusText instead of throwing.
 * The class is split by area: Session.cs (connection and audio), Session.Ptt.cs (push-to-talk, the
 * transmit report, level check, mic test, spectrum), Session.Ami.cs (links), Session.Cyd.cs.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace IaxTest;

public sealed partial class Session
{
    public const string ClientName = "AllStar Desktop";
    public static string ClientVersion { get; } = (typeof(Session).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    // The AllStarLink services (decision 7): settable so tests and runs point at the stand-ins.
    public static string AppAuthRequestUrl { get; set; } = "https://api.allstarlink.org/v1/appauth/request";
    public static string AppAuthPortalUrl { get; set; } = "https://www.allstarlink.org/portal";
    public static string RegisterUrl { get; set; } = "https://register.allstarlink.org/";
    public static string NodeLookupUrl { get; set; } = "https://stats.allstarlink.org/api/stats/";

    readonly IAudioOut? speakerGiven;
    readonly IAudioIn? micGiven;

    /// <summary>Null means the WinMM devices that ConnectAsync's indexes pick.</summary>
    public Session(IAudioOut? speaker, IAudioIn? mic)
    {
        speakerGiven = speaker;
        micGiven = mic;
    }

    public ConcurrentQueue<string> LogLines { get; } = new();
    public void Log(string line) => LogLines.Enqueue(DateTime.Now.ToString("HH:mm:ss ") + line);

    public SessionState State { get; private set; }
    public bool Connected => State == SessionState.Connected;
    public string StatusText { get; private set; } = "Not connected";
    public NodeProfile? Profile { get; private set; }
    public string Target { get; private set; } = "";
    public bool CallsAnyNode { get; private set; }
    public bool IsNodeMode { get; private set; }
    public bool MonitorOnly { get; private set; }
    public int RttMs { get; private set; } = -1;
    public Func<string, bool>? ConfirmOtherDevice { get; set; }

    public double RxDb { get; private set; } = -90;
    public double MicDb { get; private set; } = -90;
    public bool RxActive { get; private set; }
    public double CurrentGainDb { get; private set; }

    public static int DeviceIndex(IEnumerable<string> devices, string? name) => throw new NotImplementedException();
    public static string ModeBadge(NodeProfile p) => throw new NotImplementedException();
    public static string ModeDescription(NodeProfile p, string target) => throw new NotImplementedException();

    public Task ConnectAsync(NodeProfile p, AppSettings settings, int playIdx, int micIdx, string? target, bool monitorOnly) => throw new NotImplementedException();
    public Task DisconnectAsync() => throw new NotImplementedException();

    public void SetMicGainDb(double db) => throw new NotImplementedException();
    public void SetVolumeDb(double db) => throw new NotImplementedException();
    public void SetLowCut(int hz) => throw new NotImplementedException();
    public void Beep() => throw new NotImplementedException();
    public void Tones(params (int Hz, int Ms)[] seq) => throw new NotImplementedException();
    public Task SendDtmfAsync(string digits, string method) => throw new NotImplementedException();

    // Hooks that the other parts implement and this file calls.
    /// <summary>After an iax profile's call is up, when the profile has an AMI user: log in to Host:AmiPort.</summary>
    private partial Task AmiStartAsync(NodeProfile p);
    /// <summary>On hang-up and on a drop: log off the AMI and clear the link lists.</summary>
    private partial void AmiStop();
    /// <summary>A text frame the called node sent (app_rpt's link lists among them).</summary>
    partial void OnNodeText(string text);
}
