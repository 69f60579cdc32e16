/*
 * Drives the main screen of the node client. A 33 ms DispatcherTimer calls Refresh, which polls
 * the one Session for spectrum, meters, PTT state, log lines, links and status and paints them,
 * while button and key handlers call into the same Session to connect, key PTT, link nodes and
 * send tones. Settings live in one AppSettings object that handlers edit in place: some changes
 * save at once, others set a dirty flag that Refresh saves about two seconds later. A scheduler,
 * run from each tick but limited to once a second, starts and ends net recordings, may connect or
 * switch the node for them, and hands finished WAVs to a background podcast build. Window_Loaded
 * must finish, which sets uiReady, before the slider, filter and spectrum handlers act.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using IaxTest;

namespace AllStarDesktop;

public partial class MainWindow : System.Windows.Window
{
    // PTT button look per state (the radial glow gradients are built once).
    private static readonly System.Windows.Media.Brush PttIdleFill = MakeRadial(System.Windows.Media.Color.FromRgb(28, 38, 51), System.Windows.Media.Color.FromRgb(13, 19, 26));
    /// <summary>
    /// Refresh assigns exactly one of these four instances to PttButton.Background, and FaceFast
    /// reads the PTT state back by comparing against them by reference, so each must stay one
    /// shared instance rather than a new brush per use.
    /// </summary>
    private static readonly System.Windows.Media.Brush PttKeyedFill = MakeRadial(System.Windows.Media.Color.FromRgb(217, 54, 54), System.Windows.Media.Color.FromRgb(122, 20, 20));
    private static readonly System.Windows.Media.Brush PttBlockedFill = MakeRadial(System.Windows.Media.Color.FromRgb(138, 90, 16), System.Windows.Media.Color.FromRgb(58, 38, 8));
    private static readonly System.Windows.Media.Brush PttOffFill = MakeRadial(System.Windows.Media.Color.FromRgb(20, 26, 34), System.Windows.Media.Color.FromRgb(13, 17, 22));
    /// <summary>
    /// Shared brushes for borders, secondary text, main text and card fills in the link cards,
    /// favorites and frequency labels.
    /// </summary>
    private static readonly System.Windows.Media.Brush LineBrush = Pal.B(42, 58, 76, 255);
    private static readonly System.Windows.Media.Brush MutedBrush = Pal.B(147, 164, 184, 255);
    private static readonly System.Windows.Media.Brush TextBrush = Pal.B(230, 237, 243, 255);
    private static readonly System.Windows.Media.Brush Panel2 = Pal.B(13, 19, 26, 255);

    /// <summary>
    /// The live settings object: handlers edit it in place, SaveSettings writes it, and OpenSetup
    /// replaces it by reloading from disk when Setup is cancelled.
    /// </summary>
    private AppSettings settings = AppSettings.Load();
    /// <summary>
    /// The one session for the window's lifetime; every connect, disconnect, PTT, link and level
    /// call goes through it, and Refresh polls its properties on each tick.
    /// </summary>
    private readonly Session session = new(null, null);
    /// <summary>
    /// 33 ms is about 30 ticks a second; the slow half of Refresh runs on every third tick, about
    /// every 100 ms.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// Signature of the link cards RebuildLinks last drew; setting it to empty forces a full
    /// rebuild on the next slow pass, as done after a connect or a favorites change so new names
    /// appear.
    /// </summary>
    private string linkSignature = "";
    /// <summary>
    /// The full-size window size that turning mini mode off restores.
    /// </summary>
    private double normalWidth = 1240, normalHeight = 860;
    /// <summary>
    /// Glow under the PTT button; Refresh raises its Opacity to 0.75 only while keyed and sets it
    /// back to 0 in every other state.
    /// </summary>
    private readonly System.Windows.Media.Effects.DropShadowEffect pttGlow = new System.Windows.Media.Effects.DropShadowEffect
    {
        Color = System.Windows.Media.Color.FromRgb(255, 92, 92),
        BlurRadius = 28, ShadowDepth = 0, Opacity = 0
    };
    /// <summary>
    /// Refresh counter: tick % 3 selects the slow pass and tick % 60 the footswitch poll.
    /// </summary>
    private int tick;
    /// <summary>
    /// Set once the window may really close, so the second Close call, queued by
    /// CloseAfterHangupAsync, passes straight through Window_Closing.
    /// </summary>
    private bool closingAllowed;
    /// <summary>
    /// The last UpdateModeBadge signature, so the badge is rebuilt only when one of its inputs
    /// changes.
    /// </summary>
    private string modeBadgeSig = "";
    /// <summary>
    /// Which wording the node box's buttons carry ("ami", "node" or "appauth"); Refresh renames the
    /// buttons only when this changes.
    /// </summary>
    private string nodeBoxMode = "ami";
    /// <summary>
    /// When the face's connected clock began: set on the first face slow pass while connected and
    /// cleared on the first one when not.
    /// </summary>
    private DateTime? connectedSince;

    /// <summary>
    /// Order matters here: InitializeComponent creates the named controls that BuildKeypad, the
    /// glow and the announcer use, and the timer is wired now but only started at the end of
    /// Window_Loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        BuildKeypad();
        PttButton.Effect = pttGlow;
        PttButton.Background = PttOffFill;
        timer.Tick += (_, _) => Refresh();
        Announcer.Init(LiveText);
        PreviewKeyDown += Window_PreviewKeyDown;
        // The session can ask, possibly from another thread, whether to go ahead when another
        // device is involved; Dispatcher.Invoke shows the question on the UI thread and waits for
        // the answer, with No as the default button, and only Yes returns true.
        session.ConfirmOtherDevice = msg => Dispatcher.Invoke(() =>
            System.Windows.MessageBox.Show(this, msg, "AllStar Desktop", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes);
    }

    /// <summary>
    /// Opens the address with the shell's default handler; a failure is reported rather than
    /// thrown, since callers are UI event handlers.
    /// </summary>
    internal static void OpenWebsite(Uri uri)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { Diag.Report("Open website", ex); }
    }

    private void Website_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        OpenWebsite(e.Uri);
        // Marking it handled keeps the Hyperlink from trying to navigate the window itself.
        e.Handled = true;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The running version, in the title bar and the header.
        var ver = typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        Title = "AllStar Desktop " + ver + " by NORLAVEL";
        VersionText.Text = "v" + ver + " · NORLAVEL";
        // The saved position is used only when both values are set (NaN means never saved); a
        // position left of or above the virtual screen, or within 100 pixels of its right or
        // bottom edge, falls back to 100,100 so the window can't open out of reach.
        if (!double.IsNaN(settings.WindowLeft) && !double.IsNaN(settings.WindowTop))
        {
            Left = settings.WindowLeft;
            Top = settings.WindowTop;
            if (Left < SystemParameters.VirtualScreenLeft || Top < SystemParameters.VirtualScreenTop
                || Left > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 100
                || Top > SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 100)
            { Left = 100; Top = 100; }
        }
        // Profiles, macros and favorites are built from settings before AutoLabel.Apply(this) is
        // called, so their generated controls are already part of the window at that point.
        LoadProfiles();
        BuildMacros();
        BuildFavorites();
        AutoLabel.Apply(this);
        // Setting IsChecked runs OnTopBox_Changed, which sets Topmost; it doesn't save yet because
        // uiReady is still false.
        OnTopBox.IsChecked = settings.AlwaysOnTop;
        // UI-only gain values (dB).
        MicGainSlider.Value = settings.MicGainDb;
        // With uiReady still false the ValueChanged handlers return early, so the session isn't
        // told and nothing is marked dirty; the dB labels are therefore filled in here by hand.
        VolumeSlider.Value = settings.VolumeDb;
        MicGainText.Text = DbLabel(settings.MicGainDb);
        VolumeText.Text = DbLabel(settings.VolumeDb);
        // Each filter choice carries its cutoff in Tag, with 0 meaning off; LowCut_Changed reads
        // the Tag, not the text.
        foreach (var hz in new[] { 0, 100, 150, 200, 250, 300 })
            LowCutBox.Items.Add(new System.Windows.Controls.ComboBoxItem
            { Content = hz == 0 ? "Off" : $"{hz} Hz", Tag = hz });
        // Selects the saved cutoff; a saved value not in this list falls back to Items[3], the 200
        // Hz entry.
        LowCutBox.SelectedItem = LowCutBox.Items.Cast<System.Windows.Controls.ComboBoxItem>()
            .FirstOrDefault(i => (int?)i.Tag == settings.LowCutHz) ?? LowCutBox.Items[3];
        // Any saved source other than "rx" or "mic" checks Auto.
        session.SpectrumSource = settings.SpectrumSource;
        (settings.SpectrumSource == "rx" ? SrcRx : settings.SpectrumSource == "mic" ? SrcMic : SrcAuto).IsChecked = true;
        SpecView.Waterfall = settings.SpectrumView == "waterfall";
        (SpecView.Waterfall ? ViewWf : ViewBars).IsChecked = true;
        // From here on the gain, filter and spectrum handlers pass changes to the session and mark
        // settings dirty.
        uiReady = true;

        // Until one mic test has run to the end, the level note carries this warning;
        // MicTest_Click sets MicTestDone only after a test that wasn't stopped.
        if (!settings.MicTestDone)
        {
            levelNote = "Before your first transmission, click Mic test (while not connected): talk for 5 seconds and hear what a node would get. PTT stays off until you do.";
            levelNoteBrush = Pal.Amber;
        }

        // InitSkins applies the saved skin; when mini mode was saved on, setting MiniToggle next
        // runs MiniToggle_Changed, which shrinks the window and re-applies the skin for mini.
        InitSkins();
        InitRecMenu();
        UpdateRecButton();
        MiniToggle.IsChecked = settings.MiniMode;
        // The remote display starts here only when enabled in settings; its status is shown in the
        // footer by Refresh.
        if (settings.CydEnabled) session.StartCyd(settings.CydPort);
        UpdateFooterStatic();
        // The timer starts last, so the first Refresh sees the loaded settings and the built
        // controls.
        timer.Start();
        session.Log("AllStar Desktop ready. Settings: " + AppSettings.FilePath);
        if (settings.Profiles.Count == 0) session.Log("No node profiles yet: click Setup to add your nodes.");
        foreach (var note in App.StartupNotes) session.Log(note);
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The second pass, after the async hangup or the idle path below, lets the close go ahead
        // untouched.
        if (closingAllowed) return;
        // A running recording or podcast build asks first; No cancels the close.
        if (!RecordingAllowsClose()) { e.Cancel = true; return; }
        // The mini strip's position isn't stored, so the next start opens where the full window
        // was.
        if (MiniToggle.IsChecked != true) { settings.WindowLeft = Left; settings.WindowTop = Top; }   // the mini strip's position isn't the window's
        // Clears the dirty flag before saving, so no delayed save follows the final one.
        settingsDirty = false; SaveSettings();
        // Releases any on-screen PTT hold before shutting down.
        session.Ptt.GuiDown = false;
        // An idle or failed session has nothing to hang up: stop the timer and the display link
        // and let this close proceed.
        if (session.State == SessionState.Idle || session.State == SessionState.ErrorState)
        {
            timer.Stop();
            session.StopCyd();
            closingAllowed = true;
            return;
        }
        // Connected: disconnect asynchronously, then close.
        e.Cancel = true;
        // A live call can't be torn down inside the synchronous Closing handler, so this close is
        // cancelled and a second one is issued after the hangup.
        timer.Stop();
        _ = CloseAfterHangupAsync();
    }

    private async Task CloseAfterHangupAsync()
    {
        // Disconnect errors are swallowed so the window always closes; BeginInvoke queues Close to
        // run after this method, and closingAllowed lets that call through.
        try { await session.DisconnectAsync(); } catch { }
        session.StopCyd();
        closingAllowed = true;
        await Dispatcher.BeginInvoke(new Action(Close));
    }

    private void SaveSettings()
    {
        // Save failures go to the log instead of throwing out of UI handlers.
        try { settings.Save(); }
        catch (Exception ex) { session.Log("Could not save settings: " + ex.Message); }
    }

    /// <summary>A setting that isn't saved at once (gains, filter, spectrum): one save shortly after the last change.</summary>
    private bool settingsDirty;
    /// <summary>
    /// Ticks left before the delayed save; Refresh subtracts 3 on every third tick.
    /// </summary>
    private int saveCountdown;

    /// <summary>
    /// Each change restarts the countdown, so dragging a slider gives one save about 2 s (60 ticks
    /// of 33 ms) after the last movement.
    /// </summary>
    private void MarkDirty() { settingsDirty = true; saveCountdown = 60; }   // saved ~2 s after the last change

    private void LoadProfiles()
    {
        // Setting ItemsSource to null first makes the ComboBox re-read a list that may have been
        // edited in place. Selection falls back to the first profile when the last used name is
        // gone, and to nothing when there are no profiles.
        ProfileBox.ItemsSource = null;
        ProfileBox.ItemsSource = settings.Profiles;
        var last = settings.Profiles.FirstOrDefault(p => p.Name == settings.LastProfile);
        ProfileBox.SelectedItem = last ?? settings.Profiles.FirstOrDefault();
    }

    private void UpdateFooterStatic()
    {
        // An empty device name means the Windows default device.
        string Dev(string d) => d.Length > 0 ? d : "Windows default";
        F12Text.Text = settings.HotkeyF12 ? "F12 PTT" : "F12 off";
        // TxTimeout is in seconds: 150 shows as "2:30".
        TimeoutText.Text = $"TX timeout {settings.TxTimeout / 60}:{settings.TxTimeout % 60:00}";
        DevicesText.Text = "Speaker: " + Dev(settings.PlaybackDevice) + " · Mic: " + Dev(settings.MicDevice);
    }

    // ---------------- connect / disconnect ----------------

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileBox.SelectedItem is not NodeProfile p)
        { System.Windows.MessageBox.Show(this, "Add a node profile first (Setup).", "AllStar Desktop"); return; }
        // Node-mode and AppAuth profiles can call any node: use the node in the box, or
        // the profile's default (blank box), and carry it as a parameter.
        await ConnectProfileAsync(p, p.CallsAnyNode ? CallTarget(p) : null);
    }

    /// <summary>The node a node-mode or AppAuth profile should call: the box's number, else the profile's
    /// default.</summary>
    private string CallTarget(NodeProfile p) =>
        NodeBoxValue.Length > 0 ? NodeBoxValue
        : new string((p.IsNodeMode ? p.DefaultTarget : p.Node).Where(char.IsDigit).ToArray());

    /// <summary>Connect using a specific profile (also used by favorites connect).</summary>
    private async Task ConnectProfileAsync(NodeProfile p, string? target, bool monitorOnly = false)
    {
        // These checks run in order before anything changes: no mic test running, a stored secret,
        // and a target for profiles that call any node; each failure shows a message and returns
        // without touching the current call.
        if (micTestCts != null)
        { System.Windows.MessageBox.Show(this, "The mic test is running. Let it finish (or click Stop), then connect.", "AllStar Desktop"); return; }
        if (p.SecretProtected.Length == 0)
        { System.Windows.MessageBox.Show(this, p.IsAppAuth ? $"The profile \"{p.Name}\" has no AllStarLink portal password. Set it in Setup > Nodes."
            : p.IsNodeMode ? $"The node profile \"{p.Name}\" has no node password. Set it in Setup > Nodes."
            : $"The profile \"{p.Name}\" has no secret (password). Set it in Setup.", "AllStar Desktop"); return; }
        if (p.CallsAnyNode && string.IsNullOrEmpty(target))
        { System.Windows.MessageBox.Show(this, "Type the node to call in the node box (or pick a favorite), then Connect.", "AllStar Desktop");
          NodeNumberBox.Focus(); return; }
        // An existing or half-open call is hung up first, so switching profile or node is a
        // disconnect followed by a fresh connect.
        if (session.State == SessionState.Connected || session.State == SessionState.Connecting)
            await session.DisconnectAsync();   // switching profiles/nodes mid-session

        // The chosen profile is remembered and saved before connecting, so it is selected at the
        // next start even if this connect fails.
        settings.LastProfile = p.Name;
        if (p.IsAppAuth) settings.EnsureClientId();   // stable identity for the portal's pick-your-computer flow
        SaveSettings();

        // DeviceIndex maps the saved device name to a WinMM device index; a negative result for a
        // named device means it wasn't found, which is logged as falling back to the Windows
        // default.
        var playIdx = Session.DeviceIndex(WinMmOut.ListDevices(), settings.PlaybackDevice);
        var recIdx = Session.DeviceIndex(WinMmIn.ListDevices(), settings.MicDevice);
        if (settings.PlaybackDevice.Length > 0 && playIdx < 0)
            session.Log($"Speaker \"{settings.PlaybackDevice}\" not found; using the Windows default.");
        if (settings.MicDevice.Length > 0 && recIdx < 0)
            session.Log($"Microphone \"{settings.MicDevice}\" not found; using the Windows default.");

        // Disabled during the attempt; Refresh re-enables it from the session state on a later
        // slow pass.
        ConnectButton.IsEnabled = false;
        // Forces RebuildLinks to draw fresh cards for the new connection.
        linkSignature = "";
        await session.ConnectAsync(p, settings, playIdx, recIdx, target, monitorOnly);
        // A beep confirms a successful connect; on failure the spectrum's last picture is cleared.
        if (session.Connected) { session.Beep(); }
        else SpecView.Clear();
    }

    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        // Refresh re-enables the button from the session state afterwards.
        DisconnectButton.IsEnabled = false;
        await session.DisconnectAsync();
        SpecView.Clear();
    }

    private void Setup_Click(object sender, RoutedEventArgs e) => OpenSetup();

    private void OpenSetup(string? tab = null)
    {
        // A pending delayed save is written first, so the reload on Cancel doesn't lose recent
        // slider or filter changes.
        if (settingsDirty) { settingsDirty = false; SaveSettings(); }
        // Setup edits this same settings object and gets a callback that stops the remote display.
        var dlg = new SetupWindow(settings, tab, () => session.StopCyd()) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            // The settings are saved the moment Setup closes (it applies options to the live
            // settings object, so no still-open tab loses its work). Then: the lists.
            SaveSettings();
            // The profile is reselected by name after the list is rebuilt, because LoadProfiles
            // would otherwise select the last used one.
            var keep = (ProfileBox.SelectedItem as NodeProfile)?.Name;
            LoadProfiles();
            var again = settings.Profiles.FirstOrDefault(p => p.Name == keep);
            if (again != null) ProfileBox.SelectedItem = again;
            BuildMacros();
            BuildFavorites();
            UpdateFooterStatic();
            // Clearing the signature forces UpdateRecButton to redo its tooltip, whose schedule
            // text may have changed.
            recButtonSig = "";
            UpdateRecButton();
            if (settings.CydEnabled) session.StartCyd(settings.CydPort); else session.StopCyd();
            if (session.Connected)
                session.Log("Settings saved. Device, PTT, safety and AMI changes apply on the next Connect.");
        }
        else
        {
            // Cancel: reload from disk to drop what Setup changed in the live object, rebuild what
            // shows settings, and restart the display only if the reloaded settings want it on and
            // it is currently off.
            settings = AppSettings.Load();   // discard unsaved edits
            LoadProfiles();
            BuildMacros();
            if (settings.CydEnabled && session.CydStatus == "off") session.StartCyd(settings.CydPort);
            BuildFavorites();
        }
    }

    /// <summary>
    /// Slider values snap to whole dB: 3 reads "+3 dB", -5 reads "-5 dB", 0 reads "0 dB".
    /// </summary>
    private static string DbLabel(double db) => db == 0 ? "0 dB" : $"{(db > 0 ? "+" : "")}{db:0} dB";

    /// <summary>The reason shown under Mic test / level check (cleared by the next transmission report).</summary>
    private string? levelNote;
    private SolidColorBrush levelNoteBrush = Pal.Accent;
    /// <summary>
    /// Snapshot of the transmission report when the note was shown; Refresh drops the note as soon
    /// as either value differs, which happens after a new transmission.
    /// </summary>
    private double? noteTxDb;   // the report a check note was written next to: a new transmission clears the note
    private double noteTxPk;
    /// <summary>
    /// Set while a level check runs; Refresh counts down to it and calls FinishLevelCheck when it
    /// reaches zero.
    /// </summary>
    private DateTime? levelCheckEndsAt;

    /// <summary>The RMS level (dB) a level check sets the mic gain toward.</summary>
    private const double LevelTarget = ParrotScale.Target;

    /// <summary>
    /// Besides showing the note, it speaks it and snapshots the current report, so the report
    /// already on screen doesn't clear the note straight away.
    /// </summary>
    private void ShowLevelNote(string text, SolidColorBrush brush)
    { levelNote = text; levelNoteBrush = brush; Speak(text); noteTxDb = session.LastTxRmsDb; noteTxPk = session.LastTxPeakDb; }

    private void LevelCheck_Click(object sender, RoutedEventArgs e)
    {
        // A second press during the countdown cancels: the session's measurement is finished and
        // its result thrown away.
        if (levelCheckEndsAt.HasValue)
        {
            levelCheckEndsAt = null;
            session.FinishLevelCheck();
            session.Log("Level check: cancelled - nothing changed.");
            LevelCheckButton.Content = "Level check";
            ShowLevelNote("Level check cancelled.", Pal.Amber);
            return;
        }
        // StartLevelCheck is only asked when connected; if either fails nothing starts and the
        // note explains what to do.
        if (!session.Connected || !session.StartLevelCheck())
        { ShowLevelNote("Connect to a node first. The level check listens to your mic through the same path as a transmission, but sends nothing.", Pal.Amber); return; }
        levelCheckEndsAt = DateTime.Now.AddSeconds(10);
        ShowLevelNote("Level check: talk normally for 10 seconds, the way you would on the net. Nothing is being transmitted.", Pal.Accent);
    }

    /// <summary>The measurement is done (10 s elapsed): read it and set the mic gain.</summary>
    private void FinishLevelCheck()
    {
        levelCheckEndsAt = null;
        LevelCheckButton.Content = "Level check";
        // The gain is read before FinishLevelCheck so the measured level is tied to the gain it
        // was measured at.
        double gainWas = session.CurrentGainDb;
        var heard = session.FinishLevelCheck();
        // Null means too little speech was heard; the gain is left as it was.
        if (heard == null)
        {
            session.Log("Level check: not enough speech heard - nothing changed.");
            ShowLevelNote("Level check: I didn't hear enough talking (need about 2 seconds or more). Nothing changed - try again.", Pal.Amber);
            return;
        }
        // The gain needed is the distance to LevelTarget, rounded to whole dB for the slider:
        // heard -32 dB at +2 dB gain gives 2 + (-26 - (-32)) = +8 dB.
        double want = Math.Round(gainWas + (LevelTarget - heard.Value));   // measured level + needed change
        // Clamped to the slider's -12..+12 range: heard -40 dB at 0 dB wants +14 and gets +12.
        double set = Math.Clamp(want, MicGainSlider.Minimum, MicGainSlider.Maximum);   // the slider's own range
        // Setting the slider runs MicGain_Changed, which sends the gain to the session and marks
        // settings dirty.
        MicGainSlider.Value = set;
        // Predicted level after the change: in the clamped example, -40 + (12 - 0) = -28 dB.
        double will = heard.Value + (set - gainWas);
        string note = $"Level check: you measured {heard:0.0} dB at {DbLabel(gainWas)} gain. Mic gain set to {DbLabel(set)}, so you should land near {will:0} dB (\"{IaxTest.ParrotScale.Verdict(will)}\").";
        // want differs from set only when clamped, so these two notes mark the slider's top and
        // bottom ends.
        if (want > set) note += " That's the slider's top - raise the Windows recording level or the RODECaster mic gain.";
        if (want < set) note += " That's the slider's bottom - lower the Windows recording level (Setup > Audio can hold it) or the RODECaster mic gain.";
        session.Log($"Level check: measured {heard:0.0} dB at gain {gainWas:+0;-0;0} dB -> mic gain set to {set:+0;-0;0} dB (expect about {will:0.0} dB).");
        // Green only when the whole correction fit within the slider; amber when it was clamped.
        ShowLevelNote(note, want == set ? Pal.Green : Pal.Amber);
    }

    /// <summary>The running mic test's live level (-90 when none), for the meter.</summary>
    private double micTestLevelValue = -90;
    /// <summary>
    /// Written from the mic test's level callback, which may be off the UI thread, and read by
    /// Refresh on the UI thread, hence the Volatile read and write.
    /// </summary>
    private double micTestLevel => Volatile.Read(ref micTestLevelValue);
    /// <summary>
    /// Non-null while a mic test runs: ConnectProfileAsync refuses to connect, Refresh feeds the
    /// mic meter from micTestLevel, and a second click cancels through it.
    /// </summary>
    private CancellationTokenSource? micTestCts;

    private async void MicTest_Click(object sender, RoutedEventArgs e)
    {
        // The button's second function: cancel a running mic test.
        if (micTestCts != null) { micTestCts.Cancel(); return; }

        // The countdown timer only relabels the button; the test's own timing is in
        // RunMicTestAsync.
        MicTestButton.Content = "Stop";
        var countdown = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        DateTime ends = DateTime.Now.AddSeconds(11);
        countdown.Tick += (_, _) =>
        {
            // Ceiling keeps the number from showing 0 early: it counts 11 down to 1, and at 0 the
            // last label is left until the test moves on.
            int left = Math.Max(0, (int)Math.Ceiling((ends - DateTime.Now).TotalSeconds));
            if (left > 0) MicTestButton.Content = $"Talk... {left}";
        };
        countdown.Start();

        MicTest.Result r;
        // The field and the local are the same source, so a second click cancels this very test;
        // using disposes it when the method ends.
        using var cts = micTestCts = new CancellationTokenSource();
        try
        {
            // The callbacks can arrive off the UI thread: warnings and state text are queued with
            // BeginInvoke, while the level goes straight into the volatile field.
            r = await session.RunMicTestAsync(
                m => Dispatcher.BeginInvoke(new Action(() => session.Log("WARNING: " + m))),
                m => Dispatcher.BeginInvoke(new Action(() => session.Log("WARNING: " + m))),
                db => Volatile.Write(ref micTestLevelValue, db),
                state => Dispatcher.BeginInvoke(new Action(() =>
                {
                    // When playback starts, the talk countdown stops and the button shows Playing.
                    if (state.StartsWith("Playing")) { countdown.Stop(); MicTestButton.Content = "Playing..."; }
                    ShowLevelNote("Mic test: " + state, Pal.Accent);
                })),
                cts.Token);
        }
        finally { micTestCts = null; countdown.Stop(); MicTestButton.Content = "Mic test"; }
        await Dispatcher.BeginInvoke(new Action(() => MicMeter.Db = -90));
        if (r.Cancelled) { ShowLevelNote("Mic test stopped.", Pal.Amber); session.Log("Mic test: stopped - nothing was sent."); return; }
        // Length of the live part in seconds to one decimal: 12340 ms to 17340 ms gives 5.0 s.
        double len = Math.Round((r.LiveEndMs - r.LiveStartMs) / 1000.0, 1);
        string how = r.Live ? $"as sent: {len} s, millisecond timing (PFF8), nothing left the box" : $"saved WAV only: {r.Reason}";
        session.Log($"Mic test: heard the mic at {r.PeakDb:0.0} dB peak at gain {r.GainDb:+0;-0;0} dB ({r.PeakLevel}). {how}. {r.PathWav}");
        // ResultBrush names a color; anything other than Green or Red shows amber.
        ShowLevelNote(r.Summary, IaxTest.MicTest.ResultBrush(r) == "Green" ? Pal.Green
            : IaxTest.MicTest.ResultBrush(r) == "Red" ? Pal.Red : Pal.Amber);
        if (r.TowardsBusy)
            session.Log("WARNING: audio is heading toward BusyLED — Reduce mic gain (did previously)（reduce -5~10 db a try) before transmitting.");
        // Only a test that wasn't stopped gets here, so only that lifts the first-use hold on PTT.
        settings.MicTestDone = true;
        SaveSettings();
    }

    /// <summary>Shows the Big hub reminder: what goes out, and the on-air reminders.
    /// Ticking "don't show again" turns it off for every hub.</summary>
    private void ShowBigHub(string hub, int count, bool cut)
    {
        // A modal window built in code; the title and heading add "+" or "or more" when the link
        // count was cut short.
        var w = new System.Windows.Window
        {
            Title = $"Big hub: {count}{(cut ? "+" : "")} nodes on {hub}", Owner = this, Width = 520,
            SizeToContent = System.Windows.SizeToContent.Height, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            ResizeMode = System.Windows.ResizeMode.NoResize, ShowInTaskbar = false
        };
        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(18) };
        string head = $"Node {hub} has {count}{(cut ? " or more" : "")} nodes linked. Everything you send goes out across all of them.";
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = head, TextWrapping = System.Windows.TextWrapping.Wrap, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 0, 0, 10) });
        // At most five on-air tips are listed.
        foreach (var tip in IaxTest.OnAirTips.Points.Take(5))
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "•  " + tip, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 6) });
        var never = new System.Windows.Controls.CheckBox { Content = "Don't show this again for any hub", Margin = new System.Windows.Thickness(0, 8, 0, 12) };
        panel.Children.Add(never);
        // IsDefault and IsCancel let both Enter and Escape close it.
        var ok = new System.Windows.Controls.Button { Content = "Got it", IsDefault = true, IsCancel = true, MinWidth = 100, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        ok.Click += (_, _) => w.Close();
        panel.Children.Add(ok);
        w.Content = panel;
        // Focus moves to the button once shown, so keyboard and screen-reader users start there.
        w.Loaded += (_, _) => ok.Focus();
        Speak(head + " On-air reminders are shown.", important: true);
        w.ShowDialog();
        // The hub is remembered as seen whatever was chosen; the checkbox additionally turns the
        // reminder off for every hub.
        if (!settings.BigHubsSeen.Contains(hub)) settings.BigHubsSeen.Add(hub);
        if (never.IsChecked == true) settings.BigHubNever = true;
        SaveSettings();
    }

    /// <summary>The footer's CYD line: click to turn the remote display on or off (with no port
    /// chosen yet, Setup opens on its tab).</summary>
    private void CydToggle_Click(object sender, MouseButtonEventArgs e)
    {
        // Any status other than "off" means the display is running: a click turns it off and saves
        // that choice.
        if (session.CydStatus != "off") { session.StopCyd(); settings.CydEnabled = false; SaveSettings(); return; }
        // With no port chosen, Setup opens on that tab instead of starting the display.
        if (settings.CydPort.Trim().Length == 0)
        {
            System.Windows.MessageBox.Show(this, "Pick the CYD's COM port first. Setup will open on the Display tab.",
                "AllStar Desktop");
            OpenSetup("Display");
            return;
        }
        settings.CydEnabled = true;
        SaveSettings();
        session.StartCyd(settings.CydPort);
    }

    // ---------------- gains / filter / spectrum ----------------

    private bool uiReady;

    /// <summary>
    /// Also reached from a face's dial through its two-way binding and from the level check; the
    /// session gets the new gain at once, while the save waits for MarkDirty's countdown.
    /// </summary>
    private void MicGain_Changed(object? sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!uiReady) return;
        settings.MicGainDb = e.NewValue;
        session.SetMicGainDb(e.NewValue);
        MicGainText.Text = DbLabel(e.NewValue);
        MarkDirty();
    }

    private void Volume_Changed(object? sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!uiReady) return;
        settings.VolumeDb = e.NewValue;
        session.SetVolumeDb(e.NewValue);
        VolumeText.Text = DbLabel(e.NewValue);
        MarkDirty();
    }

    private void LowCut_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // The pattern both checks the selection and pulls the cutoff out of its Tag; an item
        // without an int Tag is ignored.
        if (!uiReady || LowCutBox.SelectedItem is not System.Windows.Controls.ComboBoxItem { Tag: int hz }) return;
        settings.LowCutHz = hz;
        session.SetLowCut(hz);
        session.Log(hz == 0 ? "Low cut off." : $"Low cut set to {hz} Hz.");
        MarkDirty();
    }

    private void SpecSource_Checked(object? sender, RoutedEventArgs e)
    {
        if (!uiReady) return;
        // Worked out from all three buttons rather than from the sender, so the result doesn't
        // depend on which radio fired.
        string s = SrcRx.IsChecked == true ? "rx" : SrcMic.IsChecked == true ? "mic" : "auto";
        settings.SpectrumSource = s;
        session.SpectrumSource = s;
        MarkDirty();
    }

    private void SpecView_Checked(object? sender, RoutedEventArgs e)
    {
        if (!uiReady) return;
        SpecView.Waterfall = ViewWf.IsChecked == true;
        settings.SpectrumView = SpecView.Waterfall ? "waterfall" : "bars";
        // Redraws at once, because no spectrum frame arrives to redraw it while not connected.
        SpecView.InvalidateVisual();
        MarkDirty();
    }

    // ---------------- spectrum view ----------------

    /// <summary>Labels the frequency scale under the spectrum (100 Hz to 4 kHz, log spaced).</summary>
    private void FreqAxis_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Labels are rebuilt from scratch on every resize.
        FreqAxis.Children.Clear();
        double w = FreqAxis.ActualWidth;
        // Too narrow to place the labels: the axis stays empty.
        if (w < 50) return;
        foreach (var (hz, label) in new[] { (100.0, "100"), (300.0, "300"), (500.0, "500"), (1000.0, "1k"),
                                            (2000.0, "2k"), (3000.0, "3k"), (4000.0, "4 kHz") })
        {
            // Log position from 100 Hz at 0 to 4 kHz at full width, since 4000 / 100 = 40: 1 kHz
            // lands at log 10 / log 40, about 0.62 of the width.
            double x = Math.Log(hz / 100) / Math.Log(40) * w;
            var t = new TextBlock { Text = label, FontSize = 11, Foreground = MutedBrush,
                                    FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas") };
            // Measured first so the label can be centred on its position.
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Clamped so the end labels stay inside the canvas: "4 kHz" at x = w is pulled back to
            // w minus its own width.
            Canvas.SetLeft(t, Math.Clamp(x - t.DesiredSize.Width / 2, 0,
                Math.Max(0, w - t.DesiredSize.Width)));
            Canvas.SetTop(t, 3);
            FreqAxis.Children.Add(t);
        }
    }

    // ---------------- push to talk (flat view) ----------------

    private void Ptt_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Pressing while not connected does nothing; otherwise PTT is requested by setting
        // GuiDown, and the session's PTT logic decides whether to key.
        if (!session.Connected) return;
        // Capturing the mouse means the release is seen even if the pointer leaves the button, so
        // a hold can't stay stuck on.
        PttButton.CaptureMouse();
        session.Ptt.GuiDown = true;
        e.Handled = true;
    }

    private void Ptt_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Releases on any button up, captured or not.
        session.Ptt.GuiDown = false;
        if (PttButton.IsMouseCaptured) PttButton.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture, for example to another window or a dialog, releases PTT.
    /// </summary>
    private void Ptt_LostCapture(object? sender, System.Windows.Input.MouseEventArgs e) => session.Ptt.GuiDown = false;

    private void Ptt_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter and Space act as PTT keys; other keys pass through untouched.
        if (e.Key != Key.Enter && e.Key != Key.Space) return;
        e.Handled = true;
        // Held keys repeat KeyDown; repeats are marked handled and ignored.
        if (e.IsRepeat) return;
        if (!session.Connected) { Speak("Not connected.", important: true); return; }
        session.Ptt.GuiDown = true;
    }

    private void Ptt_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter && e.Key != Key.Space) return;
        session.Ptt.GuiDown = false;
        e.Handled = true;
    }

    private void Ptt_LostFocus(object? sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // Leaving the button by keyboard releases PTT, unless a mouse hold still owns it.
        if (!PttButton.IsMouseCaptured) session.Ptt.GuiDown = false;
    }

    // ---------------- spoken announcements ----------------

    /// <param name="everythingOnly">Events that come with every keyup/keydown or receive start/end:
    /// spoken only at the "all" level, so they can't compete with the screen reader.</param>
    private void Speak(string text, bool important = false, bool everythingOnly = false)
    {
        var level = settings.SpeakEvents;
        // SpeakEvents "off" silences everything, "all" speaks everything, and any other value
        // speaks all but the everythingOnly events.
        if (level == "off" || (everythingOnly && level != "all")) return;
        Announcer.Say(this, text, important);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled as a preview, so these shortcuts work wherever focus is, before the focused
        // control sees the key.
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        if (e.Key == Key.F2)   // read the node and state out loud now
        { Announcer.Say(this, StatusSummary(), important: true); e.Handled = true; return; }
        // A skin's own keys come first (its function keys, Alt+1..9 for its memories).
        if (FaceFunctionKey(e)) { }
        else if (ctrl && e.Key == Key.L)
        {
            // Ctrl+L goes to the node entry of whichever layout is showing.
            if (SkinActive) { face!.NodeEntry.Focus(); face.NodeEntry.SelectAll(); }
            else { NodeNumberBox.Focus(); NodeNumberBox.SelectAll(); }
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.K) { LevelCheck_Click(LevelCheckButton, new RoutedEventArgs()); e.Handled = true; }
        else if (ctrl && e.Key == Key.R) { ToggleRecording(); e.Handled = true; }
        else if (ctrl && e.Key == Key.P) { (SkinActive ? face!.Ptt : PttButton).Focus(); e.Handled = true; }
        else if (ctrl && e.Key == Key.G) { (SkinActive ? face!.MicGain : MicGainSlider).Focus(); e.Handled = true; }
    }

    /// <summary>The connection type badge beside the status: the live connection's profile, or the
    /// selected one when not connected. Redone only when something in it changes.</summary>
    private void UpdateModeBadge(SessionState st, bool otherProfile)
    {
        // The live profile is shown only while it is in a call (connecting, connected or closing);
        // otherwise the selected one.
        bool live = session.Profile is not null && st is SessionState.Connecting or SessionState.Connected or SessionState.Closing;
        var shown = live ? session.Profile : ProfileBox.SelectedItem as NodeProfile;
        var selected = ProfileBox.SelectedItem as NodeProfile;
        // Appended on every call, because Refresh rewrites StatusText just before calling this.
        if (otherProfile && selected != null)
            StatusText.Text += "  ·  " + selected.Name + " is selected: press Switch to use it";
        // Everything the badge depends on, joined; the same string as last time means nothing to
        // redo, and no profile gives an empty signature that hides the badge.
        string sig = shown != null ? $"{live}|{shown.Name}|{shown.Kind}|{shown.Node}|{session.Target}|{otherProfile}|{selected?.Name}" : "";
        if (sig == modeBadgeSig) return;
        modeBadgeSig = sig;
        if (shown == null) { ModeBadge.Visibility = Visibility.Collapsed; return; }
        ModeBadge.Visibility = Visibility.Visible;
        ModeText.Text = Session.ModeBadge(shown);
        var tint = shown.IsNodeMode ? Pal.Green : shown.IsAppAuth ? Pal.B(180, 140, 255, 255) : Pal.Accent;
        // Not live: grey text and a faint border with no fill; live: the type's tint, with the
        // same tint at low alpha as background.
        ModeText.Foreground = live ? tint : MutedBrush;
        ModeBadge.BorderBrush = live ? tint : Pal.B(147, 164, 184, 85);
        ModeBadge.Background = live ? Pal.B(tint.Color.R, tint.Color.G, tint.Color.B, 38) : System.Windows.Media.Brushes.Transparent;
        string desc = Session.ModeDescription(shown, live ? session.Target : "");
        ModeBadge.ToolTip = live ? desc : "Not connected. Selected profile: " + desc;
        // Screen readers get the connection type as the badge's name and the description as its
        // help.
        System.Windows.Automation.AutomationProperties.SetName(ModeBadge, (live ? "Connection type: " : "Selected profile type: ") + ModeText.Text);
        System.Windows.Automation.AutomationProperties.SetHelpText(ModeBadge, desc);
    }

    /// <summary>The node/state line as a screen reader would read it (F2, and the hub's Status button).</summary>
    private string StatusSummary()
    {
        // Built in reading order: the mode description first when in a call, then status,
        // activity, links, last level, gain and any recording.
        var parts = new List<string> { session.StatusText + "." };
        if (session.Profile is { } p && session.State is SessionState.Connected or SessionState.Connecting)
            parts.Insert(0, Session.ModeDescription(p, session.Target));
        if (session.Connected)
        {
            // Transmitting takes precedence over receiving in what is read.
            if (session.Keyed) parts.Add($"Transmitting, {(int)session.KeyedSeconds} seconds.");
            else parts.Add(session.RxActive ? $"Receiving, {session.RxDb:0} dB." : "Channel clear.");
            // Monitor-only links are marked, and nodes behind the direct links are counted when
            // the session reports any.
            if (session.DirectLinks.Count > 0)
                parts.Add("Linked to " + string.Join(", ", session.DirectLinks.Select(
                    l => NodeWithName(l.Node) + (l.Mode == "Monitor" ? " monitor only" : "")))
                    + (session.BehindCount > 0 ? $", plus {session.BehindCount} nodes behind them." : "."));
            else parts.Add("No links reported.");
            if (session.LastTxRmsDb is double db)
            {
                parts.Add($"Last transmission: {ParrotScale.Verdict(db)}, {db:0} dB.");
            }
            parts.Add("Mic gain " + DbLabel(MicGainSlider.Value) + ".");
        }
        // A running recording is mentioned even when not connected.
        if (recorder != null) parts.Add($"Recording {recorder.Info.Show}, {Spoken(recorder.Length)}.");
        return string.Join(" ", parts);
    }

    /// <summary>A node number's name (favorites' names) for what gets spoken and logged.</summary>
    private string NodeWithName(string node)
    {
        // A favorite with a blank label adds no name.
        var label = settings.Favorites.FirstOrDefault(f => f.Node == node)?.Label ?? "";
        return label.Trim().Length > 0 ? node + " " + label : node;
    }

    /// <summary>State and direct-link announcements: watched on each slow refresh, so they follow the log.</summary>
    private SessionState lastSpokenState = SessionState.Idle;
    private (double? Max, double Peak) lastSpokenReport;
    private bool lastSpokenKeyed, lastSpokenRx;
    private HashSet<string>? lastSpokenLinks;

    private void SpeakChanges()
    {
        var st = session.State;
        // Each state transition is spoken once. Connected also plays a rising tone cue when sound
        // cues are on, and resets the link and report baselines so the first look after connecting
        // isn't announced as changes.
        if (st != lastSpokenState)
        {
            if (st == SessionState.Connected) { Speak(session.StatusText + ".", important: true); if (settings.SoundCues) session.Tones((660, 80), (0, 40), (990, 120)); lastSpokenLinks = null; lastSpokenReport = (session.LastTxRmsDb, session.LastTxPeakDb); }
            else if (st == SessionState.ErrorState) Speak(session.StatusText, important: true);
            else if (st == SessionState.Idle && lastSpokenState is SessionState.Connected or SessionState.Closing) Speak("Disconnected.", important: true);
            lastSpokenState = st;
        }
        // The rest applies only while connected; the remembered values keep their old contents
        // until the next connect.
        if (st != SessionState.Connected) return;

        bool keyed = session.Keyed;
        // Only keying up is spoken; unkeying just updates the flag.
        if (keyed != lastSpokenKeyed) { if (keyed) Speak("Transmitting.", everythingOnly: true); lastSpokenKeyed = keyed; }

        var report = (session.LastTxRmsDb, session.LastTxPeakDb);
        // A new transmission report, meaning either value changed, is spoken once, provided it has
        // an RMS level.
        if (report != lastSpokenReport && session.LastTxRmsDb is double vRms)
        {
            Speak($"Level {IaxTest.ParrotScale.Verdict(vRms)}, {vRms:0} dB.");
            lastSpokenReport = report;
        }

        bool rx = session.RxActive;
        if (rx != lastSpokenRx) { Speak(rx ? "Receiving." : "Clear.", everythingOnly: true); lastSpokenRx = rx; }

        var links = session.DirectLinks.Select(l => l.Node).ToHashSet();
        // Until AMI is ready the link list isn't taken as a baseline; after that, added and
        // removed nodes are found by set difference and spoken.
        if (lastSpokenLinks == null) { if (session.AmiReady) lastSpokenLinks = links; }   // first look after connecting: take it in silently
        else
        {
            foreach (var added in links.Except(lastSpokenLinks)) Speak("Linked to " + NodeWithName(added) + ".");
            foreach (var gone in lastSpokenLinks.Except(links)) Speak("Unlinked " + NodeWithName(gone) + ".");
            lastSpokenLinks = links;
        }
    }

    /// <summary>Moments worth announcing are logged; reactions (timeout warnings, declined keying) are spoken from the log line.</summary>
    private void SpeakLogLine(string line)
    {
        // Matches fixed phrases the session writes to its log, so changing those log texts
        // silences these announcements.
        if (line.Contains("TX timeout in 10 s")) Speak("Transmit timeout in 10 seconds.", important: true);
        else if (line.Contains("TX  <<< unkeyed") && line.Contains("TX timeout")) Speak("Transmit timed out. Release the footswitch to reset.", important: true);
        else if (line.Contains("NOT KEYING:")) { Speak("Not transmitting. " + line[(line.IndexOf("NOT KEYING:") + 11)..].Trim(), important: true); if (settings.SoundCues) session.Tones(new[] { (300, 120), (0, 60), (300, 120) }); }
        else if (line.Contains("AMI:") && (line.Contains("failed") || line.Contains("error") || line.Contains("refused")))
            Speak(line[line.IndexOf("AMI:")..], important: true);
    }

    /// <summary>The node number typed in the box (digits only).</summary>
    private string NodeBoxValue => new string(NodeNumberBox.Text.Where(char.IsDigit).ToArray());

    /// <summary>Connect to the typed node through the app's own AMI link command.
    /// A node-mode or AppAuth profile (both log in as a user, not the node's AMI) calls the node
    /// by IAX instead: carried directly, without switching the profile.</summary>
    private async void NodeConnect_Click(object sender, RoutedEventArgs e)
    {
        // Node-mode and AppAuth profiles connect directly with the typed node as target; any other
        // profile asks the node's AMI to link it.
        if (NodeBoxValue.Length == 0) { session.Log("Type a node number first."); return; }
        if (ProfileBox.SelectedItem is NodeProfile p && p.CallsAnyNode) { await ConnectProfileAsync(p, NodeBoxValue); return; }
        await session.AmiLinkAsync(NodeBoxValue, monitorOnly: false);
    }

    private async void NodeMonitor_Click(object sender, RoutedEventArgs e)
    {
        if (NodeBoxValue.Length == 0) { session.Log("Type a node number first."); return; }
        // Only node mode monitors by direct call; other profiles use the AMI monitor link, and
        // Refresh keeps this button disabled for AppAuth.
        if (ProfileBox.SelectedItem is NodeProfile p && p.IsNodeMode) { await ConnectProfileAsync(p, NodeBoxValue, monitorOnly: true); return; }
        await session.AmiLinkAsync(NodeBoxValue, monitorOnly: true);
    }

    private async void NodeDisconnect_Click(object sender, RoutedEventArgs e)
    {
        // While calling another node (node mode / AppAuth), the link here is the connection to
        // that node: Disconnect is the way off, not AMI-unlinking the local node.
        if (session.CallsAnyNode) { await session.DisconnectAsync(); SpecView.Clear(); return; }
        if (NodeBoxValue.Length == 0) { session.Log("Type a node number first."); return; }
        await session.AmiUnlinkAsync(NodeBoxValue);
    }

    private void NodeNumberBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the box connects; the skin's node entry uses this same handler.
        if (e.Key == Key.Enter) { NodeConnect_Click(sender, e); e.Handled = true; }
    }

    private async void DisconnectAll_Click(object sender, RoutedEventArgs e)
    {
        // No direct links: nothing to ask about.
        if (session.DirectLinks.Count == 0) return;
        // Asks first; only Yes goes on to unlink every direct link.
        if (System.Windows.MessageBox.Show(this, $"Disconnect all {session.DirectLinks.Count} direct link(s) from node {session.Profile?.Node}?", "AllStar Desktop", System.Windows.MessageBoxButton.YesNo) != System.Windows.MessageBoxResult.Yes) return;
        await session.AmiUnlinkAllAsync();
    }

    private void LinkedList_Click(object sender, RoutedEventArgs e)
    {
        // LinkedRaw is the session's linked-node text, split into a list for this message.
        var links = Session.SplitLinks(session.LinkedRaw);
        string body = links.Count == 0 ? "No links." : $"{links.Count} nodes:\n\n" + string.Join(", ", links);
        System.Windows.MessageBox.Show(this, body, "Linked nodes");
    }

    /// <summary>The favorites bar: each favorite as a button (click puts it in the node box; right-click
    /// to connect, monitor, rename or remove), then a + button that adds the box's node.</summary>
    private void BuildFavorites()
    {
        // Rebuilt whole on every change; each button's handlers capture their own FavoriteNode, so
        // rename and remove edit that entry in settings.Favorites.
        FavPanel.Children.Clear();
        // Entries with a blank node are skipped here but stay in settings.
        foreach (var fav in settings.Favorites.Where(f => f.Node.Trim().Length > 0))
        {
            object content;
            // A named favorite shows its name over the number; an unnamed one shows only the
            // number.
            if (fav.Label.Trim().Length > 0)
            {
                var twoLines = new System.Windows.Controls.StackPanel();
                twoLines.Children.Add(new System.Windows.Controls.TextBlock { Text = fav.Label, FontWeight = System.Windows.FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                twoLines.Children.Add(new System.Windows.Controls.TextBlock { Text = fav.Node, FontSize = 11, Foreground = MutedBrush, FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
                content = twoLines;
            }
            else content = fav.Node;

            var btn = new System.Windows.Controls.Button
            {
                Content = content, Margin = new System.Windows.Thickness(0, 0, 6, 6), Padding = new System.Windows.Thickness(12, 4, 12, 4), MinWidth = 64,
                ToolTip = "Click: put " + fav.Node + " in the box. Right-click to connect, monitor, rename or remove."
            };
            System.Windows.Automation.AutomationProperties.SetName(btn, fav.Label.Trim().Length > 0 ? "Favorite " + fav.Label + ", node " + fav.Node : "Favorite node " + fav.Node);
            System.Windows.Automation.AutomationProperties.SetHelpText(btn, "Press to put the node in the box. Shift F10 or the Applications key for connect, monitor, rename and remove.");
            btn.Click += (_, _) => { NodeNumberBox.Text = fav.Node; Speak("Node " + fav.Node + " in the box."); };

            var menu = new System.Windows.Controls.ContextMenu();
            var connect = new System.Windows.Controls.MenuItem { Header = "Connect " + fav.Node };
            connect.Click += async (_, _) =>
            {
                // Same rule as the node box: a calling profile puts the node in the box and
                // connects to it directly, anything else links it by AMI.
                if (ProfileBox.SelectedItem is NodeProfile p && p.CallsAnyNode) { NodeNumberBox.Text = fav.Node; await ConnectProfileAsync(p, fav.Node); }
                else await session.AmiLinkAsync(fav.Node, monitorOnly: false);
            };
            var monitor = new System.Windows.Controls.MenuItem { Header = "Monitor " + fav.Node };
            // Monitor from a favorite always goes through AMI.
            monitor.Click += async (_, _) => await session.AmiLinkAsync(fav.Node, monitorOnly: true);
            var rename = new System.Windows.Controls.MenuItem { Header = "Rename..." };
            rename.Click += (_, _) =>
            {
                var name = Prompt.Ask(this, "Favorite name", "Name for node " + fav.Node + " (for example \"WIN System\"). Leave blank for none.", fav.Label);
                // Null means the prompt was cancelled; an empty answer is kept and clears the
                // name.
                if (name == null) return;
                fav.Label = name;
                SaveSettings();
                BuildFavorites();
                // Link cards show favorite names, so they are redrawn on the next slow pass.
                linkSignature = "";
            };
            var remove = new System.Windows.Controls.MenuItem { Header = "Remove from favorites" };
            remove.Click += (_, _) => { settings.Favorites.Remove(fav); SaveSettings(); BuildFavorites(); };
            menu.Items.Add(connect); menu.Items.Add(monitor); menu.Items.Add(new System.Windows.Controls.Separator()); menu.Items.Add(rename); menu.Items.Add(remove);
            btn.ContextMenu = menu;
            FavPanel.Children.Add(btn);
        }

        var add = new System.Windows.Controls.Button
        {
            Content = "+", Margin = new System.Windows.Thickness(0, 0, 6, 6), Padding = new System.Windows.Thickness(12, 4, 12, 4),
            ToolTip = "Add the node number in the box to favorites"
        };
        add.Click += (_, _) =>
        {
            // Adds the box's digits; an empty box or a node already saved is refused with a log
            // line.
            string n = NodeBoxValue;
            if (n.Length == 0) { session.Log("Type a node number, then press + to save it as a favorite."); return; }
            if (settings.Favorites.Any(f => f.Node == n)) { session.Log(n + " is already a favorite. Right-click it to rename."); return; }
            var label = Prompt.Ask(this, "Add favorite", "Name for node " + n + " (for example \"WIN System\"). Leave blank for none.", "");
            if (label == null) return;
            settings.Favorites.Add(new FavoriteNode { Node = n, Label = label });
            SaveSettings();
            BuildFavorites();
            linkSignature = "";
        };
        System.Windows.Automation.AutomationProperties.SetName(add, "Add the node in the box to favorites");
        FavPanel.Children.Add(add);
    }

    /// <summary>The direct-link cards: rebuilt when the links change, otherwise only their times update.</summary>
    private void RebuildLinks()
    {
        var links = session.DirectLinks;
        // The signature covers node, mode and the behind count but not the linked times, which
        // change all the time: links 123 TX/RX and 456 Monitor with 20 behind give
        // "123,TX/RX|456,Monitor#20".
        string sig = string.Join("|", links.Select(l => l.Node + "," + l.Mode)) + "#" + session.BehindCount;
        // Same links and the same number of cards: only the time texts are refreshed, found
        // through each card's Tag.
        if (sig == linkSignature && LinkPanel.Children.Count == links.Count)
        {
            for (int i = 0; i < links.Count; i++)
                if (LinkPanel.Children[i] is System.Windows.Controls.Border { Tag: System.Windows.Controls.TextBlock shownTime }) shownTime.Text = links[i].Time;
            return;
        }
        linkSignature = sig;
        LinkPanel.Children.Clear();
        int behind = session.BehindCount;
        foreach (var link in links)
        {
            var row = new System.Windows.Controls.Grid();
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

            // Transceive links get the accent badge; any other mode the plain one.
            bool full = link.Mode == "TX/RX";
            var mode = new System.Windows.Controls.Border
            {
                Background = full ? Pal.Accent : LineBrush, CornerRadius = new System.Windows.CornerRadius(4), Padding = new System.Windows.Thickness(6, 1, 6, 1),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 10, 0),
                Child = new System.Windows.Controls.TextBlock { Text = link.Mode, FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = full ? Pal.B(6, 34, 42, 255) : TextBrush }
            };

            var name = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            name.Children.Add(new System.Windows.Controls.TextBlock { Text = link.Node, FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas") });
            string label = settings.Favorites.FirstOrDefault(f => f.Node == link.Node)?.Label ?? "";
            if (label.Trim().Length > 0)
                name.Children.Add(new System.Windows.Controls.TextBlock { Text = "  " + label, FontSize = 13, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            // The behind count is shown only when there is a single direct link, the one they are
            // all behind.
            if (links.Count == 1 && behind > 0)
                name.Children.Add(new System.Windows.Controls.TextBlock { Text = $"  +{behind} behind it", FontSize = 12, Foreground = MutedBrush, VerticalAlignment = System.Windows.VerticalAlignment.Center });

            var time = new System.Windows.Controls.TextBlock
            {
                Text = link.Time, FontSize = 12, Foreground = MutedBrush, FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(8, 0, 8, 0)
            };
            var unlink = new System.Windows.Controls.Button
            {
                Content = "✕", Padding = new System.Windows.Thickness(8, 2, 8, 2), Foreground = Pal.B(255, 138, 138, 255),
                ToolTip = "Disconnect " + link.Node
            };
            System.Windows.Automation.AutomationProperties.SetName(unlink, "Unlink " + NodeWithName(link.Node));
            // Each card's button unlinks its own node through AMI.
            unlink.Click += async (_, _) => await session.AmiUnlinkAsync(link.Node);

            System.Windows.Controls.Grid.SetColumn(mode, 0);
            System.Windows.Controls.Grid.SetColumn(name, 1);
            System.Windows.Controls.Grid.SetColumn(time, 2);
            System.Windows.Controls.Grid.SetColumn(unlink, 3);
            row.Children.Add(mode); row.Children.Add(name); row.Children.Add(time); row.Children.Add(unlink);
            // The time TextBlock rides in Tag so the fast path above can update it without
            // rebuilding.
            LinkPanel.Children.Add(new System.Windows.Controls.Border
            {
                Background = Panel2, BorderBrush = Pal.Grid, BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(10),
                Padding = new System.Windows.Thickness(10, 8, 8, 8), Margin = new System.Windows.Thickness(0, 0, 0, 6),
                Child = row, Tag = time   // the time line, updated in place
            });
        }
    }

    // ---------------- DTMF keypad and macros ----------------

    private void BuildKeypad()
    {
        // Listed row by row to fill the four-column grid: three digits and a letter per row, with
        // * 0 # D on the bottom.
        string[] keys = { "1", "2", "3", "A", "4", "5", "6", "B", "7", "8", "9", "C", "*", "0", "#", "D" };
        foreach (var k in keys)
        {
            var btn = new System.Windows.Controls.Button { Content = k, Width = 46, Height = 36, FontSize = 15, FontWeight = System.Windows.FontWeights.Bold, Margin = new System.Windows.Thickness(2), Padding = new System.Windows.Thickness(0) };
            // Keys append to the box and move the caret to the end; nothing is sent until Send.
            btn.Click += (_, _) => { DtmfBox.Text += k; DtmfBox.CaretIndex = DtmfBox.Text.Length; };
            Keypad.Children.Add(btn);
        }
    }

    private async void DtmfSend_Click(object sender, RoutedEventArgs e)
    {
        string digits = DtmfBox.Text;
        // A box of only whitespace sends nothing; otherwise the text goes as typed, and the box
        // clears only after the send finishes.
        if (digits.Trim().Length == 0) return;
        await session.SendDtmfAsync(digits, settings.DtmfMethod);
        DtmfBox.Clear();
    }

    private void DtmfClear_Click(object sender, RoutedEventArgs e) => DtmfBox.Clear();

    private void DtmfBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { DtmfSend_Click(sender, e); e.Handled = true; }
    }

    private void BuildMacros()
    {
        MacroPanel.Children.Clear();
        // Only macros with both a label and digits get a button; when none qualify, a hint shows
        // instead.
        foreach (var macro in settings.Macros.Where(m => m.Label.Trim().Length > 0 && m.Digits.Trim().Length > 0))
        {
            var btn = new System.Windows.Controls.Button { Content = macro.Label, ToolTip = macro.Digits, MinWidth = 90, Margin = new System.Windows.Thickness(0, 0, 6, 6) };
            // The digits are taken now, so each button keeps sending its own macro.
            string digits = macro.Digits;
            btn.Click += async (_, _) => await session.SendDtmfAsync(digits, settings.DtmfMethod);
            MacroPanel.Children.Add(btn);
        }
        if (MacroPanel.Children.Count == 0)
            MacroPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Add macros in Setup.", Foreground = MutedBrush });
    }

    // ---------------- window options ----------------

    private void OnTopBox_Changed(object sender, RoutedEventArgs e)
    {
        Topmost = OnTopBox.IsChecked == true;
        settings.AlwaysOnTop = Topmost;
        // The save waits for uiReady, so the initial set in Window_Loaded doesn't write settings.
        if (uiReady) SaveSettings();
    }

    /// <summary>Mini mode: the spectrum and PTT only, in a narrow strip; off restores the saved size.</summary>
    private void MiniToggle_Changed(object sender, RoutedEventArgs e)
    {
        bool mini = MiniToggle.IsChecked == true;
        if (mini)
        {
            // The full size is remembered only from a normal window wider than 700, so turning
            // mini on from a maximized or already narrow window doesn't store the wrong size.
            if (WindowState == WindowState.Normal && ActualWidth > 700) { normalWidth = ActualWidth; normalHeight = ActualHeight; }
            RightPanel.Visibility = Visibility.Collapsed;
            RightColumn.Width = new GridLength(0);
            ControlsGrid.Visibility = Visibility.Collapsed;
            FooterBar.Visibility = Visibility.Collapsed;
            ProfileBox.Visibility = Visibility.Collapsed;
            DisconnectButton.Visibility = Visibility.Collapsed;
            ConnectButton.Visibility = Visibility.Collapsed;
            // Mini shrinks the spectrum row from 230 to 90, the PTT column from 230 to 160 and the
            // label font, and lets the height follow the content.
            SpecRow.Height = new GridLength(90);
            PttColumn.Width = new GridLength(160);
            PttButton.MinHeight = 120;
            PttLabel.FontSize = 28;
            MinWidth = 520;
            Width = 640;
            SizeToContent = SizeToContent.Height;
        }
        else
        {
            // Manual sizing goes first, otherwise SizeToContent would override the restored
            // height.
            SizeToContent = SizeToContent.Manual;
            RightPanel.Visibility = Visibility.Visible;
            RightColumn.Width = new GridLength(390);
            ControlsGrid.Visibility = Visibility.Visible;
            FooterBar.Visibility = Visibility.Visible;
            ProfileBox.Visibility = Visibility.Visible;
            DisconnectButton.Visibility = Visibility.Visible;
            ConnectButton.Visibility = Visibility.Visible;
            SpecRow.Height = new GridLength(230);
            PttColumn.Width = new GridLength(230);
            PttButton.MinHeight = 200;
            PttLabel.FontSize = 36;
            Width = normalWidth;
            Height = normalHeight;
        }
        settings.MiniMode = mini;
        if (uiReady) SaveSettings();
        // Skins have separate mini faces, so the current skin is applied again for the new mode;
        // save is false because the skin choice didn't change.
        ApplySkin(settings.Skin, save: false);
    }

    // ---------------- refresh ----------------

    /// <summary>Every timer tick: spectrum, meters and PTT look; every 3rd tick the log, status,
    /// buttons, links, footer and the skin's slow pass.</summary>
    private void Refresh()
    {
        tick++;
        // Runs on every tick to keep the Rec button's clock current; the scheduler inside it
        // limits itself to once a second.
        RecordingTick();
        bool connected = session.Connected;
        if (connected)
        {
            // The spectrum is fed only while connected; otherwise the last picture stays until
            // something clears it.
            var live = session.CurrentSpectrum;
            SpecView.Transmitting = session.SpectrumIsMic;
            SpecView.Update(live.Smoothed, live.Raw);
        }
        double rx = session.RxDb, mic = session.MicDb;
        // -90 dB is the floor for no signal; the readouts show "--" at or below -89.
        RxMeter.Db = connected ? rx : -90;
        RxMeter.InvalidateVisual();
        // During a mic test the meter shows the test's level instead of the session's.
        if (micTestCts != null) mic = micTestLevel;
        bool micLive = connected || micTestCts != null;
        MicMeter.Db = micLive ? mic : -90;
        MicMeter.InvalidateVisual();
        RxDbText.Text = !connected || rx <= -89 ? "--" : $"{rx:0} dB";
        MicDbText.Text = !micLive || mic <= -89 ? "--" : $"{mic:0} dB";

        // PTT look, first match wins: not connected, keyed, pressed but not keyed (the session
        // declined and logged why), or idle.
        if (!connected)
        {
            PttButton.Background = PttOffFill; PttButton.BorderBrush = LineBrush; pttGlow.Opacity = 0;
            PttLabel.Text = "PTT"; PttTime.Text = "connect first";
        }
        else if (session.Keyed)
        {
            PttButton.Background = PttKeyedFill; PttButton.BorderBrush = Pal.Red; pttGlow.Opacity = 0.75;
            PttLabel.Text = "ON AIR";
            int secs = (int)session.KeyedSeconds;
            // Time on air as mm:ss: 75 s shows 01:15.
            PttTime.Text = $"{secs / 60:00}:{secs % 60:00}";
        }
        else if (session.PttPressed)
        {
            PttButton.Background = PttBlockedFill; PttButton.BorderBrush = Pal.Amber; pttGlow.Opacity = 0;
            PttLabel.Text = "PTT"; PttTime.Text = "blocked - see log";
        }
        else
        {
            PttButton.Background = PttIdleFill; PttButton.BorderBrush = LineBrush; pttGlow.Opacity = 0;
            PttLabel.Text = "PTT";
            PttTime.Text = session.MonitorOnly ? "monitor only" : session.RxActive ? "receiving" : "hold / pedal / F12";
        }
        // The face's fast pass reads the PTT look set just above, so it must come after it.
        if (SkinActive) FaceFast(connected);
        // Everything below runs only on every third tick, about ten times a second.
        if (tick % 3 != 0) return;

        // The delayed save: the countdown drops 3 per slow pass, so 60 reaches 0 after 20 passes,
        // about 2 s.
        if (settingsDirty && (saveCountdown -= 3) <= 0) { settingsDirty = false; SaveSettings(); }

        bool added = false;
        // Drains the session's log queue; each new line is also checked for a spoken reaction.
        while (session.LogLines.TryDequeue(out var line))
        {
            LogList.Items.Add(line);
            added = true;
            SpeakLogLine(line);
        }
        while (LogList.Items.Count > 1000) LogList.Items.RemoveAt(0);
        // Scrolls to the newest line only when something arrived, so reading older lines isn't
        // interrupted while nothing happens.
        if (added && LogList.Items.Count > 0) LogList.ScrollIntoView(LogList.Items[LogList.Items.Count - 1]);
        SpeakChanges();

        var st = session.State;
        StatusText.Text = session.StatusText;
        StatusPill.ToolTip = session.StatusText;
        // Per state: the dot color, a faint fill and a stronger border; any other state, such as
        // Idle, is grey.
        var (dot, pillBack, pillLine) = st switch
        {
            SessionState.Connected => (Pal.Green, Pal.B(52, 211, 153, 26), Pal.B(52, 211, 153, 89)),
            SessionState.Connecting or SessionState.Closing => (Pal.Amber, Pal.B(255, 176, 32, 26), Pal.B(255, 176, 32, 89)),
            SessionState.ErrorState => (Pal.Red, Pal.B(255, 92, 92, 26), Pal.B(255, 92, 92, 89)),
            _ => (Pal.B(128, 128, 128, 255), Pal.B(147, 164, 184, 26), Pal.B(147, 164, 184, 85))
        };
        StatusDot.Fill = dot;
        StatusPill.Background = pillBack;
        StatusPill.BorderBrush = pillLine;
        StatusText.Foreground = st == SessionState.Connected ? Pal.Green : TextBrush;
        // A negative RttMs shows nothing.
        RttText.Text = connected && session.RttMs >= 0 ? $"µ-law · RTT {session.RttMs} ms" : "";

        // While connected, a different selected profile offers Switch instead of Connect.
        bool otherProfile = st == SessionState.Connected && (ProfileBox.SelectedItem as NodeProfile)?.Name != session.Profile?.Name;
        UpdateModeBadge(st, otherProfile);
        var selected = ProfileBox.SelectedItem as NodeProfile;
        var caller = selected is { CallsAnyNode: true } ? selected : null;
        string target = caller == null ? "" : CallTarget(caller);
        // Retarget: the selected profile calls any node, the live call is such a call, and the box
        // or the profile default names a node other than the current target.
        bool retarget = caller != null && st == SessionState.Connected && session.CallsAnyNode && target.Length > 0 && target != session.Target;
        // Connect stays usable when idle or failed, or when it would switch profile or target.
        ConnectButton.IsEnabled = st is SessionState.Idle or SessionState.ErrorState || otherProfile || retarget;
        // Switch when switching, "Link to" for node mode, "Connect to" for AppAuth with a target,
        // plain Connect otherwise; the underscore marks the access key.
        ConnectButton.Content = otherProfile || retarget
            ? (caller != null && target.Length > 0 ? "S_witch to " + target : "S_witch")
            : caller != null && target.Length > 0 ? (caller.IsNodeMode ? "_Link to " + target : "_Connect to " + target) : "_Connect";
        System.Windows.Automation.AutomationProperties.SetName(ConnectButton, caller == null || target.Length == 0 ? "Connect"
            : caller.IsNodeMode ? "Link node " + caller.Node.Trim() + " to node " + target : "Connect to node " + target + " with App Authentication");
        DisconnectButton.IsEnabled = st is SessionState.Connecting or SessionState.Connected;
        SpecSourceText.Text = !connected ? "" : session.SpectrumIsMic ? "● MIC" : "● RX from node";
        SpecSourceText.Foreground = session.SpectrumIsMic ? Pal.Red : Pal.Accent;
        RxStateText.Text = connected ? (session.RxActive ? "Receiving audio" : "Quiet") : "";

        // A note lasts until a new transmission report appears.
        if (levelNote != null && (session.LastTxRmsDb != noteTxDb || session.LastTxPeakDb != noteTxPk)) levelNote = null;
        // The level check is timed here rather than by its own timer; at zero it finishes and sets
        // the gain.
        if (levelCheckEndsAt is { } checkEnds)
        {
            int left = Math.Max(0, (int)Math.Ceiling((checkEnds - DateTime.Now).TotalSeconds));
            LevelCheckButton.Content = left > 0 ? $"Talk... {left}" : "Level check";
            if (left == 0) FinishLevelCheck();
        }
        if (levelNote != null)
        {
            LevelText.Text = levelNote;
            LevelText.Foreground = levelNoteBrush;
            LevelPill.BorderBrush = levelNoteBrush;
        }
        else if (session.LastTxRmsDb is double txDb)
        {
            // With no note, the last transmission's grade colors the pill: 0 green, 1 amber,
            // anything else red; off target, a level above -23 dB suggests less gain and one below
            // suggests more.
            int grade = ParrotScale.Grade(txDb);
            LevelText.Text = $"Last TX: {txDb:0} dB RMS · peak {session.LastTxPeakDb:0} dBFS · \"{session.LastTxVerdict}\""
                + (grade == 0 ? "  (on target)" : txDb > -23 ? "  (turn mic gain down)" : "  (turn mic gain up)")
                + (session.LastTxLimitedPct >= 10 ? $"  · limiter busy {session.LastTxLimitedPct:0}% - a little less gain" : "");
            var gradeBrush = grade == 0 ? Pal.Green : grade == 1 ? Pal.Amber : Pal.Red;
            LevelText.Foreground = gradeBrush;
            LevelPill.BorderBrush = gradeBrush;
        }

        // BigHubCheck returns hub, count and whether the count was cut short when a reminder is
        // due; the dialog is queued so it opens after this tick instead of inside it.
        if (session.BigHubCheck(settings) is { } hubInfo)
            Dispatcher.BeginInvoke(new Action(() => ShowBigHub(hubInfo.Item1, hubInfo.Item2, hubInfo.Item3)));

        bool amiReady = session.AmiReady;
        AmiStatusText.Text = connected ? session.AmiStatus : "";
        // For calling profiles the node buttons follow the call state, with Monitor only in node
        // mode; for other profiles they need the AMI login ready.
        if (caller != null)
        {
            NodeConnectButton.IsEnabled = st is not (SessionState.Connecting or SessionState.Closing);
            NodeMonitorButton.IsEnabled = caller.IsNodeMode && st is not (SessionState.Connecting or SessionState.Closing);
            NodeDisconnectButton.IsEnabled = st is SessionState.Connecting or SessionState.Connected;
        }
        else
        {
            NodeConnectButton.IsEnabled = amiReady;
            NodeMonitorButton.IsEnabled = amiReady;
            NodeDisconnectButton.IsEnabled = amiReady;
        }

        // Accessible names, the Connect/Link text and the tooltips change only when the mode
        // changes.
        string boxMode = caller == null ? "ami" : caller.IsNodeMode ? "node" : "appauth";
        if (boxMode != nodeBoxMode)
        {
            nodeBoxMode = boxMode;
            System.Windows.Automation.AutomationProperties.SetName(NodeConnectButton, boxMode switch
            {
                "appauth" => "Connect to this node with App Authentication",
                "node" => "Link this PC's node to this node",
                _ => "Link node, transceive"
            });
            System.Windows.Automation.AutomationProperties.SetName(NodeMonitorButton, boxMode == "node" ? "Link this PC's node to this node, monitor only" : "Link node, monitor only");
            System.Windows.Automation.AutomationProperties.SetName(NodeDisconnectButton, boxMode == "appauth" ? "Disconnect from the node" : "Unlink node");
            System.Windows.Automation.AutomationProperties.SetName(NodeNumberBox, boxMode == "appauth" ? "Node number to call" : "Node number to link");
            NodeConnectButton.Content = boxMode == "node" ? "Link" : "Connect";
            NodeMonitorButton.ToolTip = boxMode switch
            {
                "appauth" => "Not available with AppAuth: monitor needs the node owner's login.",
                "node" => "Link to listen only: PTT is locked out for this link. Use Link to talk.",
                _ => null
            };
        }
        DisconnectAllButton.IsEnabled = amiReady && session.DirectLinks.Count > 0;

        if (connected)
        {
            RebuildLinks();
            int all = Session.SplitLinks(session.LinkedRaw).Count;
            AllLinksButton.Content = all > 0 ? $"All {all} nodes" : "All nodes";
            AllLinksButton.IsEnabled = all > 0;
            // Calling profiles show the called node and what is linked there; AMI connections show
            // a hint only when there are no links, and without an AMI login suggest adding one.
            AmiHint.Text = session.CallsAnyNode
                ? $"On node {session.Target}{(session.MonitorOnly ? " (monitor only: PTT is off)" : "")}. Linked there: {session.LinkedSummary}. Type another node and {(session.IsNodeMode ? "Link" : "Connect")} to move."
                : amiReady ? (session.DirectLinks.Count == 0 ? "No direct links." : "")
                : "Linked: " + session.LinkedSummary + ". Add this node's AMI login in Setup to link and unlink from here.";
        }
        else
        {
            // After disconnecting, the cards are cleared once and the signature reset so they
            // rebuild on the next connect.
            if (LinkPanel.Children.Count > 0) { LinkPanel.Children.Clear(); linkSignature = ""; }
            AmiHint.Text = caller == null ? "Connect to a node to see its links."
                : caller.IsNodeMode ? "Node mode (" + caller.Node.Trim() + "): type a node or pick a favorite, then Link (or Monitor to listen only)."
                : "AppAuth: type a node or pick a favorite, then Connect.";
            AllLinksButton.IsEnabled = false;
        }

        // The joystick footswitch is polled every 60 ticks, about every 2 s, and on the first slow
        // pass while the text is still its default "Footswitch".
        if (tick % 60 == 0 || PedalText.Text == "Footswitch")
        {
            var pads = Joystick.Connected();
            PedalDot.Fill = pads.Count > 0 ? Pal.Green : Pal.B(128, 128, 128, 255);
            // Joysticks are numbered from 1 here: index 0 reads "joystick 1".
            PedalText.Text = pads.Count > 0 ? $"Footswitch ready (joystick {pads[0] + 1})" : "No footswitch found";
        }
        string cyd = session.CydStatus;
        CydText.Text = cyd == "off" ? "CYD off - click to turn on" : "CYD display · " + cyd;
        // A status containing "fps" counts as running (accent), "off" is grey, anything else
        // amber.
        CydDot.Fill = cyd.Contains("fps") ? Pal.Accent : cyd == "off" ? Pal.B(128, 128, 128, 255) : Pal.Amber;
        // The face's slow pass reads the controls updated above, so it comes last.
        if (SkinActive) FaceSlow();
    }

    // ---------------- skin hub: memories and PTT ----------------

    /// <summary>The favorite-node memories, for the skin's memory buttons (empty when none).</summary>
    private List<FavoriteNode> Memories() =>
        settings.Favorites.Where(f => f.Node.Trim().Length > 0).ToList();

    /// <summary>Previous/next favorite node memory (the skin's memory buttons).</summary>
    private void StepMemory(int step)
    {
        // Memories are read fresh each time, so edits to favorites apply at once.
        var favs = Memories();
        if (face == null) return;   // the hub's memory buttons; the classic screen has no view
        if (favs.Count == 0) { face.ShowMemory(-1, "", ""); Speak("No favorites saved."); return; }
        // The first step from nothing chosen goes to the first memory forward or the last
        // backward; after that it wraps both ways: with 3 memories at index 0, step -1 gives ((-1
        // % 3) + 3) % 3 = 2.
        memoryIndex = memoryIndex < 0 ? (step > 0 ? 0 : favs.Count - 1) : ((memoryIndex + step) % favs.Count + favs.Count) % favs.Count;
        var f = favs[memoryIndex];
        // Putting the node in the box also fills the face's node entry, which is bound to it.
        NodeNumberBox.Text = f.Node.Trim();
        string label = f.Label.Trim();
        face.ShowMemory(memoryIndex, label, f.Node.Trim());
        Speak($"Memory {memoryIndex + 1}, {(label.Length > 0 ? label + ", " : "")}node {f.Node.Trim()}.");
    }

    /// <summary>The hub's memory button: put that favorite in the box and connect like a
    /// click on the number (no memory / linking unavailable: speak, nothing else).</summary>
    private void PickMemory(int i)
    {
        var favs = Memories();
        // i counts from 0; spoken messages count from 1.
        if (i < 0 || i >= favs.Count) { Speak($"Memory {i + 1} is empty."); return; }
        NodeNumberBox.Text = favs[i].Node.Trim();
        memoryIndex = i;
        // With a face, it connects only when the face reports Link enabled; with no face it
        // connects straight away.
        if (face == null || face.IsEnabled(FaceAction.Link))
            NodeConnect_Click(face ?? (object)this, new RoutedEventArgs());
        else Speak($"Memory {i + 1}, node {favs[i].Node.Trim()}. Linking isn't available right now.");
    }

    private void FacePtt_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The face's PTT behaves like the main one: ignored when not connected or without a face,
        // captured so the release is always seen.
        if (!session.Connected || face == null) return;
        face.Ptt.CaptureMouse();
        session.Ptt.GuiDown = true;
        e.Handled = true;
    }

    private void FacePtt_MouseUp(object sender, MouseButtonEventArgs e)
    {
        session.Ptt.GuiDown = false;
        if (face != null && face.Ptt.IsMouseCaptured) face.Ptt.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void FacePtt_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // No face, or no mouse hold on its PTT: losing keyboard focus releases PTT.
        if (face == null || !face.Ptt.IsMouseCaptured) session.Ptt.GuiDown = false;
    }

    /// <summary>Digits only (node numbers in node lines).</summary>
    private static string Digits(string s) => new string(s.Where(char.IsDigit).ToArray());

    /// <summary>A radial brush for the big PTT buttons.</summary>
    private static Brush MakeRadial(System.Windows.Media.Color inner, System.Windows.Media.Color outer)
    {
        // The gradient is centred a little above the middle (0.4 of the height) and reaches past
        // the edges; Freeze makes it read-only so the static instances can be shared.
        var brush = new RadialGradientBrush(inner, outer)
        {
            GradientOrigin = new Point(0.5, 0.4), Center = new Point(0.5, 0.4),
            RadiusX = 0.8, RadiusY = 0.8
        };
        brush.Freeze();
        return brush;
    }

    // ---------------- scheduled recordings ----------------

    private NetRecorder? recorder;
    /// <summary>
    /// The schedule entry being recorded; null for a manual recording. RunScheduleAsync follows the
    /// connection and the end time only while it is set.
    /// </summary>
    private ScheduledRecording? recSchedule;
    /// <summary>
    /// Planned end, the run's start plus its minutes; the recording may run over past it.
    /// </summary>
    private DateTime recEndsAt;
    /// <summary>
    /// True when the scheduler made the connection itself, so it hangs up again at the end.
    /// </summary>
    private bool recWeConnected;
    /// <summary>
    /// The call the scheduler switched away from, restored at the end.
    /// </summary>
    private (NodeProfile Profile, string Target, bool MonitorOnly)? recSwitchedFrom;
    /// <summary>
    /// Set when PTT keys during a scheduled recording; the connection is then left as it is at the
    /// end.
    /// </summary>
    private bool recUserTalked;
    /// <summary>
    /// When the connection was first seen off the net's node; reset as soon as it is back on it.
    /// </summary>
    private DateTime? recOffNodeSince;
    /// <summary>
    /// Keeps the run-over notice to one log line per recording.
    /// </summary>
    private bool recRunOverLogged;
    /// <summary>
    /// True while a RunScheduleAsync is in flight, so later ticks don't start another.
    /// </summary>
    private bool scheduleBusy;
    /// <summary>
    /// When the scheduler last ran, for its once-a-second limit.
    /// </summary>
    private DateTime lastScheduleCheck;
    /// <summary>
    /// Podcast builds in progress; changed with Interlocked from the UI and the background task,
    /// read for the Rec label and the close check.
    /// </summary>
    private int podcastsRunning;

    // The runs already handled, by schedule entry and run date, so each run starts once.
    private readonly HashSet<string> runsDone = new();

    /// <summary>
    /// Always goes through the current settings object, which OpenSetup may replace.
    /// </summary>
    private RecordingSettings Rec => settings.Recording;

    private void RecButton_Click(object sender, RoutedEventArgs e) => ToggleRecording();

    /// <summary>Manual recording (start and stop), from the button or Ctrl+R.</summary>
    private void ToggleRecording()
    {
        if (recorder != null)
        {
            // A manual recording makes a podcast when that is enabled; a scheduled one also needs
            // its own Podcast flag.
            bool makePodcast = Rec.MakePodcast && (recSchedule?.Podcast ?? true);
            StopRecording(makePodcast, "stopped", canAsk: true);
            return;
        }
        string node = CurrentNode();
        // Manual record names the show after a scheduled net that's already due right now, if there is one.
        var due = Rec.Schedule.FirstOrDefault(s => s.ActiveStart(DateTime.Now, 0) is not null && (node.Length == 0 || s.NodeDigits == node));
        // Not connected gives an empty node, so any net due now names the show; otherwise it must
        // be this node's net. With none due, the show is "Recordings".
        StartRecording(due?.Name ?? "Recordings", node, scheduled: false);
    }

    /// <summary>The node number to file and label a recording under: the called node for a node-mode
    /// or AppAuth connection, else the lone direct link, else the profile's node.</summary>
    private string CurrentNode()
    {
        if (!session.Connected) return "";
        if (session.CallsAnyNode) return session.Target;
        // With several direct links none is singled out, so the profile's node is used.
        return session.DirectLinks.Count == 1 ? session.DirectLinks[0].Node : session.Profile?.Node ?? "";
    }

    /// <summary>Starts recording to a new WAV. True if it started (then log and speak).</summary>
    private bool StartRecording(string show, string node, bool scheduled)
    {
        try
        {
            var started = DateTime.Now;
            // The path and the recorder may throw; the catch turns that into a log line, a spoken
            // message and false.
            string path = Rec.NewWavPath(show, started);
            var info = new RecordingInfo
            {
                Show = show, Node = node, Started = DateTimeOffset.Now, Scheduled = scheduled,
                Callsign = CurrentCallsign()   // stamped per recording, so editing the profile doesn't relabel old ones
            };
            // A plain recording is titled by node (or the app's name) and start time; a named show
            // uses the info's default title.
            info.Title = show == "Recordings" ? $"{(node.Length > 0 ? "Node " + node : "AllStar Desktop")} - {started:ddd MMM d, yyyy h:mm tt}" : info.DefaultTitle();   // a plain record gets the date line
            recorder = new NetRecorder(path, info);
            // Handing the recorder to RecordTap is what routes audio into it; StopRecording and
            // the catch below clear it.
            RecordTap.Active = recorder;
            session.Log($"Recording started: {show}{(node.Length > 0 ? ", node " + node : "")} -> {path}");
            // Starting while not connected is allowed; audio is recorded once it arrives.
            if (!session.Connected) session.Log("Recording: not connected yet. It records once audio arrives.");
            Speak(scheduled ? $"Recording {show} started." : "Recording started.", important: true);
            UpdateRecButton();
            return true;
        }
        catch (Exception ex)
        {
            recorder = null; RecordTap.Active = null;
            session.Log("Recording could not start: " + ex.Message);
            Speak("Recording could not start.", important: true);
            UpdateRecButton();
            return false;
        }
    }

    /// <summary>The callsign to label a recording by right now (the chosen profile's caller ID). Taken when
    /// the recording starts, so later edits to the profile don't re-label an old recording.</summary>
    private string CurrentCallsign() => session.Profile?.CallerId ?? (ProfileBox.SelectedItem as NodeProfile)?.CallerId ?? "";

    /// <summary>Finishes the WAV. <paramref name="canAsk"/> (an interactive stop)
    /// offers the podcast details the first time a podcast would be made and they're not set.</summary>
    private void StopRecording(bool makePodcast, string why, bool canAsk = false)
    {
        // The tap and fields are cleared before Stop, so audio stops flowing and a new recording
        // can start even if finishing this file fails.
        var stopped = recorder; if (stopped is null) return;
        RecordTap.Active = null;   // new audio stops flowing into the recorder
        recorder = null; recSchedule = null;
        // If the file can't be finished there is no podcast either.
        try { stopped.Stop(); }
        catch (Exception ex) { session.Log("Recording: could not finish the file: " + ex.Message); UpdateRecButton(); return; }

        session.Log($"Recording {why}: {Duration(stopped.Length)} ({Duration(stopped.TxLength)} of it your transmit audio) saved as {stopped.WavPath}");
        Speak($"Recording {why}, {Spoken(stopped.Length)}.", important: true);
        UpdateRecButton();

        // The WAV is always kept; an episode also needs heard audio, the makePodcast flag and at
        // least MinPodcastSeconds of length.
        if (!stopped.HasAudio) { session.Log("Recording: no audio was heard, so no podcast is made."); return; }   // WAV kept; no MP3/feed
        if (!makePodcast) return;
        // With MinPodcastSeconds at 300, a 4-minute recording makes no episode and the message
        // says "under 5 minute".
        if (stopped.Length.TotalSeconds < Rec.MinPodcastSeconds)
        { session.Log($"Recording: under {Rec.MinPodcastSeconds / 60.0:0.#} minute, so no podcast episode is made by itself. To make one anyway: Setup > Recording > Make podcast from a recording."); return; }

        // The first podcast should land in the right feed: ask the details once.
        if (canAsk && !Rec.HasUploadAddress && !Rec.DetailsDeclined)
            AskPodcastDetails("Your first podcast MP3 is about to be made.");
        // On an interactive stop with no upload address and no earlier refusal, the details dialog
        // runs first, so its answers reach this build.
        MakePodcast(stopped.WavPath);
    }

    /// <summary>The podcast details dialog (where you upload the files, and your name for the feed).</summary>
    private bool AskPodcastDetails(string why)
    {
        // The dialog edits Rec in place; settings are saved whether it was confirmed or not.
        var dialog = new PodcastDetailsWindow(this, Rec, CurrentCallsign(), why);   // live settings: the dialog applies into them
        bool saved = dialog.ShowDialog() == true;
        SaveSettings();
        if (saved) session.Log("Podcast details saved: feeds will list episodes at " + Rec.BaseUrl + "<net name>/.");
        else session.Log("Podcast details: not now. MP3s are still made; the feed waits for an upload address (Setup > Recording).");
        return saved;
    }

    /// <summary>Builds the MP3 and feed in the background;
    /// the recorder is already free for the next recording.</summary>
    private void MakePodcast(string wavPath)
    {
        // Rec is captured before the task, so replacing the settings object later doesn't change
        // this build's options.
        var rec = Rec;
        // Counted before the task starts, so the Rec button and the close check see the build at
        // once.
        Interlocked.Increment(ref podcastsRunning);
        UpdateRecButton();
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // Runs on a pool thread and logs from there; speech and button updates are queued
                // to the UI thread.
                var r = PodcastMaker.Make(wavPath, rec, msg => session.Log(msg), null);
                session.Log($"Podcast ready: {r.Mp3Path}  ({r.Report})");
                // No feed path means no upload address: the MP3 exists, the feed waits.
                if (r.FeedPath == null)
                    session.Log("Podcast feed not made yet: there's no upload address. Add it in Setup > Recording (Upload to) or Rec's right-click menu > Podcast details, then use \"Make podcast from a recording...\" on this WAV to make its feed.");
                else
                    session.Log($"Podcast feed updated: {r.FeedPath}. Upload the folder's MP3s, podcast.xml"
                        + (rec.Artwork.Length > 0 ? " and artwork" : "")
                        + " to " + PodcastFeed.Url(rec, RecordingInfo.Load(RecordingInfo.PathFor(wavPath))?.Show ?? "", ""));
                Dispatcher.BeginInvoke(new Action(() => Speak("Podcast MP3 ready.", important: true)));
            }
            catch (Exception ex)
            {
                session.Log("Podcast: could not make the MP3: " + ex.Message + "  The recording is kept: " + wavPath);
                Dispatcher.BeginInvoke(new Action(() => Speak("Podcast MP3 failed. Details are in the log.", important: true)));
            }
            finally
            {
                // Always decremented, on success or failure, with the button updated on the UI
                // thread.
                Interlocked.Decrement(ref podcastsRunning);
                Dispatcher.BeginInvoke(new Action(UpdateRecButton));
            }
        });
    }

    /// <summary>
    /// Under an hour m:ss (75 s reads 1:15); from an hour on, h:mm:ss.
    /// </summary>
    private static string Duration(TimeSpan t) => t.ToString(t.TotalHours >= 1 ? @"h\:mm\:ss" : @"m\:ss");

    /// <summary>Speech for lengths: whole minutes, or seconds under a minute.</summary>
    private static string Spoken(TimeSpan t) => t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} minutes" : $"{(int)t.TotalSeconds} seconds";

    /// <summary>The button's own name, redone only when what shows actually
    /// changes (the timer ticks about 30 times a second).</summary>
    private string recButtonSig = "";

    private void UpdateRecButton()
    {
        var r = recorder;
        // While recording: elapsed time, plus "(waiting)" until audio has arrived; idle: a hint
        // while MP3s are still being built.
        string label = r == null ? (podcastsRunning > 0 ? "Rec · MP3…" : "Rec") : $"● REC {Duration(r.Length)}" + (r.HasAudio ? "" : " (waiting)");
        // The signature includes whether a recorder exists, so the colors switch even when the
        // label text matches.
        string sig = label + (r == null);
        if (sig == recButtonSig) return;
        recButtonSig = sig;
        RecButton.Content = label;
        // ClearValue returns the button to its style's colors instead of setting fixed ones.
        if (r == null) { RecButton.ClearValue(Control.BackgroundProperty); RecButton.ClearValue(Control.ForegroundProperty); }
        else { RecButton.Background = Pal.B(176, 32, 32, 255); RecButton.Foreground = System.Windows.Media.Brushes.White; }
        RecButton.ToolTip = r == null
            ? "Record what you hear from the node and your own transmit audio (Ctrl+R)." + NextScheduleText()
            : $"Recording {r.Info.Show} to {r.WavPath}. Click (or Ctrl+R) to stop." + (recSchedule == null ? "" : $" Scheduled: ends at {recEndsAt:h:mm tt}.");
        System.Windows.Automation.AutomationProperties.SetName(RecButton, r == null ? "Record" : $"Stop recording, {Spoken(r.Length)} recorded");
    }

    /// <summary>Tooltip tail: when the next scheduled net is due, or why none is.</summary>
    private string NextScheduleText()
    {
        if (!Rec.ScheduleEnabled) return " Scheduled recordings are off (right-click to turn them on).";
        if (Rec.Schedule.Count == 0) return " Right-click to set up scheduled recordings.";
        DateTime now = DateTime.Now;
        // The earliest next start across all entries; entries without one are dropped, and if none
        // remain the default tuple's null entry gives the last message.
        var next = Rec.Schedule.Select(s => (s, when: s.NextStart(now))).Where(x => x.when != null).OrderBy(x => x.when).FirstOrDefault();
        return next.s != null ? $" Next scheduled: {next.s.Name}, {next.when:ddd h:mm tt}. Right-click for the schedule." : " No scheduled net is switched on.";
    }

    /// <summary>Every refresh tick: the button's clock while recording, and the scheduler's one-second checks.</summary>
    private void RecordingTick()
    {
        // Updated every tick while recording or building, so the clock keeps time.
        if (recorder != null || podcastsRunning > 0) UpdateRecButton();
        DateTime now = DateTime.Now;
        // The scheduler runs at most once a second and never overlaps itself.
        if ((now - lastScheduleCheck).TotalSeconds < 1 || scheduleBusy) return;
        lastScheduleCheck = now;

        // Any keying during a scheduled recording is noted, so EndScheduledAsync leaves the
        // connection alone.
        if (recSchedule != null && session.Keyed) recUserTalked = true;   // they transmitted during the net: the connection is theirs at the end

        scheduleBusy = true;
        // Not awaited; RunScheduleAsync clears scheduleBusy in its finally.
        _ = RunScheduleAsync(now);
    }

    private async Task RunScheduleAsync(DateTime now)
    {
        try
        {
            // A scheduled recording in progress is followed to its end; no other run starts
            // meanwhile.
            if (recorder != null && recSchedule != null)
            {
                // Recording a net: this connection is followed until the end time (with the run-over grace).
                if (session.Connected && !OnNode(recSchedule.NodeDigits))
                {
                    // The first moment off the node is stored, and the recording stops only after
                    // 5 s continuously off it.
                    var since = recOffNodeSince ??= now;
                    if ((now - since).TotalSeconds >= 5)   // a short flicker doesn't end it
                    {
                        session.Log($"Scheduled recording of {recSchedule.Name}: you're no longer on node {recSchedule.NodeDigits}, so it stops here.");
                        recWeConnected = false; recSwitchedFrom = null;
                        StopRecording(Rec.MakePodcast && recSchedule.Podcast, "stopped (left the net's node)");
                    }
                    // Returns while off the node, before the 5 s too, so the end-time check waits
                    // until it is back.
                    return;
                }
                recOffNodeSince = null;
                if (now >= recEndsAt)
                {
                    // At or past the end, ShouldEnd decides from the planned end, the last sound
                    // and keying whether to stop now or keep going for the run-over.
                    if (Rec.ShouldEnd(DateTime.UtcNow, recEndsAt.ToUniversalTime(), recorder.LastSoundUtc, session.Keyed))
                        await EndScheduledAsync();
                    else if (!recRunOverLogged && Rec.RunOverMinutes > 0)
                    {
                        recRunOverLogged = true;
                        session.Log($"Scheduled recording of {recSchedule.Name}: the net is still going at its end time, so it keeps recording until {Rec.QuietSeconds / 60.0:0.#} minutes of quiet (at most {Rec.RunOverMinutes} minutes more).");
                    }
                }
                return;   // a recording already running: scheduled runs don't overlap
            }

            // Starting new runs needs scheduled recordings switched on.
            if (!Rec.ScheduleEnabled) return;
            foreach (var s in Rec.Schedule)
            {
                // ActiveStart gives the run's start when now is inside its window, including
                // ConnectEarlySeconds ahead; the run key of entry and start marks the run done so
                // it starts once.
                var start = s.ActiveStart(now, Rec.ConnectEarlySeconds);
                if (start == null || runsDone.Contains(s.RunKey(start.Value))) continue;
                // A manual recording is running: this run is marked done and skipped, not retried.
                if (recorder != null) { runsDone.Add(s.RunKey(start.Value)); session.Log($"Scheduled recording of {s.Name} skipped: a recording is already running."); continue; }
                // False means act later: the run isn't marked and this second's pass stops here.
                if (!await BeginScheduledAsync(s, start.Value)) break;   // not yet: tried again next second while the run is in its lead window
                runsDone.Add(s.RunKey(start.Value));
                // One run per pass; once it has started, the recorder is taken anyway.
                return;
            }
        }
        catch (Exception ex) { session.Log("Scheduled recording: " + ex.Message); }
        finally { scheduleBusy = false; }
    }

    /// <summary>Whether the connection is on this node: the called node for a node-mode or AppAuth
    /// connection, else the profile's node, a direct link or any linked node.</summary>
    private bool OnNode(string node)
    {
        // An empty node never matches.
        if (!session.Connected || node.Length == 0) return false;
        if (session.CallsAnyNode) return session.Target == node;
        // A non-calling connection counts as on the node when it is the profile's node, a direct
        // link or anywhere in the linked list.
        return session.Profile?.Node == node || session.DirectLinks.Any(l => l.Node == node)
            || Session.SplitLinks(session.LinkedRaw).Any(l => Digits(l) == node);
    }

    /// <summary>Around a scheduled net's start: sorts out the connection and starts the recording.
    /// False if it's not time to act yet: the net then gets another try while it's in its lead window.</summary>
    private async Task<bool> BeginScheduledAsync(ScheduledRecording s, DateTime start)
    {
        string node = s.NodeDigits;
        // The per-run flags start clean; they describe only this run.
        recWeConnected = false; recSwitchedFrom = null; recUserTalked = false; recOffNodeSince = null; recRunOverLogged = false;
        // ProfileFor picks this net's profile from the saved profiles, the selected one and the
        // entry.
        var profile = Rec.ProfileFor(settings.Profiles, ProfileBox.SelectedItem as NodeProfile, s);
        bool busy = session.State is SessionState.Connecting or SessionState.Closing;
        // ScheduleRules.Decide turns the connection state, keying, the profiles and the WhenBusy
        // preference into one action; each case below logs its outcome.
        var action = ScheduleRules.Decide(session.Connected, busy, OnNode(node), session.CallsAnyNode,
            session.Keyed, profile, session.Profile, Rec.WhenBusy);
        string there = session.CallsAnyNode && session.Target.Length > 0 ? $"node {session.Target}" : "your node's links";

        // Logs and speaks the skip; the cases using it return true so the run is marked done and
        // not retried.
        void Skip(string why) { session.Log($"Scheduled recording of {s.Name} (node {node}) skipped: {why}"); Speak($"Scheduled recording of {s.Name} skipped.", important: true); }

        switch (action)
        {
            case ScheduleAction.Wait:
                return false;   // in the lead window: next second tries again
            case ScheduleAction.SkipNoProfile:
                Skip("no node profile to connect with. Pick one in Setup > Recording."); return true;
            case ScheduleAction.SkipIaxProfile:
                Skip($"\"{profile?.Name}\" is an IAX user profile on one node, and the schedule won't add a link to it (your node would pass the net on to everything it's linked to). Pick a node-mode or AppAuth profile in Setup > Recording."); return true;
            case ScheduleAction.SkipBusy:
                Skip(session.CallsAnyNode ? $"you're connected to {there}. (Setup > Recording can switch over for scheduled nets instead.)"
                    : "you're connected through an IAX profile, and the schedule never adds a link to your node."); return true;
            // Not connected: connect to the net's node; node-mode profiles join monitor-only so
            // nothing can be transmitted.
            case ScheduleAction.Connect:
                session.Log($"Scheduled recording: {s.Name}, {start:h:mm tt} for {s.Minutes} min. Connecting to {node} with \"{profile!.Name}\"" + (profile.IsNodeMode ? " in monitor-only (nothing can be transmitted)." : "."));
                await ConnectProfileAsync(profile, node, monitorOnly: profile.IsNodeMode);
                // Only a successful connect counts as the scheduler's own, to be undone at the
                // end.
                recWeConnected = session.Connected;
                // A failed connect still records, in case the link comes back.
                if (!session.Connected) session.Log($"Scheduled recording of {s.Name}: could not connect. Recording anyway, in case the link comes back." + (profile.IsNodeMode ? "" : $" If node {node} doesn't take app connections, set this net's \"Connect with\" to your node-mode profile (Setup > Recording)."));
                break;
            case ScheduleAction.Switch:
                var use = ScheduleRules.SwitchProfile(profile!, session.Profile);
                // The current call is saved before switching, so EndScheduledAsync can return to
                // it.
                recSwitchedFrom = (session.Profile!, session.Target, session.MonitorOnly);   // put it back when the net ends
                session.Log($"Scheduled recording: {s.Name}. Disconnecting from {there} and connecting to {node} with \"{use.Name}\"" + (use.IsNodeMode ? " in monitor-only" : "") + $"; back to {session.Target} afterwards.");
                Speak($"Switching to {s.Name} for the scheduled recording.", important: true);
                await ConnectProfileAsync(use, node, monitorOnly: use.IsNodeMode);   // also re-targets when we're on the net's node under another profile
                if (!session.Connected) session.Log($"Scheduled recording of {s.Name}: could not connect to {node}. Recording anyway, in case the link comes back.");
                break;
            default:   // RecordHere
                session.Log($"Scheduled recording: {s.Name}, already on node {node}.");
                break;
        }

        // The schedule state is kept only if the recording really started; either way the run is
        // marked done.
        if (StartRecording(s.Name, node, scheduled: true))
        {
            recSchedule = s;
            // Start 19:00 with 60 minutes ends at 20:00, before any run-over.
            recEndsAt = start.AddMinutes(s.Minutes);
        }
        return true;
    }

    /// <summary>Ends a scheduled recording at its end. If we moved the connection and it was never used, it goes back.</summary>
    private async Task EndScheduledAsync()
    {
        // Read before StopRecording, which clears recSchedule.
        var s = recSchedule!;
        string node = s.NodeDigits;
        StopRecording(Rec.MakePodcast && s.Podcast, "finished");   // clears recSchedule

        // Copied and cleared first, so nothing later acts on them again.
        var switched = recSwitchedFrom; bool mineToEnd = recWeConnected;
        recWeConnected = false; recSwitchedFrom = null;
        // If the user transmitted, the connection is theirs now and stays as it is.
        if (recUserTalked) { if (mineToEnd || switched != null) session.Log("Scheduled recording: you transmitted during it, so the connection is left as it is."); return; }
        // A connection already moved off the net's node, or dropped, isn't touched.
        if (!session.Connected || session.Target != node) return;   // they changed or disconnected it themselves; that's theirs

        // A switch is undone by reconnecting the earlier profile, target and monitor setting; a
        // connection the scheduler made is hung up.
        if (switched != null)
        {
            session.Log($"Scheduled recording: going back to node {switched.Value.Target}.");
            await ConnectProfileAsync(switched.Value.Profile, switched.Value.Target, switched.Value.MonitorOnly);
        }
        else if (mineToEnd)
        {
            await session.DisconnectAsync(); SpecView.Clear();
            session.Log("Scheduled recording: disconnected again, as before the recording.");
        }
    }

    /// <summary>The Rec button's menu: scheduled nets on/off, the schedule editor, the podcast details and the folder.</summary>
    private void InitRecMenu()
    {
        // ClearShippedDefaults returns true when it changed the recording settings; only then are
        // they saved and the change logged.
        if (Rec.ClearShippedDefaults(settings.Profiles.Select(p => p.CallerId)))   // the defaults 0.8.7 shipped with
        { SaveSettings(); session.Log("Recording: the podcast upload address and name that came with 0.8.7 were NORLAVEL's; they've been cleared. Set your own in Setup > Recording."); }
        var menu = new System.Windows.Controls.ContextMenu();
        var onOff = new System.Windows.Controls.MenuItem { Header = "Scheduled recordings on", IsCheckable = true };
        var edit = new System.Windows.Controls.MenuItem { Header = "Edit schedule..." };
        var details = new System.Windows.Controls.MenuItem { Header = "Podcast details (where you upload)..." };
        details.Click += (_, _) => AskPodcastDetails("Podcast details.");
        var folder = new System.Windows.Controls.MenuItem { Header = "Open recordings folder" };
        // The menu reads the current settings each time it opens, since Setup may have changed
        // them.
        menu.Opened += (_, _) => { onOff.IsChecked = Rec.ScheduleEnabled; onOff.Header = Rec.Schedule.Count == 0 ? "Scheduled recordings on (nothing scheduled yet)" : "Scheduled recordings on"; };
        // The checkable item has already toggled itself when Click runs; that new state is stored,
        // and the tooltip forced to refresh.
        onOff.Click += (_, _) => { Rec.ScheduleEnabled = onOff.IsChecked; SaveSettings(); session.Log(Rec.ScheduleEnabled ? "Scheduled recordings turned on." : "Scheduled recordings turned off (Rec still works by hand)."); Speak(Rec.ScheduleEnabled ? "Scheduled recordings on." : "Scheduled recordings off.", important: true); recButtonSig = ""; UpdateRecButton(); };
        edit.Click += (_, _) => OpenSetup("Recording");
        // The folder is created if missing, then opened with the shell; failures go to the log.
        folder.Click += (_, _) => { try { string f = Rec.ResolvedFolder(); Directory.CreateDirectory(f); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(f) { UseShellExecute = true }); } catch (Exception ex) { session.Log("Could not open the recordings folder: " + ex.Message); } };
        menu.Items.Add(onOff); menu.Items.Add(edit); menu.Items.Add(details); menu.Items.Add(folder);
        RecButton.ContextMenu = menu;
    }

    /// <summary>Closing while recording or while a podcast is still being made asks first.</summary>
    private bool RecordingAllowsClose()
    {
        // A running recording needs Yes and is then stopped without a podcast; a running build
        // needs Yes too. Any No keeps the window open.
        if (recorder != null)
        {
            var stopping = recorder;
            if (System.Windows.MessageBox.Show(this, $"A recording is running ({stopping.Info.Show}, {Duration(stopping.Length)}).\n\nStop it and close? The WAV is kept; make the podcast later from Setup > Recording.", "AllStar Desktop", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return false;
            StopRecording(false, "stopped (closing)");
        }
        if (podcastsRunning > 0 && System.Windows.MessageBox.Show(this, "A podcast MP3 is still being made. Close anyway? (The recording is kept; make it again from Setup > Recording.)", "AllStar Desktop", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return false;
        return true;
    }
}
