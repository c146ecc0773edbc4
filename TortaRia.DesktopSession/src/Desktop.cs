/*
 * Runs a student program on a separate, newly created Windows desktop and returns the user to
 * their normal desktop when the session ends. Main picks a mode from its arguments: a recovery
 * panel, recovery of an existing desktop by name, or a single-instance Supervisor. The Supervisor
 * creates the desktop and a private pipe, starts the client on that desktop with the pipe name,
 * its own process id and the desktop name, and then switches input to it. A one-second timer
 * watches the client's exit and the age of the last pulse, and calls Finish when either check
 * fails. Finish switches input back and offers a panel for saving any documents still open.
 * DesktopNative wraps the user32 and kernel32 calls these steps need.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TortaRia.Secure;
using Threading = System.Windows.Threading;

namespace TortaRia.DesktopSession;

/// <summary>
/// Desktop handles returned by OpenDesktop, OpenInputDesktop and CreateDesktop belong to the
/// caller, who must close them with CloseDesktop.
/// </summary>
static class DesktopNative {
    /// <summary>
    /// Every callback in this class returns true, so enumeration always visits every top-level
    /// window on the desktop.
    /// </summary>
    internal delegate bool WindowCallback(IntPtr window, IntPtr parameter);
    /// <summary>
    /// SwitchAccess is used for desktops that are only switched to. FullAccess is used where
    /// windows are enumerated or processes are started.
    /// </summary>
    internal const uint SwitchAccess = 0x0100, FullAccess = 0x01FF;
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
    [DllImport("user32.dll")] internal static extern bool EnumDesktopWindows(IntPtr desktop, WindowCallback callback, IntPtr parameter);
    [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] internal static extern IntPtr CreateDesktop(string name, IntPtr device, IntPtr mode, uint flags, uint access, IntPtr attributes);
    [DllImport("user32.dll", SetLastError = true)] internal static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] internal static extern IntPtr OpenDesktop(string name, uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)] internal static extern bool SwitchDesktop(IntPtr desktop);
    [DllImport("user32.dll")] internal static extern bool CloseDesktop(IntPtr desktop);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool CreateProcess(string app, StringBuilder command, IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string cwd, ref Startup startup, out Info info);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// Opens the desktop named "Default" with switch access only and closes the handle in every
    /// case. It returns false if opening or switching fails, and Restore relies on that as its last
    /// fallback.
    /// </summary>
    internal static bool ReturnToDefault() {
        IntPtr desktop = OpenDesktop("Default", 0, false, SwitchAccess);
        if (desktop == IntPtr.Zero) return false;
        try { return SwitchDesktop(desktop); }
        finally { CloseDesktop(desktop); }
    }
    /// <summary>
    /// Posts message 0x0010 to each window on the desktop whose owning process matches. Posting
    /// does not wait, so the process may still be running when this returns.
    /// </summary>
    internal static void CloseProcessWindows(IntPtr desktop, int processId) {
        if (desktop == IntPtr.Zero || processId <= 0) return;
        EnumDesktopWindows(desktop, (window, _) => {
            GetWindowThreadProcessId(window, out uint owner);
            if (owner == processId) PostMessage(window, 0x0010, IntPtr.Zero, IntPtr.Zero);
            return true;
        }, IntPtr.Zero);
    }
    /// <summary>
    /// Returns true if any window on the desktop is visible. Returns false for a zero handle.
    /// </summary>
    internal static bool HasVisibleWindows(IntPtr desktop) {
        bool found = false;
        if (desktop != IntPtr.Zero) EnumDesktopWindows(desktop, (window, _) => {
            if (IsWindowVisible(window)) found = true;
            return true;
        }, IntPtr.Zero);
        return found;
    }
    /// <summary>
    /// Counts a window only if it is visible and its owning process id is not in excluded. With no
    /// exclusions, as in OpenRecoveryPanel, any visible window counts.
    /// </summary>
    internal static bool HasDocumentWindows(IntPtr desktop, params int[] excluded) {
        bool found = false;
        if (desktop != IntPtr.Zero) EnumDesktopWindows(desktop, (window, _) => {
            GetWindowThreadProcessId(window, out uint owner);
            if (IsWindowVisible(window) && !excluded.Contains((int)owner)) found = true;
            return true;
        }, IntPtr.Zero);
        return found;
    }
    /// <summary>
    /// The quoted path is repeated at the start of the command line so the child sees the usual
    /// argv[0]. Startup.desktop places the child on the named desktop, and the working directory is
    /// the executable's folder. The raw thread and process handles are always closed, and the
    /// caller gets a Process object looked up by id instead.
    /// </summary>
    internal static Process Start(string path, string arguments, string desktop) {
        var startup = new Startup { cb = Marshal.SizeOf<Startup>(), desktop = desktop };
        var command = new StringBuilder("\"" + path + "\" " + arguments);
        if (!CreateProcess(path, command, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, Path.GetDirectoryName(path), ref startup, out var info)) throw new Win32Exception();
        try { return Process.GetProcessById((int)info.pid); }
        finally { CloseHandle(info.thread); CloseHandle(info.process); }
    }
    /// <summary>
    /// Startup must keep the field order and sizes of the Win32 STARTUPINFOW structure, and cb
    /// tells CreateProcess its marshaled size. Info likewise mirrors PROCESS_INFORMATION.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct Startup { public int cb; public string? reserved; public string desktop; public string? title; public uint x, y, width, height, xChars, yChars, fill, flags; public ushort show, reservedSize; public IntPtr reservedPtr, input, output, error; }
    struct Info { public IntPtr process, thread; public uint pid, tid; }
}

static class Program {
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] static extern IntPtr GetThreadDesktop(uint thread);
    [STAThread]
    public static void Main(string[] args) {
        var app = new Application();
        // Recovery mode shows only the panel, and Run returns when that panel closes.
        if (args.Length == 1 && args[0] == "--recovery") { app.Run(RecoveryPanel()); return; }
        // The name must be "TortaRia_" followed by a 32-hex-digit Guid, the same shape as
        // desktopName. [9..] skips the 9-character prefix.
        if (args.Length == 2 && args[0] == "--recover-existing" && args[1].StartsWith("TortaRia_", StringComparison.Ordinal) && Guid.TryParseExact(args[1][9..], "N", out _)) {
            RecoverExisting(app, args[1]); return;
        }
        // Any other argument combination exits quietly without creating a desktop.
        if (args.Length != 0) return;
        // The Local\ mutex admits one supervisor per logon session. The using declaration holds
        // the mutex until Main returns.
        using var singleInstance = new Mutex(true, @"Local\TortaRia.ManagedDesktop", out var firstInstance);
        if (!firstInstance) { MessageBox.Show("TortaRia-skrivebordet kjører allerede."); return; }
        // Making the supervisor window the main window means closing it ends Run. Launch runs from
        // Startup, once the dispatcher is running, and the Supervisor is disposed after Run
        // returns.
        using var supervisor = new Supervisor();
        app.MainWindow = supervisor.Window;
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        app.Startup += (_, _) => supervisor.Launch();
        app.Run();
    }
    /// <summary>
    /// Reattaches to a desktop left by an earlier supervisor. It starts a panel process on that
    /// desktop and shows a window here that can switch input there. A five-minute timer switches
    /// input back to Default. Each second it checks whether any visible window not belonging to the
    /// panel remains, and closes this window when none does; closing is refused while any remain.
    /// </summary>
    static void RecoverExisting(Application app, string name) {
        IntPtr desktop = DesktopNative.OpenDesktop(name, 0, false, DesktopNative.FullAccess);
        if (desktop == IntPtr.Zero) { MessageBox.Show("Arbeidsskrivebordet kunne ikke åpnes. Kontakt IT før du logger av."); return; }
        var window = new Window { Title = "TortaRia – gjenoppretting", Width = 560, Height = 240 };
        var panel = new StackPanel { Margin = new Thickness(20) }; window.Content = panel;
        panel.Children.Add(new TextBlock { Text = "Forbindelsen til skrivebordsvakten ble brutt. Åpne arbeidsskrivebordet for å lagre og lukke eventuelle dokumenter. Du kommer automatisk tilbake etter fem minutter.", TextWrapping = TextWrapping.Wrap });
        var returnButton = new Button { Content = "Åpne dokumentene", Padding = new Thickness(12), Margin = new Thickness(0, 20, 0, 0) }; panel.Children.Add(returnButton);
        var timer = new Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        timer.Tick += (_, _) => { DesktopNative.ReturnToDefault(); timer.Stop(); };
        // Stopping and then starting the timer restarts the full five-minute countdown on every
        // click.
        returnButton.Click += (_, _) => { DesktopNative.SwitchDesktop(desktop); timer.Stop(); timer.Start(); };
        Process? recovery = null;
        // recovery is null until Start succeeds, so id 0 is excluded until then.
        window.Closing += (_, e) => { if (DesktopNative.HasDocumentWindows(desktop, recovery?.Id ?? 0)) { e.Cancel = true; MessageBox.Show(window, "Lagre og lukk Word, TortaRia og returpanelet på arbeidsskrivebordet først."); } };
        var cleanup = new Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        cleanup.Tick += (_, _) => { if (!DesktopNative.HasDocumentWindows(desktop, recovery?.Id ?? 0)) window.Close(); };
        // The finally block always runs in this order: stop both timers, ask the panel's windows
        // to close, switch input to Default, then close the desktop handle. It runs even if
        // starting the panel throws, and the exception still propagates.
        try {
            // The same executable is relaunched with --recovery on the named desktop.
            recovery = DesktopNative.Start(Environment.ProcessPath!, "--recovery", name);
            cleanup.Start(); app.Run(window);
        }
        finally { cleanup.Stop(); timer.Stop(); if (recovery is not null) { DesktopNative.CloseProcessWindows(desktop, recovery.Id); recovery.Dispose(); } DesktopNative.ReturnToDefault(); DesktopNative.CloseDesktop(desktop); }
    }
    /// <summary>
    /// The panel runs on the desktop it was started on, so this returns that desktop's handle.
    /// </summary>
    static IntPtr CurrentDesktop() => GetThreadDesktop(GetCurrentThreadId());
    /// <summary>
    /// Builds a topmost panel whose button switches input to Default. Once the window has loaded,
    /// it checks its own desktop each second and closes when no visible window of another process
    /// remains. Its own process id is excluded so the panel does not keep itself open.
    /// </summary>
    static Window RecoveryPanel() {
        var window = new Window { Title = "TortaRia – lagre arbeidet ditt", Width = 540, Height = 210, Topmost = true };
        var panel = new StackPanel { Margin = new Thickness(20) }; window.Content = panel;
        panel.Children.Add(new TextBlock { Text = "Økten er frigitt eller avbrutt. Word er fortsatt åpent dersom du ikke har lukket det. Lagre arbeidet før du lukker programmene.", TextWrapping = TextWrapping.Wrap });
        var back = new Button { Content = "Tilbake til vanlig Windows", Margin = new Thickness(0, 20, 0, 0), Padding = new Thickness(12) };
        panel.Children.Add(back);
        back.Click += (_, _) => DesktopNative.ReturnToDefault();
        var cleanup = new Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        cleanup.Tick += (_, _) => {
            IntPtr current = CurrentDesktop();
            if (current != IntPtr.Zero && !DesktopNative.HasDocumentWindows(current, Environment.ProcessId)) window.Close();
        };
        window.Loaded += (_, _) => cleanup.Start();
        window.Closed += (_, _) => cleanup.Stop();
        return window;
    }
}

internal sealed partial class Supervisor : IDisposable {
    /// <summary>
    /// Supervisor owns one session. Start builds it, the timer ticks and Finish end it, and Dispose
    /// tears it down.
    /// </summary>
    public Window Window { get; }
    readonly TextBlock status;
    readonly Button start;
    readonly Button recover;
    /// <summary>
    /// Cancelled only in Dispose.
    /// </summary>
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Ticks every second from construction, but does nothing until started is set.
    /// </summary>
    readonly Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Makes the check-and-set of finished atomic, so the rest of Finish runs once even if Finish
    /// is called concurrently.
    /// </summary>
    readonly object stateGate = new();
    NamedPipeServerStream? pipe;
    VerifiedSessionLink? service;
    Process? client;
    Process? recoveryPanel;
    /// <summary>
    /// original is the input desktop captured at Start, opened for switching only. desktop is the
    /// created work desktop. Dispose closes both.
    /// </summary>
    IntPtr original, desktop;
    string desktopName = "";
    /// <summary>
    /// While state is "WAITING", a pulse may be up to 600 seconds old; any other value allows 12
    /// seconds. Finish sets "RELEASED".
    /// </summary>
    string state = "WAITING";
    /// <summary>
    /// returnDeadline of MaxValue means no automatic return is scheduled.
    /// </summary>
    DateTime lastPulse = DateTime.UtcNow, returnDeadline = DateTime.MaxValue;
    /// <summary>
    /// pendingReturn stays true while the last Restore failed both switches, and the timer retries
    /// it.
    /// </summary>
    bool started, finished, disposed, pendingReturn, recoveryOffered;
    public Supervisor() {
        Window = new Window { Title = "TortaRia", Width = 630, Height = 360 };
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 16) };
        start = new Button { Content = "Start TortaRia", Padding = new Thickness(12) };
        recover = new Button { Content = "Tilbake til dokumentene", Padding = new Thickness(12), Visibility = Visibility.Collapsed };
        var panel = new StackPanel { Margin = new Thickness(24) };
        Window.Content = panel;
        panel.Children.Add(new TextBlock { Text = "TortaRia", FontSize = 22 });
        panel.Children.Add(status);
        panel.Children.Add(start);
        panel.Children.Add(recover);
        status.Text = "Krever administrert testinstallasjon. Arbeid i Word beholdes ved frigivelse eller brudd. Dette vinduet holder skrivebordet tilgjengelig.";
        start.Click += (_, _) => Start();
        // Switching to the work desktop schedules an automatic return five minutes later, which
        // the timer performs.
        recover.Click += (_, _) => { if (desktop != IntPtr.Zero && DesktopNative.SwitchDesktop(desktop)) returnDeadline = DateTime.UtcNow.AddMinutes(5); };
        // A pending return is retried first, and the tick stops there if it still fails. The next
        // check closes the window once the session is finished, the client has exited and no
        // foreign visible window remains.
        timer.Tick += (_, _) => {
            if (!started) return;
            if (pendingReturn) { Restore(); if (pendingReturn) return; }
            if (finished && (client?.HasExited ?? false) && !DesktopNative.HasDocumentWindows(desktop, recoveryPanel?.Id ?? 0)) { CloseRecoveryPanel(); Window.Close(); return; }
            // If documents are still open and no panel was started, return the student and offer
            // the panel once. A panel that fails to start is not retried, so the student is not
            // pulled off the work desktop each second.
            if (finished && (client?.HasExited ?? false) && recoveryPanel == null && !recoveryOffered) { recoveryOffered = true; Restore(); OpenRecoveryPanel(); }
            // A null client does not count as exited. Example: in "WAITING", a last pulse 601
            // seconds old triggers Finish; in any other state, 13 seconds is enough.
            if (!finished && ((client?.HasExited ?? false) || DateTime.UtcNow - lastPulse > TimeSpan.FromSeconds(state == "WAITING" ? 600 : 12))) Finish("TortaRia svarte ikke. Windows er frigitt.");
            // Runs the five-minute return scheduled by the recover button, then clears the
            // deadline.
            if (DateTime.UtcNow >= returnDeadline) { Restore(); returnDeadline = DateTime.MaxValue; }
        };
        // Before Start, the window closes freely. A started but unfinished session refuses to
        // close. A finished session with visible windows left on the work desktop minimizes
        // instead of closing. Otherwise the panel's windows are asked to close.
        Window.Closing += (_, e) => { if (!started) return; if (!finished) { e.Cancel = true; status.Text = "Læreren må frigi økten før du avslutter."; } else if (DesktopNative.HasDocumentWindows(desktop, recoveryPanel?.Id ?? 0)) { e.Cancel = true; Window.WindowState = WindowState.Minimized; status.Text = "Windows er frigitt. TortaRia ligger minimert mens dokumenter fortsatt er åpne. Bruk Tilbake til dokumentene for å lagre."; } else CloseRecoveryPanel(); };
        timer.Start();
    }
    public void Launch() => Start();
    /// <summary>
    /// When Peer.ServicePid() returns 0, nothing is created. The original desktop is opened first
    /// so Restore has somewhere to return. started is set before Serve runs, and the input switch
    /// comes last. Any exception goes to Finish, which restores input and shows the window. If the
    /// desktop was already created, the recover button is also shown.
    /// </summary>
    void Start() {
        if (Peer.ServicePid() == 0) { status.Text = "TortaRia-tjenesten er ikke startet. Kontakt skolens IT-ansvarlige."; Window.Show(); return; }
        try {
            original = DesktopNative.OpenInputDesktop(0, false, DesktopNative.SwitchAccess);
            if (original == IntPtr.Zero) throw new IOException("Kan ikke åpne opprinnelig skrivebord");
            desktopName = "TortaRia_" + Guid.NewGuid().ToString("N");
            desktop = DesktopNative.CreateDesktop(desktopName, IntPtr.Zero, IntPtr.Zero, 0, DesktopNative.FullAccess, IntPtr.Zero);
            if (desktop == IntPtr.Zero) throw new IOException("Kan ikke opprette skrivebord");
            string pipeName = "TortaRia.Desktop." + Guid.NewGuid().ToString("N");
            // The pipe allows one instance and only the current user. Its random name is passed to
            // the client on its command line.
            pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            client = DesktopNative.Start(Path.Combine(AppContext.BaseDirectory, "Client", "TortaRia.Elev.exe"), "--desktop-session " + pipeName + " " + Environment.ProcessId + " " + desktopName, desktopName);
            started = true; start.IsEnabled = false; lastPulse = DateTime.UtcNow;
            _ = Serve();
            if (!DesktopNative.SwitchDesktop(desktop)) throw new IOException("Kunne ikke bytte skrivebord");
        } catch (Exception ex) { Finish("Oppstart feilet: " + ex.Message); }
    }
    /// <summary>
    /// Only the first call proceeds. With returnToWindows false, input stays where it is and only
    /// the text and the recover button change.
    /// </summary>
    void Finish(string message, bool returnToWindows = true) {
        lock (stateGate) { if (finished) return; finished = true; state = "RELEASED"; }
        service?.Dispose();
        if (returnToWindows) Restore();
        status.Text = message + " Bruk «Tilbake til dokumentene» for å fortsette arbeidet.";
        if (returnToWindows) Window.Show();
        if (desktop != IntPtr.Zero) { recover.Visibility = Visibility.Visible; if (returnToWindows) OpenRecoveryPanel(); }
    }
    /// <summary>
    /// Only asks the panel's windows to close and does not wait for the process.
    /// </summary>
    void CloseRecoveryPanel() { if (recoveryPanel is not null && !recoveryPanel.HasExited) DesktopNative.CloseProcessWindows(desktop, recoveryPanel.Id); }
    /// <summary>
    /// Does nothing while a panel is running or when the work desktop has no visible windows. A
    /// failed start is reported in the status text and leaves recoveryPanel unchanged.
    /// </summary>
    void OpenRecoveryPanel() {
        if (recoveryPanel is not null && !recoveryPanel.HasExited) return;
        if (!DesktopNative.HasDocumentWindows(desktop)) return;
        try { recoveryPanel = DesktopNative.Start(Environment.ProcessPath!, "--recovery", desktopName); }
        catch (Exception ex) { status.Text += " Returpanelet kunne ikke starte: " + ex.Message; }
    }
    /// <summary>
    /// Tries the original desktop first and falls back to Default. Example: if the original switch
    /// fails and Default succeeds, pendingReturn ends up false.
    /// </summary>
    void Restore() {
        pendingReturn = original == IntPtr.Zero || !DesktopNative.SwitchDesktop(original);
        if (pendingReturn) pendingReturn = !DesktopNative.ReturnToDefault();
    }
    /// <summary>
    /// Repeat calls do nothing. The panel's windows are asked to close and input is switched away
    /// while the desktop handle is still open, and the handles are closed last.
    /// </summary>
    public void Dispose() {
        if (disposed) return; disposed = true;
        CloseRecoveryPanel();
        Restore(); timer.Stop(); stop.Cancel(); pipe?.Dispose(); service?.Dispose(); client?.Dispose(); recoveryPanel?.Dispose();
        if (desktop != IntPtr.Zero) DesktopNative.CloseDesktop(desktop);
        if (original != IntPtr.Zero) DesktopNative.CloseDesktop(original);
    }
}
