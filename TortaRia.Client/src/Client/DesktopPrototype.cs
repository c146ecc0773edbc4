/*
 * Starts the WPF client in one of several modes chosen by its command-line arguments. In a desktop
 * session it keeps the client tied to a supervisor process and limits which windows stay visible.
 * OnStartup checks the arguments and stores the pipe name, parent process id and desktop name in
 * static properties, which DesktopSessionLink reads later. DesktopSessionLink.Start connects to
 * that pipe, checks the server process id against DesktopParent and sends BEGIN, then leaves Pump
 * sending PULSE every two seconds. DesktopWindowGuard polls on the dispatcher and hides windows of
 * other processes, restoring them on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace TortaRia.Client;

public partial class App : Application
{
    /// <summary>
    /// Both desktop startup modes set this to true, while ManagedDesktop tells whether a supervisor
    /// pipe was given, so --desktop-prototype makes this true but ManagedDesktop false.
    /// </summary>
    internal static bool DesktopPrototype { get; private set; }
    internal static string? DesktopPipe { get; private set; }
    internal static uint DesktopParent { get; private set; }
    internal static string? DesktopName { get; private set; }
    internal static bool ManagedDesktop => DesktopPipe != null;

    [DllImport("kernel32.dll", EntryPoint="FreeConsole", SetLastError=true)] static extern bool FreeConsole();

    protected override void OnStartup(StartupEventArgs e)
    {
        // Detaches from any console before a window appears, and the return value is ignored.
        FreeConsole();
        base.OnStartup(e);
        // A desktop session needs exactly four arguments: a pipe name, the parent process id, and
        // a desktop name made of "TortaRia_" plus 32 hex digits (Guid format "N"). The [9..] slice
        // skips that 9-character prefix.
        if (e.Args.Length==4 && e.Args[0]=="--desktop-session" && e.Args[1].StartsWith(
            "TortaRia.Desktop.", StringComparison.Ordinal) &&
            uint.TryParse(e.Args[2], out var parent) && e.Args[3].StartsWith(
            "TortaRia_", StringComparison.Ordinal) &&
            Guid.TryParseExact(e.Args[3][9..],
            "N", out _))
        {
            DesktopPipe = e.Args[1]; DesktopParent = parent; DesktopName = e.Args[3];
            DesktopPrototype = true; MainWindow = new MainWindow(); MainWindow.Show(); return;
        }
        // This prototype mode leaves DesktopPipe null, so no supervisor link is expected.
        if (e.Args.Length==1 && e.Args[0]=="--desktop-prototype")
        {
            DesktopPrototype=true; MainWindow = new MainWindow(); MainWindow.Show(); return;
        }
        // Runs ProtocolInstaller.Install and exits without opening a window; both success and
        // failure end with a message box.
        if (e.Args.Length==1 && e.Args[0]=="--install")
        {
            try { ProtocolInstaller.Install(); MessageBox.Show("TortaRia er installert for denne Windows-brukeren. Gå tilbake til nettsiden og trykk Åpne TortaRia.","TortaRia"); }
            catch (Exception ex) { MessageBox.Show("Installasjonen kunne ikke fullføres: "+ex.Message,"TortaRia"); }
            Shutdown(); return;
        }
        LaunchLink? launch=null;
        // With no arguments a plain window opens; otherwise exactly one argument that parses as a
        // LaunchLink is required, so two arguments or an unparsable link show the invalid-link
        // message and exit.
        if (e.Args.Length>0 && (e.Args.Length!=1 || !LaunchLink.TryParse(e.Args[0], out launch)))
        { MessageBox.Show("Øktlenken er ugyldig. Åpne økten fra lærerens nettside.","TortaRia"); Shutdown(); return; }
        var window = new MainWindow(); if (launch!=null) window.ApplyLaunchLink(launch);
        MainWindow = window; window.Show();
    }
}

/// <summary>
/// Holds the client end of the supervisor pipe for one session. Start must run first, since Pump
/// and Dispose use the pipe it creates. Released fires when the session ends by any route other
/// than Dispose.
/// </summary>
internal sealed class DesktopSessionLink : IDisposable
{
    private NamedPipeClientStream? pipe;
    private readonly CancellationTokenSource stop=new();
    public event Action? Released;

    public async Task Start(string origin, string student, string token)
    {
        pipe = new(".", App.DesktopPipe!, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // One 8-second budget covers connecting, sending BEGIN and reading the reply; if it runs
        // out, the pending call throws and Start fails.
        using var deadline=new CancellationTokenSource(8_000);
        await pipe.ConnectAsync(deadline.Token);
        // Refuses a pipe served by any process other than the parent id from the command line.
        if (TortaRia.Secure.Peer.ServerPid(pipe) != App.DesktopParent)
            throw new UnauthorizedAccessException("Feil skrivebordsvakt");
        await TortaRia.Secure.Wire.Write(pipe,
            new TortaRia.Secure.Command("BEGIN", student, token, origin), deadline.Token);
        var reply = await TortaRia.Secure.Wire.Read<TortaRia.Secure.Reply>(pipe, deadline.Token);
        // A null reply, any state other than ACTIVE, or WindowsRestricted false all make Start
        // fail.
        if (reply?.State != "ACTIVE" || !reply.WindowsRestricted)
            throw new IOException("Windows-sperren kunne ikke bekreftes");
        // Pump is not awaited, so the caller learns of the session ending only through Released.
        _ = Pump();
    }
    private async Task Pump()
    {
        // Set when the loop ends with an I/O error, a timeout, a disposed pipe or bad JSON, as
        // opposed to a normal return on a non-ACTIVE reply.
        bool interrupted=false;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                await Task.Delay(2_000, stop.Token);
                // Each pulse gets its own 8-second deadline linked to stop, so Dispose cancels a
                // pending exchange at once and a stalled supervisor counts as an interruption.
                using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                deadline.CancelAfter(8_000);
                await TortaRia.Secure.Wire.Write(pipe!,
                    new TortaRia.Secure.Command("PULSE",null,null,null), deadline.Token);
                var reply = await TortaRia.Secure.Wire.Read<TortaRia.Secure.Reply>(pipe!, deadline.Token);
                if (reply is null) throw new IOException("Desktop supervisor disconnected");
                // This return is not an interruption, so finally only raises Released and starts
                // no recovery.
                if (reply.State!="ACTIVE" || !reply.WindowsRestricted) return;
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException
            or ObjectDisposedException or JsonException) { interrupted=true; }
        finally
        {
            // Dispose cancels stop before this runs, so a deliberate shutdown skips recovery and
            // Released.
            if (!stop.IsCancellationRequested)
            {
                // After an interruption, starts TortaRia.DesktopSession.exe from the parent folder
                // on the Default desktop with --recover-existing and this session's desktop name.
                // Any failure to start it is swallowed, and the returned Process is disposed at
                // once.
                if (interrupted) { try {
                    using var _=TortaRia.DesktopSession.DesktopNative.Start(
                        Path.GetFullPath(Path.Combine(
                        AppContext.BaseDirectory,"..","TortaRia.DesktopSession.exe")),
                        "--recover-existing "+App.DesktopName,"Default");
                } catch (Exception) { } }
                // Switches input back to Default whether or not the recovery process started.
                if (interrupted) ReturnToWindows();
                Released?.Invoke();
            }
        }
    }

    [DllImport("user32.dll", EntryPoint="OpenDesktopW", CharSet=CharSet.Unicode)] static extern IntPtr OpenDesktop(string name, uint flags, bool inherit, uint access);
    [DllImport("user32.dll", EntryPoint="SwitchDesktop")] static extern bool SwitchDesktop(IntPtr desktop);
    [DllImport("user32.dll", EntryPoint="CloseDesktop")] static extern bool CloseDesktop(IntPtr desktop);
    /// <summary>
    /// If Default cannot be opened nothing happens; the switch result is ignored.
    /// </summary>
    internal static void ReturnToWindows() {
        var d=OpenDesktop("Default",0,false,256);
        if(d!=IntPtr.Zero){ SwitchDesktop(d); CloseDesktop(d); }
    }

    /// <summary>
    /// Cancelling before disposing the pipe lets Pump's finally see the cancellation and not treat
    /// the closed pipe as an interruption.
    /// </summary>
    public void Dispose() { stop.Cancel(); pipe?.Dispose(); }
}

internal sealed class DesktopWindowGuard : IDisposable
{
    /// <summary>
    /// A DispatcherTimer runs Check on the UI thread; nothing is checked until Start is called.
    /// </summary>
    private readonly DispatcherTimer timer=new(){Interval=TimeSpan.FromMilliseconds(150)};
    /// <summary>
    /// Maps each hidden window handle to the process id that owned it when it was hidden.
    /// </summary>
    private readonly Dictionary<IntPtr,uint> hidden=new();
    private readonly List<Process> word=new();
    private readonly Action<string> report;
    private readonly Func<bool> wordAllowed;

    public DesktopWindowGuard(Action<string> report, Func<bool> wordAllowed)
    { this.report=report; this.wordAllowed=wordAllowed; timer.Tick += (_,_)=> Check(); }
    public void Start() { timer.Start(); }
    public void AllowWord(Process process) { word.Add(process); }

    private void Check()
    {
        EnumDesktopWindows(IntPtr.Zero,(window,_) => {
            if (!IsWindowVisible(window)) return true;
            GetWindowThreadProcessId(window,out var pid);
            // A visible window stays only if it belongs to this process, or if wordAllowed returns
            // true and a registered process that has not exited owns it. The report runs for each
            // window hidden on each 150 ms tick, so a window that reappears is reported again.
            if (pid!=Environment.ProcessId && (!wordAllowed() || !word.Any(p=>!p.HasExited && p.Id==pid)))
            {
                hidden[window]=pid; ShowWindowAsync(window,0);
                report("Et annet programvindu ble skjult. Bare TortaRia og Word er tilgjengelig i denne testen.");
            }
            return true;
        },IntPtr.Zero);
    }
    public void Dispose()
    {
        timer.Stop();
        foreach(var item in hidden)
        { GetWindowThreadProcessId(item.Key,out var pid); if(pid==item.Value)ShowWindowAsync(item.Key,8); }
        hidden.Clear();
        // The guard owns the Word processes handed to AllowWord and disposes them here.
        foreach(var p in word) { p.Dispose(); }
        word.Clear();
    }
    delegate bool WindowCallback(IntPtr window, IntPtr parameter);
    [DllImport("user32.dll",EntryPoint="EnumDesktopWindows")] static extern bool EnumDesktopWindows(IntPtr desktop,WindowCallback callback,IntPtr parameter);
    [DllImport("user32.dll",EntryPoint="IsWindowVisible")] static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll",EntryPoint="ShowWindowAsync")] static extern bool ShowWindowAsync(IntPtr window,int command);
    [DllImport("user32.dll",EntryPoint="GetWindowThreadProcessId")] static extern uint GetWindowThreadProcessId(IntPtr window,out uint process);
}
