/*
 * Lets the main window swap its classic layout for an alternative control face. ApplySkin builds a
 * SkinFace on first use for each skin and mini/full mode, caches it, shows it in SkinHost and lays
 * its window colors over the captured defaults. BuildFace wires the face to the classic controls
 * rather than to the session: its dials are two-way bound to the sliders, its node entry to the
 * node box, and its buttons call the classic handlers, so each action has one path. Refresh then
 * feeds the face through FaceFast every tick and FaceSlow every third tick, both reading state the
 * classic screen has just computed, which is why they run after the classic updates.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IaxTest;

namespace AllStarDesktop;

public partial class MainWindow
{
    // ---------------- skins ----------------

    /// <summary>The active skin hub, or null: null means the Default layout.</summary>
    private SkinFace? face;
    /// <summary>
    /// Keyed by skin id, plus ":mini" for its mini face; a face stays cached while hidden, keeping
    /// its wiring.
    /// </summary>
    private readonly Dictionary<string, SkinFace> faces = new();   // built once per look, kept while hidden
    /// <summary>
    /// The cache key of what shows now; "default" means the classic layout.
    /// </summary>
    private string activeSkin = "default";
    /// <summary>
    /// Theme resources as they were before any skin, put back before each skin's colors are
    /// applied.
    /// </summary>
    private readonly Dictionary<string, object> defaultColors = new();   // captured at startup
    /// <summary>
    /// Position in the favorites for the face's memory buttons, counted from 0; -1 means none
    /// chosen yet.
    /// </summary>
    private int memoryIndex = -1;
    /// <summary>
    /// The Status action's summary, shown on the face's status line until statusFlashUntil.
    /// </summary>
    private string statusFlash = "";
    private DateTime statusFlashUntil;

    /// <summary>
    /// A face is only set together with a non-default key, but both are checked.
    /// </summary>
    private bool SkinActive => face is not null && activeSkin != "default";

    /// <summary>Captures the Default theme colors, follows Windows' high-contrast changes
    /// (SystemParameters.HighContrast), and applies the saved skin.</summary>
    private void InitSkins()
    {
        // Only keys present in the window's resources are captured.
        foreach (var key in Skins.ColorKeys)
            if (Resources.Contains(key)) defaultColors[key] = Resources[key];
        // HighContrast changes arrive through this static event; the skin is applied again on the
        // UI thread, which forces Default while high contrast is on.
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.HighContrast))
                Dispatcher.BeginInvoke(new Action(() => ApplySkin(settings.Skin, save: false)));
        };
        ApplySkin(settings.Skin, save: false);
    }

    /// <summary>
    /// Whether the face's spectrum last showed live data, so it is cleared once when the call ends
    /// rather than on every tick.
    /// </summary>
    private bool faceSpectrumLive = true;

    /// <summary>The skin menu.</summary>
    private void SkinButton_Click(object? sender, RoutedEventArgs e)
    {
        // A fresh menu on each click, with the current skin checked.
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = SkinButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        string current = Skins.Normalize(settings.Skin);
        foreach (var (id, name) in Skins.All)
        {
            var pick = id;
            var item = new System.Windows.Controls.MenuItem { Header = name, IsCheckable = true, IsChecked = current == id };
            item.Click += (_, _) => ApplySkin(pick, save: true);
            menu.Items.Add(item);
        }
        // With high contrast on, a pick is still saved, and a disabled line explains why Default
        // shows.
        if (SystemParameters.HighContrast)
            menu.Items.Add(new System.Windows.Controls.MenuItem { Header = "Windows high contrast is on: the Default skin is shown", IsEnabled = false });
        menu.IsOpen = true;
    }

    /// <summary>Switches hubs (or back to Default) and re-applies the whole-window theme colors.
    /// Keyboard focus on a PTT button stays on the PTT across the switch.</summary>
    private void ApplySkin(string id, bool save)
    {
        // Ids are normalized first, so saved and compared values agree.
        id = Skins.Normalize(id);
        // Only an explicit, changed choice is saved and logged.
        if (save && settings.Skin != id)
        {
            settings.Skin = id;
            SaveSettings();
            session.Log("Skin: " + Skins.NameOf(id) + ".");
        }
        bool mini = MiniToggle.IsChecked == true;
        string effectiveId = SystemParameters.HighContrast ? "default" : id;   // high contrast wins: the Default skin hosts it
        // Skin "x" in mini mode gives key "x:mini"; Default has one key whatever the mode.
        string key = effectiveId == "default" ? "default" : (effectiveId + (mini ? ":mini" : ""));
        // The button names the chosen skin even while high contrast shows Default.
        SkinButton.Content = "Skin: " + Skins.NameOf(id);
        // That face is already showing: nothing to rebuild, only the spoken confirmation for an
        // explicit pick.
        if (key == activeSkin)
        {
            if (save) Speak(Skins.NameOf(id) + " skin.", important: true);
            return;
        }
        SkinFace? next = null;
        if (key != "default" && !faces.TryGetValue(key, out next))
        {
            // On failure the Default layout shows and nothing is cached, so the next apply tries
            // to build again.
            try { next = BuildFace(effectiveId, mini); faces[key] = next; }   // built on first use, kept for the run
            catch (Exception ex)   // never let a skin take the Default layout down with it
            {
                session.Log($"ERROR: the {Skins.NameOf(effectiveId)} skin{(mini ? " mini view" : "")} could not be built ({ex.Message}). Showing the Default skin.");
                key = "default"; next = null;
            }
        }
        // Read before the swap, so keyboard focus can follow PTT into the new layout.
        bool pttFocused = PttButton.IsKeyboardFocused || face?.Ptt.IsKeyboardFocused == true;
        activeSkin = key;
        face = next;
        faceSpectrumLive = true;   // the new face's panel starts blank, so it gets one empty frame
        bool useFace = next is not null;
        // Only one of the classic body and the skin host is visible at a time.
        DefaultBody.Visibility = useFace ? Visibility.Collapsed : Visibility.Visible;
        SkinHost.Content = next;
        SkinHost.Visibility = useFace ? Visibility.Visible : Visibility.Collapsed;

        // Whole-window theme.
        foreach (var k in Skins.ColorKeys)
            if (defaultColors.TryGetValue(k, out var orig)) Resources[k] = orig;
        // Default colors were put back just above, then the face's hex colors are applied as
        // frozen brushes, so nothing from an earlier skin is left.
        if (next is not null)
            foreach (var (rk, hex) in next.WindowColors)
            {
                var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
                brush.Freeze();
                Resources[rk] = brush;
            }
        // Filled at once rather than waiting for the next slow tick.
        if (next is not null) FaceSlow();
        // Mini mode sizes differently for a face than for the classic strip.
        if (mini) SizeMini(next is not null);
        // Focus moves after layout, to the PTT of whichever layout now shows.
        if (pttFocused) Dispatcher.BeginInvoke(new Action(() => (next is null ? PttButton : next.Ptt).Focus()));
        if (save) Speak(Skins.NameOf(id) + " skin.", important: true);
    }

    /// <summary>Mini mode's own layout: a skin gets half the work area, kept on screen;
    /// mini without a skin is the narrow strip, sized to its content height.</summary>
    private void SizeMini(bool skinned)
    {
        if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;   // maximized would ignore the sizing below
        if (skinned)
        {
            // Half the work area: on a 1920×1040 area the window is 960×520, moved left or up if
            // it would run past the right or bottom edge.
            var area = SystemParameters.WorkArea;
            SizeToContent = SizeToContent.Manual;
            MinWidth = 640;
            Width = Math.Round(area.Width / 2);
            Height = Math.Round(area.Height / 2);
            if (Left + Width > area.Right) Left = Math.Max(area.Left, area.Right - Width);
            if (Top + Height > area.Bottom) Top = Math.Max(area.Top, area.Bottom - Height);
        }
        else
        {
            // The classic strip: the same size MiniToggle_Changed sets.
            MinWidth = 520;
            Width = 640;
            SizeToContent = SizeToContent.Height;
        }
    }

    /// <summary>Builds one skin hub (used by ApplySkin) and wires it to the classic screen's controls.</summary>
    private SkinFace BuildFace(string id, bool mini)
    {
        // Skins.Build makes the face; everything after is wiring.
        var f = Skins.Build(id, mini);
        // Stamp the running version into the walkie face's own model number.
        if (f is ControlHeadFace cf) cf.Version.Text = "D-" + typeof(MainWindow).Assembly.GetName().Version?.ToString(3);

        // The live controls the classic screen has: the face's dials ride the same sliders.
        Mirror(f.Volume, VolumeSlider);
        Mirror(f.MicGain, MicGainSlider);
        // SyncKnobs runs after both dials are bound, so it sees the sliders' current values.
        f.SyncKnobs();

        // The face's LOW CUT selector lists the classic screen's own filter items.
        foreach (System.Windows.Controls.ComboBoxItem i in LowCutBox.Items)
            f.LowCut.Items.Add(i.Content?.ToString() ?? i.ToString() ?? "");
        // The face's list is built in the classic box's order and its index bound to it;
        // SelectedIndex binds two-way by default, so a pick on the face changes LowCutBox and runs
        // LowCut_Changed.
        f.LowCut.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty,
            new System.Windows.Data.Binding("SelectedIndex") { Source = LowCutBox });

        // The node entry mirrors the one box on the main screen.
        f.NodeEntry.SetBinding(System.Windows.Controls.TextBox.TextProperty,
            new System.Windows.Data.Binding("Text") { Source = NodeNumberBox, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
        // Enter in the face's entry connects the same way as in the classic box.
        f.NodeEntry.KeyDown += NodeNumberBox_KeyDown;

        // The face's PTT is the hub's one live button (skins hold no session references).
        f.Ptt.PreviewMouseLeftButtonDown += FacePtt_MouseDown;
        // Mouse and focus use the face's own handlers; keys and lost capture reuse the classic
        // handlers, which only touch the session.
        f.Ptt.PreviewMouseLeftButtonUp += FacePtt_MouseUp;
        f.Ptt.LostMouseCapture += Ptt_LostCapture;
        f.Ptt.KeyDown += Ptt_KeyDown;
        f.Ptt.KeyUp += Ptt_KeyUp;
        f.Ptt.LostKeyboardFocus += FacePtt_LostFocus;

        // The hub's named actions.
        f.ActionPressed += FaceActionPressed;
        // The hub's keypad and memory buttons.
        f.KeypadKey += KeypadPressed;
        // Memory buttons step, connect or pick through the same methods as Alt+digit.
        f.MemoryStep += StepMemory;
        // Pressing the memory display connects to whatever is in the box.
        f.MemoryPress += () => NodeConnect_Click(f, new RoutedEventArgs());
        f.MemoryPick += PickMemory;
        return f;
    }

    /// <summary>The one connection between a face's dial and the classic screen's slider.</summary>
    private static void Mirror(System.Windows.Controls.Slider faceSlider, System.Windows.Controls.Slider main)
    {
        // The dial copies the slider's range and snapping, then binds two-way so either moves the
        // other; the slider's ValueChanged handler does the work.
        faceSlider.Minimum = main.Minimum;
        faceSlider.Maximum = main.Maximum;
        faceSlider.TickFrequency = main.TickFrequency;
        faceSlider.IsSnapToTickEnabled = main.IsSnapToTickEnabled;
        faceSlider.SmallChange = 1; faceSlider.LargeChange = 3;
        faceSlider.ToolTip = main.ToolTip;
        faceSlider.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty,
            new System.Windows.Data.Binding("Value") { Source = main, Mode = System.Windows.Data.BindingMode.TwoWay });
    }

    /// <summary>A skin's keys, only while a skin is up: Alt+1..9 pick a memory button, and the plain
    /// keys the face maps to its actions press them (when enabled).</summary>
    private bool FaceFunctionKey(KeyEventArgs e)
    {
        if (!SkinActive) return false;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Alt+1 picks memory 0; a digit beyond the face's memory buttons is left for others.
        if (Keyboard.Modifiers == ModifierKeys.Alt && face!.MemoryButtons > 0 && key >= Key.D1 && key <= Key.D9)
        { var i = key - Key.D1; if (i >= face.MemoryButtons) return false; PickMemory(i); e.Handled = true; return true; }
        // Any other modifier leaves the key to the window's own shortcuts.
        if (Keyboard.Modifiers != ModifierKeys.None) return false;   // the face keys are plain keys
        // Keys the face doesn't map fall through; mapped keys are always handled, even when their
        // action is disabled.
        if (face!.FunctionKey(key) is not { } a) return false;
        if (face.IsEnabled(a)) FaceActionPressed(a);
        e.Handled = true;
        return true;
    }

    /// <summary>The hub keypad's keys, from the same path as its on-screen buttons.</summary>
    private void KeypadPressed(string key)
    {
        // CLR empties the box, ENT connects, and other keys append while the box holds fewer than
        // 8 characters.
        if (key == "CLR") { NodeNumberBox.Text = ""; Speak("Node number cleared."); }
        else if (key == "ENT") NodeConnect_Click(this, new RoutedEventArgs());
        else if (NodeNumberBox.Text.Length < 8) NodeNumberBox.Text += key;
    }

    /// <summary>A hub button press: the classic screen's own handler for it (never logic of its own to drift).</summary>
    private void FaceActionPressed(FaceAction a)
    {
        // The face, when there is one, is passed as sender.
        var sender = face ?? (object)this;
        switch (a)
        {
            case FaceAction.Link: NodeConnect_Click(sender, new RoutedEventArgs()); break;
            case FaceAction.Monitor: NodeMonitor_Click(sender, new RoutedEventArgs()); break;
            case FaceAction.Unlink: NodeDisconnect_Click(sender, new RoutedEventArgs()); break;
            // The level check gets the classic button as sender.
            case FaceAction.Level: LevelCheck_Click(LevelCheckButton, new RoutedEventArgs()); break;
            case FaceAction.MicTest: MicTest_Click(sender, new RoutedEventArgs()); break;
            case FaceAction.Setup: Setup_Click(sender, new RoutedEventArgs()); break;
            case FaceAction.AllLinks: LinkedList_Click(sender, new RoutedEventArgs()); break;
            case FaceAction.Status:
                var summary = StatusSummary();
                // The summary replaces the status line for 8 seconds, and the face is refreshed at
                // once to show it.
                statusFlash = summary; statusFlashUntil = DateTime.Now.AddSeconds(8);  // the status line shows it for a while
                Announcer.Say(this, summary, important: true);
                if (face != null) FaceSlow();
                break;
        }
    }

    /// <summary>Fast pass per refresh tick: the face's spectrum, meters and PTT look, as on the main screen.</summary>
    private void FaceFast(bool connected)
    {
        var f = face!;

        // The hub's own spectrum panel: the same stored views (bars/waterfall) as the main
        // screen's, both here so the panel needn't follow the screen's visibility.
        f.Spectrum.Waterfall = SpecView.Waterfall;
        if (connected)
        {
            var live = session.CurrentSpectrum;
            f.Spectrum.Transmitting = session.SpectrumIsMic;
            f.Spectrum.Update(live.Smoothed, live.Raw);
            faceSpectrumLive = true;
        }
        else if (faceSpectrumLive)
        {
            // Cleared once when the call ends.
            f.Spectrum.Transmitting = false;
            f.Spectrum.Clear();
            faceSpectrumLive = false;
        }

        // Meters and readouts are copied from the classic controls Refresh just set.
        f.SetLevels(RxMeter.Db, MicMeter.Db, RxDbText.Text, MicDbText.Text);
        // The look is read back by comparing the classic button's background with the four static
        // brushes; any other brush reads as Off.
        var look = ReferenceEquals(PttButton.Background, PttKeyedFill) ? PttLook.Keyed
            : ReferenceEquals(PttButton.Background, PttBlockedFill) ? PttLook.Blocked
            : ReferenceEquals(PttButton.Background, PttIdleFill) ? PttLook.Idle : PttLook.Off;
        f.SetPtt(look, PttLabel.Text, PttTime.Text);
    }

    /// <summary>Slow pass (every 3rd refresh tick): the face's status, node and link lines, memories
    /// and action buttons, from the same state as the main screen.</summary>
    private void FaceSlow()
    {
        var f = face!;

        var st = session.State;
        bool connected = session.Connected;
        // True whenever the session has a profile and is in a call; that profile is shown,
        // otherwise the selected one, then the session's.
        bool inCall = session.Profile is not null
            && st is SessionState.Connected or SessionState.Connecting or SessionState.Closing;
        var effective = inCall ? session.Profile
            : ProfileBox.SelectedItem as NodeProfile ?? session.Profile;

        // Talking time: counted from the first screen refresh while connected.
        if (connected) connectedSince ??= DateTime.Now; else connectedSince = null;

        // Node mode shows its node's digits; AppAuth and IAX user show plain labels.
        string typeWord = effective is null ? ""
            : effective.IsNodeMode ? $"NODE {Digits(effective.Node)}"
            : effective.IsAppAuth ? "APP AUTH" : "IAX USER";

        // The node line: node-mode or AppAuth = the node being called; an AMI connection = the
        // profile's node, with its lone direct link.
        string nodeText, nodeLabel = "", linked = "";
        // Calling: the called node shows, titled by its favorite label in capitals if any, and in
        // node mode prefixed by this node and an arrow.
        if (connected && session.CallsAnyNode)
        {
            nodeText = linked = session.Target;
            var fav = settings.Favorites.FirstOrDefault(x => x.Node.Trim() == nodeText)?.Label.Trim() ?? "";
            nodeLabel = fav.Length > 0 ? fav.ToUpperInvariant() : $"NODE {nodeText}";   // shown in capitals
            if (session.IsNodeMode && session.Profile is { } np) nodeText = $"{Digits(np.Node)} ▸ {nodeText}";
        }
        else
        {
            // A non-calling connection shows the profile's node and name, plus the direct link
            // when there is exactly one.
            if (connected && session.Profile is { } cp)
            {
                nodeText = Digits(cp.Node);
                nodeLabel = cp.Name.ToUpperInvariant();   // shown in capitals
                linked = session.DirectLinks.Count == 1 ? session.DirectLinks[0].Node : "";
            }
            else
            {
                // Not connected: the state word instead of a node.
                nodeText = "";
                nodeLabel = st switch
                {
                    SessionState.Connecting => "CONNECTING",
                    SessionState.Closing => "CLOSING",
                    SessionState.ErrorState => "NOT LINKED",
                    _ => "READY"
                };
            }
        }
        // At most four linked nodes go to the face, each with its favorite label; the rest are
        // only counted.
        var links = connected ? Session.SplitLinks(session.LinkedRaw) : new List<string>();
        var nodes = links.Take(4).Select(l =>
        {
            // A leading letter followed by a digit is split off as a mark: "T12345" gives "T" and
            // "12345".
            string m = l.Length > 1 && char.IsLetter(l[0]) && char.IsDigit(l[1]) ? l[..1] : "";
            string num = m.Length > 0 ? l[1..] : l;
            var fav = settings.Favorites.FirstOrDefault(x => x.Node.Trim() == num)?.Label.Trim() ?? "";
            return $"{m} {num}  {fav.ToUpperInvariant()}".Trim();
        }).ToList();

        int count = LogList.Items.Count;   // the log's last three lines
        // The last three log lines, or fewer: with 2 lines this is Range(0, 2).
        string recent = string.Join("\n", Enumerable.Range(Math.Max(0, count - 3), Math.Min(3, count))
            .Select(i => LogList.Items[i]?.ToString() ?? ""));

        // LinkedFor shows hours, minutes and seconds since connectedSince (3725 s reads 01:02:05);
        // Footswitch holds when the footer dot is the Pal.Green instance.
        f.Show(new FaceState(
            ModeTag: typeWord,
            Connected: connected,
            State: st,
            BigName: nodeLabel,
            BigNode: nodeText,
            Route: linked,
            StatusLine: DateTime.Now < statusFlashUntil ? statusFlash : StatusText.Text,   // the Status button's summary, for a while
            Rtt: connected && session.RttMs >= 0 ? $"RTT {session.RttMs} ms" : "",
            LinkedFor: connected ? ((connectedSince is { } since ? DateTime.Now - since : TimeSpan.Zero) is { } up
                ? $"{(int)up.TotalHours:00}:{up.Minutes:00}:{up.Seconds:00}" : "") : "",
            Registered: connected && session.IsNodeMode,
            FullDuplex: settings.FullDuplex,
            Footswitch: PedalDot.Fill == Pal.Green,
            MonitorOnly: connected && session.MonitorOnly,
            Keyed: session.Keyed,
            LevelText: LevelText.Text,
            LogTail: recent,
            LinkedSummary: connected ? session.LinkedSummary : "",
            LinkedLines: nodes,
            LinkedCount: links.Count - nodes.Count,
            Memories: Memories().Select(x => (x.Label.Trim(), x.Node.Trim())).ToList(),
            ActiveNode: linked));

        var profile = ProfileBox.SelectedItem as NodeProfile;
        // AppAuth labels the actions CONNECT and DISCONNECT, anything else LINK and UNLINK; the
        // enabled states copy the classic node buttons Refresh just set.
        bool appAuth = (inCall ? session.Profile : profile) is { IsAppAuth: true };
        f.SetActions(
            appAuth ? "CONNECT" : "LINK", appAuth ? "DISCONNECT" : "UNLINK",
            NodeConnectButton.IsEnabled, NodeMonitorButton.IsEnabled, NodeDisconnectButton.IsEnabled);
    }
}
