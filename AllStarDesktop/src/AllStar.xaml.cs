/*
 * Runs the desktop client's startup and the accessibility helpers its windows share. OnStartup
 * takes a per-session mutex, and a second copy only brings the first copy's window forward and
 * exits. The first copy hooks crash logging, warns about other running clients, offers a one-time
 * settings import, and only then opens the main window. Announcer routes spoken status through a
 * UI Automation notification, or through a live region when that call is absent. AutoLabel gives
 * unnamed input controls a name taken from a nearby text block. StartupNotes gathers messages from
 * the startup steps while no window exists yet.
 */
using IaxTest;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace AllStarDesktop;

/// <summary>Assistive-technology announcements. Tries the UIA notification event on the anchor's
/// automation peer first (kind Other; processing All, or ImportantMostRecent for important notices),
/// and falls back to an assertive live region when that event isn't available.</summary>
internal static class Announcer
{
    /// <summary>
    /// Fallback target, set by Init; until Init runs, the fallback path silently does nothing.
    /// </summary>
    private static System.Windows.Controls.TextBlock? live;
    /// <summary>
    /// Cached result of the one-time reflection probe; null means notifications are unavailable and
    /// every call uses the live region.
    /// </summary>
    private static System.Reflection.MethodInfo? notify;
    private static object? kindOther, processImportant, processAll;
    private static bool probed;

    /// <summary>Sets the text block used as the fallback live region.</summary>
    public static void Init(System.Windows.Controls.TextBlock liveRegion)
    {
        live = liveRegion;
        System.Windows.Automation.AutomationProperties.SetLiveSetting(live, System.Windows.Automation.AutomationLiveSetting.Assertive);
        System.Windows.Automation.AutomationProperties.SetName(live, "");
    }

    public static void Say(System.Windows.UIElement anchor, string text, bool important = false)
    {
        // Blank or whitespace-only text is dropped before any automation work.
        if (string.IsNullOrWhiteSpace(text)) return;
        try
        {
            // An existing peer is reused; one is created only when the element has none yet.
            var peer = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(anchor)
                       ?? System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(anchor);
            // Returns only when the notification was actually raised; any exception from the peer
            // or the reflected call falls through to the live region.
            if (peer != null && TryNotify(peer, text, important)) return;
        }
        catch { }
        try
        {
            // Without Init there is no fallback, so the announcement is lost quietly.
            if (live == null) return;
            live.Text = text;
            // The Name is updated together with the Text because screen readers read the live
            // region's name when the change event fires.
            System.Windows.Automation.AutomationProperties.SetName(live, text);
            var p = System.Windows.Automation.Peers.UIElementAutomationPeer.FromElement(live)
                    ?? System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(live);
            p?.RaiseAutomationEvent(System.Windows.Automation.Peers.AutomationEvents.LiveRegionChanged);
        }
        catch { }
    }

    private static bool TryNotify(System.Windows.Automation.Peers.AutomationPeer peer, string text, bool important)
    {
        if (!probed)
        {
            // Set before probing, so the reflection lookup runs at most once per process even if
            // it fails.
            probed = true;
            notify = typeof(System.Windows.Automation.Peers.AutomationPeer).GetMethod("RaiseNotificationEvent",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            var p = notify?.GetParameters();
            // Only the four-parameter overload with two enum parameters is accepted, and its enum
            // values are resolved by name rather than by compile-time type.
            if (p != null && p.Length == 4 && p[0].ParameterType.IsEnum && p[1].ParameterType.IsEnum)
            {
                kindOther = Enum.Parse(p[0].ParameterType, "Other");
                processImportant = Enum.Parse(p[1].ParameterType, "ImportantMostRecent");
                processAll = Enum.Parse(p[1].ParameterType, "All");
            }
            else notify = null;
        }
        if (notify == null) return false;
        // Important notices use ImportantMostRecent; everything else uses All.
        notify.Invoke(peer, new[] { kindOther, important ? processImportant : processAll, text, "AllStar Desktop" });
        return true;
    }

}

/// <summary>The push-to-talk control: focusable, exposed to UI Automation as a button, with a thicker
/// border while it has keyboard focus.</summary>
internal sealed class PttSurface : System.Windows.Controls.Border
{
    public PttSurface()
    {
        // Focusable with no focus rectangle; the border thickness changes instead, set by the
        // focus overrides below.
        Focusable = true;
        FocusVisualStyle = null;
        System.Windows.Automation.AutomationProperties.SetName(this, "Push to talk");
        System.Windows.Automation.AutomationProperties.SetHelpText(this, "Hold the space bar to transmit, release to stop. F12 and the footswitch also work from anywhere.");
    }

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new Peer(this);
    /// <summary>
    /// Focus gives a 4 px border and losing focus restores 2 px, so the 2 px value has to match the
    /// thickness set in markup.
    /// </summary>
    protected override void OnGotKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
    { base.OnGotKeyboardFocus(e); BorderThickness = new Thickness(4); }
    protected override void OnLostKeyboardFocus(System.Windows.Input.KeyboardFocusChangedEventArgs e)
    { base.OnLostKeyboardFocus(e); BorderThickness = new Thickness(2); }

