/*
 * Edits application settings in one modal window: the constructor fills every tab from the
 * settings object, and Save_Click validates the input and writes it back before setting
 * DialogResult. Profile edits go straight into the profile objects in the settings' list through
 * CommitProfile, which runs before any selection change, button action or save, so typing is never
 * lost when the form is refilled. Schedule rows, favourites and macros are edited as copies in
 * local collections and only replace the saved lists in Save_Click. The loading flag marks moments
 * when the code itself changes the form or the list selection, so the change handlers don't write
 * a half-filled form into a profile. The test buttons run network checks on a worker thread and
 * show their outcome as text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using IaxTest;

namespace AllStarDesktop;

public partial class SetupWindow : Window
{
    /// <summary>
    /// Holds the settings passed to the constructor. Profiles are changed in place; every other
    /// value is written only in Save_Click, after all checks pass.
    /// </summary>
    private readonly AppSettings s;
    /// <summary>
    /// Working copies of the saved macros and favourites, so grid edits don't reach the saved lists
    /// until Save_Click rebuilds them.
    /// </summary>
    private readonly ObservableCollection<DtmfMacro> macros;
    private readonly ObservableCollection<FavoriteNode> favorites;
    /// <summary>
    /// The profile the form currently shows, and the one CommitProfile writes into; null when there
    /// is no profile and the fields are disabled.
    /// </summary>
    private NodeProfile current;
    /// <summary>
    /// True while the code refills the form or resets the list selection.
    /// ProfileList_SelectionChanged, KindBox_SelectionChanged and Field_LostFocus return early
    /// while it is set, so the form isn't committed into the wrong profile.
    /// </summary>
    private bool loading;
    /// <summary>
    /// May be null; CydFlash_Click calls it with a null check, so without it the flash window opens
    /// with the port still held.
    /// </summary>
    private readonly Action releaseCyd;		// let go of the CYD port (MainWindow closes its sender)

    /// <summary>
    /// Replaced in LoadRecording by copies of the saved rows; this initial value only matters until
    /// then.
    /// </summary>
    private ObservableCollection<ScheduledRecording> schedule = new ObservableCollection<ScheduledRecording>();

    /// <summary>
    /// MP3 bitrates offered, in kbps. Item index 1 (64) is the fallback choice when the saved
    /// bitrate isn't one of them.
    /// </summary>
    private static readonly int[] Bitrates = { 48, 64, 96, 128 };

    // Rows of the profile form that only apply to a direct IAX connection.
    private static readonly int[] IaxOnlyRows = { 2, 3, 5, 7, 8, 9 };

    // A choice in the schedule grid's profile column: the saved name, and what the list shows.
    public sealed record ProfileChoice(string Name, string Display);

    /// <summary>
    /// Called once, from the end of the constructor. Each call would add another pair of grid
    /// handlers and another set of combo items.
    /// </summary>
    private void LoadRecording()
    {
        var r = s.Recording;
        // An empty saved folder means the default one; the resolved path is shown so the box is
        // never blank. CollectRecording turns that path back into an empty string if it is left
        // unchanged.
        RecFolderBox.Text = r.Folder.Length > 0 ? r.Folder : r.ResolvedFolder();
        // Each row is copied, so grid edits reach the saved schedule only through CollectRecording
        // in Save_Click.
        schedule = new ObservableCollection<ScheduledRecording>(
            r.Schedule.Select(x => x.Copy()));
        ScheduleGrid.ItemsSource = schedule;
        // BeginInvoke runs ShowNextRuns after the edit has been written into the row object; when
        // the ending events fire, the bound value hasn't been stored yet.
        ScheduleGrid.RowEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(ShowNextRuns));
        ScheduleGrid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(ShowNextRuns));
        ScheduleOnBox.IsChecked = r.ScheduleEnabled;
        // The empty tag stands for the main window's profile, and a saved ScheduleProfile of ""
        // selects this item.
        ScheduleProfileBox.Items.Add(new ComboBoxItem
        {
            Content = "The profile selected in the main window", Tag = ""
        });
        // Only profiles that call a node can be chosen; the label says whether each is node mode
        // (monitor-only) or AppAuth.
        foreach (var p in s.Profiles.Where(p => p.CallsAnyNode))
            ScheduleProfileBox.Items.Add(new ComboBoxItem
            {
                Content = p.Name + "  (" + (p.IsNodeMode ? "node mode, monitor-only" : "AppAuth") + ")",
                Tag = p.Name
            });
        // A saved name that matches no listed item (renamed, deleted, or a profile that doesn't
        // call nodes) falls back to the first item, so saving then stores "".
        ScheduleProfileBox.SelectedItem = ScheduleProfileBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == r.ScheduleProfile) ?? ScheduleProfileBox.Items[0];
        // WhenBusyBox has a "skip" and a "switch" item; any other saved value falls back to "skip".
        WhenBusyBox.SelectedItem = WhenBusyBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == r.WhenBusy) ?? WhenBusyBox.Items[0];
        // The profile picker's choices: the no-profile row, every profile that calls a node, and any name a row
        // already uses that no longer matches a profile, so someone whose profile was renamed can see it rather
        // than having a row silently do nothing.
        var choices = new List<ProfileChoice> { new ProfileChoice("", "As above") };
        choices.AddRange(s.Profiles.Where(p => p.CallsAnyNode)
            .Select(p => new ProfileChoice(p.Name, p.Name + " (" + (p.IsNodeMode ? "node" : "AppAuth") + ")")));
        // The match is an exact string compare. For example, a row whose Profile is "Club" with no
        // profile of that name adds the choice "Club (not found)".
        foreach (var row in schedule.Where(n => n.Profile.Length > 0
                                                && choices.All(c => c.Name != n.Profile)))
            choices.Add(new ProfileChoice(row.Profile, row.Profile + " (not found)"));
        ScheduleProfileColumn.ItemsSource = choices;
        RecMakePodcastBox.IsChecked = r.MakePodcast;
        RecEvenBox.IsChecked = r.EvenLevels;
        RecTrimBox.IsChecked = r.TrimSilence;
        // Written in the current culture and read back with the same culture in CollectRecording.
        // "0.#" keeps at most one decimal: 2 shows as "2", 1.5 as "1.5", -19 as "-19".
        RecLongBox.Text = r.LongSilence.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        RecKeepBox.Text = r.KeepSilence.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        RecLufsBox.Text = r.TargetLufs.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
        // The Tag is a boxed int, which CollectRecording reads back with a pattern match.
        foreach (var k in Bitrates)
            RecKbpsBox.Items.Add(new ComboBoxItem { Content = $"{k} kbps" + (k == 64 ? " (speech)" : ""), Tag = k });
        // Items[1] is the 64 kbps entry.
        RecKbpsBox.SelectedItem = RecKbpsBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (int)i.Tag == r.Mp3Kbps) ?? RecKbpsBox.Items[1];
        RecKeepWavBox.IsChecked = r.KeepWav;
        RecBaseUrlBox.Text = r.BaseUrl;
        RecAuthorBox.Text = r.Author;
        RecEmailBox.Text = r.Email;
        RecWebsiteBox.Text = r.Website;
        RecArtBox.Text = r.Artwork;
        RecDescBox.Text = r.Description;
        // Runs once here so the summary is filled before the user edits anything.
        ShowNextRuns();
    }

    // The "next:" lines below the schedule grid, updated as rows are edited.
    private void ShowNextRuns()
    {
        // Taken once, so every row is measured against the same instant.
        var now = DateTime.Now;
        var lines = new List<string>();
        foreach (var n in schedule)
        {
            if (n.Name.Trim().Length == 0 && n.Node.Trim().Length == 0)
                continue;							// the blank row Add makes
            // Problem() returns null for a valid row, otherwise the text of what is wrong; rows
            // without a name are listed as "New row".
            string problem = n.Problem();
            if (problem is not null)
                lines.Add((n.Name.Trim().Length > 0 ? n.Name : "New row") + ": " + problem);
            else if (!n.Enabled)
                lines.Add(n.Name + ": off");
            else if (n.NextStart(now) is DateTime at)
                lines.Add($"{n.Name}: next {at:ddd MMM d, h:mm tt}, node {n.NodeDigits}, {n.Minutes} min"
                      + (n.Profile.Length > 0 ? ", with \"" + n.Profile + "\"" : ""));
        }
        // When every row was skipped or gave no line, a hint is shown in place of an empty box.
        ScheduleNext.Text = lines.Count == 0
            ? "Nothing scheduled yet: click Add net."
            : string.Join("\n", lines);
    }

    /// <summary>
    /// Validates the Recording tab and returns a new RecordingSettings, or shows a message and
    /// returns null with nothing changed. Used by Save_Click and RecMake_Click. Values that have no
    /// control on the tab are carried over from the saved settings.
    /// </summary>
    private RecordingSettings CollectRecording()
    {
        ScheduleGrid.CommitEdit(DataGridEditingUnit.Row, true);					// pick up the row being typed into
        var c = System.Globalization.CultureInfo.CurrentCulture;
        // Both silence numbers must parse, keep must be at least 0.2, long must be greater than
        // keep, and long at most 60. Examples: 2 and 1 pass; 1 and 1 fail; 90 and 1 fail; 1 and
        // 0.1 fail.
        if (!double.TryParse(RecLongBox.Text.Trim(), System.Globalization.NumberStyles.Float, c, out double longSil)
            || !double.TryParse(RecKeepBox.Text.Trim(), System.Globalization.NumberStyles.Float, c, out double keepSil)
            || keepSil < 0.2 || longSil <= keepSil || longSil > 60)
        {
            MessageBox.Show(this, "Silences: the first number must be longer than the second (for example 2 and 1"
                            + " seconds); the second at least 0.2.", "AllStar Desktop");
            return null;
        }
        // Inclusive range: -30 and -10 are accepted, -31 is not.
        if (!double.TryParse(RecLufsBox.Text.Trim(), System.Globalization.NumberStyles.Float, c, out double lufs)
            || lufs < -30 || lufs > -10)
        {
            MessageBox.Show(this, "Loudness must be between -30 and -10 LUFS (-19 is the podcast standard for a mono MP3).",
                            "AllStar Desktop");
            return null;
        }
        var rows = schedule.Where(x => x.Name.Trim().Length > 0 || x.Node.Trim().Length > 0)
                           .Select(x => x.Copy()).ToList();					// skip the blank row Add creates
        // The copies are trimmed and normalized before Problem() runs, so stray spaces or
        // punctuation in the node number don't fail a row.
        foreach (var n in rows)
        {
            n.Name = n.Name.Trim();
            n.Node = n.NodeDigits;							// normalized: digits plus *#
            n.Days = n.Days.Trim();
            n.Start = n.Start.Trim();
            if (n.Problem() is string rowProblem)
            {
                MessageBox.Show(this, $"Schedule, \"{(n.Name.Length > 0 ? n.Name : "new row")}\": {rowProblem}.",
                                "AllStar Desktop");
                return null;
            }
        }
        var dupName = rows.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                          .FirstOrDefault(g => g.Select(x => x.NodeDigits).Distinct().Count() > 1);	// case-insensitive, like every other name compare
        // Rows that share a name and a node pass this check; the same name with two different node
        // numbers is refused.
        if (dupName is not null)
        {
            MessageBox.Show(this, $"Two schedule rows are called \"{dupName.Key}\" with different nodes."
                            + " Each net name is one podcast: give them different names.", "AllStar Desktop");
            return null;
        }
        // A blank address is allowed; anything else must parse as an absolute URI with an http or
        // https scheme.
        string baseUrl = RecBaseUrlBox.Text.Trim();
        if (baseUrl.Length > 0
            && (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri)
                || (baseUri.Scheme != "https" && baseUri.Scheme != "http")))
        {
            MessageBox.Show(this, "The upload address must be a web address, like https://example.org/podcast/ (or leave it blank for now).",
                            "AllStar Desktop");
            return null;
        }
        string art = RecArtBox.Text.Trim();
        // The file is checked when settings are collected; nothing here opens or reads it.
        if (art.Length > 0 && !System.IO.File.Exists(art))
        {
            MessageBox.Show(this, $"The artwork file wasn't found: {art}", "AllStar Desktop");
            return null;
        }
        string folderText = RecFolderBox.Text.Trim();
        // A fresh RecordingSettings is created only to learn the default folder path.
        string defaultFolder = new RecordingSettings().ResolvedFolder();
        return new RecordingSettings
        {
            Folder = folderText.Equals(defaultFolder, StringComparison.OrdinalIgnoreCase)
                     ? "" : folderText,									// keep "the default" as the default, not a copy of it
            MakePodcast = RecMakePodcastBox.IsChecked == true,
            KeepWav = RecKeepWavBox.IsChecked == true,
            EvenLevels = RecEvenBox.IsChecked == true,
            TrimSilence = RecTrimBox.IsChecked == true,
            LongSilence = longSil,
            KeepSilence = keepSil,
            TargetLufs = lufs,
            Mp3Kbps = (RecKbpsBox.SelectedItem as ComboBoxItem)?.Tag is int k ? k : 64,
            Author = RecAuthorBox.Text.Trim(), Email = RecEmailBox.Text.Trim(),
            Website = RecWebsiteBox.Text.Trim(),
            BaseUrl = baseUrl.Length == 0 ? "" : baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/",
            DetailsDeclined = baseUrl.Length == 0 && s.Recording.DetailsDeclined,
            Artwork = art, Description = RecDescBox.Text.Trim(),
            Category = s.Recording.Category, Subcategory = s.Recording.Subcategory,
            ConnectEarlySeconds = s.Recording.ConnectEarlySeconds,
            QuietSeconds = s.Recording.QuietSeconds,
            RunOverMinutes = s.Recording.RunOverMinutes,
            MinPodcastSeconds = s.Recording.MinPodcastSeconds,
            ScheduleEnabled = ScheduleOnBox.IsChecked == true,
            ScheduleProfile = (ScheduleProfileBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "",
            WhenBusy = (WhenBusyBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "skip",
            Schedule = rows
        };
    }

    /// <summary>
    /// The pending edit is committed first, so a half-typed row keeps its value before the
    /// selection moves to the new row.
    /// </summary>
    private void ScheduleAdd_Click(object sender, RoutedEventArgs e)
    {
        ScheduleGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Name and node start blank; ShowNextRuns and CollectRecording skip such a row until one
        // of them is filled. Column 1 is "Net name", where BeginEdit below starts the typing.
        var row = new ScheduledRecording { Name = "", Node = "", Days = "Mon", Start = "20:00", Minutes = 60 };
        schedule.Add(row);
        ScheduleGrid.SelectedItem = row;
        ScheduleGrid.ScrollIntoView(row);
        ScheduleGrid.CurrentCell = new DataGridCellInfo(row, ScheduleGrid.Columns[1]);
        ScheduleGrid.Focus();
        ScheduleGrid.BeginEdit();
        ShowNextRuns();
    }

    private void ScheduleDelete_Click(object sender, RoutedEventArgs e)
    {
        // The grid's selected item decides which row goes; with nothing selected the user is told
        // to pick one.
        if (ScheduleGrid.SelectedItem is not ScheduledRecording row)
        {
            MessageBox.Show(this, "Click the net to delete first.", "AllStar Desktop");
            return;
        }
        ScheduleGrid.CancelEdit();													// don't commit a half-typed value onto a row we're about to remove
        schedule.Remove(row);
        ShowNextRuns();
    }

    private void RecBrowse_Click(object sender, RoutedEventArgs e)
    {
        // If the box doesn't hold an existing folder, InitialDirectory is left empty and the
        // dialog chooses its own start.
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Folder for recordings",
            InitialDirectory = System.IO.Directory.Exists(RecFolderBox.Text) ? RecFolderBox.Text : ""
        };
        if (dlg.ShowDialog(this) == true)
            RecFolderBox.Text = dlg.FolderName;
    }

    private void RecOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string folder = RecFolderBox.Text.Trim();
            // Creating the folder first lets Open work before any recording has been made. A blank
            // box makes CreateDirectory throw, and the catch shows that as a message.
            System.IO.Directory.CreateDirectory(folder);
            // UseShellExecute makes the shell open the folder in its usual viewer rather than
            // trying to run it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show(this, "Could not open the folder: " + ex.Message, "AllStar Desktop"); }
    }

    private void RecArtBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Podcast artwork (square, 1400-3000 px)",
            Filter = "Pictures (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png"
        };
        if (dlg.ShowDialog(this) == true)
            RecArtBox.Text = dlg.FileName;
    }

    /// <summary>
    /// Uses the tab's current values without saving them. The chosen WAV is processed on a worker
    /// thread, the button stays disabled until the work ends either way, and progress text comes
    /// back through the Dispatcher.
    /// </summary>
    private async void RecMake_Click(object sender, RoutedEventArgs e)
    {
        // A null result means a message has already been shown.
        var rec = CollectRecording();
        if (rec is null) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Recording to make a podcast from",
            Filter = "Recordings (*.wav)|*.wav",
            InitialDirectory = System.IO.Directory.Exists(rec.ResolvedFolder()) ? rec.ResolvedFolder() : ""
        };
        if (dlg.ShowDialog(this) != true) return;
        RecMakeButton.IsEnabled = false;
        RecMakeStatus.Text = "Working...";
        try
        {
            var result = await System.Threading.Tasks.Task.Run(() =>
                PodcastMaker.Make(dlg.FileName, rec,
                    m => Dispatcher.BeginInvoke(new Func<string>(() => RecMakeStatus.Text = m))));
            // After the await the code is back on the UI thread, so the controls can be set
            // directly.
            RecMakeStatus.Text = $"Done: {System.IO.Path.GetFileName(result.Mp3Path)}. {result.Report}";
            Announcer.Say(this, "Podcast MP3 ready.", true);
        }
        catch (Exception ex)
        {
            RecMakeStatus.Text = "Could not make it: " + ex.Message;
            Announcer.Say(this, "Podcast MP3 failed.", true);
        }
        finally { RecMakeButton.IsEnabled = true; }
    }

    // The choices for how full-duplex echo test tones are sent: the value saved in the settings file, and
    // the name in the box.
    private static readonly (string Tag, string Label)[] DtmfMethods =
    {
        ("beginend", "DTMF begin + end frames (default)"),
        ("end", "DTMF end frames only (0.4.2 behavior)"),
        ("text", "app_rpt text messages (D 0 CALL seq digit)")
    };

    /// <summary>
    /// startTab is matched against tab headers; an unknown name leaves the first tab open.
    /// releaseCydPort may be null.
    /// </summary>
    public SetupWindow(AppSettings settings, string startTab = null, Action releaseCydPort = null)
    {
        InitializeComponent();
        s = settings;
        releaseCyd = releaseCydPort;
        // The list is bound to the settings' own profile collection. Selecting index 0 raises
        // SelectionChanged, which commits nothing (current is still null) and shows that profile;
        // with no profiles, the form is shown empty and disabled.
        ProfileList.ItemsSource = s.Profiles;
        if (s.Profiles.Count > 0)
            ProfileList.SelectedIndex = 0;
        else
            ShowProfile(null);

        // Playback outputs, then microphone inputs. A saved device that is no longer installed
        // falls back to the Windows default.
        PlaybackBox.Items.Add("Windows default");
        // Device names are matched against the saved name; a saved device that isn't listed
        // selects the "Windows default" entry, which Save_Click stores as "".
        foreach (string name in WinMmOut.ListDevices())
            PlaybackBox.Items.Add(name);
        PlaybackBox.SelectedItem = s.PlaybackDevice.Length > 0 && PlaybackBox.Items.Contains(s.PlaybackDevice)
            ? s.PlaybackDevice : "Windows default";
        MicBox.Items.Add("Windows default");
        foreach (string name in WinMmIn.ListDevices())
            MicBox.Items.Add(name);
        MicBox.SelectedItem = s.MicDevice.Length > 0 && MicBox.Items.Contains(s.MicDevice)
            ? s.MicDevice : "Windows default";

        // An unknown saved value leaves nothing selected, and index 1 ("Essentials") is used.
        foreach (ComboBoxItem i in SpeakBox.Items)
            if ((string)i.Tag == s.SpeakEvents)
                SpeakBox.SelectedItem = i;
        if (SpeakBox.SelectedItem is null) SpeakBox.SelectedIndex = 1;
        SoundsBox.IsChecked = s.SoundCues;

        Loaded += (_, _) => AutoLabel.Apply(this);
        LockLevelBox.IsChecked = s.LockMicLevel;
        LevelPctBox.Text = s.MicLevelPercent.ToString();
        // Shown once on open and again on every microphone change.
        ShowCurrentLevel();
        MicBox.SelectionChanged += (_, _) => ShowCurrentLevel();

        // Open on the tab the caller asked for, matched by its header.
        if (startTab is not null)
            foreach (var item in Tabs.Items)
                if (item is TabItem tab && (tab.Header as string) == startTab)
                {
                    Tabs.SelectedItem = tab;
                    break;
                }
        // Read once when the window opens; the Transmit tab text doesn't update if a device is
        // plugged in later.
        var sticks = IaxTest.Joystick.Connected();
        JoyInfo.Text = sticks.Count == 0
            ? "Footswitch: Windows doesn't see any joystick device right now. Plug in the footswitch; any button"
              + " on it will key the node."
            : $"Footswitch: {sticks.Count} joystick device(s) found. Any button on any of them keys the node.";
        F12Box.IsChecked = s.HotkeyF12;
        TimeoutBox.Text = s.TxTimeout.ToString();
        BlockLinkedBox.IsChecked = s.BlockWhenLinked;
        FullDuplexBox.IsChecked = s.FullDuplex;
        PostStatsBox.IsChecked = s.PostStats;
        // The box shows the inverse of BigHubNever.
        BigHubBox.IsChecked = !s.BigHubNever;
        BigHubNote.Text = s.BigHubsSeen.Count == 0
            ? "Shown once per hub."
            : "Shown once per hub. Already shown for: " + string.Join(", ", s.BigHubsSeen)
              + ". Turning this off and on again shows it again for those too.";
        foreach (string tip in OnAirTips.Points)
            TipsPanel.Children.Add(new TextBlock
            {
                Text = "•  " + tip,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });
        foreach (var (tag, label) in DtmfMethods)
            DtmfMethodBox.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        // An unknown saved method falls back to the first entry of DtmfMethods.
        DtmfMethodBox.SelectedItem = DtmfMethodBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == s.DtmfMethod) ?? DtmfMethodBox.Items[0];
        CydEnabledBox.IsChecked = s.CydEnabled;
        FillPorts();
        // Copies, so Cancel discards grid edits.
        macros = new ObservableCollection<DtmfMacro>(s.Macros.Select(m =>
            new DtmfMacro { Label = m.Label, Digits = m.Digits }));
        MacroGrid.ItemsSource = macros;
        favorites = new ObservableCollection<FavoriteNode>(s.Favorites.Select(f =>
            new FavoriteNode { Node = f.Node, Label = f.Label }));
        FavGrid.ItemsSource = favorites;
        // Runs last, after all other tabs are filled.
        LoadRecording();
    }

    // Open links in the browser.
    private void Website_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Handled is set so WPF doesn't try to navigate the window itself.
        MainWindow.OpenWebsite(e.Uri);
        e.Handled = true;
    }

    // --- profiles ---

    private void ProfileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The outgoing profile is committed before the form is refilled with the new selection; a
        // null selection shows an empty, disabled form.
        if (loading) return;
        CommitProfile();
        ShowProfile(ProfileList.SelectedItem as NodeProfile);
    }

    private void ShowProfile(NodeProfile p)
    {
        // Setting loading keeps KindBox's SelectionChanged from calling ShowKind while the fields
        // are half filled; ShowKind runs once at the end instead.
        loading = true;
        current = p;
        ProfileFields.IsEnabled = p is not null;
        // AppAuth is checked first, then node mode; anything else, including no profile, selects
        // the IAX entry.
        SelectTag(KindBox, p?.IsAppAuth == true ? "appauth" : p?.IsNodeMode == true ? "node" : "iax");
        // The saved method goes through AppAuthMethods.Parse and Key; a key with no item in MethodBox
        // falls back to its first item, "auto".
        SelectTag(MethodBox, AppAuthMethods.Key(AppAuthMethods.Parse(p?.SignInMethod)));
        PortalBox.Password = "";
        SignInResult.Text = "";
        LocalAddressBox.Text = p?.LocalAddress ?? "";
        NodePwBox.Password = "";
        RegResult.Text = "";
        DefaultTargetBox.Text = p?.DefaultTarget ?? "";
        NameBox.Text = p?.Name ?? "";
        HostBox.Text = p?.Host ?? "";
        // Defaults of 4569 and (below) 5038 are shown when there is no profile.
        PortBox.Text = (p?.Port ?? 4569).ToString();
        NodeBox.Text = p?.Node ?? "";
        UserBox.Text = p?.User ?? "";
        CallerBox.Text = p?.CallerId ?? "";
        SecretBox.Password = "";				// saved secrets are never shown
        AmiPortBox.Text = (p?.AmiPort ?? 5038).ToString();
        AmiUserBox.Text = p?.AmiUser ?? "";
        AmiSecretBox.Password = "";
        // With a profile loaded, the AMI result line says whether an AMI secret is saved, since
        // the box itself stays empty.
        AmiTestResult.Text = p is null ? "" : p.AmiSecretProtected.Length > 0 ? "AMI secret saved." : "";
        SecretNote.Text = p is null ? ""
            : (p.SecretProtected.Length > 0
                ? "A secret is saved. Leave blank to keep it." : "No secret saved yet: type the iax.conf secret.")
              + " Secrets are encrypted with your Windows login.";
        PortalNote.Text = p is null ? ""
            : (p.SecretProtected.Length > 0 ? "A password is saved. Leave blank to keep it." : "No password saved yet.")
              + " Encrypted with your Windows login; never shown or logged.";
        // The node-password note uses the same text as the portal note.
        NodePwNote.Text = PortalNote.Text;
        ShowKind(TagOf(KindBox));
        loading = false;
    }

    private static void SelectTag(ComboBox box, string tag)
    {
        // A null or unknown tag selects the first item. Every item must be a ComboBoxItem with a
        // string Tag, or the Cast and the string cast throw.
        box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == tag)
                           ?? box.Items[0];
    }

    /// <summary>
    /// Returns "" when nothing is selected or the tag isn't a string.
    /// </summary>
    private static string TagOf(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    // Hide what doesn't apply: AppAuth and node mode have their own panel, so the fields that only a direct
    // IAX connection uses go away.
    private void ShowKind(string kind)
    {
        // Fields are hidden by grid row, so IaxOnlyRows must match the Grid.Row values in the
        // form: rows 2 (Host), 3 (Port), 5 (User), 7 (Secret), 8 (its note) and 9 (AMI) collapse
        // for AppAuth and node mode. The row 10 panels aren't in that list and are toggled
        // separately below.
        bool appAuth = kind == "appauth";
        bool node = kind == "node";
        foreach (UIElement child in ProfileFields.Children)
            if (IaxOnlyRows.Contains(Grid.GetRow(child)))
                child.Visibility = appAuth || node ? Visibility.Collapsed : Visibility.Visible;
        AppAuthPanel.Visibility = appAuth ? Visibility.Visible : Visibility.Collapsed;
        NodePanel.Visibility = node ? Visibility.Visible : Visibility.Collapsed;
        // The same NodeBox and CallerBox mean different things per kind, so their labels change
        // here.
        NodeLabel.Text = appAuth ? "Default node" : node ? "This PC's node" : "Node number";
        // Screen-reader names change with the labels, since the visible label isn't tied to the
        // box.
        AutomationProperties.SetName(NodeBox, appAuth ? "Default node to call (optional)"
            : node ? "This PC's node number (one of yours)" : "Node number");
        CallerLabel.Text = appAuth || node ? "Callsign" : "Caller ID";
        AutomationProperties.SetName(CallerBox, appAuth ? "Callsign of your AllStarLink account (required)"
            : node ? "Your callsign (optional in node mode)" : "Caller ID, your callsign (required)");
    }

    private void KindBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped while the form is being filled; with no profile, the fields are disabled anyway.
        if (loading || current is null) return;
        ShowKind(TagOf(KindBox));
    }

    // Copy the form into the current profile, so switching profiles doesn't lose typing.
    private void CommitProfile()
    {
        // Writes every box into the current profile. Password boxes are cleared after their value
        // is stored, so a blank box always means "keep the saved one" and a second commit doesn't
        // store the same text again.
        var p = current;
        if (p is null) return;
        // A blank name becomes "Unnamed".
        p.Name = NameBox.Text.Trim().Length > 0 ? NameBox.Text.Trim() : "Unnamed";
        // Anything other than "appauth" or "node" is stored as "iax".
        var kind = TagOf(KindBox) is "appauth" or "node" ? TagOf(KindBox) : "iax";
        if (!kind.Equals(p.Kind, StringComparison.OrdinalIgnoreCase))
        {
            // Switching between IAX, AppAuth, and node mode discards the old secret: it is one saved field,
            // but an iax.conf secret, a portal password and a node password are different secrets.
            p.SecretProtected = "";
            p.Kind = kind;
        }
        // An empty method tag is stored as "auto".
        p.SignInMethod = TagOf(MethodBox) is { Length: > 0 } method ? method : "auto";
        if (p.IsAppAuth && PortalBox.Password.Length > 0)
        {
            p.Secret = PortalBox.Password;										// stores the portal password for AppAuth
            PortalBox.Password = "";
        }
        p.LocalAddress = LocalAddressBox.Text.Trim();
        if (p.IsNodeMode && NodePwBox.Password.Length > 0)							// stores the node password for node mode
        {
            p.Secret = NodePwBox.Password;
            NodePwBox.Password = "";
        }
        // Only digits are kept: "2000 (hub)" becomes "2000", and text with no digits becomes "".
        p.DefaultTarget = new string(DefaultTargetBox.Text.Where(char.IsDigit).ToArray());
        p.Host = HostBox.Text.Trim();
        // A non-number or a port outside 1 to 65535 becomes 4569; for example "70000" gives 4569.
        p.Port = int.TryParse(PortBox.Text.Trim(), out var port) && port is > 0 and < 65536 ? port : 4569;
        p.Node = NodeBox.Text.Trim();
        p.User = UserBox.Text.Trim();
        // The callsign is stored in upper case.
        p.CallerId = CallerBox.Text.Trim().ToUpperInvariant();
        if (!p.IsAppAuth && SecretBox.Password.Length > 0)							// blank keeps the saved one
        {
            p.Secret = SecretBox.Password;
            SecretBox.Password = "";
        }
        // The same port rule as above, falling back to 5038.
        p.AmiPort = int.TryParse(AmiPortBox.Text.Trim(), out var amiPort) && amiPort is > 0 and < 65536 ? amiPort : 5038;
        p.AmiUser = AmiUserBox.Text.Trim();
        if (AmiSecretBox.Password.Length > 0)										// blank keeps the saved one
        {
            p.AmiSecret = AmiSecretBox.Password;
            AmiSecretBox.Password = "";
        }
    }

    /// <summary>
    /// Wired to the name box: committing and refreshing on leaving it shows the new name in the
    /// list right away.
    /// </summary>
    private void Field_LostFocus(object sender, RoutedEventArgs e)
    {
        if (loading) return;
        CommitProfile();
        RefreshList();
    }

    /// <summary>
    /// Refresh can clear or change the list selection and raise SelectionChanged; loading keeps
    /// that from committing or refilling the form, and the current profile is selected again.
    /// </summary>
    private void RefreshList()
    {
        loading = true;
        var p = current;
        CollectionViewSource.GetDefaultView(ProfileList.ItemsSource).Refresh();
        ProfileList.SelectedItem = p;
        loading = false;
    }

    // --- profile buttons ---

    private void AddProfile_Click(object sender, RoutedEventArgs e)
    {
        // Commit first, so typing in the form lands in the outgoing profile before the selection
        // moves.
        CommitProfile();
        var template = s.Profiles.FirstOrDefault();
        var p = new NodeProfile
        {
            Name = UniqueName("New node"),
            User = "iaxrpt",
            CallerId = template?.CallerId ?? ""							// carry the callsign over from the first profile
        };
        s.Profiles.Add(p);
        Select(p);
    }

    /// <summary>
    /// Commits first so the copy includes unsaved typing. The encrypted secret fields are copied as
    /// they are, so the copy needs no secrets typed again.
    /// </summary>
    private void CopyProfile_Click(object sender, RoutedEventArgs e)
    {
        CommitProfile();
        var src = current;
        if (src is null) return;
        var p = new NodeProfile
        {
            Name = UniqueName(src.Name + " copy"),
            Host = src.Host, Port = src.Port, Node = src.Node,
            User = src.User, CallerId = src.CallerId,
            SecretProtected = src.SecretProtected,
            Kind = src.Kind, SignInMethod = src.SignInMethod,
            AutoReconnect = src.AutoReconnect, LocalAddress = src.LocalAddress,
            DefaultTarget = src.DefaultTarget,
            AmiPort = src.AmiPort, AmiUser = src.AmiUser, AmiSecretProtected = src.AmiSecretProtected
        };
        s.Profiles.Add(p);
        Select(p);
    }

    /// <summary>
    /// After the user confirms, the profile is removed from the settings' list at once.
    /// </summary>
    private void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        var p = current;
        if (p is null) return;
        if (MessageBox.Show(this, "Delete the profile \"" + p.Name + "\"?", "AllStar Desktop",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        s.Profiles.Remove(p);
        // current is cleared before the selection moves, so the SelectionChanged raised by
        // selecting index 0 commits nothing into the deleted profile.
        current = null;
        loading = true;
        CollectionViewSource.GetDefaultView(ProfileList.ItemsSource).Refresh();
        loading = false;
        if (s.Profiles.Count > 0)
            ProfileList.SelectedIndex = 0;
        else
            ShowProfile(null);
    }

    /// <summary>
    /// The refresh and selection run under loading, which swallows SelectionChanged, so ShowProfile
    /// is called directly. The name box gets focus with its text selected, ready to be typed over.
    /// </summary>
    private void Select(NodeProfile p)
    {
        loading = true;
        CollectionViewSource.GetDefaultView(ProfileList.ItemsSource).Refresh();
        ProfileList.SelectedItem = p;
        loading = false;
        ShowProfile(p);
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private string UniqueName(string baseName)
    {
        // Tries the base name, then "(2)", "(3)" and so on, compared without case: with "New node"
        // and "New node (2)" taken, it returns "New node (3)".
        string name = baseName;
        int i = 2;
        while (s.Profiles.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            name = $"{baseName} ({i++})";
        return name;
    }

    // --- buttons ---

    // Tries the AMI login on the node's management port, just for the test.
    private async void TestAmi_Click(object sender, RoutedEventArgs e)
    {
        // Commits first, so the test uses what is typed, including a new AMI secret.
        CommitProfile();
        var p = current;
        if (p is null) return;
        if (p.AmiUser.Length == 0)
        {
            AmiTestResult.Text = "Enter the AMI user first.";
            return;
        }
        if (p.Host.Length == 0 || p.Node.Length == 0)
        {
            AmiTestResult.Text = "The profile needs a host and node number.";
            return;
        }
        TestAmiButton.IsEnabled = false;
        AmiTestResult.Text = "Testing...";
        // The awaited result text is shown as-is, and spoken unless speech is off.
        AmiTestResult.Text = await Session.TestAmiAsync(p.Host, p.AmiPort, p.AmiUser, p.AmiSecret, p.Node);
        if (s.SpeakEvents != "off")
            Announcer.Say(this, AmiTestResult.Text, true);
        TestAmiButton.IsEnabled = true;
    }

    // Signs in and shows who it logged in as and which way it worked, without connecting: the quick check
    // for someone setting this up who hasn't registered a node yet.
    private async void TestSignIn_Click(object sender, RoutedEventArgs e)
    {
        CommitProfile();														// take the form's current values
        var p = current;
        if (p is null) return;
        // The password is the profile's Secret: CommitProfile has just stored a newly typed portal
        // password, or it is the saved one.
        string callsign = p.CallerId.Trim().ToUpperInvariant();
        string password = p.Secret;
        // With no node number in the profile, a fixed node number is used for the test.
        string node = p.Node.Trim().Length > 0 ? p.Node.Trim() : "55553";
        if (callsign.Length == 0)
        {
            SignInResult.Text = "Enter your callsign first.";
            return;
        }
        if (password.Length == 0)
        {
            SignInResult.Text = "Enter your portal password first.";
            return;
        }
        TestSignInButton.IsEnabled = false;
        SignInResult.Text = "Signing in...";
        var method = AppAuthMethods.Parse(p.SignInMethod);
        // The client ID is obtained on the UI thread before the worker starts.
        string clientId = s.EnsureClientId();
        var notes = new List<string>();
        // Every failure is turned into a "✗" message, so the awaited value is always text and the
        // button is always enabled again.
        SignInResult.Text = await Task.Run(() =>
        {
            try
            {
                using var http = new WebServiceClient(Session.ClientName.Replace(" ", "") + "/"
                                                + Session.ClientVersion + " (Windows)", 10000);
                var auth = new AppAuthClient(http, clientId, notes.Add, null,
                                      Session.AppAuthRequestUrl, Session.AppAuthPortalUrl);
                // The success message names the method the returned token reports, which is not
                // necessarily the one picked in the box.
                var token = auth.SignIn(callsign, password, node, auth.Order(method));
                return $"✓ Signed in with {AppAuthMethods.Label(token.Method)} as {callsign}. (A test: the token isn't used for a call.)";
            }
            catch (AppAuthException wx) { return "✗ " + wx.Message; }
            catch (Exception ex) { return "✗ " + ex.Message; }
        });
        if (s.SpeakEvents != "off")
            Announcer.Say(this, SignInResult.Text, true);
        TestSignInButton.IsEnabled = true;
    }

    // One registry request, just for the test: it registers this PC's address for the node, or says why
    // it couldn't. Nothing here connects a call.
    private async void TestRegistration_Click(object sender, RoutedEventArgs e)
    {
        CommitProfile();
        var p = current;
        if (p is null) return;
        // Only the digits of the node number are sent.
        string node = new string(p.Node.Where(char.IsDigit).ToArray());
        string password = p.Secret;
        if (node.Length == 0)
        {
            RegResult.Text = "Enter this PC's node number first.";
            return;
        }
        if (password.Length == 0)
        {
            RegResult.Text = "Enter the node password first.";
            return;
        }
        TestRegButton.IsEnabled = false;
        RegResult.Text = "Checking the address and registering...";
        RegResult.Text = await Task.Run(() =>
        {
            try
            {
                using var http = new WebServiceClient(Session.ClientName.Replace(" ", "") + "/"
                                                + Session.ClientVersion + " (Windows)", 10000);
                int port;
                // Binding to port 0 lets the system pick a free UDP port; that port number is read
                // and the socket is closed before it is registered.
                using (var probe = new System.Net.Sockets.UdpClient(0))
                    port = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint).Port;
                var registrar = new NodeRegistrar(node, password, http, _ => { }, null, Session.RegisterUrl);
                var result = registrar.Register(port, true);
                // The registrar's message is shown with a tick or cross, depending on whether it
                // registered.
                return (result.Registered ? "✓ " : "✗ ") + result.Message;
            }
            catch (Exception ex) { return "✗ " + ex.Message; }
        });
        if (s.SpeakEvents != "off")
            Announcer.Say(this, RegResult.Text, true);
        TestRegButton.IsEnabled = true;
    }

    // The serial ports, with whatever was saved selected even if it has since disappeared.
    private void FillPorts()
    {
        // Cleared first, so Refresh doesn't list ports twice.
        CydPortBox.Items.Clear();
        foreach (string p in CydSender.ListPorts())
            CydPortBox.Items.Add(p);
        if (s.CydPort.Length > 0 && !CydPortBox.Items.Contains(s.CydPort))
            CydPortBox.Items.Add(s.CydPort);								// shows as missing until re-plugged
        // The saved port wins; otherwise the last port listed is chosen.
        if (s.CydPort.Length > 0)
            CydPortBox.SelectedItem = s.CydPort;
        else if (CydPortBox.Items.Count > 0)								// most likely the USB plug
            CydPortBox.SelectedIndex = CydPortBox.Items.Count - 1;
    }

    private void CydRefresh_Click(object sender, RoutedEventArgs e) => FillPorts();

    // Flash the device on the chosen port, then save that port as the one to use.
    private void CydFlash_Click(object sender, RoutedEventArgs e)
    {
        // Called before the flash window opens, so the port is free for it.
        releaseCyd?.Invoke();									// this is the port MainWindow keeps open
        var dlg = new FlashWindow(this, CydPortBox.SelectedItem as string ?? s.CydPort);
        dlg.ShowDialog();
        // When a port was flashed, it is selected and the display is turned on in the form;
        // neither is stored until Save.
        if (dlg.FlashedPort is { } flashed)
        {
            if (!CydPortBox.Items.Contains(flashed))
                CydPortBox.Items.Add(flashed);
            CydPortBox.SelectedItem = flashed;
            CydEnabledBox.IsChecked = true;
            MessageBox.Show(this, "The CYD on " + flashed + " is flashed. Click Save, and AllStar Desktop will send"
                                + " the spectrum to it.", "AllStar Desktop");
        }
    }

    /// <summary>
    /// Checks run in order: callsigns, unique names, TX timeout, mic level, then the Recording tab.
    /// Only after all of them pass are the other settings written and the window closed.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        CommitProfile();
        // A profile fails if its caller ID is empty or has a space. Selecting it raises
        // SelectionChanged, which commits the current profile and shows the failing one.
        var bad = s.Profiles.FirstOrDefault(p => p.CallerId.Length == 0 || p.CallerId.Contains(' '));
        if (bad is not null)
        {
            MessageBox.Show(this, "\"" + bad.Name + "\" needs your callsign in Caller ID (no spaces)."
                            + " AllStar Desktop won't connect without one.", "AllStar Desktop");
            ProfileList.SelectedItem = bad;
            CallerBox.Focus();
            return;
        }
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);		// case-insensitive, matching the rest of the app's name comparisons
        foreach (var p in s.Profiles)
        {
            string n = p.Name;
            int i = 2;
            // Duplicates get a number: "Home" and "home" become "Home" and "home (2)".
            while (!names.Add(n))
                n = $"{p.Name} ({i++})";
            p.Name = n;
        }

        // Inclusive range: 10 and 900 are accepted.
        if (!int.TryParse(TimeoutBox.Text.Trim(), out int tx) || tx is < 10 or > 900)
        {
            MessageBox.Show(this, "TX timeout must be a number of seconds between 10 and 900.",
                            "AllStar Desktop");
            return;
        }
        // Inclusive range: 1 to 100 percent.
        if (!int.TryParse(LevelPctBox.Text.Trim(), out int micLevel) || micLevel is < 1 or > 100)
        {
            MessageBox.Show(this, "The Windows recording level must be a number from 1 to 100.", "AllStar Desktop");
            return;
        }
        // Checked before anything below is saved: a failure leaves this window open rather than
        // closing it with half a save done.
        var rec = CollectRecording();
        if (rec is null)
        {
            foreach (var item in Tabs.Items)
                if (item is TabItem tab && (tab.Header as string) == "Recording")
                    Tabs.SelectedItem = tab;							// show where the problem is
            return;
        }
        // Written first, now that every check has passed.
        s.Recording = rec;
        // With nothing selected, "essentials" is stored.
        s.SpeakEvents = (SpeakBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "essentials";
        s.SoundCues = SoundsBox.IsChecked == true;
        s.LockMicLevel = LockLevelBox.IsChecked == true;
        s.MicLevelPercent = micLevel;
        // The "Windows default" entry is stored as "", the same value the constructor maps back to
        // that entry.
        s.PlaybackDevice = (PlaybackBox.SelectedItem as string) is { } po && po != "Windows default" ? po : "";
        s.MicDevice = (MicBox.SelectedItem as string) is { } mi && mi != "Windows default" ? mi : "";
        s.HotkeyF12 = F12Box.IsChecked == true;
        s.TxTimeout = tx;
        s.BlockWhenLinked = BlockLinkedBox.IsChecked == true;
        s.FullDuplex = FullDuplexBox.IsChecked == true;
        s.PostStats = PostStatsBox.IsChecked == true;
        bool bigHub = BigHubBox.IsChecked == true;
        if (bigHub && s.BigHubNever)
            s.BigHubsSeen.Clear();												// turning it on again means every hub, again
        s.BigHubNever = !bigHub;
        s.CydEnabled = CydEnabledBox.IsChecked == true;
        s.CydPort = CydPortBox.SelectedItem as string ?? "";
        // With no tagged selection, the saved method is kept.
        if (DtmfMethodBox.SelectedItem is ComboBoxItem dtmf && dtmf.Tag is string dtmfTag)
            s.DtmfMethod = dtmfTag;
        // Commits a row still being edited, including a new row added at the bottom.
        FavGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var favsOut = new List<FavoriteNode>();
        foreach (var f in favorites)
        {
            // Only digits are kept. Empty numbers are dropped, and when two rows give the same
            // number the first one wins: " 2000 " and "2000" end up as a single favourite.
            string n = new string((f.Node ?? "").Where(char.IsDigit).ToArray());
            if (n.Length == 0 || favsOut.Any(x => x.Node == n))
                continue;
            favsOut.Add(new FavoriteNode { Node = n, Label = (f.Label ?? "").Trim() });
        }
        s.Favorites = favsOut;
        MacroGrid.CommitEdit(DataGridEditingUnit.Row, true);	// commits whatever cell is being edited last
        // A macro is kept only when both its label and its digits are non-blank after trimming.
        s.Macros = macros.Where(m => (m.Label ?? "").Trim().Length > 0 && (m.Digits ?? "").Trim().Length > 0)
            .Select(m => new DtmfMacro { Label = m.Label.Trim(), Digits = m.Digits.Trim() }).ToList();
        // Setting DialogResult to true closes the window.
        DialogResult = true;
    }

    // The Windows recording level for the device that's selected, so someone switching to
    // another adapter sees where its level already sits instead of starting from nothing.
    private void ShowCurrentLevel()
    {
        string device = MicBox.SelectedItem as string;
        // "" asks for the Windows default device; a null result means the device wasn't found, and
        // the level is shown as unknown.
        var reading = WinMicLevel.Get(device is { } d && d != "Windows default" ? d : "");
        CurrentLevelText.Text = reading is { } level
            ? $"Current Windows recording level for {level.Name}: {level.Percent}%{(level.Muted ? " (MUTED)" : "")}."
            : "Current Windows recording level: unknown (device not found).";
    }
}
