/*
 * Builds the Rack Unit skin in code: a 19-inch rack panel and its nested Mini, which is the same
 * face in one rack unit. The constructor assigns the controls the shell binds (Spectrum, Volume,
 * MicGain, LowCut, NodeEntry, Ptt and the three link keys). A fluorescent display shows each
 * FaceState, two VU meters show RX and mic, the memory keys pick a favourite, and the keys and
 * F-keys raise FaceAction values.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AllStarDesktop;

/// <summary>The Rack Unit: the display and two VU meters in the upper unit; the dials, node entry,
/// memory keys, action keys and a square PTT in the lower one.</summary>
internal class RackUnitFace : PanelFace
{
    /// <summary>
    /// Glow and Alarm go to the base as the status line's normal and error colours. GlowDim draws
    /// the spectrum frame and grid, Hot its hot bars, VfdGround the display and node entry, Print
    /// the legends and captions.
    /// </summary>
    private static readonly SolidColorBrush Glow = C("#39E6C8"), GlowDim = C("#4039E6C8"), Hot = C("#FFB020"),
        Alarm = C("#FF5C5C"), Edge = C("#0A0A0B"), Print = C("#D8DADF"), VfdGround = C("#07090A");
    /// <summary>
    /// Steel fills each rack unit, and Cap is the key fill given to MakeKey. PttOff and PttIdle go
    /// to the base for SetPtt's unkeyed looks.
    /// </summary>
    private static readonly Brush Steel = V("#3A3C40", "#26282B"), Cap = V("#4A4D52", "#2E3034"),
        PttOff = V("#2A2C30", "#1A1B1E"), PttIdle = V("#4A1E1A", "#2A100D");

    /// <summary>Dark steel around the rack.</summary>
    private static readonly (string Key, string Value)[] Palette =
    {
        ("PanelBg", "#1E1F22"), ("Panel2Bg", "#18191B"), ("Line", "#0A0A0B"), ("Line2", "#34363A"),
        ("Muted", "#9A9DA3"), ("AccentBrush", "#39E6C8"), ("WindowBg", "#101112"),
    };
    /// <summary>
    /// Both the full face and the Mini return this one static array.
    /// </summary>
    public override (string Key, string Value)[] WindowColors => Palette;

    /// <summary>
    /// Both readings start as "--" until SetLevels writes them.
    /// </summary>
    private readonly TextBlock rxDb = Reading(), micDb = Reading();
    private readonly VuMeter rx = new(), mic = new();

    /// <summary>
    /// The public constructor builds the two-unit face; only Mini passes true.
    /// </summary>
    public RackUnitFace() : this(false) { }

    /// <summary>
    /// The mini flag picks sizes and layout. Glow is passed as the base's text colour, so a
    /// non-error status line shows in Glow.
    /// </summary>
    private RackUnitFace(bool mini) : base(Glow, Alarm, PttOff, PttIdle)
    {
        Background = C("#101112");
        Padding = mini ? new Thickness(10, 8, 10, 8) : new Thickness(18, 14, 18, 14);
        // Only the full face sets a minimum height.
        if (!mini) MinHeight = 560;

        // The display, with the spectrum in its star row.
        mode = Vfd(12, ""); clock = Vfd(12, ""); node = Vfd(20, ""); status = Vfd(12, "");
        // The name line shows "READY" until Show writes BigName.
        name = Vfd(mini ? 26 : 34, "READY");
        // The spectrum is 60 high at least on the Mini and 120 on the full face, and it sits on a
        // transparent ground over VfdGround.
        Spectrum = new SpectrumView
        {
            BgBrush = Brushes.Transparent, BarBrush = Glow, HotBrush = Hot, TxBrush = Alarm,
            FramePen = Freeze(new Pen(GlowDim, 1)), GridPen = Freeze(new Pen(GlowDim, 1) { DashStyle = DashStyles.Dash }),
            MinHeight = mini ? 60 : 120, Margin = new Thickness(0, 6, 0, 0),
        };
        AutomationProperties.SetName(Spectrum, "Spectrum display");
        var top = new DockPanel();
        // Docking the clock right first lets mode, added last, fill the rest of the top line.
        DockPanel.SetDock(clock, Dock.Right);
        top.Children.Add(clock);
        top.Children.Add(mode);
        var nameRow = new DockPanel();
        // The node is docked right and bottom-aligned, so it sits level with the foot of the
        // larger name. The name, added last, fills the width.
        node.VerticalAlignment = VerticalAlignment.Bottom;
        node.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(node, Dock.Right);
        nameRow.Children.Add(node);
        nameRow.Children.Add(name);
        var panel = new Grid();
        // Four rows; only row 3, the spectrum, is star-sized, so it takes any spare height.
        for (int i = 0; i < 4; i++)
            panel.RowDefinitions.Add(new RowDefinition { Height = i == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        Put(panel, top, 0); Put(panel, nameRow, 1); Put(panel, status, 2); Put(panel, Spectrum, 3);
        var display = new Border
        {
            CornerRadius = new CornerRadius(4), BorderBrush = Edge, BorderThickness = new Thickness(3),
            Background = VfdGround, Padding = new Thickness(12, 8, 12, 8), Child = panel,
        };

        // The two VU meters, side by side on the full panel and stacked on the Mini.
        var meters = new StackPanel { Orientation = mini ? Orientation.Vertical : Orientation.Horizontal };
        // One loop builds both meter blocks, from a tuple of caption, VU meter and reading each.
        foreach (var (caption, meter, db) in new[] { ("RX", rx, rxDb), ("MIC", mic, micDb) })
        {
            // The meters are 130 by 76 on the Mini and 180 by 110 on the full face.
            meter.Width = mini ? 130 : 180;
            meter.Height = mini ? 76 : 110;
            // Screen readers hear, for example, "RX level meter".
            AutomationProperties.SetName(meter, caption + " level meter");
            // The reading is docked right and the caption fills the rest of the label line under
            // the meter.
            var label = new DockPanel();
            DockPanel.SetDock(db, Dock.Right);
            label.Children.Add(db);
            label.Children.Add(Caption(caption));
            var block = new StackPanel { Margin = new Thickness(6, 0, 6, 4) };
            block.Children.Add(meter);
            block.Children.Add(label);
            meters.Children.Add(block);
        }

        // The sliders and combo box get no range, value or items in this file.
        Volume = new Slider();
        MicGain = new Slider();
        LowCut = new ComboBox();
        AutomationProperties.SetName(LowCut, "Mic low cut");
        // The entry is fixed at 40 high and limited to eight characters.
        NodeEntry = new TextBox
        {
            FontFamily = Mono, FontSize = mini ? 18 : 22, Foreground = Glow, CaretBrush = Glow, Background = VfdGround,
            BorderBrush = Edge, BorderThickness = new Thickness(2), MaxLength = 8, Height = 40,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(NodeEntry, "Node number");
        AutomationProperties.SetHelpText(NodeEntry, "Type a node or press a memory key, then Link. Enter links too.");
        // Four memory keys on the Mini, eight on the full face. MemoryButtons and Show follow this
        // length.
        memories = new Button[mini ? 4 : 8];
        for (int i = 0; i < memories.Length; i++)
        {
            // Each lambda captures its own slot copy, not the loop variable i.
            int slot = i;
            memories[i] = Rubber("—", 12, $"Memory {i + 1}", $"Alt+{i + 1}", () => RaiseMemoryPick(slot));
        }
        // Here every action key uses size 12 on both layouts.
        LinkButton = Rubber("LINK", 12, "Link", "F1", () => Raise(FaceAction.Link));
        MonButton = Rubber("MON", 12, "Monitor", "F3", () => Raise(FaceAction.Monitor));
        UnlinkButton = Rubber("UNLINK", 12, "Unlink", "F4", () => Raise(FaceAction.Unlink));
        LinkButton.Foreground = Glow;

        // PttLines must run before any SetPtt call, since it creates the two lines SetPtt writes.
        var pttStack = PttLines(mini ? 26 : 36, Print);
        Ptt = new PttSurface
        {
            CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(2), BorderBrush = Edge, Background = PttOff,
            Cursor = Cursors.Hand, MinHeight = 70, Margin = new Thickness(0, 6, 0, 0), Child = pttStack,
        };

        // The Mini builds one unit and returns before the full layout.
        if (mini)
        {
            // One unit: meters, display, and a column with the entry, volume, memories, link keys
            // and PTT; gain, low cut and the other actions stay off screen (their F-keys still work).
            var column = new StackPanel();
            column.Children.Add(NodeEntry);
            column.Children.Add(Caption("VOLUME"));
            column.Children.Add(Volume);
            // Four memory keys in 2 columns give two rows 30 high.
            column.Children.Add(Keys(2, 30, memories));
            column.Children.Add(Keys(3, 32, new[] { LinkButton, MonButton, UnlinkButton }));
            var right = new DockPanel { Width = 220, Margin = new Thickness(12, 0, 0, 0) };
            DockPanel.SetDock(column, Dock.Top);
            right.Children.Add(column);
            right.Children.Add(Ptt);
            // In one unit: the meters on the left, the display in the star column, and the control
            // column on the right.
            Child = Unit(null, Columns(meters, display, right));
            return;
        }
        // The dials column is fixed at 220 wide and holds a caption above each control, in the
        // order volume, mic gain, low cut.
        var dials = new StackPanel { Width = 220 };
        foreach (var (caption, control) in new (string, Control)[] { ("VOLUME", Volume), ("MIC GAIN", MicGain), ("LOW CUT", LowCut) })
        {
            dials.Children.Add(Caption(caption));
            dials.Children.Add(control);
        }
        var keys = new StackPanel { Margin = new Thickness(20, 0, 20, 0) };
        keys.Children.Add(Caption("NODE"));
        keys.Children.Add(NodeEntry);
        keys.Children.Add(Caption("MEMORY"));
        // Eight memory keys in 4 columns give two rows 34 high.
        keys.Children.Add(Keys(4, 34, memories));
        // Eight action keys in 4 columns give two rows. STATUS has no F-key.
        keys.Children.Add(Keys(4, 38, new[]
        {
            LinkButton, MonButton, UnlinkButton,
            Rubber("STATUS", 12, "Status", null, () => Raise(FaceAction.Status)),
            Rubber("LEVEL", 12, "Level check", "F5", () => Raise(FaceAction.Level)),
            Rubber("MIC TEST", 12, "Mic test", "F7", () => Raise(FaceAction.MicTest)),
            Rubber("ALL LINKS", 12, "All links", "F8", () => Raise(FaceAction.AllLinks)),
            Rubber("SETUP", 12, "Setup", "F6", () => Raise(FaceAction.Setup)),
        }));
        // The square PTT is fixed at 190 wide in the lower unit's right column.
        Ptt.Width = 190;
        // The upper unit takes the spare height, so the display and spectrum grow; the lower unit
        // keeps its content height.
        var units = new Grid();
        units.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        units.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Only the upper unit carries the legend. Its left column is empty, so the display fills
        // to the meters.
        Put(units, Unit("ALLSTAR  RACK", Columns(null, display, meters)), 0);
        Put(units, Unit(null, Columns(dials, keys, Ptt)), 1);
        Child = units;
        AutomationProperties.SetName(units, "Rack unit");
    }

    /// <summary>
    /// The VU meters take the new dB values directly; the readings show the shell's preformatted
    /// text.
    /// </summary>
    public override void SetLevels(double rxDbValue, double micDbValue, string rxText, string micText)
    {
        rx.Db = rxDbValue;
        mic.Db = micDbValue;
        rxDb.Text = rxText;
        micDb.Text = micText;
    }

    /// <summary>Up to three elements in a row; the middle one takes the spare width.</summary>
    private static Grid Columns(UIElement? left, UIElement middle, UIElement right)
    {
        // The outer columns are sized to content and the middle one is star-sized. A null left
        // leaves column 0 empty, so it collapses to no width.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (left != null) Put(row, left, 0, 0);
        Put(row, middle, 0, 1);
        Put(row, right, 0, 2);
        return row;
    }

    /// <summary>One rack unit: a brushed panel between two ears with their screws, and an
    /// optional legend on top.</summary>
    private static Border Unit(string? legend, UIElement content)
    {
        var inner = new DockPanel { Margin = new Thickness(10, 8, 10, 10) };
        if (legend != null)
        {
            var title = Caption(legend);
            title.FontSize = 15;
            DockPanel.SetDock(title, Dock.Top);
            inner.Children.Add(title);
        }
        inner.Children.Add(content);
        var grid = Columns(Ear(), inner, Ear());
        // The ears are fixed at 26 wide, replacing the Auto width Columns gave them.
        grid.ColumnDefinitions[0].Width = grid.ColumnDefinitions[2].Width = new GridLength(26);
        return new Border
        {
            Background = Steel, BorderBrush = Edge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 0, 6), Child = grid,
        };
    }

    /// <summary>
    /// Each ear holds two screw heads, one at the top and one at the bottom, each set 12 in from
    /// its edge.
    /// </summary>
    private static Grid Ear()
    {
        var ear = new Grid();
        foreach (var align in new[] { VerticalAlignment.Top, VerticalAlignment.Bottom })
            ear.Children.Add(new Ellipse
            {
                Width = 11, Height = 11, Fill = Edge, Stroke = C("#55585E"), StrokeThickness = 1,
                VerticalAlignment = align, Margin = new Thickness(0, 12, 0, 12),
            });
        return ear;
    }

    /// <summary>
    /// Display lines trim with "…" instead of wrapping, so each stays one row.
    /// </summary>
    private static TextBlock Vfd(double size, string text) => new()
    {
        Text = text, FontFamily = Mono, FontSize = size, Foreground = Glow, TextTrimming = TextTrimming.CharacterEllipsis,
    };

    private static TextBlock Reading() => new()
    {
        Text = "--", FontFamily = Mono, FontSize = 12, Foreground = Print, Margin = new Thickness(0, 6, 0, 0),
    };

    /// <summary>
    /// Unlike the Field Radio caption, this one has a bottom margin of 2.
    /// </summary>
    private static TextBlock Caption(string text) => new()
    {
        Text = text, FontFamily = Cond, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Print,
        Margin = new Thickness(0, 6, 0, 2),
    };

    /// <summary>A panel key; the F-key, when given, goes into its tooltip.</summary>
    private static Button Rubber(string word, double size, string name, string? fKey, Action click)
    {
        // Every key shares one set of colours and a corner radius of 3; only the legend, size and
        // name vary.
        var key = MakeKey(word, size, name, Cond, Cap, Print, "#060607", "#5A5D63", "#39E6C8", 3);
        if (fKey != null) key.ToolTip = $"{name} ({fKey})";
        key.Click += (_, _) => click();
        return key;
    }

    /// <summary>The small rack unit: the same face in one unit.</summary>
    internal sealed class Mini : RackUnitFace
    {
        /// <summary>
        /// The Mini is this class built with mini true, sharing its brushes and palette.
        /// </summary>
        public Mini() : base(true) { }
    }
}