    /// <summary>
    /// Makes screen readers report the surface as a keyboard-focusable button in both the control
    /// and content views.
    /// </summary>
    private sealed class Peer : System.Windows.Automation.Peers.FrameworkElementAutomationPeer
    {
        public Peer(PttSurface owner) : base(owner) { }
        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
            => System.Windows.Automation.Peers.AutomationControlType.Button;
        protected override string GetClassNameCore() => "PttSurface";
        protected override bool IsKeyboardFocusableCore() => true;
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;
    }
}

/// <summary>Fills in the UI Automation Name of input controls that have none, from the nearest text
/// block to their left in the same grid row, or from the text block before them in their panel.</summary>
internal static class AutoLabel
{
    public static void Apply(System.Windows.DependencyObject root)
    {
        foreach (var child in Walk(root))
        {
            // Only text entry, choice and slider controls are labelled; any other element is
            // passed over, but its children are still visited.
            if (child is not (System.Windows.Controls.TextBox or System.Windows.Controls.PasswordBox
                              or System.Windows.Controls.ComboBox or System.Windows.Controls.Slider or System.Windows.Controls.ListBox))
                continue;
            var fe = (System.Windows.FrameworkElement)child;
            // A name that is already set, from markup or an earlier pass, is never overwritten, so
            // running Apply again is harmless.
            if (System.Windows.Automation.AutomationProperties.GetName(fe).Length > 0) continue;
            string? label = FindLabel(fe);
            // Trailing colons and spaces are removed, so "Callsign: " becomes "Callsign".
            if (label != null) System.Windows.Automation.AutomationProperties.SetName(fe, label.TrimEnd(':', ' '));
        }
    }

    private static string? FindLabel(System.Windows.FrameworkElement fe)
    {
        var parent = System.Windows.LogicalTreeHelper.GetParent(fe);
        if (parent is System.Windows.Controls.Grid g)
        {
            int row = System.Windows.Controls.Grid.GetRow(fe), col = System.Windows.Controls.Grid.GetColumn(fe);
            // Picks the text block in the same row with the largest column that is still left of
            // the control; a box in column 3 with labels in columns 0 and 2 takes the column 2
            // label.
            var tb = g.Children.OfType<System.Windows.Controls.TextBlock>()
                      .Where(t => System.Windows.Controls.Grid.GetRow(t) == row && System.Windows.Controls.Grid.GetColumn(t) < col)
                      .OrderByDescending(System.Windows.Controls.Grid.GetColumn).FirstOrDefault();
            if (tb != null && tb.Text.Trim().Length > 0) return tb.Text;
        }
        // A Grid is also a Panel, so a grid control with no label in its row falls through to the
        // scan of earlier siblings.
        if (parent is System.Windows.Controls.Panel p)
        {
            // Walks backwards from the control and stops at the first non-blank text block shorter
            // than 80 characters.
            for (int i = p.Children.IndexOf(fe) - 1; i >= 0; i--)
            {
                if (p.Children[i] is System.Windows.Controls.TextBlock tb && tb.Text.Trim().Length > 0 && tb.Text.Length < 80)
                    return tb.Text;
                // Meeting another control first means that text belongs to it, so the search gives
                // up.
                if (p.Children[i] is System.Windows.Controls.Control) break;
            }
        }
        return null;
    }

