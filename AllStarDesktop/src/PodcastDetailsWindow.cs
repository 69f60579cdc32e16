/*
 * Builds, in code, a modal dialog that collects the podcast upload address, author name, website
 * and email, and writes them back into the RecordingSettings object it was given. The constructor
 * pre-fills the four boxes from that object. Save checks the address and copies every field only
 * when it passes, while "Not now" just marks the details as declined. Prompt.Ask builds a
 * throwaway OK/Cancel window around one text box and returns its trimmed text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IaxTest;

namespace AllStarDesktop;

/// <summary>Podcast setup: where the upload folder lives on the web, and what the feed says.</summary>
internal sealed class PodcastDetailsWindow : Window
{
    /// <summary>
    /// The caller's settings object, changed in place; only Save and the "Not now" handler write to
    /// it.
    /// </summary>
    private readonly RecordingSettings rec;
    private readonly TextBox urlBox = new() { Width = 380 }, nameBox = new() { Width = 380 }, siteBox = new() { Width = 380 },
        emailBox = new() { Width = 380 };
    /// <summary>
    /// Stays empty until Save rejects the address; the window closes on success, so it is never
    /// cleared.
    /// </summary>
    private readonly TextBlock error = new() { Foreground = Pal.Red, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

    public PodcastDetailsWindow(Window owner, RecordingSettings rec, string callsign, string why)
    {
        this.rec = rec;
        Title = "Podcast details";
        Owner = owner;
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;

        var root = new StackPanel { Margin = new Thickness(18) };
        root.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
            Text = why + " Where will you put your podcast online? Enter the web address of the folder you'll upload to (your website, " +
                   "or a podcast host's upload folder). Each net gets its own folder below it, holding its MP3s and its podcast.xml feed; " +
                   "you give that podcast.xml address to Apple Podcasts or Spotify once." });
        Row(root, "Upload to (web address)", urlBox, "for example https://example.org/podcast/");
        Row(root, "Name on the podcast", nameBox, "blank = your callsign");
        Row(root, "Website (optional)", siteBox, "");
        Row(root, "Email (optional; Apple asks for it)", emailBox, "");
        root.Children.Add(error);
        root.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Foreground = Brushes.Gray,
            Text = "AllStar Desktop doesn't upload by itself yet: copy each net's folder there after the net. Without an address the " +
                   "MP3 is still made; only the feed waits. Change this any time in Setup > Recording." });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var save = new Button { Content = "Save", MinWidth = 100, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var later = new Button { Content = "Not now", MinWidth = 100, IsCancel = true };
        save.Click += (_, _) => Save();
        // Closing with the title-bar button skips this handler and leaves DetailsDeclined
        // unchanged.
        later.Click += (_, _) => { rec.DetailsDeclined = true; DialogResult = false; };
        buttons.Children.Add(save);
        buttons.Children.Add(later);
        root.Children.Add(buttons);

        Content = root;
        // Pre-fill: the callsign stands in for the name until they choose one.
        urlBox.Text = rec.BaseUrl;
        // An empty Author shows the callsign instead, so saving without touching the box stores
        // the callsign as Author.
        nameBox.Text = rec.Author.Length > 0 ? rec.Author : callsign;
        siteBox.Text = rec.Website;
        emailBox.Text = rec.Email;
        // Focus is set on Loaded because the box cannot take keyboard focus before the window is
        // shown.
        Loaded += (_, _) => { urlBox.Focus(); AutoLabel.Apply(this); };
    }

    /// <summary>
    /// Lays out one labelled field: a 130-wide label docked left, with the box and its optional
    /// gray hint filling the rest. An empty hint adds no tooltip, help text or hint line, but the
    /// label always becomes the box's automation name.
    /// </summary>
    private static void Row(Panel root, string label, TextBox box, string hint)
    {
        System.Windows.Automation.AutomationProperties.SetName(box, label);
        if (hint.Length > 0)
        {
            box.ToolTip = hint;
            System.Windows.Automation.AutomationProperties.SetHelpText(box, hint);
        }
        var line = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var lab = new TextBlock { Text = label, Width = 130, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(lab, Dock.Left);
        line.Children.Add(lab);
        var stack = new StackPanel();
        stack.Children.Add(box);
        if (hint.Length > 0)
        {
            stack.Children.Add(new TextBlock { Text = hint, Foreground = Brushes.Gray, FontSize = 11 });
        }
        line.Children.Add(stack);
        root.Children.Add(line);
    }

    private void Save()
    {
        string addr = urlBox.Text.Trim();
        if (!Uri.TryCreate(addr, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            error.Text = "Enter a web address starting with https:// (the folder you'll upload to).";
            Announcer.Say(this, error.Text, important: true);
            urlBox.Focus();
            return;
        }
        rec.BaseUrl = addr.EndsWith('/') ? addr : addr + "/";   // relative links then resolve inside the folder
        rec.Author = nameBox.Text.Trim();
        rec.Website = siteBox.Text.Trim();
        rec.Email = emailBox.Text.Trim();
        // Saving undoes an earlier "Not now".
        rec.DetailsDeclined = false;
        DialogResult = true;
    }
}

/// <summary>A one-box, OK/Cancel prompt that keeps the heading/label adjacency screen readers need.</summary>
internal static class Prompt
{
    /// <summary>Ask for one line of text; null when they cancel.</summary>
    public static string? Ask(Window owner, string title, string label, string initial)
    {
        // A new window is built on each call and dropped once ShowDialog returns.
        var w = new Window { Title = title, Owner = owner, Width = 380, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
        var box = new TextBox { Text = initial, Margin = new Thickness(0, 8, 0, 14) };
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90 };
        // OK only sets DialogResult, which closes the window. Cancel needs no handler because
        // IsCancel already closes it with a false result.
        ok.Click += (_, _) => { w.DialogResult = true; };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        var root = new StackPanel { Margin = new Thickness(18) };
        root.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        root.Children.Add(box);
        root.Children.Add(buttons);
        w.Content = root;
        // Selecting the initial text lets typing replace it outright.
        w.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        // Cancel, Esc or the close button gives null, while OK with a blank box gives an empty
        // string.
        return w.ShowDialog() == true ? box.Text.Trim() : null;
    }
}
