/*
 * Defines the common base for every skin face and the catalogue of selectable skins. The shell
 * works in both directions through the base. It pushes each frame's state into a face through
 * Show, SetLevels, SetPtt and SetActions, and it reads the named controls a derived face builds. A
 * face reports the operator's input back through the events, which derived classes fire via the
 * protected Raise helpers. The static helpers build frozen brushes and physical-looking keys, and
 * all faces share one cache of key templates. Skins maps a stored skin id to a face, and to a
 * display name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace AllStarDesktop;

/// <summary>
/// A skin: one appearance and one geometry for the session, rendered inside the operating area.
/// A face raises intents and draws itself.
/// </summary>
internal abstract class SkinFace : Border
{
    // Named controls the shell works with.
    public SpectrumView Spectrum = null!;
    /// <summary>
    /// These start as null! and are never assigned here, yet SetActions and IsEnabled read the
    /// three link buttons, so a derived face has to assign them before the shell calls either
    /// method.
    /// </summary>
    public TextBox NodeEntry = null!;
    public PttSurface Ptt = null!;
    public Slider Volume = null!;
    public Slider MicGain = null!;
    public ComboBox LowCut = null!;
    public Button LinkButton = null!;
    public Button MonButton = null!;
    public Button UnlinkButton = null!;

    /// <summary>The skin's window colours, keyed as <see cref="Skins.ColorKeys"/>.</summary>
    public abstract (string Key, string Value)[] WindowColors { get; }

    /// <summary>
    /// Each level comes both as a dB number and as ready-made text, so a face can drive a meter
    /// from the numbers and print the strings unchanged.
    /// </summary>
    public abstract void SetLevels(double rxDb, double micDb, string rxText, string micText);

    /// <summary>Show the push-to-talk state: its look, label and held time.</summary>
    public abstract void SetPtt(PttLook look, string label, string time);

    /// <summary>Replace drawn state with the latest <see cref="FaceState"/>.</summary>
    public abstract void Show(FaceState s);

    /// <summary>The <see cref="FaceAction"/> a function key triggers on this skin, or null for a
    /// key the skin does not use.</summary>
    public virtual FaceAction? FunctionKey(Key key) => null;

    /// <summary>How many on-screen memory keys this skin shows, or 0 for none.</summary>
    public virtual int MemoryButtons => 0;

    /// <summary>Re-sync any knob-like control with the shell's current levels.</summary>
    public virtual void SyncKnobs() { }

    /// <summary>Label one of the face's own memory keys.</summary>
    public virtual void ShowMemory(int index, string label, string node) { }

    /// <summary>Set the link-control words and which of the controls are enabled.</summary>
    public virtual void SetActions(string link, string unlink, bool linkOn, bool monOn, bool unlinkOn)
    {
        // The canonical word passes through Word first, so SetWord compares against the skin's own
        // wording and a refresh with the same state does nothing.
        SetWord(LinkButton, Word(link));
        SetWord(UnlinkButton, Word(unlink));
        // IsEnabled reads these flags back, so an action triggered without clicking is gated
        // exactly as the visible button is.
        LinkButton.IsEnabled = linkOn;
        MonButton.IsEnabled = monOn;
        UnlinkButton.IsEnabled = unlinkOn;
    }

    /// <summary>Whether an action is allowed right now, backed by the buttons' enabled state.
    /// Any other action is always allowed.</summary>
    public virtual bool IsEnabled(FaceAction a) => a switch
    {
        FaceAction.Link => LinkButton.IsEnabled,
        FaceAction.Monitor => MonButton.IsEnabled,
        FaceAction.Unlink => UnlinkButton.IsEnabled,
        _ => true,
    };

    /// <summary>The word a skin draws for a link control; by default the canonical one.</summary>
    protected virtual string Word(string w) => w;

    /// <summary>Name a button after what it does.</summary>
    protected static void SetWord(Button b, string w)
    {
        // A status refresh repeats the word the button already shows; unchanged values leave
        // the control alone.
        if (b.Content as string == w) return;
        // The accessible name is the title-cased word, so content "UNLINK" is announced as
        // "Unlink".
        b.Content = w;
        System.Windows.Automation.AutomationProperties.SetName(b, Title(w));
    }

    /// <summary>The skin requested an action.</summary>
    public event Action<FaceAction>? ActionPressed;

    /// <summary>
    /// Raised with the text of a keypad key the face showed.
    /// </summary>
    public event Action<string>? KeypadKey;

    /// <summary>
    /// Carries the step value the face passed to RaiseMemoryStep.
    /// </summary>
    public event Action<int>? MemoryStep;

    public event Action? MemoryPress;

    /// <summary>
    /// Carries the index the face passed to RaiseMemoryPick.
    /// </summary>
    public event Action<int>? MemoryPick;

    /// <summary>
    /// C# lets only the declaring class invoke an event, so derived faces fire these events through
    /// the wrappers here; with no subscriber each wrapper does nothing.
    /// </summary>
    protected void Raise(FaceAction a) => ActionPressed?.Invoke(a);

    protected void RaiseKeypad(string k) => KeypadKey?.Invoke(k);

    protected void RaiseMemoryStep(int step) => MemoryStep?.Invoke(step);

    protected void RaiseMemoryPress() => MemoryPress?.Invoke();

    protected void RaiseMemoryPick(int i) => MemoryPick?.Invoke(i);

    /// <summary>A frozen solid brush from a hex colour.</summary>
    protected static SolidColorBrush C(string hex)
    {
        // ConvertFromString throws on a string it cannot parse, so a bad hex colour fails when the
        // face is built. Freezing makes the brush immutable, so it can be shared.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>A colour from a hex string.</summary>
    protected static Color K(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>A frozen vertical gradient, top to bottom.</summary>
    protected static Brush V(string top, string bottom)
    {
        // An angle of 90 degrees rotates the default left-to-right axis, so the first colour sits
        // at the top.
        var brush = new LinearGradientBrush(K(top), K(bottom), 90d);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Returns the instance it froze, so a pen or geometry can be frozen inline inside an
    /// initializer.
    /// </summary>
    protected static T Freeze<T>(T f) where T : Freezable
    {
        f.Freeze();
        return f;
    }

    /// <summary>Keep the first character and lower-case the rest.</summary>
    protected static string Title(string s)
    {
        // The length check keeps s[0] from throwing on an empty string. Only the rest is lowered,
        // so "LINK" becomes "Link" while "link" stays "link".
        if (s.Length != 0)
            return s[0] + s.Substring(1).ToLowerInvariant();
        return s;
    }

    /// <summary>Place an element in a grid cell.</summary>
    protected static void Put(Grid g, UIElement e, int row, int col = 0)
    {
        // The column defaults to 0, so single-column layouts pass only the row.
        Grid.SetRow(e, row);
        Grid.SetColumn(e, col);
        g.Children.Add(e);
    }

    /// <summary>A frozen tiled brush of small dots on a ground colour.</summary>
    protected static Brush DotBackground(string ground, string dot)
    {
        // Each 4 by 4 tile is a ground square with a dot of radius 0.7 at its centre (2,2).
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(C(ground), null, new RectangleGeometry(new Rect(0, 0, 4, 4))));
        drawing.Children.Add(new GeometryDrawing(C(dot), null, new EllipseGeometry(new Point(2, 2), 0.7, 0.7)));
        // The viewport uses absolute units, so the dots repeat every 4 units whatever the
        // element's size, rather than stretching with it.
        var brush = new DrawingBrush(drawing)
        {
            TileMode = TileMode.Tile,
            Stretch = Stretch.Fill,
            Viewbox = new Rect(0, 0, 4, 4),
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 4, 4),
            ViewportUnits = BrushMappingMode.Absolute,
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>A physical-looking key with a drop shadow, top highlight and focus ring.</summary>
    protected static Button MakeKey(object content, double fontSize, string name, FontFamily font, Brush cap, Brush ink,
        string shadow = "#060607", string highlight = "#44474D", string ring = "#5FD4FF", double radius = 9d)
    {
        // The name parameter, not the content, becomes the accessible name, so a key whose content
        // is not text is still announced.
        var key = new Button
        {
            Content = content,
            FontSize = fontSize,
            FontWeight = FontWeights.Bold,
            FontFamily = font,
            Foreground = ink,
            Background = cap,
            Template = KeyTemplate(shadow, highlight, ring, radius),
            Cursor = Cursors.Hand,
            MinWidth = 0,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        System.Windows.Automation.AutomationProperties.SetName(key, name);
        return key;
    }

    private static ControlTemplate KeyTemplate(string shadow, string highlight, string ring, double radius)
    {
        // Every argument appears in the key, so each distinct look is parsed once and then reused.
        string cacheKey = $"{shadow}|{highlight}|{ring}|{radius}";
        if (templates.TryGetValue(cacheKey, out var template))
            return template;

        // The invariant culture keeps a dot as the decimal separator inside the XAML. A radius of
        // 9.5 is written as "9.5" and never as "9,5", which would not parse.
        string r = radius.ToString(CultureInfo.InvariantCulture);
        // The focus ring's corner is one unit rounder and the highlight's one unit tighter,
        // clamped at zero. With radius 9 these are 10 and 8; with radius 0.5 they are 1.5 and 0.
        string outer = (radius + 1d).ToString(CultureInfo.InvariantCulture);
        string inner = Math.Max(0d, radius - 1d).ToString(CultureInfo.InvariantCulture);
        // The shadow layer is offset 3 units down and the cap 3 units up. Pressing moves the cap
        // down 3, so it covers the shadow and reads as pushed in. The ring shows only under
        // keyboard focus, and a disabled key drops to 0.45 opacity.
        template = (ControlTemplate)XamlReader.Parse($$"""
            <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                             xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="Button">
              <Grid>
                <Border CornerRadius="{{r}}" Background="{{shadow}}" Margin="0,3,0,0"/>
                <Border x:Name="Cap" CornerRadius="{{r}}" BorderBrush="{{shadow}}" BorderThickness="1" Margin="0,0,0,3" Background="{TemplateBinding Background}">
                  <Grid>
                    <Border CornerRadius="{{inner}}" BorderBrush="{{highlight}}" BorderThickness="0,1,0,0"/>
                    <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center" Margin="4,0,4,0"/>
                  </Grid>
                </Border>
                <Border x:Name="Ring" CornerRadius="{{outer}}" BorderBrush="{{ring}}" BorderThickness="2" Margin="-2,-2,-2,1" Visibility="Collapsed"/>
              </Grid>
              <ControlTemplate.Triggers>
                <Trigger Property="IsPressed" Value="True"><Setter TargetName="Cap" Property="Margin" Value="0,3,0,0"/></Trigger>
                <Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="Ring" Property="Visibility" Value="Visible"/></Trigger>
                <Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.45"/></Trigger>
              </ControlTemplate.Triggers>
            </ControlTemplate>
            """);
        templates[cacheKey] = template;
        return template;
    }

    /// <summary>
    /// A static cache shared by every face for the life of the process; entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, ControlTemplate> templates = new();
}

/// <summary>The selectable skins and the faces that draw them.</summary>
internal static class Skins
{
    /// <summary>
    /// Build has no case for this id and throws for it, so callers must check for Default before
    /// building a face.
    /// </summary>
    public const string Default = "default";     // no face: the shell keeps its own rendering
    public const string ControlHead = "controlhead";
    public const string FieldRadio = "fieldradio";
    public const string RackUnit = "rackunit";

    /// <summary>Resource keys for colour overrides, in the order a face's colours arrive.</summary>
    public static readonly string[] ColorKeys =
    {
        "PanelBg", "Panel2Bg", "Line", "Line2", "Muted", "AccentBrush", "WindowBg",
    };

    /// <summary>Every selectable skin: id → user-facing name.</summary>
    public static readonly (string Id, string Name)[] All =
    {
        (Default, "Default"),
        (ControlHead, "Control Head"),
        (FieldRadio, "Field Radio"),
        (RackUnit, "Rack Unit"),
    };

    /// <summary>Build the face for a skin.</summary>
    public static SkinFace Build(string id, bool mini)
    {
        // The mini flag picks each face's nested Mini variant. Any id other than the three face
        // ids, including Default, throws.
        return id switch
        {
            ControlHead when !mini => new ControlHeadFace(),
            ControlHead            => new ControlHeadFace.Mini(),
            FieldRadio when !mini  => new FieldRadioFace(),
            FieldRadio             => new FieldRadioFace.Mini(),
            RackUnit when !mini    => new RackUnitFace(),
            RackUnit               => new RackUnitFace.Mini(),
            _ => throw new ArgumentException("No face for skin " + id),
        };
    }

    /// <summary>The known skin id, or the default for anything unrecognised.</summary>
    public static string Normalize(string id)
    {
        // The comparison is exact and case-sensitive: "RackUnit" or an unknown stored value falls
        // back to "default".
        foreach (var s in All)
            if (s.Id == id) return s.Id;
        return Default;
    }

    /// <summary>User-facing name for a stored skin id.</summary>
    public static string NameOf(string id)
    {
        // An unknown id gets the same "Default" name that Normalize would map it to.
        foreach (var s in All)
            if (s.Id == id) return s.Name;
        return "Default";
    }
}
