/*
 * Builds two WPF radio faces in code: the full control head and the compact nested Mini. Both
 * derive from SkinFace and fill the members they inherit: Spectrum, Volume, MicGain, LowCut,
 * NodeEntry, Ptt and the link buttons. Input flows out through base calls: soft keys, the keypad,
 * the memory knob and the F-keys become FaceAction values, keypad strings or memory steps and
 * presses. State flows in through overrides. Show writes a FaceState onto the LCD lines and status
 * chips, SetLevels feeds the LED meters, SetPtt recolours the PTT bar, SetActions relabels and
 * enables the link keys, and ShowMemory writes the memory legend.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Markup;
using IaxTest;

namespace AllStarDesktop;

/// <summary>
/// The control head: a full-width radio face. An LCD with status tags, meters as LED bars,
/// a row of soft keys, a memory knob, rotary volume and gain knobs, a node keypad and the
/// PTT bar. Red means transmit.
/// </summary>
internal sealed class ControlHeadFace : SkinFace
{
    /// <summary>
    /// These are public so other code can draw in the same LCD palette. In the eight-digit
    /// #AARRGGBB form, LcdDim, LcdOff and LcdLine are LcdText's colour at lower alpha, so dimmed
    /// chips and unlit LED segments keep the display's hue.
    /// </summary>
    public static readonly SolidColorBrush LcdText = C("#BFEEFF"), LcdDim = C("#40BFEEFF"), LcdAmber = C("#FFD166"),
        LcdRed = C("#FF6B5E"), LcdOff = C("#14BFEEFF"), LcdLine = C("#4DBFEEFF");
    /// <summary>
    /// Edge is the near-black rim used on the LCD, the entry box, the head and the log. Cap is the
    /// caption grey, and Accent marks the primary key and the knob pointer.
    /// </summary>
    private static readonly SolidColorBrush Edge = C("#050506"), Ink = C("#E8EAEE"), Cap = C("#8F949C"), Accent = C("#5FD4FF");
    /// <summary>
    /// Each font string is a comma-separated fallback list, so WPF uses the next family when the
    /// first is not installed.
    /// </summary>
    private static readonly FontFamily Cond = new("Bahnschrift Condensed, Bahnschrift, Segoe UI"),
        Dots = new("Cascadia Mono, Consolas");
    /// <summary>
    /// SoftNames, SoftHelp and SoftActions are parallel arrays: index i is the word, help text and
    /// action of key F(i+1). All three must keep the same order and length of six, matching the
    /// SoftKeys, softLabelText and softKeyWord arrays.
    /// </summary>
    public static readonly string[] SoftNames = { "LINK", "STATUS", "MON", "UNLINK", "LEVEL", "SETUP" };
    private static readonly string[] SoftHelp =
    {
        "Link to the node in the display", "Say and show the status",
        "Link to the node, monitor only", "Unlink or disconnect",
        "Level check: talk 10 seconds, sets mic gain", "Open Setup",
    };
    private static readonly FaceAction[] SoftActions =
    {
        FaceAction.Link, FaceAction.Status, FaceAction.Monitor, FaceAction.Unlink, FaceAction.Level, FaceAction.Setup,
    };

    /// <summary>
    /// Name and colour pairs that WindowColors hands to the window. The Mini returns this same
    /// array, so both faces give the surrounding window identical chrome.
    /// </summary>
    private static readonly ValueTuple<string, string>[] Palette =
    {
        ("PanelBg", "#121315"), ("Panel2Bg", "#0E0F11"), ("Line", "#050506"), ("Line2", "#2A2C30"),
        ("Muted", "#8F949C"), ("AccentBrush", "#5FD4FF"),
        // The chrome around the panel: a void, so the radio floats in dark space.
        ("WindowBg", "#0B0C0D"),
    };
    public override (string, string)[] WindowColors => Palette;

    /// <summary>
    /// RxMeter and MicMeter are LedMeter instances that SetLevels drives. MicMeter is built with
    /// its target marker shown and RxMeter without.
    /// </summary>
    private readonly LedMeter RxMeter, MicMeter;
    /// <summary>
    /// These are the text blocks that Show, SetLevels, SetPtt and ShowMemory rewrite. Each is
    /// created once in the constructor and only its properties change afterwards.
    /// </summary>
    private readonly TextBlock RxDb, MicDb, BigName, BigNode, SubLine, Rtt, LevelLine, LogText, PttLabel, PttTime, MemoryCaption;
    public readonly TextBlock Version;
    /// <summary>
    /// SoftKeys is public and filled in the constructor. SetActions enables and disables slots 0, 2
    /// and 3, which are LINK, MON and UNLINK.
    /// </summary>
    public readonly Button[] SoftKeys = new Button[6];
    public readonly Button Knob;
    /// <summary>
    /// Maps each chip name (MODE, REG, FD, FS, MON, TX) to its border and its text, so SetTag can
    /// recolour both together. It is filled only in the constructor.
    /// </summary>
    private readonly Dictionary<string, (Border Tag, TextBlock Text)> tags = new();
    /// <summary>
    /// softLabelText holds the words on the LCD above the keys, and softKeyWord holds the words
    /// printed on the keys. SetActions rewrites slots 0 and 3 of both so the two stay in step.
    /// </summary>
    private readonly TextBlock[] softLabelText = new TextBlock[6], softKeyWord = new TextBlock[6];
    /// <summary>
    /// Each rotation is shared by a dial's rotating body and by the code that sets its angle.
    /// Writing Angle turns the pointer directly, with no rebuild of the dial.
    /// </summary>
    private readonly RotateTransform volRot = new(), gainRot = new();

    // Rubber keys must all be one height or the panel looks ragged; 46 plus margins keeps the
    // deck legal at its minimum window height.
    private const double KeyHeight = 46;

    /// <summary>
    /// The constructor assembles the whole tree bottom-up: first the LCD panel, then the soft-key
    /// deck, the left column of speaker and knobs, and the right column of memory knob, entry,
    /// keypad and PTT. It lays those three out in the head grid and finally docks the log beneath.
    /// Every field is assigned here, so the override methods may assume none of them is null.
    /// </summary>
    public ControlHeadFace()
    {
        Background = C("#0B0C0D");
        Padding = new Thickness(18, 14, 18, 14);
        // The minimum height keeps the left column, the keypad stack and the PTT bar from being
        // squeezed below their natural heights.
        MinHeight = 680;

        // Spectrum is an inherited member. It is given transparent ground so the dotted LCD
        // background shows through, and it uses the LCD brushes for bars, hot bars and transmit.
        Spectrum = new SpectrumView
        {
            BgBrush = Brushes.Transparent, BarBrush = LcdText, HotBrush = LcdAmber, TxBrush = LcdRed,
            FramePen = Freeze(new Pen(LcdLine, 1)),
            GridPen = Freeze(new Pen(C("#26BFEEFF"), 1) { DashStyle = DashStyles.Dash }),
            MinHeight = 90,
        };
        AutomationProperties.SetName(Spectrum, "Spectrum display");

        RxMeter = Meter(false);
        MicMeter = Meter(true);
        RxDb = Lcd(15, "--");
        MicDb = Lcd(15, "--");
        // The big name is sized to match KeyHeight. CharacterEllipsis trims a long callsign rather
        // than pushing the node digits docked beside it.
        BigName = Lcd(KeyHeight, "READY");
        BigName.TextTrimming = TextTrimming.CharacterEllipsis;
        BigNode = Lcd(26, "");
        BigNode.VerticalAlignment = VerticalAlignment.Bottom;
        SubLine = Lcd(16, "");
        SubLine.TextTrimming = TextTrimming.CharacterEllipsis;
        SubLine.Opacity = 0.9;
        Rtt = Lcd(14, "");
        Rtt.HorizontalAlignment = HorizontalAlignment.Right;
        Rtt.Opacity = 0.85;
        LevelLine = Lcd(14, "");
        LevelLine.TextTrimming = TextTrimming.CharacterEllipsis;
        LevelLine.Opacity = 0.85;

        // Status tags: flat chips.
        var tagRow = new StackPanel { Orientation = Orientation.Horizontal };
        // These six names are the keys Show passes to SetTag. A name left out here would make
        // SetTag return silently for that chip.
        foreach (var name in new[] { "MODE", "REG", "FD", "FS", "MON", "TX" })
        {
            var text = new TextBlock { Text = name, FontFamily = Dots, FontSize = 13, Foreground = LcdDim };
            var chip = new Border
            {
                BorderBrush = LcdDim, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 0, 6, 0),
                Margin = new Thickness(0, 0, 8, 0), Child = text,
            };
            tags[name] = (chip, text);
            tagRow.Children.Add(chip);
        }

        // The DockPanel docks the round-trip text right first, so the chip row, as the last child,
        // fills what is left.
        var topRow = new DockPanel();
        DockPanel.SetDock(Rtt, Dock.Right);
        topRow.Children.Add(Rtt);
        topRow.Children.Add(tagRow);

        // Big display: node digits sit on the baseline that the callsign starts at.
        var nameRow = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        DockPanel.SetDock(BigNode, Dock.Right);
        nameRow.Children.Add(BigNode);
        nameRow.Children.Add(BigName);

        // The receive band, 0 to 4 kHz, marked across the full width. Margins are set again once the
        // row has a size, so the edges never clip: 0 hangs right, 4k hangs left.
        var freq = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        // Five marks for 0 to 4 kHz. The first and last are pinned to the edges by alignment,
        // while the three inner ones are centred and then shifted by their left margin.
        var marks = new[] { "0", "1k", "2k", "3k", "4k Hz" };
        for (var i = 0; i < marks.Length; i++)
        {
            var mark = Lcd(12, marks[i]);
            mark.Opacity = 0.7;
            mark.HorizontalAlignment = i == 0 ? HorizontalAlignment.Left
                : i == marks.Length - 1 ? HorizontalAlignment.Right : HorizontalAlignment.Center;
            if (i > 0 && i < marks.Length - 1)
            {
                // A centred child with left margin m has its centre moved by m/2. A margin of (i/4
                // − 0.5)·2·W therefore puts mark i at i/4 of the width W. With the provisional
                // width of 300, "1k" gets −150 and sits at 75, "2k" gets 0 and sits at 150, and
                // "3k" gets +150 and sits at 225.
                mark.Margin = new Thickness((i / 4.0 - 0.5) * 2 * 300, 0, 0, 0);
            }
            freq.Children.Add(mark);
        }
        // This handler recomputes the same margins from the real width on every resize. It relies
        // on child order matching the marks array, and on the inner marks being indexes 1 to 3 of
        // five.
        freq.SizeChanged += (_, e) =>
        {
            var i = 0;
            foreach (UIElement child in freq.Children)
            {
                if (i > 0 && i < 4 && child is TextBlock mark)
                {
                    mark.Margin = new Thickness((i / 4.0 - 0.5) * 2 * e.NewSize.Width, 0, 0, 0);
                }
                i++;
            }
        };

        LevelLine.Margin = new Thickness(0, 8, 0, 0);

        // Soft-key words, the radio's own stickers above the rubber keys.
        var labelRow = new UniformGrid { Columns = 6, Margin = new Thickness(0, 6, 0, 0) };
        // One LCD word per soft key, in a six-column UniformGrid, so each word sits over the key
        // with the same index in softBar below.
        for (var i = 0; i < SoftNames.Length; i++)
        {
            var item = Lcd(16, SoftNames[i]);
            item.HorizontalAlignment = HorizontalAlignment.Center;
            softLabelText[i] = item;
            labelRow.Children.Add(item);
        }

        // Nine auto rows with row 3 as the only star row. The spectrum therefore takes whatever
        // height the fixed rows leave, and grows or shrinks with the window.
        var panel = new Grid();
        for (var i = 0; i < 9; i++)
        {
            panel.RowDefinitions.Add(new RowDefinition { Height = i == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        }
        Put(panel, topRow, 0); Put(panel, nameRow, 1); Put(panel, SubLine, 2);
        Put(panel, new Border { Margin = new Thickness(0, 8, 0, 0), Child = Spectrum }, 3);
        Put(panel, freq, 4); Put(panel, MeterRow("RX", RxMeter, RxDb), 5); Put(panel, MeterRow("MIC", MicMeter, MicDb), 6);
        Put(panel, LevelLine, 7);
        Put(panel, new Border
        {
            BorderBrush = LcdLine, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 4, 0, 0), Child = labelRow,
        }, 8);

        // The LCD bezel. Its zero-depth glow in the accent colour surrounds the whole display
        // evenly instead of casting a shadow in one direction.
        var lcd = new Border
        {
            CornerRadius = new CornerRadius(12), BorderBrush = Edge, BorderThickness = new Thickness(3),
            Background = DotBackground("#06202C", "#178CDCFF"), Padding = new Thickness(18, 12, 18, 10),
            Child = panel,
            Effect = new DropShadowEffect { Color = K("#5FD4FF"), BlurRadius = 6, ShadowDepth = 0, Opacity = 0.35 },
        };

        // Soft row: flat rubber keys with function words as stickers.
        var softBar = new UniformGrid { Columns = 6, Margin = new Thickness(15, 12, 15, 0) };
        // Each key stacks its word over its F-key number. The accessible name reads for example
        // "F2 " plus the title-cased word, and the help text comes from SoftHelp at the same
        // index.
        for (var i = 0; i < 6; i++)
        {
            // A C# for loop has one shared variable, so a lambda capturing i would see 6 after the
            // loop and index past SoftActions. The copy gives each handler its own slot.
            var slot = i;
            var word = new TextBlock
            {
                Text = SoftNames[i], FontSize = 15, FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            var fKey = new TextBlock
            {
                Text = "F" + (i + 1),
                FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Cap,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            var keyStack = new StackPanel();
            keyStack.Children.Add(word);
            keyStack.Children.Add(fKey);
            softKeyWord[i] = word;
            var key = Rubber(keyStack, 15, $"F{i + 1} {Title(SoftNames[i])}");
            AutomationProperties.SetHelpText(key, SoftHelp[i]);
            key.Margin = new Thickness(6, 0, 6, 0);
            key.Height = 56;
            key.Click += (_, _) => Raise(SoftActions[slot]);
            SoftKeys[i] = key;
            softBar.Children.Add(key);
        }
        // Slot 0 (LINK) gets the accent and slot 3 (UNLINK) the red tone. These are the same two
        // slots SetActions relabels, so the colour stays with the function even when the word
        // changes.
        softKeyWord[0].Foreground = Accent;
        softKeyWord[3].Foreground = C("#FF8A8A");

        // softBar is docked at the bottom before the LCD is added, so the LCD, as the last child,
        // fills the deck above the keys.
        var deck = new DockPanel();
        DockPanel.SetDock(softBar, Dock.Bottom);
        deck.Children.Add(softBar);
        deck.Children.Add(lcd);

        // Version is public and starts without text. It sits at the right of the brand row, beside
        // the ALLSTAR wordmark.
        Version = new TextBlock
        {
            FontFamily = Cond, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = Accent, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var brand = new DockPanel();
        DockPanel.SetDock(Version, Dock.Right);
        brand.Children.Add(Version);
        brand.Children.Add(new TextBlock
        {
            Text = "ALLSTAR", FontFamily = Cond, FontSize = 19, FontWeight = FontWeights.Bold,
            Foreground = Ink,
        });

        // Speaker grille.
        var grille = new UniformGrid { Columns = 10, Rows = 7 };
        // Seventy holes fill the 10 by 7 UniformGrid exactly.
        for (var i = 0; i < 70; i++)
        {
            grille.Children.Add(new Ellipse
            {
                Width = 7, Height = 7, Fill = Brushes.Black, Stroke = C("#26282B"), StrokeThickness = 1,
            });
        }
        var speaker = new Border
        {
            Width = 170, Height = 140, CornerRadius = new CornerRadius(14),
            Background = C("#0C0D0E"), Padding = new Thickness(12), Margin = new Thickness(0, 14, 0, 6),
            Child = grille,
        };

        // Volume and mic gain are rotary knobs, each turned by the slider beneath it.
        Volume = new Slider();
        MicGain = new Slider();
        LowCut = new ComboBox { Margin = new Thickness(0, 4, 0, 0) };
        AutomationProperties.SetName(Volume, "Receive volume in decibels");
        AutomationProperties.SetName(MicGain, "Mic gain in decibels");
        AutomationProperties.SetName(LowCut, "Mic low cut");
        // Every change to a slider's value writes the matching rotation, so the dial pointer
        // follows the drag.
        Volume.ValueChanged += (_, _) => volRot.Angle = KnobAngle(Volume);
        MicGain.ValueChanged += (_, _) => gainRot.Angle = KnobAngle(MicGain);

        // The left column is a fixed 190 wide. The head grid gives it an Auto column, so it never
        // steals width from the deck.
        var left = new StackPanel { Width = 190 };
        left.Children.Add(brand);
        left.Children.Add(speaker);
        left.Children.Add(KnobBlock("VOLUME", volRot, Volume));
        left.Children.Add(KnobBlock("MIC GAIN", gainRot, MicGain));
        left.Children.Add(Caption("LOW CUT", new Thickness(0, 10, 0, 0)));
        left.Children.Add(LowCut);

        // Memory knob: the wheel and the arrow keys step through the memories; a press links.
        Knob = new Button
        {
            Width = 112, Height = 112, Template = KnobTemplate(), Cursor = Cursors.Hand,
            Focusable = true, HorizontalAlignment = HorizontalAlignment.Center,
        };
        AutomationProperties.SetName(Knob, "Memory knob");
        AutomationProperties.SetHelpText(Knob, "Up and Down arrows or the mouse wheel step through your favorites; Enter, Space or a click links.");
        Knob.Click += (_, _) => RaiseMemoryPress();
        // A positive wheel delta (wheel turned away) steps −1, back through the list. Marking the
        // event handled keeps an enclosing scroll viewer from scrolling as well.
        Knob.MouseWheel += (_, e) => { RaiseMemoryStep(e.Delta > 0 ? -1 : 1); e.Handled = true; };
        // PreviewKeyDown runs before the Button's own key handling. Arrows become memory steps and
        // are consumed, while Enter and Space pass through to the Button, which raises Click and
        // so RaiseMemoryPress.
        Knob.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Up or Key.Left)
            {
                RaiseMemoryStep(-1);
                e.Handled = true;
            }
            else if (e.Key is Key.Down or Key.Right)
            {
                RaiseMemoryStep(1);
                e.Handled = true;
            }
        };
        // ShowMemory later replaces this starting legend with the selected memory, or with the
        // empty message.
        MemoryCaption = new TextBlock
        {
            FontFamily = Cond, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Cap,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 8),
            Text = "MEMORY · TURN TO PICK, PRESS TO LINK", TextTrimming = TextTrimming.CharacterEllipsis,
        };

        // MaxLength caps typed input at eight characters. Text assigned from code is not limited
        // by it.
        NodeEntry = new TextBox
        {
            FontFamily = Dots, FontSize = 26, Foreground = LcdText, CaretBrush = LcdText,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 0, 4, 0), MaxLength = 8,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        AutomationProperties.SetName(NodeEntry, "Node number");
        AutomationProperties.SetHelpText(NodeEntry, "Type a node, or use the keypad or the memory knob, then Link. Enter links too.");
        var nodeTag = Caption("NODE", new Thickness(8, 0, 0, 0));
        nodeTag.VerticalAlignment = VerticalAlignment.Center;
        nodeTag.Foreground = LcdDim;
        var entryRow = new DockPanel();
        DockPanel.SetDock(nodeTag, Dock.Left);
        entryRow.Children.Add(nodeTag);
        entryRow.Children.Add(NodeEntry);
        // The entry box reuses the LCD's dotted background and Edge rim, so the typed node reads
        // as part of the display.
        var entry = new Border
        {
            CornerRadius = new CornerRadius(8), BorderBrush = Edge, BorderThickness = new Thickness(3),
            Background = DotBackground("#06202C", "#178CDCFF"), Height = 50, Margin = new Thickness(4, 0, 4, 6),
            Child = entryRow,
        };

        var keypad = new UniformGrid { Columns = 3, Rows = 4 };
        AutomationProperties.SetName(keypad, "Node keypad");
        // The twelve keys fill the 3 by 4 grid row by row, with CLR and ENT flanking 0 on the last
        // row. RaiseKeypad receives the literal caption, so CLR and ENT arrive as those strings,
        // not as digits.
        foreach (var key in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "CLR", "0", "ENT" })
        {
            var button = Rubber(key, 18, key == "CLR" ? "Clear node number" : key == "ENT" ? "Enter: link" : key);
            button.Margin = new Thickness(4);
            button.Height = KeyHeight;
            button.Click += (_, _) => RaiseKeypad(key);
            keypad.Children.Add(button);
        }

        // PttLabel and PttTime start at PTT and "connect first". SetPtt replaces both on every
        // update.
        PttLabel = new TextBlock
        {
            Text = "PTT", FontFamily = Cond, FontSize = 36, FontWeight = FontWeights.Bold,
            Foreground = C("#FFD6D0"), HorizontalAlignment = HorizontalAlignment.Center,
        };
        PttTime = new TextBlock
        {
            Text = "connect first", FontFamily = Dots, FontSize = 12,
            Foreground = C("#E8B4AC"), HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // Making the text stack invisible to hit testing lets presses land on the PttSurface
        // itself, not on the text blocks inside it.
        var pttStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false,
        };
        pttStack.Children.Add(PttLabel);
        pttStack.Children.Add(PttTime);
        // The starting fill and rim hold the same colours as PttIdle and PttRim, but as separate
        // brush objects. The first SetPtt call therefore always swaps in one of the shared static
        // brushes.
        Ptt = new PttSurface
        {
            CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(2),
            BorderBrush = C("#D23A30"), Background = V("#3A1110", "#200807"),
            Cursor = Cursors.Hand, MinHeight = 90, Margin = new Thickness(4, 10, 4, 0), Child = pttStack,
        };

        // These three inherited buttons duplicate the LINK, MON and UNLINK soft keys and raise the
        // same FaceAction values. SetActions manages both sets.
        LinkButton = Rubber("LINK", 15, "Link");
        MonButton = Rubber("MON", 15, "Monitor");
        UnlinkButton = Rubber("UNLINK", 15, "Unlink");
        LinkButton.Foreground = Accent;
        UnlinkButton.Foreground = C("#FF8A8A");
        LinkButton.Click += (_, _) => Raise(FaceAction.Link);
        MonButton.Click += (_, _) => Raise(FaceAction.Monitor);
        UnlinkButton.Click += (_, _) => Raise(FaceAction.Unlink);

        var actionBar = new UniformGrid { Columns = 3, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var button in new[] { LinkButton, MonButton, UnlinkButton })
        {
            button.Margin = new Thickness(4);
            button.Height = KeyHeight;
            actionBar.Children.Add(button);
        }

        // The upper stack is docked to the top, so the PTT bar, added last, stretches over the
        // remaining height of the right column.
        var right = new DockPanel { Width = 270 };
        var stack = new StackPanel();
        stack.Children.Add(Knob);
        stack.Children.Add(MemoryCaption);
        stack.Children.Add(entry);
        stack.Children.Add(keypad);
        stack.Children.Add(actionBar);
        DockPanel.SetDock(stack, Dock.Top);
        right.Children.Add(stack);
        right.Children.Add(Ptt);

        // The head, full width: knobs left, function deck centered, keypad right.
        var head = new Grid();
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(left, 0);
        Grid.SetColumn(deck, 1);
        Grid.SetColumn(right, 2);
        deck.Margin = new Thickness(24, 0, 24, 0);
        head.Children.Add(left);
        head.Children.Add(deck);
        head.Children.Add(right);

        // The outer shell with a radius of 30 encloses all three columns. Its automation name
        // gives screen readers one landmark for the head.
        var headBox = new Border
        {
            CornerRadius = new CornerRadius(30), BorderBrush = Edge, BorderThickness = new Thickness(2),
            Background = V("#1D1F22", "#121315"), Padding = new Thickness(24, 20, 24, 20), Child = head,
        };
        AutomationProperties.SetName(headBox, "Control head");

        // The log rides below the head.
        LogText = new TextBlock
        {
            FontFamily = Dots, FontSize = 13,
            Foreground = C("#9FC9DA"), LineHeight = 20, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var logRow = new DockPanel();
        var logTag = Caption("LOG", new Thickness(0, 2, 16, 0));
        DockPanel.SetDock(logTag, Dock.Left);
        logRow.Children.Add(logTag);
        logRow.Children.Add(LogText);
        var log = new Border
        {
            Height = 84, CornerRadius = new CornerRadius(14), Background = C("#121315"),
            BorderBrush = Edge, BorderThickness = new Thickness(1),
            Padding = new Thickness(18, 8, 18, 8), Margin = new Thickness(0, 14, 0, 0),
            Child = logRow,
        };

        var dock = new DockPanel();
        DockPanel.SetDock(log, Dock.Bottom);
        dock.Children.Add(log);
        dock.Children.Add(headBox);   // the head last, so it fills what the log leaves
        Child = dock;
    }

    /// <summary>
    /// The check against LinkButton's content is read before the base call runs, and only a
    /// differing word rewrites the soft-key word, the LCD label and the F1 or F4 accessible name.
    /// Slot 2 (MON) keeps its word and is only enabled or disabled. Slots 1, 4 and 5 are never
    /// disabled here.
    /// </summary>
    public override void SetActions(string link, string unlink, bool linkOn, bool monOn, bool unlinkOn)
    {
        if (LinkButton.Content as string != link)
        {
            softLabelText[0].Text = link;
            softKeyWord[0].Text = link;
            AutomationProperties.SetName(SoftKeys[0], "F1 " + Title(link));
        }

        if (UnlinkButton.Content as string != unlink)
        {
            softLabelText[3].Text = unlink;
            softKeyWord[3].Text = unlink;
            AutomationProperties.SetName(SoftKeys[3], "F4 " + Title(unlink));
        }

        base.SetActions(link, unlink, linkOn, monOn, unlinkOn);
        SoftKeys[0].IsEnabled = linkOn;
        SoftKeys[2].IsEnabled = monOn;
        SoftKeys[3].IsEnabled = unlinkOn;
    }

    /// <summary>
    /// Maps hardware F-keys to actions, mirroring the soft keys' F1 to F6 labels, but F2 returns
    /// null. STATUS is therefore reached only by clicking its key, and any other key is left to the
    /// caller.
    /// </summary>
    public override FaceAction? FunctionKey(Key key) => key == Key.F1 ? FaceAction.Link
        : key == Key.F3 ? FaceAction.Monitor : key == Key.F4 ? FaceAction.Unlink
        : key == Key.F5 ? FaceAction.Level : key == Key.F6 ? FaceAction.Setup : null;

    /// <summary>
    /// Recomputes both dial angles from the sliders' current state. This covers changes that raise
    /// no ValueChanged, such as a new Minimum or Maximum that leaves Value unchanged but moves its
    /// position on the dial.
    /// </summary>
    public override void SyncKnobs()
    {
        volRot.Angle = KnobAngle(Volume);
        gainRot.Angle = KnobAngle(MicGain);
    }

    /// <summary>The memory knob's legend carries its name, slot and node the way the
    /// mini's readout does: "M4 · SIMPLEX B 621876".</summary>
    public override void ShowMemory(int index, string label, string node)
    {
        // A negative index means there are no memories. Otherwise the slot number is one-based:
        // index 0, an empty label and node "2000" give "M1 · 2000". The label is read for its
        // Length, so it must not be null.
        MemoryCaption.Text = index >= 0
            ? $"M{index + 1} · {(label.Length > 0 ? label.ToUpperInvariant() + " " : "")}{node}"
            : "NO MEMORIES · ADD FAVORITES";
        // The knob's accessible name mirrors the legend but keeps the label's own case and spells
        // out "memory" and "node" for speech.
        AutomationProperties.SetName(Knob, index >= 0
            ? $"Memory knob, memory {index + 1}: {(label.Length > 0 ? label + ", " : "")}node {node}"
            : "Memory knob");
    }

    /// <summary>
    /// The dB values go straight to the meters, and InvalidateVisual makes them repaint on every
    /// call. The readout strings are assigned only when they differ from what is shown.
    /// </summary>
    public override void SetLevels(double rxDb, double micDb, string rxText, string micText)
    {
        RxMeter.Db = rxDb;
        RxMeter.InvalidateVisual();
        MicMeter.Db = micDb;
        MicMeter.InvalidateVisual();
        if (RxDb.Text != rxText)
        {
            RxDb.Text = rxText;
        }

        if (MicDb.Text != micText)
        {
            MicDb.Text = micText;
        }
    }

    public override void SetPtt(PttLook look, string label, string time)
    {
        // Keyed, Blocked and Idle each pick a fill and a rim. Any other PttLook falls to the off
        // pair, so a value added later renders as off rather than throwing.
        var (fill, rim) = look switch
        {
            PttLook.Keyed => (PttKeyed, PttRimKeyed),
            PttLook.Blocked => (PttBlocked, PttRimBlocked),
            PttLook.Idle => (PttIdle, PttRim),
            _ => (PttOff, PttRimOff),
        };
        // These are reference comparisons against the static brushes below. They only skip the
        // write when the same shared instance is already in place.
        if (Ptt.Background != fill)
        {
            Ptt.Background = fill;
        }
        if (Ptt.BorderBrush != rim)
        {
            Ptt.BorderBrush = rim;
        }
        if (PttLabel.Text != label)
        {
            PttLabel.Text = label;
        }

        if (PttTime.Text != time)
        {
            PttTime.Text = time;
        }
    }

    public override void Show(FaceState s)
    {
        // When ModeTag is empty the chip shows the word MODE, dimmed. Otherwise it lights with the
        // mode text in place of that word.
        SetTag("MODE", s.ModeTag.Length > 0, s.ModeTag.Length > 0 ? s.ModeTag : "MODE");
        SetTag("REG", s.Registered);
        SetTag("FD", s.FullDuplex);
        SetTag("FS", s.Footswitch);
        // MON lights amber and TX red. Other lit chips use LcdText, and a chip that is off is
        // always LcdDim.
        SetTag("MON", s.MonitorOnly, null, LcdAmber);
        SetTag("TX", s.Keyed, null, LcdRed);

        if (Rtt.Text != s.Rtt)
        {
            Rtt.Text = s.Rtt;
        }

        if (BigName.Text != s.BigName)
        {
            BigName.Text = s.BigName;
        }

        if (BigNode.Text != s.BigNode)
        {
            BigNode.Text = s.BigNode;
        }

        // The linked summary is appended only while connected and non-empty. StatusLine
        // "Connected" with summary "2000, 2001" gives "Connected  ·  Linked there: 2000, 2001".
        // The tooltip carries the full line because the text block trims it.
        var line = s.StatusLine + (s.Connected && s.LinkedSummary.Length > 0 ? "  ·  Linked there: " + s.LinkedSummary : "");
        if (SubLine.Text != line)
        {
            SubLine.Text = line;
            SubLine.ToolTip = line;
        }

        // The colour is written on every call. It turns the whole status line red only in the
        // ErrorState session state.
        SubLine.Foreground = s.State == SessionState.ErrorState ? LcdRed : LcdText;

        if (LevelLine.Text != s.LevelText)
        {
            LevelLine.Text = s.LevelText; LevelLine.ToolTip = s.LevelText;
        }

        if (LogText.Text != s.LogTail)
        {
            LogText.Text = s.LogTail;
        }
    }

    /// <summary>
    /// An unknown chip name returns silently. A null text leaves the chip's wording alone. The
    /// border is recoloured together with the text, so a chip's outline and word always match.
    /// </summary>
    private void SetTag(string name, bool on, string? text = null, SolidColorBrush? color = null)
    {
        if (!tags.TryGetValue(name, out var tag))
        {
            return;
        }

        if (text != null && tag.Text.Text != text)
        {
            tag.Text.Text = text;
        }

        // The brush rule is: off means LcdDim; on means the given colour, or LcdText when none is
        // given.
        var brush = !on ? LcdDim : color ?? LcdText;
        if (tag.Text.Foreground != brush)
        {
            tag.Text.Foreground = brush;
            tag.Tag.BorderBrush = brush;
        }
    }

    /// <summary>
    /// This builds one LCD text block in the dot-matrix font and the LCD text colour. Callers then
    /// adjust size, alignment, trimming and opacity per use.
    /// </summary>
    private static TextBlock Lcd(double size, string text) => new()
    {
        Text = text, FontFamily = Dots, FontSize = size, Foreground = LcdText,
    };

    private static TextBlock Caption(string text, Thickness margin) => new()
    {
        Text = text, FontFamily = Cond, FontSize = 12, FontWeight = FontWeights.SemiBold,
        Foreground = Cap, Margin = margin,
    };

    /// <summary>
    /// Both meters share LcdText, amber and red for their low, mid and high segments, and LcdOff
    /// for unlit ones. The target flag decides whether the amber target pen is drawn.
    /// </summary>
    private static LedMeter Meter(bool target) => new()
    {
        Height = 16, ShowTarget = target,
        LowBrush = LcdText, MidBrush = LcdAmber, HighBrush = LcdRed, OffBrush = LcdOff,
        TargetPen = Freeze(new Pen(LcdAmber, 1.5)),
    };

    /// <summary>
    /// The label is docked left at 44 wide and the dB readout right at 70, right-aligned. The
    /// meter, added last, fills the middle, so both meter rows line up column for column.
    /// </summary>
    private static DockPanel MeterRow(string label, LedMeter meter, TextBlock db)
    {
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var tag = Lcd(15, label);
        tag.Width = 44;
        tag.VerticalAlignment = VerticalAlignment.Center;
        db.Width = 70;
        db.TextAlignment = TextAlignment.Right;
        db.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(tag, Dock.Left);
        DockPanel.SetDock(db, Dock.Right);
        row.Children.Add(tag);
        row.Children.Add(db);
        row.Children.Add(meter);
        return row;
    }

    /// <summary>Knob angle for a slider, -135 (min) to +135 (max), matching the dial art.</summary>
    private static double KnobAngle(RangeBase slider) => !(slider.Maximum > slider.Minimum) ? 0
        : -135 + 270 * (slider.Value - slider.Minimum) / (slider.Maximum - slider.Minimum);

    /// <summary>A rotary knob block: the dial, its slider directly beneath so the drag that
    /// sets it is unmistakable, and the caption last.</summary>
    private StackPanel KnobBlock(string caption, RotateTransform rot, Slider slider)
    {
        // The slider's Margin is set here, so any margin given before this call is replaced.
        var block = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        block.Children.Add(KnobArt(78, rot));
        slider.Margin = new Thickness(10, 6, 10, 0);
        block.Children.Add(slider);
        var label = Caption(caption, new Thickness(0, 2, 0, 0));
        label.HorizontalAlignment = HorizontalAlignment.Center;
        block.Children.Add(label);
        return block;
    }

    /// <summary>A chunky dial: bevelled plastic with grip ridges and a pointer on
    /// the rotating body, so the pointer turns inside a fixed ring of ridges.</summary>
    private static Grid KnobArt(double size, RotateTransform rot)
    {
        // The whole dial ignores hit testing, so only the slider beneath it takes input. The outer
        // ellipse is the fixed base.
        var wrap = new Grid { Width = size, Height = size, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Center };
        wrap.Children.Add(new Ellipse { Fill = V("#2C2E32", "#1A1B1E"), Stroke = Edge, StrokeThickness = 2 });
        // The ridges give the dial its grip; they must NOT turn with it.
        var ridges = new GeometryGroup();
        // Thirty-six ridges are spaced ten degrees apart. Each runs from 3 to 8 units inside the
        // rim: at size 78 the centre is 39, so a ridge spans radius 36 down to 31.
        const int n = 36;
        var centre = size / 2.0;
        for (var i = 0; i < n; i++)
        {
            var a = i * Math.PI * 2 / n;
            ridges.Children.Add(new LineGeometry(
                new Point(centre + Math.Cos(a) * (centre - 3), centre + Math.Sin(a) * (centre - 3)),
                new Point(centre + Math.Cos(a) * (centre - 8), centre + Math.Sin(a) * (centre - 8))));
        }
        wrap.Children.Add(new Path { Data = ridges, Stroke = C("#3A3D42"), StrokeThickness = 2 });
        // Only this inner body, 68 percent of the dial, carries the rotation, and it turns about
        // its own centre. Because the pointer is at the top, angle 0 points straight up, −135
        // points down-left and +135 points down-right.
        var body = new Grid { Width = size * 0.68, Height = size * 0.68, RenderTransform = rot, RenderTransformOrigin = new Point(0.5, 0.5) };
        body.Children.Add(new Ellipse
        {
            Fill = new RadialGradientBrush(K("#3C3F44"), K("#18191C")) { GradientOrigin = new Point(0.4, 0.35) },
        });
        var pointer = new Rectangle
        {
            Width = 4, Height = size * 0.14, Fill = Accent, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 0, 0), RadiusX = 2, RadiusY = 2,
        };
        body.Children.Add(pointer);
        wrap.Children.Add(body);
        return wrap;
    }

    /// <summary>A flat rubber key.</summary>
    private static Button Rubber(object content, double fontSize, string name) => MakeKey(
        content, fontSize, name, Cond,
        V("#2A2C30", "#18191C"), Ink, "#060607", "#44474D", "#5FD4FF", 9);

    /// <summary>
    /// The PTT brushes are static and shared by both faces. SetPtt's reference checks depend on
    /// always assigning these same instances.
    /// </summary>
    private static readonly Brush PttIdle = V("#3A1110", "#200807"), PttKeyed = V("#D93636", "#7A1414"),
        PttBlocked = V("#8A5A10", "#3A2608"), PttOff = V("#24181A", "#141012");
    private static readonly Brush PttRim = C("#D23A30"), PttRimOff = C("#3A2A2C"),
        PttRimKeyed = C("#FF6B5E"), PttRimBlocked = C("#FFB020");

    /// <summary>
    /// The parsed knob template is cached on first use, and both faces' memory knobs reuse the one
    /// instance.
    /// </summary>
    private static ControlTemplate? knobTemplate;
    /// <summary>
    /// The template draws a dark shadow ellipse offset downward, the bevelled body, a radial cap
    /// and a centre hub. The triggers drop the body three units while pressed and show the accent
    /// ring only on keyboard focus.
    /// </summary>
    private const string KnobXaml = """
<ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                 xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="Button">
  <Grid>
    <Ellipse Margin="0,5,0,0" Fill="#050506"/>
    <Ellipse x:Name="Body" Margin="0,0,0,5" Stroke="#050506" StrokeThickness="3">
      <Ellipse.Fill>
        <LinearGradientBrush StartPoint="0,0" EndPoint="0,1"><GradientStop Color="#2E3034" Offset="0"/><GradientStop Color="#1B1C1F" Offset="1"/></LinearGradientBrush>
      </Ellipse.Fill>
    </Ellipse>
    <Ellipse Margin="20,20,20,25">
      <Ellipse.Fill>
        <RadialGradientBrush GradientOrigin="0.4,0.35"><GradientStop Color="#45484E" Offset="0"/><GradientStop Color="#151618" Offset="1"/></RadialGradientBrush>
      </Ellipse.Fill>
    </Ellipse>
    <Ellipse Width="16" Height="16" Margin="0,0,0,5" Fill="#0C0D0E"/>
    <Ellipse x:Name="Ring" Margin="-3,-3,-3,2" Stroke="#5FD4FF" StrokeThickness="2" Visibility="Collapsed"/>
  </Grid>
  <ControlTemplate.Triggers>
    <Trigger Property="IsPressed" Value="True"><Setter TargetName="Body" Property="Margin" Value="0,3,0,2"/></Trigger>
    <Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="Ring" Property="Visibility" Value="Visible"/></Trigger>
  </ControlTemplate.Triggers>
</ControlTemplate>
""";

    /// <summary>
    /// The ??= operator parses the XAML only when the cache is still null, so later calls return
    /// the stored template.
    /// </summary>
    private static ControlTemplate KnobTemplate() => knobTemplate
        ??= (ControlTemplate)XamlReader.Parse(KnobXaml);

    /// <summary>
    /// The small face: the same control head in a slim panel, without the keypad, the gain
    /// knobs and the log. Same controls, shared view state, F-keys work here too.
    /// </summary>
    internal sealed class Mini : SkinFace
    {
        /// <summary>
        /// The Mini reuses the full face's palette, brushes, fonts and static helpers. It keeps its
        /// own widgets, tag table and five-slot soft-key arrays.
        /// </summary>
        public override (string, string)[] WindowColors => Palette;
        private readonly LedMeter rx, mic;
        private readonly TextBlock rxDb, micDb, name, node, sub, rtt;
        private readonly Dictionary<string, (Border Tag, TextBlock Text)> tags = new();
        private readonly Button[] soft = new Button[5];
        private readonly TextBlock[] softLbl = new TextBlock[5], softWord = new TextBlock[5];
        private readonly TextBlock pttLabel, pttTime, memCap;
        private readonly Button knob;
        /// <summary>
        /// Acts and Names are parallel five-entry arrays, the first five of the full face's soft
        /// keys without SETUP. Index i is key F(i+1).
        /// </summary>
        private static readonly FaceAction[] Acts =
            { FaceAction.Link, FaceAction.Status, FaceAction.Monitor, FaceAction.Unlink, FaceAction.Level };
        private static readonly string[] Names = { "LINK", "STATUS", "MON", "UNLINK", "LEVEL" };

        /// <summary>
        /// The layout is the same LCD panel over a five-key soft row, with a single side column on
        /// the right holding the brand, memory knob, node entry, volume and PTT bar. It has no
        /// keypad, gain knobs, low-cut row, level line or log.
        /// </summary>
        public Mini()
        {
            Background = C("#0B0C0D");
            Padding = new Thickness(10, 8, 10, 8);

            Spectrum = new SpectrumView
            {
                BgBrush = Brushes.Transparent, BarBrush = LcdText, HotBrush = LcdAmber, TxBrush = LcdRed,
                FramePen = Freeze(new Pen(LcdLine, 1)),
                GridPen = Freeze(new Pen(C("#26BFEEFF"), 1) { DashStyle = DashStyles.Dash }),
                MinHeight = 70,
            };
            AutomationProperties.SetName(Spectrum, "Spectrum display");
            rx = Meter(false);
            mic = Meter(true);
            rxDb = Lcd(13, "--");
            micDb = Lcd(13, "--");
            name = Lcd(32, "READY");
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            node = Lcd(18, "");
            node.VerticalAlignment = VerticalAlignment.Bottom;
            node.Margin = new Thickness(10, 0, 0, 3);
            sub = Lcd(13, "");
            sub.Opacity = 0.85;
            sub.TextTrimming = TextTrimming.CharacterEllipsis;
            rtt = Lcd(12, "");
            rtt.Opacity = 0.85;
            rtt.HorizontalAlignment = HorizontalAlignment.Right;

            // The status strip: tags on the left, roundtrip on the right.
            var tagRow = new StackPanel { Orientation = Orientation.Horizontal };
            // Same six chip names as the full face. The SetTag method below indexes this table
            // directly, so only these names may be passed to it.
            foreach (var item in new[] { "MODE", "REG", "FD", "FS", "MON", "TX" })
            {
                var text = new TextBlock
                {
                    Text = item, FontFamily = Dots, FontSize = 11, Foreground = LcdDim,
                };
                var chip = new Border
                {
                    BorderBrush = LcdDim, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3), Padding = new Thickness(5, 0, 5, 0),
                    Margin = new Thickness(0, 0, 6, 0), Child = text,
                };
                tags[item] = (chip, text);
                tagRow.Children.Add(chip);
            }

            var topRow = new DockPanel();
            DockPanel.SetDock(rtt, Dock.Right);
            topRow.Children.Add(rtt);
            topRow.Children.Add(tagRow);

            var nameRow = new DockPanel();
            DockPanel.SetDock(node, Dock.Right);
            nameRow.Children.Add(node);
            nameRow.Children.Add(name);

            // Soft-key words, the stickers above the buttons.
            var labelRow = new UniformGrid { Columns = 5 };
            for (var i = 0; i < 5; i++)
            {
                softLbl[i] = Lcd(13, Names[i]);
                softLbl[i].HorizontalAlignment = HorizontalAlignment.Center;
                labelRow.Children.Add(softLbl[i]);
            }

            // Seven rows with row 3 as the star row, so the spectrum takes the height left after
            // the fixed rows. This matches the full panel minus the band marks and the level line.
            var panel = new Grid();
            for (var i = 0; i < 7; i++)
            {
                panel.RowDefinitions.Add(new RowDefinition { Height = i == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            }
            Put(panel, topRow, 0); Put(panel, nameRow, 1); Put(panel, sub, 2);
            Spectrum.Margin = new Thickness(0, 4, 0, 0);
            Put(panel, Spectrum, 3);
            Put(panel, MeterRow("RX", rx, rxDb), 4); Put(panel, MeterRow("MIC", mic, micDb), 5);
            Put(panel, new Border
            {
                BorderBrush = LcdLine, BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 3, 0, 0), Margin = new Thickness(0, 4, 0, 0), Child = labelRow,
            }, 6);

            var lcd = new Border
            {
                CornerRadius = new CornerRadius(10), BorderBrush = Edge, BorderThickness = new Thickness(3),
                Background = DotBackground("#06202C", "#178CDCFF"), Padding = new Thickness(12, 8, 12, 6),
                Child = panel,
                Effect = new DropShadowEffect { Color = K("#5FD4FF"), BlurRadius = 6, ShadowDepth = 0, Opacity = 0.35 },
            };

            // Soft row: flat rubber keys, words as stickers.
            var softBar = new UniformGrid { Columns = 5, Margin = new Thickness(10, 8, 10, 0) };
            for (var i = 0; i < 5; i++)
            {
                // A per-iteration copy, because the for loop's single i would read 5 inside every
                // handler and index past Acts.
                var slot = i;
                softWord[i] = new TextBlock
                {
                    Text = Names[i], FontSize = 13, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                var fKey = new TextBlock
                {
                    Text = "F" + (i + 1),
                    FontSize = 10, Foreground = Cap, HorizontalAlignment = HorizontalAlignment.Center,
                };
                var stack = new StackPanel();
                stack.Children.Add(softWord[i]);
                stack.Children.Add(fKey);
                var key = Rubber(stack, 13, $"F{i + 1} {Title(Names[i])}");
                key.Margin = new Thickness(5, 0, 5, 0);
                key.Height = KeyHeight;
                key.Click += (_, _) => Raise(Acts[slot]);
                soft[i] = key;
                softBar.Children.Add(key);
            }
            // Slots 0 and 3 carry the link and unlink colours, the same slots SetActions relabels.
            softWord[0].Foreground = Accent;
            softWord[3].Foreground = C("#FF8A8A");

            var deck = new DockPanel();
            DockPanel.SetDock(softBar, Dock.Bottom);
            deck.Children.Add(softBar);
            deck.Children.Add(lcd);

            var brandLabel = new TextBlock
            {
                Text = "MINI", FontFamily = Cond, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Accent, VerticalAlignment = VerticalAlignment.Center,
            };
            DockPanel.SetDock(brandLabel, Dock.Right);
            var brand = new DockPanel();
            brand.Children.Add(brandLabel);
            brand.Children.Add(new TextBlock
            {
                Text = "ALLSTAR", FontFamily = Cond,
                FontSize = 17, FontWeight = FontWeights.Bold, Foreground = Ink,
            });

            // The side column: brand, memory knob, node entry, volume and the PTT bar.
            knob = new Button
            {
                Width = 92, Height = 92, Template = KnobTemplate(), Cursor = Cursors.Hand,
                Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Center,
            };
            AutomationProperties.SetName(knob, "Memory knob");
            AutomationProperties.SetHelpText(knob, "Up and Down arrows or the mouse wheel step through your favorites; Enter, Space or a click links.");
            knob.Click += (_, _) => RaiseMemoryPress();
            knob.MouseWheel += (_, e) => { RaiseMemoryStep(e.Delta > 0 ? -1 : 1); e.Handled = true; };
            knob.PreviewKeyDown += (_, e) =>
            {
                if (e.Key is Key.Up or Key.Left)
                {
                    RaiseMemoryStep(-1);
                    e.Handled = true;
                }
                else if (e.Key is Key.Down or Key.Right)
                {
                    RaiseMemoryStep(1);
                    e.Handled = true;
                }
            };
            memCap = new TextBlock
            {
                Text = "MEMORY · PRESS TO LINK", FontFamily = Cond, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = Cap, HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 0, 6),
            };
            // Unlike the full face, this box carries its own dotted background and rim instead of
            // sitting inside a bordered strip.
            NodeEntry = new TextBox
            {
                FontFamily = Dots, FontSize = 20, Foreground = LcdText, CaretBrush = LcdText,
                Background = DotBackground("#06202C", "#178CDCFF"), BorderBrush = Edge,
                BorderThickness = new Thickness(2), Padding = new Thickness(6, 1, 6, 1), MaxLength = 8,
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
            AutomationProperties.SetName(NodeEntry, "Node number");
            AutomationProperties.SetHelpText(NodeEntry, "Type a node or turn the memory knob, then F1 or Enter links.");
            Volume = new Slider { Margin = new Thickness(0, 2, 0, 0) };
            AutomationProperties.SetName(Volume, "Receive volume in decibels");
            var volLabel = Caption("VOLUME", new Thickness(0, 6, 0, 0));
            pttLabel = new TextBlock
            {
                Text = "PTT", FontFamily = Cond, FontSize = 34, FontWeight = FontWeights.Bold,
                Foreground = C("#FFD6D0"), HorizontalAlignment = HorizontalAlignment.Center,
            };
            // The hint starts upper-case, and SetPtt upper-cases whatever time text it receives
            // afterwards.
            pttTime = new TextBlock
            {
                Text = "SPACE · F12 · FOOT",
                FontFamily = Dots, FontSize = 11, Foreground = C("#E8B4AC"), HorizontalAlignment = HorizontalAlignment.Center,
            };
            var pttStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false,
            };
            pttStack.Children.Add(pttLabel);
            pttStack.Children.Add(pttTime);
            Ptt = new PttSurface
            {
                CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(2),
                BorderBrush = PttRim, Background = PttIdle,
                Cursor = Cursors.Hand, MinHeight = 80, Margin = new Thickness(0, 10, 0, 0), Child = pttStack,
            };
            var column = new StackPanel();
            foreach (UIElement child in new UIElement[] { brand, knob, memCap, NodeEntry, volLabel, Volume })
            {
                column.Children.Add(child);
            }
            // The column is docked to the top of a 180-wide panel, so the PTT bar fills whatever
            // height is left under it.
            var right = new DockPanel { Width = 180, Margin = new Thickness(14, 0, 0, 0) };
            DockPanel.SetDock(column, Dock.Top);
            right.Children.Add(column);
            right.Children.Add(Ptt);
            MicGain = new Slider();
            LowCut = new ComboBox();
            LinkButton = Rubber("LINK", 13, "Link");
            MonButton = Rubber("MON", 13, "Monitor");
            UnlinkButton = Rubber("UNLINK", 13, "Unlink");

            // A star column for the deck and an Auto column for the side panel, so only the LCD
            // deck stretches with the window.
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Put(head, deck, 0, 0);
            Put(head, right, 0, 1);

            Child = new Border
            {
                CornerRadius = new CornerRadius(24), BorderBrush = Edge, BorderThickness = new Thickness(2),
                Background = V("#1D1F22", "#121315"), Padding = new Thickness(16, 12, 16, 12), Child = head,
            };
        }

        /// <summary>
        /// There is no F6 mapping because the Mini has no SETUP key, and F2 returns null here as in
        /// the full face.
        /// </summary>
        public override FaceAction? FunctionKey(Key key) => key == Key.F1 ? FaceAction.Link
            : key == Key.F3 ? FaceAction.Monitor : key == Key.F4 ? FaceAction.Unlink
            : key == Key.F5 ? FaceAction.Level : null;

        /// <summary>
        /// The base call runs first. The comparisons read this face's own key words, not
        /// LinkButton, so they do not depend on what the base call changed. Slot 2 keeps its word
        /// and only has its enabled state set.
        /// </summary>
        public override void SetActions(string link, string unlink, bool linkOn, bool monOn, bool unlinkOn)
        {
            base.SetActions(link, unlink, linkOn, monOn, unlinkOn);
            if (softWord[0].Text != link)
            {
                softWord[0].Text = link;
                softLbl[0].Text = link;
                AutomationProperties.SetName(soft[0], "F1 " + Title(link));
            }
            if (softWord[3].Text != unlink)
            {
                softWord[3].Text = unlink;
                softLbl[3].Text = unlink;
                AutomationProperties.SetName(soft[3], "F4 " + Title(unlink));
            }
            soft[0].IsEnabled = linkOn;
            soft[2].IsEnabled = monOn;
            soft[3].IsEnabled = unlinkOn;
        }

        /// <summary>
        /// This works as in the full face, but the empty case uses the shorter "NO MEMORIES". For
        /// example, index 2, label "Hub" and node "2000" give "M3 · HUB 2000". The label must not
        /// be null.
        /// </summary>
        public override void ShowMemory(int index, string label, string nodeNum)
        {
            memCap.Text = index >= 0
                ? $"M{index + 1} · {(label.Length > 0 ? label.ToUpperInvariant() + " " : "")}{nodeNum}"
                : "NO MEMORIES";
            AutomationProperties.SetName(knob, index >= 0
                ? $"Memory knob, memory {index + 1}: {(label.Length > 0 ? label + ", " : "")}node {nodeNum}"
                : "Memory knob");
        }

        /// <summary>
        /// Same update as the full face. The parameters carry a v suffix because the fields rxDb
        /// and micDb hold the readout text blocks.
        /// </summary>
        public override void SetLevels(double rxDbv, double micDbv, string rxText, string micText)
        {
            rx.Db = rxDbv;
            rx.InvalidateVisual();
            mic.Db = micDbv;
            mic.InvalidateVisual();
            if (rxDb.Text != rxText)
            {
                rxDb.Text = rxText;
            }

            if (micDb.Text != micText)
            {
                micDb.Text = micText;
            }
        }

        public override void SetPtt(PttLook look, string label, string time)
        {
            // The same look-to-brush table as the full face, drawing on the same shared static
            // brushes.
            var (fill, rim) = look switch
            {
                PttLook.Keyed => (PttKeyed, PttRimKeyed),
                PttLook.Blocked => (PttBlocked, PttRimBlocked),
                PttLook.Idle => (PttIdle, PttRim),
                _ => (PttOff, PttRimOff),
            };
            if (Ptt.Background != fill)
            {
                Ptt.Background = fill;
            }

            if (Ptt.BorderBrush != rim)
            {
                Ptt.BorderBrush = rim;
            }

            if (pttLabel.Text != label)
            {
                pttLabel.Text = label;
            }

            var timeText = time.ToUpperInvariant();   // caps belong to the control, not the line
            if (pttTime.Text != timeText)
            {
                pttTime.Text = timeText;
            }
        }

        /// <summary>
        /// Same chip rules as the full face. The Mini has no level line or log, so LevelText and
        /// LogTail are not shown.
        /// </summary>
        public override void Show(FaceState s)
        {
            SetTag("MODE", s.ModeTag.Length > 0, s.ModeTag.Length > 0 ? s.ModeTag : "MODE");
            SetTag("REG", s.Registered);
            SetTag("FD", s.FullDuplex);
            SetTag("FS", s.Footswitch);
            SetTag("MON", s.MonitorOnly, null, LcdAmber);
            SetTag("TX", s.Keyed, null, LcdRed);
            if (rtt.Text != s.Rtt)
            {
                rtt.Text = s.Rtt;
            }

            if (name.Text != s.BigName)
            {
                name.Text = s.BigName;
            }

            // The route (callsign -> node) in the node slot when there is one: identification
            // stays on the face after the link lands, instead of regressing to the bare node number.
            var right = s.Route.Length > 0 ? s.Route : s.BigNode;
            // The node slot shows Route whenever it is non-empty and falls back to BigNode
            // otherwise. It is rewritten only when the chosen text differs.
            if (node.Text != right)
            {
                node.Text = right;
            }

            var line = s.StatusLine + (s.Connected && s.LinkedSummary.Length > 0 ? "  ·  Linked there: " + s.LinkedSummary : "");
            if (sub.Text != line)
            {
                sub.Text = line;
                sub.ToolTip = line;
            }

            sub.Foreground = s.State == SessionState.ErrorState ? LcdRed : LcdText;
        }

        /// <summary>
        /// Unlike the full face's SetTag, this indexes the table directly. A name outside the six
        /// chips throws KeyNotFoundException instead of returning.
        /// </summary>
        private void SetTag(string t, bool on, string? text = null, SolidColorBrush? color = null)
        {
            var tag = tags[t];
            Border stamp = tag.Tag;
            TextBlock item = tag.Text;
            if (text != null && item.Text != text)
            {
                item.Text = text;
            }

            // Off gives LcdDim, and on gives the given colour or LcdText. The chip's border always
            // takes the same brush as its text.
            var brush = !on ? LcdDim : color ?? LcdText;
            if (item.Foreground != brush)
            {
                item.Foreground = brush;
                stamp.BorderBrush = brush;
            }
        }
    }
}
