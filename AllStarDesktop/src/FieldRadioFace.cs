/*
 * Builds the Field Radio skin in code: a handheld transceiver (the "walkie") and its nested Mini,
 * which is the same face laid out small. The constructor assigns the controls the shell binds
 * (Spectrum, Volume, MicGain, LowCut, NodeEntry, Ptt and the three link keys). A monochrome LCD
 * shows each FaceState and the levels on LED bars; the channel rocker steps through the memories,
 * the memory keys pick one, and the keys and F-keys raise FaceAction values and keypad strings.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AllStarDesktop;

/// <summary>The Field Radio: an olive handheld with an LCD, a channel rocker, memory keys, a
/// keypad, the action keys and a long PTT bar.</summary>
internal class FieldRadioFace : PanelFace
{
    /// <summary>
    /// Ink and Alarm go to the PanelFace constructor as the status line's normal and error colours.
    /// Glass backs the LCD and the node entry, Edge outlines them, Print colours captions and key
    /// legends, and Amber marks the Link key.
    /// </summary>
    private static readonly SolidColorBrush Ink = C("#1E2A14"), InkDim = C("#551E2A14"), Glass = C("#A9BC8C"),
        Alarm = C("#8A1C10"), Edge = C("#14170F"), Print = C("#C9CFB4"), Amber = C("#F2A93B");
    /// <summary>
    /// PttOff and PttIdle are handed to the base, so SetPtt can paint the PTT while it isn't keyed.
    /// Body fills the outer case, and Cap is the key-top fill that Rubber passes to MakeKey for
    /// every key.
    /// </summary>
    private static readonly Brush Body = V("#434A37", "#2B3024"), Cap = V("#2E3326", "#1F231A"),
        PttOff = V("#262A1F", "#1A1D15"), PttIdle = V("#4A3A1A", "#2E2410");

    /// <summary>The window around the radio in the same olive.</summary>
    private static readonly (string Key, string Value)[] Palette =
    {
        ("PanelBg", "#2B3024"), ("Panel2Bg", "#23271D"), ("Line", "#14170F"), ("Line2", "#3D4433"),
        ("Muted", "#A3AA8F"), ("AccentBrush", "#F2A93B"), ("WindowBg", "#171A12"),
    };
    /// <summary>
    /// Every instance, the Mini included, returns the one static Palette array, so an edit to an
    /// entry shows in both layouts.
    /// </summary>
    public override (string Key, string Value)[] WindowColors => Palette;

    /// <summary>
    /// Field initializers run before the constructor body, so these lines already exist when
    /// MeterRow places them. The channel line reads "CH --" until ShowMemory writes it.
    /// </summary>
    private readonly TextBlock channel = Lcd(13, "CH --"), rxDb = Lcd(13, "--"), micDb = Lcd(13, "--");
    /// <summary>
    /// SetLevels writes these bars' Db and then redraws them.
    /// </summary>
    private readonly LedMeter rx = Meter(), mic = Meter();

    /// <summary>
    /// The public constructor builds the full-size face; only Mini passes true.
    /// </summary>
    public FieldRadioFace() : this(false) { }

    /// <summary>
    /// The mini flag picks every size and decides which controls are placed at all. The base keeps
    /// the four brushes that Show and SetPtt use.
    /// </summary>
    private FieldRadioFace(bool mini) : base(Ink, Alarm, PttOff, PttIdle)
    {
        Background = C("#171A12");
        Padding = mini ? new Thickness(10, 8, 10, 8) : new Thickness(18, 14, 18, 14);
        // Only the full face sets a minimum height; the Mini sizes to its content.
        if (!mini) MinHeight = 640;

        // The LCD, with the spectrum in its one star row.
        mode = Lcd(13, ""); clock = Lcd(13, ""); node = Lcd(22, ""); status = Lcd(13, "");
        // The name line reads "READY" until Show writes BigName into it.
        name = Lcd(mini ? 30 : 40, "READY");
        // The spectrum is drawn on a transparent ground, so the LCD's Glass shows through. Its
        // pens use InkDim, so the frame and grid read fainter than the bars.
        Spectrum = new SpectrumView
        {
            BgBrush = Brushes.Transparent, BarBrush = Ink, HotBrush = C("#6B4A10"), TxBrush = Alarm,
            FramePen = Freeze(new Pen(InkDim, 1)), GridPen = Freeze(new Pen(InkDim, 1) { DashStyle = DashStyles.Dash }),
            MinHeight = 60, Margin = new Thickness(0, 6, 0, 4),
        };
        AutomationProperties.SetName(Spectrum, "Spectrum display");
        var top = new DockPanel();
        // The clock is docked right before mode is added, so mode, as the DockPanel's last child,
        // fills the width left of the clock.
        DockPanel.SetDock(clock, Dock.Right);
        top.Children.Add(clock);
        top.Children.Add(mode);
        var panel = new Grid();
        // The grid gets eight rows; only row 4 (the spectrum) is star-sized, so it takes any spare
        // height and the other rows keep their natural size.
        for (int i = 0; i < 8; i++)
            panel.RowDefinitions.Add(new RowDefinition { Height = i == 4 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        // Rows run top to bottom: mode and clock, name, node, status, spectrum, RX meter, MIC
        // meter, channel.
        Put(panel, top, 0); Put(panel, name, 1); Put(panel, node, 2); Put(panel, status, 3); Put(panel, Spectrum, 4);
        Put(panel, MeterRow("RX", rx, rxDb), 5); Put(panel, MeterRow("MIC", mic, micDb), 6); Put(panel, channel, 7);
        var lcd = new Border
        {
            CornerRadius = new CornerRadius(8), BorderBrush = Edge, BorderThickness = new Thickness(3),
            Background = Glass, Padding = new Thickness(12, 8, 12, 8), Child = panel,
        };

        // The sliders and the combo box are created bare. This file sets no range, value or items
        // on them.
        Volume = new Slider();
        MicGain = new Slider();
        LowCut = new ComboBox();
        AutomationProperties.SetName(LowCut, "Mic low cut");
        // MaxLength limits typed node numbers to eight characters.
        NodeEntry = new TextBox
        {
            FontFamily = Mono, FontSize = mini ? 18 : 22, Foreground = Ink, CaretBrush = Ink, Background = Glass,
            BorderBrush = Edge, BorderThickness = new Thickness(2), MaxLength = 8, Margin = new Thickness(4, 0, 4, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(NodeEntry, "Node number");
        AutomationProperties.SetHelpText(NodeEntry, "Type a node or step the channel, then Link. Enter links too.");
        // The channel rocker: previous and next memory either side of the node entry.
        var down = Rubber("◀", 14, "Previous memory", null, () => RaiseMemoryStep(-1));
        var up = Rubber("▶", 14, "Next memory", null, () => RaiseMemoryStep(1));
        // Both keys are 42 wide to match the rocker's height of 42, which makes them square.
        down.Width = up.Width = 42;
        DockPanel.SetDock(down, Dock.Left);
        DockPanel.SetDock(up, Dock.Right);
        var rocker = new DockPanel { Height = 42, Margin = new Thickness(0, 10, 0, 0) };
        rocker.Children.Add(down);
        rocker.Children.Add(up);
        // NodeEntry is added last, so it fills the width between the two docked arrows.
        rocker.Children.Add(NodeEntry);

        // The Mini has four memory keys and the full face six. MemoryButtons reports this length,
        // and Show fills only this many keys.
        memories = new Button[mini ? 4 : 6];
        for (int i = 0; i < memories.Length; i++)
        {
            // Copying i into slot gives each lambda its own index. A lambda that captured i itself
            // would see i's final value, memories.Length, from every key.
            int slot = i;
            // Each key shows a dash until Show writes its memory. Its tooltip reads, for example,
            // "Memory 1 (Alt+1)".
            memories[i] = Rubber("—", 12, $"Memory {i + 1}", $"Alt+{i + 1}", () => RaiseMemoryPick(slot));
        }
        // The action keys' legend size is 12 on the Mini and 13 on the full face.
        double size = mini ? 12 : 13;
        LinkButton = Rubber("LINK", size, "Link", "F1", () => Raise(FaceAction.Link));
        MonButton = Rubber("MON", size, "Monitor", "F3", () => Raise(FaceAction.Monitor));
        UnlinkButton = Rubber("UNLINK", size, "Unlink", "F4", () => Raise(FaceAction.Unlink));
        LinkButton.Foreground = Amber;

        // PttLines creates the pttLabel and pttTime blocks that SetPtt writes, so it must run in
        // the constructor.
        var pttStack = PttLines(mini ? 28 : 40, Print);
        // The PTT starts in the PttOff colour, matching the "connect first" text from PttLines.
        Ptt = new PttSurface
        {
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(2), BorderBrush = Edge, Background = PttOff,
            Cursor = Cursors.Hand, MinHeight = mini ? 70 : 130, Margin = new Thickness(0, 10, 0, 0), Child = pttStack,
        };

        var column = new StackPanel();
        var left = new DockPanel();
        if (mini)
        {
            // Small: the LCD beside the rocker, volume, memories, link keys and PTT; gain, low cut,
            // the keypad and the other actions stay off screen (their F-keys still work).
            column.Children.Add(rocker);
            column.Children.Add(Caption("VOL"));
            column.Children.Add(Volume);
            // On the Mini, the four memory keys sit in 2 columns, giving two rows 32 high.
            column.Children.Add(Keys(2, 32, memories));
            column.Children.Add(Keys(3, 34, new[] { LinkButton, MonButton, UnlinkButton }));
            // On the Mini, the left side holds only the LCD, which fills it.
            left.Children.Add(lcd);
        }
        else
        {
            column.Children.Add(Caption("VOL"));
            column.Children.Add(Volume);
            column.Children.Add(Caption("MIC GAIN"));
            column.Children.Add(MicGain);
            column.Children.Add(Caption("LOW CUT"));
            column.Children.Add(LowCut);
            column.Children.Add(rocker);
            // The six memory keys sit in 3 columns, giving two rows 36 high.
            column.Children.Add(Keys(3, 36, memories));
            // The twelve keypad keys sit in 3 columns, giving four rows. CLR and ENT get spoken
            // names. Each key passes its own word, such as "7" or "CLR", to RaiseKeypad.
            column.Children.Add(Keys(3, 38, new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "CLR", "0", "ENT" }
                .Select(k => Rubber(k, 15, k == "CLR" ? "Clear node number" : k == "ENT" ? "Enter: link" : k, null, () => RaiseKeypad(k)))));
            // The eight action keys sit in 3 columns, so the last row holds two. STATUS has no
            // F-key, because F2 belongs to the window.
            column.Children.Add(Keys(3, 42, new[]
            {
                LinkButton, MonButton, UnlinkButton,
                Rubber("STATUS", size, "Status", null, () => Raise(FaceAction.Status)),
                Rubber("LEVEL", size, "Level check", "F5", () => Raise(FaceAction.Level)),
                Rubber("TEST", size, "Mic test", "F7", () => Raise(FaceAction.MicTest)),
                Rubber("LINKS", size, "All links", "F8", () => Raise(FaceAction.AllLinks)),
                Rubber("SETUP", size, "Setup", "F6", () => Raise(FaceAction.Setup)),
            }));
            // The brand, the LCD, and the PTT bar under it.
            var brand = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            brand.Children.Add(new TextBlock { Text = "ALLSTAR  FIELD", FontFamily = Cond, FontSize = 19, FontWeight = FontWeights.Bold, Foreground = Print });
            DockPanel.SetDock(brand, Dock.Top);
            // The brand is docked at the top and the PTT at the bottom. The LCD, added last, fills
            // the height between them.
            DockPanel.SetDock(Ptt, Dock.Bottom);
            left.Children.Add(brand);
            left.Children.Add(Ptt);
            left.Children.Add(lcd);
        }
        // The right column has a fixed width: 220 on the Mini and 300 on the full face.
        var right = new DockPanel { Width = mini ? 220 : 300, Margin = new Thickness(mini ? 12 : 20, 0, 0, 0) };
        DockPanel.SetDock(column, Dock.Top);
        right.Children.Add(column);
        // Only the Mini puts the PTT in the right column, below the docked-top controls, where it
        // fills the remaining height.
        if (mini) right.Children.Add(Ptt);

        // The left column is star-sized and the right one sized to content, so the LCD side takes
        // the window's spare width.
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Put(body, left, 0, 0);
        Put(body, right, 0, 1);
        Child = new Border
        {
            CornerRadius = new CornerRadius(mini ? 18 : 26), BorderBrush = Edge, BorderThickness = new Thickness(2),
            Background = Body, Padding = mini ? new Thickness(14, 10, 14, 10) : new Thickness(22, 18, 22, 18), Child = body,
        };
        AutomationProperties.SetName(Child, "Field radio");
    }

    /// <summary>Index 1, label "Hub" and node "2000" read "CH 2  HUB 2000"; -1 means no memories.</summary>
    public override void ShowMemory(int index, string label, string nodeNumber) => channel.Text = index >= 0
        ? $"CH {index + 1}  {(label.Length > 0 ? label.ToUpperInvariant() + " " : "")}{nodeNumber}" : "NO MEMORIES";

    /// <summary>
    /// InvalidateVisual after each Db change asks the LED bar to redraw at the new level. The two
    /// text readings take the shell's formatted strings.
    /// </summary>
    public override void SetLevels(double rxDbValue, double micDbValue, string rxText, string micText)
    {
        rx.Db = rxDbValue;
        rx.InvalidateVisual();
        mic.Db = micDbValue;
        mic.InvalidateVisual();
        rxDb.Text = rxText;
        micDb.Text = micText;
    }

    /// <summary>
    /// CharacterEllipsis trims long text with "…" instead of wrapping, so each line stays one row
    /// high.
    /// </summary>
    private static TextBlock Lcd(double size, string text) => new()
    {
        Text = text, FontFamily = Mono, FontSize = size, Foreground = Ink, TextTrimming = TextTrimming.CharacterEllipsis,
    };

    private static LedMeter Meter() => new()
    {
        Height = 14, LowBrush = Ink, MidBrush = C("#6B4A10"), HighBrush = Alarm, OffBrush = C("#261E2A14"),
    };

    /// <summary>
    /// The label is docked left at 40 wide and the dB reading right at 64, right-aligned. The
    /// meter, added last, fills the width between them. The passed TextBlock is restyled here.
    /// </summary>
    private static DockPanel MeterRow(string label, LedMeter meter, TextBlock db)
    {
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var tag = Lcd(13, label);
        tag.Width = 40;
        db.Width = 64;
        db.TextAlignment = TextAlignment.Right;
        DockPanel.SetDock(tag, Dock.Left);
        DockPanel.SetDock(db, Dock.Right);
        row.Children.Add(tag);
        row.Children.Add(db);
        row.Children.Add(meter);
        return row;
    }

    /// <summary>
    /// Captions are printed on the body, not the LCD, so they use Print in the condensed font.
    /// </summary>
    private static TextBlock Caption(string text) => new()
    {
        Text = text, FontFamily = Cond, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Print,
        Margin = new Thickness(0, 6, 0, 0),
    };

    /// <summary>A rubber key; the F-key, when given, goes into its tooltip.</summary>
    private static Button Rubber(string word, double size, string name, string? fKey, Action click)
    {
        // Every key gets the same cap, print and highlight colours and corner radius; only the
        // legend, size and name vary.
        var key = MakeKey(word, size, name, Cond, Cap, Print, "#0B0D08", "#4A5240", "#F2A93B", 6);
        // With an F-key, the tooltip reads, for example, "Link (F1)". Keys without one get no
        // tooltip.
        if (fKey != null) key.ToolTip = $"{name} ({fKey})";
        key.Click += (_, _) => click();
        return key;
    }

    /// <summary>The small walkie: the same face laid out beside one column.</summary>
    internal sealed class Mini : FieldRadioFace
    {
        /// <summary>
        /// The Mini is the same class built with mini true. It shares every static brush and the
        /// palette.
        /// </summary>
        public Mini() : base(true) { }
    }
}
