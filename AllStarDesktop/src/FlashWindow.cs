/*
 * Builds, in code, the modal dialog that writes firmware into the CYD display: the port (the
 * serial ports CydSender lists, with the given one preselected and added when it isn't listed),
 * the firmware image file (picked with the open-file dialog: the program ships none), a Flash
 * button, a progress bar and a status line. The flash runs on a pool thread through EspFlasher,
 * writing the image from flash address 0; the window can't be closed while it runs. FlashedPort is
 * set only when a flash succeeded.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using IaxTest;
using Microsoft.Win32;

namespace AllStarDesktop;

/// <summary>Flash the CYD: pick its port and the firmware image, then write it.</summary>
internal sealed class FlashWindow : Window
{
    private readonly ComboBox portBox = new() { Width = 160, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
    private readonly TextBox fileBox = new() { IsReadOnly = true };
    private readonly Button flashButton = new() { Content = "Flash", MinWidth = 100, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
    private readonly ProgressBar bar = new() { Height = 16, Maximum = 1, Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private bool busy;

    /// <summary>The port whose CYD was flashed; null unless a flash succeeded.</summary>
    public string? FlashedPort { get; private set; }

    public FlashWindow(Window owner, string port)
    {
        Title = "Flash the CYD display";
        Owner = owner;
        Width = 520;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;

        foreach (string p in CydSender.ListPorts()) portBox.Items.Add(p);
        if (port.Length > 0 && !portBox.Items.Contains(port)) portBox.Items.Add(port);
        if (port.Length > 0) portBox.SelectedItem = port;
        else if (portBox.Items.Count > 0) portBox.SelectedIndex = portBox.Items.Count - 1;   // most likely the USB plug

        var root = new StackPanel { Margin = new Thickness(18) };
        root.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
            Text = "Plug the CYD in by USB, pick its port and the firmware image file (one merged .bin, written from the start " +
                   "of the flash), then click Flash. If it can't reach the board, hold the board's BOOT button while the flash starts." });
        Row(root, "Port", portBox);
        var browse = new Button { Content = "Browse...", MinWidth = 80, Margin = new Thickness(6, 0, 0, 0) };
        browse.Click += (_, _) => PickImage();
        var fileLine = new DockPanel();
        DockPanel.SetDock(browse, Dock.Right);
        fileLine.Children.Add(browse);
        fileLine.Children.Add(fileBox);
        Row(root, "Firmware image", fileLine);
        System.Windows.Automation.AutomationProperties.SetName(fileBox, "Firmware image");
        System.Windows.Automation.AutomationProperties.SetName(bar, "Flash progress");
        root.Children.Add(bar);
        root.Children.Add(status);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var close = new Button { Content = "Close", MinWidth = 100, IsCancel = true };
        flashButton.Click += async (_, _) => await FlashAsync();
        buttons.Children.Add(flashButton);
        buttons.Children.Add(close);
        root.Children.Add(buttons);
        Content = root;

        Closing += (_, e) => e.Cancel = busy;   // the port is in use until the flash ends
        Loaded += (_, _) => { portBox.Focus(); AutoLabel.Apply(this); };
    }

    private static void Row(Panel root, string label, FrameworkElement field)
    {
        System.Windows.Automation.AutomationProperties.SetName(field, label);
        var line = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var lab = new TextBlock { Text = label, Width = 110, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(lab, Dock.Left);
        line.Children.Add(lab);
        line.Children.Add(field);
        root.Children.Add(line);
    }

    private void PickImage()
    {
        var dlg = new OpenFileDialog { Title = "Firmware image for the CYD", Filter = "Firmware images (*.bin)|*.bin|All files (*.*)|*.*" };
        if (dlg.ShowDialog(this) == true) fileBox.Text = dlg.FileName;
    }

    private void Say(string text, bool important = false)
    {
        status.Text = text;
        Announcer.Say(this, text, important);
    }

    private async Task FlashAsync()
    {
        string port = portBox.SelectedItem as string ?? "";
        if (port.Length == 0 || fileBox.Text.Length == 0)
        {
            Say("Pick the port and the firmware image first.", important: true);
            return;
        }
        byte[] image;
        try
        {
            image = File.ReadAllBytes(fileBox.Text);
        }
        catch (Exception ex)
        {
            Say("The image can't be read: " + ex.Message, important: true);
            return;
        }
        busy = true;
        flashButton.IsEnabled = false;
        bar.Value = 0;
        Say($"Flashing {image.Length:N0} bytes to {port}...");
        try
        {
            await Task.Run(() => EspFlasher.Flash(port, image, 0,
                (done, total) => Dispatcher.InvokeAsync(() => { bar.Value = (double)done / total; })));
            FlashedPort = port;
            Say($"Done: the CYD on {port} is flashed and restarts with the new firmware.", important: true);
        }
        catch (Exception ex)
        {
            Say("The flash failed: " + ex.Message, important: true);
        }
        finally
        {
            busy = false;
            flashButton.IsEnabled = true;
        }
    }
}
