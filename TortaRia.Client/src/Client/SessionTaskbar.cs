using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;

namespace TortaRia.Client;

/// <summary>
/// The taskbar of a managed desktop, where Windows' own taskbar is absent: TortaRia, Word, the
/// keyboard layout, the lock and the power state.
/// </summary>
internal sealed class SessionTaskbar
{
    /// <summary>The first fields of SYSTEM_POWER_STATUS, in its order.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PowerStatus
    {
        public byte AcLine, BatteryFlag, BatteryPercent, SystemStatus;
        public int LifeTime, FullLifeTime;
    }

    [DllImport("kernel32.dll")] private static extern bool GetSystemPowerStatus(out PowerStatus status);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);

    private readonly Window window;
    private readonly Button word;
    private readonly Button layout;
    private readonly TextBlock lockState = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
    private readonly TextBlock power = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 0) };
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Func<int, bool> isSessionProcess;
    /// <summary>
    /// The session window the student last used. A click on the taskbar makes the taskbar the
    /// foreground window, so the layout is read from and set on this one instead.
    /// </summary>
    private nint target;
    private nint shownLayout = -1;

    public SessionTaskbar(Action showTortaRia, Action openWord, Func<int, bool> isSessionProcess)
    {
        this.isSessionProcess = isSessionProcess;
        var tortaRia = new Button { Content = "TortaRia", Padding = new Thickness(14, 0, 14, 0), Margin = new Thickness(0, 0, 6, 0) };
        word = new Button { Content = "Word", Padding = new Thickness(14, 0, 14, 0), Visibility = Visibility.Collapsed };
        layout = new Button { Content = "?", ToolTip = "Tastaturoppsett", Padding = new Thickness(10, 0, 10, 0) };
        tortaRia.Click += (_, _) => showTortaRia();
        word.Click += (_, _) => openWord();
        layout.Click += (_, _) => ShowLayouts();
        var bar = new DockPanel { LastChildFill = false, Margin = new Thickness(6) };
        foreach (var item in new FrameworkElement[] { tortaRia, word }) bar.Children.Add(item);
        foreach (var item in new FrameworkElement[] { power, layout, lockState })
        {
            DockPanel.SetDock(item, Dock.Right);
            bar.Children.Add(item);
        }
        // Borderless, topmost and out of every taskbar list, along the bottom of the screen where
        // the main window leaves 48 px free.
        window = new Window
        {
            Title = "TortaRia-oppgavelinje", Content = bar, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            Topmost = true, ShowInTaskbar = false, Left = 0, Top = SystemParameters.PrimaryScreenHeight - 48,
            Width = SystemParameters.PrimaryScreenWidth, Height = 48
        };
        timer.Tick += (_, _) => Refresh();
    }

    public void Update(bool wordAllowed, bool locked)
    {
        word.Visibility = wordAllowed ? Visibility.Visible : Visibility.Collapsed;
        lockState.Text = locked ? "Avslutning låst" : "Du kan avslutte";
    }

    public void Show()
    {
        window.Show();
        Refresh();
        timer.Start();
    }

    public void Finish()
    {
        timer.Stop();
        window.Close();
    }

    private void Refresh()
    {
        nint foreground = GetForegroundWindow();
        nint own = new WindowInteropHelper(window).Handle;
        GetWindowThreadProcessId(foreground, out uint process);
        if (foreground != 0 && foreground != own && isSessionProcess((int)process)) target = foreground;
        // The maximized main window is topmost too while locked, and comes above the bar when it
        // is activated. -1 is HWND_TOPMOST; 0x13 is SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE.
        SetWindowPos(own, -1, 0, 0, 0, 0, 0x13);
        // The installed layouts are looked up only when the layout has changed, not every second.
        nint current = KeyboardLayouts.Current(target);
        if (current != shownLayout)
        {
            shownLayout = current;
            layout.Content = KeyboardLayouts.Installed().FirstOrDefault(item => item.Handle == current)?.Code ?? "?";
        }
        if (GetSystemPowerStatus(out var status)) power.Text = PowerLabel.Format(status.AcLine, status.BatteryFlag, status.BatteryPercent);
    }

    private void ShowLayouts()
    {
        var menu = new ContextMenu { PlacementTarget = layout, Placement = PlacementMode.Top };
        foreach (var item in KeyboardLayouts.Installed())
        {
            var entry = new MenuItem { Header = item.Name, IsChecked = item.Handle == shownLayout };
            entry.Click += (_, _) => { KeyboardLayouts.Select(target, item.Handle); Refresh(); };
            menu.Items.Add(entry);
        }
        menu.IsOpen = true;
    }
}
