/*
 * The part the Field Radio and Rack Unit faces share. Each face builds its own display lines,
 * memory keys and PTT and passes its text, alarm and unkeyed PTT colours to the constructor;
 * Show writes a FaceState onto those lines and keys, SetPtt recolours the PTT and rewrites its
 * two lines, and both faces map the same F-keys and lay their keys out in the same grids.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using IaxTest;

namespace AllStarDesktop;

/// <summary>A panel face: display lines, memory keys, the action keys and a PTT.</summary>
internal abstract class PanelFace : SkinFace
{
    protected static readonly Brush PttKeyed = V("#D93636", "#7A1414"), PttBlocked = V("#8A5A10", "#3A2608");
    protected static readonly FontFamily Mono = new("Cascadia Mono, Consolas"), Cond = new("Bahnschrift Condensed, Bahnschrift, Segoe UI");

    /// <summary>The display lines and memory keys Show writes; each face's constructor builds them.</summary>
    protected TextBlock mode = null!, clock = null!, name = null!, node = null!, status = null!;
    protected Button[] memories = null!;
    private TextBlock pttLabel = null!, pttTime = null!;
    private readonly Brush ink, alarm, pttOff, pttIdle;

    /// <summary>The status line is drawn in ink, or in alarm on an error; the PTT shows pttOff or
    /// pttIdle while not keyed.</summary>
    protected PanelFace(Brush ink, Brush alarm, Brush pttOff, Brush pttIdle)
    {
        this.ink = ink;
        this.alarm = alarm;
        this.pttOff = pttOff;
        this.pttIdle = pttIdle;
    }

    public override int MemoryButtons => memories.Length;

    /// <summary>F1 link, F3 monitor, F4 unlink, F5 level, F6 setup, F7 mic test, F8 all links. F2 is
    /// the window's status key and F12 the PTT hotkey.</summary>
    public override FaceAction? FunctionKey(Key key) => key switch
    {
        Key.F1 => FaceAction.Link, Key.F3 => FaceAction.Monitor, Key.F4 => FaceAction.Unlink,
        Key.F5 => FaceAction.Level, Key.F6 => FaceAction.Setup, Key.F7 => FaceAction.MicTest,
        Key.F8 => FaceAction.AllLinks, _ => null,
    };

    public override void SetPtt(PttLook look, string label, string time)
    {
        Ptt.Background = look switch { PttLook.Keyed => PttKeyed, PttLook.Blocked => PttBlocked, PttLook.Idle => pttIdle, _ => pttOff };
        pttLabel.Text = label;
        pttTime.Text = time;
    }

    public override void Show(FaceState s)
    {
        mode.Text = string.Join("  ", new[] { s.ModeTag, s.Registered ? "REG" : "", s.FullDuplex ? "FD" : "",
            s.Footswitch ? "FS" : "", s.MonitorOnly ? "MON" : "", s.Keyed ? "TX" : "" }.Where(x => x.Length > 0));
        clock.Text = (s.LinkedFor + "  " + s.Rtt).Trim();
        name.Text = s.BigName;
        node.Text = s.BigNode;
        var line = s.StatusLine + (s.Connected && s.LinkedSummary.Length > 0 ? "  ·  Linked there: " + s.LinkedSummary : "");
        status.Text = line;
        status.ToolTip = line;
        status.Foreground = s.State == SessionState.ErrorState ? alarm : ink;
        // Each memory key shows its favourite's label, else its node, else a dash.
        for (int i = 0; i < memories.Length; i++)
        {
            var (label, number) = i < s.Memories.Count ? s.Memories[i] : ("", "");
            string word = label.Length > 0 ? label.ToUpperInvariant() : number.Length > 0 ? number : "—";
            if (word.Length > 10) word = word[..10];
            if (memories[i].Content as string == word) continue;
            memories[i].Content = word;
            AutomationProperties.SetName(memories[i], number.Length > 0
                ? $"Memory {i + 1}, {(label.Length > 0 ? label + ", " : "")}node {number}" : $"Memory {i + 1}, empty");
        }
    }

    /// <summary>The PTT's two lines, "PTT" and "connect first" until SetPtt rewrites them, stacked
    /// for the PTT's child.</summary>
    protected StackPanel PttLines(double labelSize, Brush print)
    {
        pttLabel = new TextBlock { Text = "PTT", FontFamily = Cond, FontSize = labelSize, FontWeight = FontWeights.Bold, Foreground = print, HorizontalAlignment = HorizontalAlignment.Center };
        pttTime = new TextBlock { Text = "connect first", FontFamily = Mono, FontSize = 12, Foreground = print, HorizontalAlignment = HorizontalAlignment.Center };
        var pttStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false };
        pttStack.Children.Add(pttLabel);
        pttStack.Children.Add(pttTime);
        return pttStack;
    }

    /// <summary>Keys in rows of the given number of columns, all one height.</summary>
    protected static UniformGrid Keys(int columns, double height, IEnumerable<Button> keys)
    {
        var grid = new UniformGrid { Columns = columns, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var key in keys)
        {
            key.Height = height;
            key.Margin = new Thickness(3);
            grid.Children.Add(key);
        }
        return grid;
    }
}