    private static IEnumerable<System.Windows.DependencyObject> Walk(System.Windows.DependencyObject d)
    {
        // The logical tree can hold plain strings and other content, so only dependency objects
        // are visited, depth-first with each parent before its children.
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(d).OfType<System.Windows.DependencyObject>())
        {
            yield return child;
            foreach (var c in Walk(child)) yield return c;
        }
    }
}

public partial class App : System.Windows.Application
{
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    /// <summary>
    /// Kept in a static field so the mutex stays owned for as long as the process runs.
    /// </summary>
    private static System.Threading.Mutex? single;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The Local prefix scopes the name to the current login session, so other logins can run
        // their own copy.
        single = new System.Threading.Mutex(true, @"Local\AllStarDesktop-NORLAVEL-one-copy", out bool first);
        if (!first)
        {
            // Bring the existing one forward instead of just complaining.
            try
            {
                var me = Process.GetCurrentProcess();
                // Only a process with the same name that owns a visible main window is chosen; if
                // none is found, this copy exits without doing anything else.
                var other = Process.GetProcessesByName(me.ProcessName).FirstOrDefault(p => p.Id != me.Id && p.MainWindowHandle != IntPtr.Zero);
                // Show command 9 restores the window when it is minimized, and then it is brought
                // to the foreground.
                if (other != null) { if (IsIconic(other.MainWindowHandle)) ShowWindow(other.MainWindowHandle, 9); SetForegroundWindow(other.MainWindowHandle); }
            }
            catch { }
            Shutdown();
            return;
        }
        // The crash hooks are attached only in the copy that keeps running.
        AppDomain.CurrentDomain.UnhandledException += (_, ev) => WriteCrash($"FATAL (program ended): {ev.ExceptionObject}");
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ev) =>
        { WriteCrash($"Background task error: {ev.Exception}"); ev.SetObserved(); };
        Diag.Error += m => WriteCrash(m); // native/background failures too
        ThemeMode = ThemeMode.Dark;           // native controls dark, so scrollbars don't glare against the dark UI
        base.OnStartup(e);
        // The startup questions are asked while no window exists, so closing them must not end the program.
        // The main window is opened once they've been answered.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Declining the warning ends the program before any settings file is written.
        if (!OtherClientsCheck()) { Shutdown(); return; }
        OfferImportFromIaxDesk();
        // Switched back only after the questions are answered, so closing the main window later
        // ends the program normally.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    /// <summary>Running IaxDesk or IAXRPT alongside is allowed, but both react to the footswitch,
    /// so the person is warned first and can choose not to start.</summary>
    private static bool OtherClientsCheck()
    {
        var running = new List<string>();
        if (IaxDeskRunning()) running.Add("IaxDesk");
        if (IaxRptRunning()) running.Add("IAXRPT");
        if (running.Count == 0) return true;
        // Two names give "X and Y" together with the plural verb forms used in both messages.
        string names = string.Join(" and ", running);
        // No is the default button, so pressing Enter by reflex does not start the program.
        var answer = MessageBox.Show(
            $"{names} {(running.Count > 1 ? "are" : "is")} running.\n\n" +
            $"{names} and AllStar Desktop both key on the footswitch and use the same microphone, " +
            $"so one press could key two connections at once.\n\n" +
            $"Close {names} first if you can.\n\nStart AllStar Desktop anyway?",
            "AllStar Desktop", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return false;
        // Accepting the warning still leaves a note, so the risk is visible once the window is
        // open.
        StartupNotes.Add($"WARNING: started while {names} {(running.Count > 1 ? "were" : "was")} running. Close {(running.Count > 1 ? "them" : "it")} before keying: both react to the footswitch.");
        return true;
    }

    public static bool IaxDeskRunning()
    {
        try
        {
            // The handle is disposed at once so this check does not keep the other program's mutex
            // alive.
            if (System.Threading.Mutex.TryOpenExisting(@"Local\IaxDesk-NORLAVEL-one-copy", out var m)) { m.Dispose(); return true; }
        }
        catch (UnauthorizedAccessException) { return true; }
        catch { }
        return false;
    }

    public static bool IaxRptRunning()
    {
        // A case-insensitive substring match on every process name; if the process list cannot be
        // read, the answer is "not running".
        try { return Process.GetProcesses().Any(p => p.ProcessName.Contains("iaxrpt", StringComparison.OrdinalIgnoreCase)); }
        catch { return false; }
    }

    /// <summary>First start only, while there is no window yet: if IaxDesk's settings are on this
    /// machine, offer to bring them over.</summary>
    private static void OfferImportFromIaxDesk()
    {
        try
        {
            // The presence of this program's own settings file is what makes the question come up
            // only once, so every path below writes that file.
            if (System.IO.File.Exists(AppSettings.FilePath)) return; // already personalised
            string theirs = System.IO.Path.Combine(System.IO.Path.Combine(AppIdentity.AppData, "IaxDesk"), "settings.json");
            // With nothing to import, defaults are saved quietly and no question is shown.
            if (!System.IO.File.Exists(theirs)) { new AppSettings().Save(); return; }
            var answer = MessageBox.Show(
                "Welcome to AllStar Desktop.\n\nIaxDesk is set up on this PC. Copy its node profiles, favorites, macros and audio settings (including saved passwords) into AllStar Desktop?\n\nIaxDesk itself isn't changed. This is only asked once.",
                "AllStar Desktop", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
            if (answer != MessageBoxResult.Yes)
            { new AppSettings().Save(); StartupNotes.Add("First start: IaxDesk settings not imported (your choice)."); return; }
            var cfg = AppSettings.LoadFrom(theirs);
            if (cfg == null)
            {
                new AppSettings().Save();
                StartupNotes.Add($"First start: IaxDesk's settings file couldn't be read ({theirs}); started with defaults.");
                MessageBox.Show("IaxDesk's settings file couldn't be read, so AllStar Desktop starts with default settings.", "AllStar Desktop", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The imported settings become this program's settings file and so also act as the
            // "already asked" marker.
            cfg.Save();       // always, so no second question ever happens (even with nothing to copy)
            // Counts profiles whose secret was readable after loading.
            int secrets = cfg.Profiles.Count(p => p.Secret.Length > 0);
            StartupNotes.Add($"First start: imported from IaxDesk: {cfg.Profiles.Count} profile(s) ({secrets} with a saved secret), {cfg.Favorites.Count} favorite(s), {cfg.Macros.Count} macro(s) and the audio settings.");
            // Profiles that only have protected secrets but no readable ones mean the protected
            // data could not be unprotected for this login.
            if (cfg.Profiles.Count > 0 && secrets == 0 && cfg.Profiles.Any(p => p.SecretProtected.Length > 0))
                StartupNotes.Add("WARNING: the imported secrets couldn't be read (saved under a different Windows login?). Enter them again in Setup.");
            // The footswitch pin came from IaxTest's config: copy it too.
            string theirSwitch = System.IO.Path.Combine(AppIdentity.AppData, "IaxTest", "footswitch.cfg");
            string mine = System.IO.Path.Combine(IaxTest.AppSettings.Dir, "footswitch.cfg");
            // An existing footswitch file of this program's own is never overwritten.
            if (System.IO.File.Exists(theirSwitch) && !System.IO.File.Exists(mine))
            { System.IO.File.Copy(theirSwitch, mine); StartupNotes.Add("First start: imported the pinned footswitch button from IaxTest."); }
        }
        catch (Exception e)
        {
            StartupNotes.Add("First start: import from IaxDesk failed: " + e.Message);
            // Even after a failed import a default file is written where possible, so the question
            // is not repeated on the next start.
            try { if (!System.IO.File.Exists(AppSettings.FilePath)) new AppSettings().Save(); } catch { }
        }
    }

    /// <summary>
    /// Filled during startup while no window exists, so these messages can be shown after the main
    /// window opens.
    /// </summary>
    public static readonly List<string> StartupNotes = new();

    private void App_DispatcherUnhandledException(object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        WriteCrash(e.Exception.ToString());
        // If you see this, it tells you the problem instead of just closing.
        MessageBox.Show("Something went wrong:\n\n" + e.Exception.Message + "\n\nDetails were saved to crash.log in %APPDATA%\\AllStarDesktop.", "AllStar Desktop", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled keeps the program running after the message instead of
        // ending it.
        e.Handled = true;
    }
    /// <summary>Appends text to crash.log in the settings folder, with a timestamp and the client version.</summary>
    private static void WriteCrash(string text)
    {
        try
        {
            // The log goes into the shared settings folder, which is created if it is missing.
            string dir = IaxTest.AppSettings.Dir;
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "crash.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  v{Session.ClientVersion}  {text}\r\n\r\n");
        }
        catch { }
    }
}
