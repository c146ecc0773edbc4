/*
 * Runs the student side of a supervised session: the student enters a server address and a
 * six-digit code, the window posts to /api/join, and the returned JoinReply (token, student id,
 * rules) drives everything after that. After a join, closing is locked, browsing happens in
 * WebView2 tabs that are checked against the rules through NavigationPolicy, and Heartbeat polls a
 * pulse endpoint every three seconds for a release or changed rules. The fields joined,
 * closeLocked and captureLease together decide Topmost, the keyboard guard, screen-capture
 * restriction and the submit button, and SetCloseLocked, Release and ApplyServiceReply keep them
 * in step. The browser environment must exist before any tab is created, and the shared HttpClient
 * is rebuilt for the chosen server before the join request. The Closed handler disposes every
 * guard, tab and client.
 */
using System.Text;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using TortaRia.Secure;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace TortaRia.Client;

public partial class MainWindow
{
    /// <summary>
    /// Set only after every tracked Word process has exited inside CloseWithWordAsync, so the
    /// Closing handler lets the following Close call through.
    /// </summary>
    bool wordExitApproved;
    /// <summary>
    /// Re-entrancy guard: the Closing handler can start CloseWithWordAsync again while its dialog
    /// or wait loop is still running.
    /// </summary>
    bool wordExitPending;
    /// <summary>
    /// Null until a join succeeds. Every navigation callback treats null as "block everything".
    /// Heartbeat replaces the record when the teacher changes the rules.
    /// </summary>
    JoinReply? joined;
    /// <summary>
    /// True while the student is in a session. It cancels every close attempt, keeps Heartbeat
    /// looping and enables the submit button.
    /// </summary>
    bool closeLocked;
    VerifiedSessionLink? serviceLink;
    DesktopSessionLink? desktopSession;
    DesktopWindowGuard? desktopGuard;
    SessionTaskbar? taskbar;
    CaptureRestriction? capture;
    /// <summary>
    /// Whether the last service reply asked for capture blocking. It only takes effect together
    /// with closeLocked.
    /// </summary>
    bool captureLease;
    /// <summary>
    /// One WebView2 environment is shared by all tabs. It is set to null after a failed join so
    /// that the next attempt builds a new profile folder.
    /// </summary>
    CoreWebView2Environment? environment;
    bool sidebarOpen;
    /// <summary>
    /// Word processes started by OpenWord. They are used to refocus an existing window, to confirm
    /// closing, and to tell the taskbar which process ids belong to the session.
    /// </summary>
    readonly List<Process> wordProcesses = [];
    /// <summary>
    /// Hides the status notice 20 seconds after the status text last changed.
    /// </summary>
    readonly DispatcherTimer noticeTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// TextBlock has no TextChanged event, so the Status text property is watched through this
    /// descriptor instead.
    /// </summary>
    readonly DependencyPropertyDescriptor noticeText = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
    /// <summary>
    /// Not readonly because Join replaces it with a client bound to the chosen server.
    /// </summary>
    HttpClient http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Cancelled in Closed. This ends Heartbeat, pending HTTP calls and the 30-second waits for the
    /// browser to start.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    readonly SessionKeyboardGuard keyboardGuard = new();
    /// <summary>
    /// Set when the browser environment is created. It is also shown in the join error message so
    /// the folder can be checked.
    /// </summary>
    string profilePath = "";
    /// <summary>
    /// A 350 ms grace period before the sidebar collapses after the mouse leaves it or keyboard
    /// focus moves out of it.
    /// </summary>
    readonly DispatcherTimer sidebarDelay = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Callback for EnumWindows. Returning true continues the enumeration to the next top-level
    /// window.
    /// </summary>
    delegate bool WindowCallback(nint window, nint parameter);
    [DllImport("user32.dll")]
    static extern bool EnumWindows(WindowCallback callback, nint parameter);
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint window, System.Text.StringBuilder name, int count);
    [DllImport("user32.dll")]
    static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint window, int command);
    [DllImport("user32.dll")]
    static extern bool IsIconic(nint window);
    /// <summary>
    /// Asks for confirmation, sends WM_CLOSE (0x0010) to each top-level window with class name
    /// "OpusApp" owned by a tracked Word process, then polls every 250 ms for up to 30 seconds. The
    /// window is closed only if all of those processes have exited.
    /// </summary>
    async Task CloseWithWordAsync()
    {
        // The Closing handler calls this on every close request while Word runs, so a second
        // request during the dialog or wait is ignored.
        if (wordExitPending) return;
        wordExitPending = true;
        try
        {
            // The default button is Cancel, and any answer other than OK returns. The finally
            // block still clears wordExitPending.
            if (MessageBox.Show(this, "Word er fortsatt åpent. Hvis du fortsetter, lukkes Word og TortaRia. Word spør om du vil lagre ulagrede dokumenter.\n\nVil du fortsette?",
                    "Avslutt TortaRia", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
            // A snapshot of the processes running now; the wait below only tracks these.
            var running = wordProcesses.Where(p => !p.HasExited).ToArray();
            foreach (var process in running)
            {
                // The callback runs synchronously inside EnumWindows and always returns true, so
                // every matching window of the process receives the close message.
                EnumWindows((window, _) =>
                {
                    GetWindowThreadProcessId(window, out var pid);
                    // Class names longer than the 256-character buffer come back truncated and so
                    // never match.
                    var className = new StringBuilder(256);
                    GetClassName(window, className, className.Capacity);
                    if (pid == process.Id && className.ToString() == "OpusApp") PostMessage(window, 0x0010, 0, 0);
                    return true;
                }, 0);
            }
            // Word may hold the exit open with save prompts. After 30 seconds the window stays
            // open and the student is told to exit again.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (running.Any(p => !p.HasExited) && DateTime.UtcNow < deadline) await Task.Delay(250);
            if (running.Any(p => !p.HasExited))
            {
                Status.Text = "Word er fortsatt åpent. Fullfør lagring og lukk Word, og velg Avslutt igjen.";
                return;
            }
            // Set before Close so the Closing handler does not route back into this method.
            // closeLocked is still checked first there.
            wordExitApproved = true;
            Close();
        }
        catch (Exception ex) { Status.Text = "Kunne ikke lukke Word. Lagre og lukk Word før du avslutter: " + ex.Message; }
        finally { wordExitPending = false; }
    }
    /// <summary>
    /// Only acts when the rules contain "app:word". A tracked Word window is brought forward if one
    /// exists; otherwise WINWORD.EXE is located through the App Paths registry key, started, and
    /// handed to the desktop guard.
    /// </summary>
    void OpenWord(object sender, RoutedEventArgs e)
    {
        if (!DesktopWordAllowed) return;
        try
        {
            foreach (var process in wordProcesses)
            {
                if (process.HasExited) continue;
                // Process caches MainWindowHandle. Refresh discards the cache so a window created
                // after the last read is seen.
                process.Refresh();
                var handle = process.MainWindowHandle;
                if (handle != nint.Zero)
                {
                    // 9 is SW_RESTORE. A minimized window is restored before it is brought to the
                    // foreground.
                    if (IsIconic(handle)) ShowWindow(handle, 9);
                    SetForegroundWindow(handle);
                    return;
                }
            }
            string? wordPath = null;
            // A managed desktop reads only the LocalMachine hive; otherwise CurrentUser is tried
            // before LocalMachine. Each hive is read in its 64-bit view first, then its 32-bit
            // view.
            foreach (var hive in App.ManagedDesktop ? new[] { RegistryHive.LocalMachine } : new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\WINWORD.EXE");
                // Takes the key's default value with surrounding quotes trimmed, and accepts it
                // only if it is a fully qualified path to an existing file.
                if ((key?.GetValue("") as string)?.Trim('"') is { } candidate && Path.IsPathFullyQualified(candidate) && File.Exists(candidate))
                {
                    // On a managed desktop the file must also be named WINWORD.EXE and lie under
                    // Program Files or Program Files (x86). The separator is appended so that a
                    // folder such as "C:\Program Files2" does not pass as "C:\Program Files". A
                    // rejected candidate moves on to the next view.
                    if (App.ManagedDesktop && (!Path.GetFileName(candidate).Equals("WINWORD.EXE", StringComparison.OrdinalIgnoreCase) || !new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
                        .Where(p => !string.IsNullOrEmpty(p)).Any(p => Path.GetFullPath(candidate).StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))))
                        continue;
                    wordPath = candidate;
                    break;
                }
            }
            if (wordPath is null) { Status.Text = "Fant ikke installert Word. Be IT kontrollere Office-installasjonen på denne PC-en."; return; }
            // Topmost is dropped so Word can appear above this window.
            Topmost = false;
            if (!App.ManagedDesktop) keyboardGuard.Dispose();
            // The prototype desktop starts Word directly with "/w"; otherwise Word is started
            // through the shell with no arguments.
            var word = Process.Start(new ProcessStartInfo(wordPath) { UseShellExecute = !App.DesktopPrototype, Arguments = App.DesktopPrototype ? "/w" : "" });
            // Process.Start can return null when no new process was created, and then nothing is
            // tracked. The guard receives its own Process object for the same id.
            if (word is not null) { wordProcesses.Add(word); desktopGuard?.AllowWord(Process.GetProcessById(word.Id)); }
            Status.Text = "Word er åpnet. Bruk Alt+Tab for å bytte tilbake til TortaRia. Lagre dokumentet før du leverer.";
        }
        catch (Exception ex) { Status.Text = "Kunne ikke åpne Word: " + ex.Message; }
    }

    /// <summary>
    /// Only available while joined and locked. It picks one file, checks its size, asks for
    /// confirmation and posts it as multipart form data to the student's submissions endpoint,
    /// sending the student token.
    /// </summary>
    async void SubmitDocument(object sender, RoutedEventArgs e)
    {
        if (joined is null || !closeLocked) return;
        var dialog = new OpenFileDialog
        {
            Title = "Velg dokumentet du vil levere",
            Filter = "Dokumenter og bilder|*.docx;*.doc;*.pdf;*.xlsx;*.xls;*.pptx;*.ppt;*.png;*.jpg;*.jpeg;*.txt;*.odt",
            Multiselect = false
        };
        // In unmanaged mode the keyboard filter is paused while the file dialog is open; the
        // finally block restores it through UpdateKeyboardGuard.
        if (!App.ManagedDesktop) keyboardGuard.Dispose();
        bool? selected;
        try { selected = dialog.ShowDialog(this); }
        finally { UpdateKeyboardGuard(); }
        if (selected != true) return;
        SubmitButton.IsEnabled = false;
        try
        {
            var file = new FileInfo(dialog.FileName);
            // The upper limit is 20 * 1024 * 1024 = 20,971,520 bytes. Empty files are rejected
            // too.
            if (file.Length <= 0 || file.Length > 20 * 1024 * 1024) { Status.Text = "Filen må være mellom 1 byte og 20 MB."; return; }
            if (MessageBox.Show(this, $"Levere «{file.Name}» til læreren? Husk å lagre siste endringer i Word først.",
                    "Lever dokument", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // A separate client with a two-minute timeout, because the shared one times out after
            // 8 seconds. It copies the base address but not the headers, so the token is added
            // here.
            using var client = new HttpClient { BaseAddress = http.BaseAddress, Timeout = TimeSpan.FromMinutes(2) };
            client.DefaultRequestHeaders.Add("X-Student-Token", joined.Token);
            using var body = new MultipartFormDataContent();
            // FileShare.ReadWrite lets the file be read while Word still has it open.
            using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            body.Add(new StreamContent(stream), "file", file.Name);
            Status.Text = "Leverer " + file.Name + " …";
            using var response = await client.PostAsync($"/api/students/{joined.StudentId}/submissions", body, lifetime.Token);
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read as JSON with an "error" field. A body that is not JSON
                // throws and ends in the catch message below.
                var error = await response.Content.ReadFromJsonAsync<SubmissionError>();
                Status.Text = error?.Error ?? "Innleveringen feilet. Prøv igjen.";
                return;
            }
            Status.Text = "Levert: " + file.Name + " · " + DateTime.Now.ToString("HH:mm") + ". Læreren kan nå laste ned dokumentet.";
        }
        catch (Exception ex) { Status.Text = "Kunne ikke levere dokumentet: " + ex.Message; }
        finally { SubmitButton.IsEnabled = closeLocked; }
    }

    /// <summary>
    /// Runs on every Status text change. Empty or whitespace text hides the notice; any other text
    /// shows it and restarts the 20-second hide timer.
    /// </summary>
    void StatusChanged(object? sender, EventArgs e)
    {
        noticeTimer.Stop();
        StatusNotice.Visibility = string.IsNullOrWhiteSpace(Status.Text) ? Visibility.Collapsed : Visibility.Visible;
        if (StatusNotice.Visibility == Visibility.Visible) noticeTimer.Start();
    }

    void DismissStatus(object sender, RoutedEventArgs e)
    {
        noticeTimer.Stop();
        StatusNotice.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// True only when the current rules contain the exact entry "app:word"; false before a join.
    /// </summary>
    bool DesktopWordAllowed => joined?.Rules.Contains("app:word") == true;
    /// <summary>
    /// The WebView2 in the selected tab, or null when no tab is selected.
    /// </summary>
    WebView2? Current => (Tabs.SelectedItem as TabItem)?.Content as WebView2;
    /// <summary>
    /// Wires the status notice, the managed-desktop defaults, window-state handling, the sidebar
    /// timer and the close rules. The student name comes from the Windows identity.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        noticeText.AddValueChanged(Status, StatusChanged);
        // DismissStatus ignores its arguments, so the timer can call it with a null sender.
        noticeTimer.Tick += (_, _) => DismissStatus(null!, new RoutedEventArgs());
        if (App.ManagedDesktop)
        {
            // TORTARIA_SERVER points a managed client at another server, such as a teacher server
            // on the same machine.
            ServerAddress.Text = Environment.GetEnvironmentVariable("TORTARIA_SERVER") ?? "https://server.example";
            ServerAddress.IsReadOnly = true;
            Title = "TortaRia · Administrert test";
        }
        StudentName.Text = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
        // Minimizing pauses the keyboard filter (unmanaged only), the capture restriction and
        // Topmost. Any other state forces the window back to maximized and reapplies all three.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized)
            {
                if (!App.ManagedDesktop) keyboardGuard.Dispose();
                SetCapture(false);
                ShortcutStatus.Text = App.ManagedDesktop ? "Skrivebordsvakt: aktiv" : "Snarveisfilter: midlertidig pauset";
                Topmost = false;
            }
            else
            {
                // Setting Maximized raises StateChanged again, and that second pass goes through
                // this same branch without changing the state.
                if (WindowState != WindowState.Maximized) WindowState = WindowState.Maximized;
                Topmost = !DesktopWordAllowed;
                UpdateKeyboardGuard();
                // Capture is restricted only when the service granted it and the session is still
                // locked.
                SetCapture(captureLease && closeLocked);
            }
        };
        sidebarDelay.Tick += (_, _) =>
        {
            sidebarDelay.Stop();
            // Collapses only if neither the mouse nor keyboard focus is inside the sidebar when
            // the delay ends.
            if (!ResourceSidebar.IsMouseOver && !ResourceSidebar.IsKeyboardFocusWithin) SetSidebarOpen(false);
        };
        ResourceSidebar.IsKeyboardFocusWithinChanged += (_, _) =>
        {
            if (!ResourceSidebar.IsKeyboardFocusWithin && !ResourceSidebar.IsMouseOver) sidebarDelay.Start();
        };
        Closing += (_, e) =>
        {
            // A locked session always cancels closing. Otherwise, untracked exit with Word still
            // running is cancelled and handed to CloseWithWordAsync, which calls Close again once
            // Word is gone.
            if (closeLocked) { e.Cancel = true; Status.Text = "Du er med i en økt. Læreren må frigi deg før du kan avslutte."; return; }
            if (!wordExitApproved && wordProcesses.Any(p => !p.HasExited)) { e.Cancel = true; _ = CloseWithWordAsync(); }
        };
        Closed += (_, _) =>
        {
            noticeTimer.Stop();
            noticeText.RemoveValueChanged(Status, StatusChanged);
            taskbar?.Finish();
            foreach (var process in wordProcesses) process.Dispose();
            desktopGuard?.Dispose();
            desktopSession?.Dispose();
            capture?.Dispose();
            keyboardGuard.Dispose();
            serviceLink?.Dispose();
            sidebarDelay.Stop();
            lifetime.Cancel();
            foreach (TabItem tab in Tabs.Items) (tab.Content as WebView2)?.Dispose();
            http.Dispose();
            if (App.ManagedDesktop) DesktopSessionLink.ReturnToWindows();
        };
    }

    /// <summary>Adopts a TortaRia service address opened from a teacher's join link without creating or sending a session secret.</summary>
    public void ApplyLaunchLink(LaunchLink link)
    {
        // Only fills in the fields; the student still has to press Join.
        ServerAddress.Text = link.Server;
        SessionCode.Text = link.Code;
        Status.Text = "Øktlenken er klar. Kontroller serveradressen, kontroller Windows-brukeren og bli med.";
    }
    /// <summary>
    /// Validates the input, creates the browser environment once, shows the browser panel and a
    /// tab, and posts the join request. It then sets up either the managed-desktop session or the
    /// verified service link, adds the token header, starts Heartbeat, and opens the first https
    /// rule.
    /// </summary>
    async void Join(object sender, RoutedEventArgs e)
    {
        // The trimmed code must be exactly six characters long; whether they are digits is not
        // checked here.
        if (string.IsNullOrWhiteSpace(StudentName.Text) || SessionCode.Text.Trim().Length != 6)
        {
            Status.Text = "Kontroller Windows-brukeren og skriv en sekssifret øktkode.";
            return;
        }
        if (!Uri.TryCreate(ServerAddress.Text.Trim(), UriKind.Absolute, out var server) ||
            (server.Scheme != "https" && !(server.Scheme == "http" && server.IsLoopback)))
        {
            Status.Text = "Bruk HTTPS til en ekstern server, eller HTTP på localhost.";
            return;
        }
        JoinButton.IsEnabled = false;
        try
        {
            if (environment is null)
            {
                // WebView2 needs a writable user-data folder; each instance gets its own profile
                // folder under LocalAppData, checked for write access before the browser starts.
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(localAppData)) throw new IOException("Windows fant ikke lokal appdata for denne brukeren.");
                // Each attempt gets a new folder named after a GUID in "N" form (32 hex digits).
                profilePath = Path.Combine(localAppData, "TortaRia", "BrowserProfiles", Guid.NewGuid().ToString("N"));
                string webView = Path.Combine(profilePath, "EBWebView");
                Directory.CreateDirectory(webView);
                // Creates a file that must not already exist, writes one byte to it, and lets it
                // be deleted on close. If the folder is not writable this throws before WebView2
                // starts, and the catch shows profilePath.
                using (var check = new FileStream(Path.Combine(webView, ".write-check"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose)) check.WriteByte(1);
                // Gives up after 30 seconds, or earlier when the window closes.
                environment = await CoreWebView2Environment.CreateAsync(null, profilePath).WaitAsync(TimeSpan.FromSeconds(30), lifetime.Token);
            }
            Status.Text = "Klargjør nettleseren …";
            LoginPanel.Visibility = Visibility.Collapsed;
            BrowserPanel.Visibility = Visibility.Visible;
            // Kept disabled until the finally block, so the student cannot use the browser
            // mid-join.
            BrowserPanel.IsEnabled = false;
            BrowserPanel.UpdateLayout();
            // A retry reuses the selected tab. CreateTab needs the environment created above.
            WebView2 view = Current ?? await CreateTab();
            // HttpClient does not allow BaseAddress to change after it has sent a request, so a
            // new client is built for the chosen server.
            http.Dispose();
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(8), BaseAddress = server };
            // The identity is read again from Windows here instead of from the StudentName box.
            var response = await http.PostAsJsonAsync("/api/join", new JoinRequest(SessionCode.Text.Trim(), System.Security.Principal.WindowsIdentity.GetCurrent().Name), lifetime.Token);
            if (!response.IsSuccessStatusCode)
            {
                // A rejected join returns to the login panel but keeps the environment and tab for
                // the next try.
                LoginPanel.Visibility = Visibility.Visible;
                BrowserPanel.Visibility = Visibility.Collapsed;
                Status.Text = "Fant ikke en aktiv økt. Kontroller koden og navnet.";
                return;
            }
            joined = await response.Content.ReadFromJsonAsync<JoinReply>(lifetime.Token);
            if (App.ManagedDesktop)
            {
                desktopSession = new DesktopSessionLink();
                // Released can fire off the UI thread, so Release is posted to the dispatcher.
                desktopSession.Released += () => Dispatcher.BeginInvoke(() => Release("Skrivebordsøkten er frigitt eller avbrutt."));
                // If the desktop session fails to start, it is disposed and joined is cleared
                // before rethrowing, so the catch resets the browser as for any failed join.
                try { await desktopSession.Start(server.GetLeftPart(UriPartial.Authority), joined!.StudentId, joined.Token); }
                catch { desktopSession.Dispose(); joined = null; throw; }
                // The guard reports through the status line and re-reads the Word permission each
                // time it asks, so rule changes apply without restarting it.
                desktopGuard = new DesktopWindowGuard(message => Status.Text = message, () => DesktopWordAllowed);
                desktopGuard.Start();
                // The callbacks are: bring this window back maximized and active, open Word, and
                // accept a process id if it is this process or a running tracked Word process.
                taskbar = new SessionTaskbar(() =>
                {
                    if (WindowState == WindowState.Minimized) WindowState = WindowState.Maximized;
                    Activate();
                }, () => OpenWord(this, new RoutedEventArgs()), pid => pid == Environment.ProcessId || wordProcesses.Any(p => !p.HasExited && p.Id == pid));
                taskbar.Update(DesktopWordAllowed, true);
                taskbar.Show();
                // Leaves 48 units free at the bottom of the layout while the session taskbar is
                // shown.
                RootLayout.Margin = new Thickness(0, 0, 0, 48);
            }
            // The lock is set before the service link starts; the rollback described below lifts
            // it again on failure.
            SetCloseLocked(true);
            if (!App.ManagedDesktop)
            {
                serviceLink?.Dispose();
                serviceLink = new VerifiedSessionLink();
                serviceLink.Changed += (reply) => Dispatcher.BeginInvoke(() => ApplyServiceReply(reply));
                // If the link throws, the lock set above is lifted and joined cleared before
                // rethrowing, so the catch block treats this as a failed join, as for the desktop
                // session.
                Reply serviceReply;
                try { serviceReply = await serviceLink.StartAsync(server.GetLeftPart(UriPartial.Authority), joined!.StudentId, joined.Token, true); }
                catch { serviceLink.Dispose(); joined = null; SetCloseLocked(false); throw; }
                ApplyServiceReply(serviceReply);
            }
            // Remove before Add keeps exactly one token header on the client.
            http.DefaultRequestHeaders.Remove("X-Student-Token");
            http.DefaultRequestHeaders.Add("X-Student-Token", joined!.Token);
            // Fire-and-forget. The loop ends on release, on cancellation, or once closeLocked
            // turns false.
            _ = Heartbeat();
            LoginPanel.Visibility = Visibility.Collapsed;
            BrowserPanel.Visibility = Visibility.Visible;
            Title = "TortaRia · " + (App.ManagedDesktop ? "Administrert test" : "Pilot 2") + " · " + joined!.SessionName;
            RefreshResources();
            SessionLabel.Text = joined!.SessionName;
            SetSidebarOpen(true);
            var first = joined!.Rules.FirstOrDefault(r => r.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
            if (first is not null)
            {
                view.CoreWebView2.Navigate(first);
            }
            Status.Text = "Tilkoblet: " + joined?.SessionName + " · Læreren må frigi deg før du kan avslutte.";
        }
        catch (Exception ex) 
        {
            // Before joining, drop the tabs and the browser environment so that a new attempt
            // starts with a fresh user-data folder.
            if (joined is null)
            {
                foreach (TabItem tab in Tabs.Items) (tab.Content as WebView2)?.Dispose();
                Tabs.Items.Clear();
                environment = null;
                LoginPanel.Visibility = Visibility.Visible;
                BrowserPanel.Visibility = Visibility.Collapsed;
            }
            // HResult is shown as eight hex digits next to the message and the profile folder.
            Status.Text = $"Kunne ikke starte. {ex.Message} (0x{ex.HResult:X8}). Nettlesermappe: {profilePath}. Kontroller at brukeren har skrivetilgang; ikke kjør som administrator."; 
        }
        finally { JoinButton.IsEnabled = true; BrowserPanel.IsEnabled = true; }
    }
    /// <summary>
    /// Builds a tab whose header holds a title and a close button that stays disabled until the
    /// browser core is ready. On a failed or timed-out start the tab is removed and the exception
    /// is passed on. On success it sets the restrictive settings and the navigation, download,
    /// external-scheme and new-window handlers.
    /// </summary>
    async Task<WebView2> CreateTab()
    {
        var view = new WebView2();
        var title = new TextBlock { Text = "Ny side", VerticalAlignment = VerticalAlignment.Center, MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis };
        var close = new Button
        {
            Content = "×",
            ToolTip = "Lukk fanen",
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(10, 0, 0, 0),
            IsEnabled = false
        };
        AutomationProperties.SetName(close, "Lukk fanen");
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(title);
        header.Children.Add(close);
        var tab = new TabItem { Header = header, Content = view };
        close.Click += (_, e) => { e.Handled = true; CloseTab(tab); };
        // The tab is added and selected before the core is initialised. A failure below removes it
        // again.
        Tabs.Items.Add(tab);
        Tabs.SelectedItem = tab;
        try
        {
            await view.EnsureCoreWebView2Async(environment).WaitAsync(TimeSpan.FromSeconds(30), lifetime.Token);
        }
        catch
        {
            view.Dispose();
            Tabs.Items.Remove(tab);
            throw;
        }
        close.IsEnabled = true;
        var core = view.CoreWebView2;
        // Every navigation start, including redirects, is passed to this flow together with its
        // id. The flow's predicate allows an address only while joined and only if
        // NavigationPolicy accepts it for the current rules.
        var flow = new NavigationFlow(
            address => joined is not null && NavigationPolicy.Allows(address, joined.Rules));
        // Turns off developer tools, the default context menu, browser accelerator keys, password
        // saving and autofill for this tab.
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.NavigationStarting += (_, args) =>
        {
            // Before a join, or when the flow refuses, the navigation is cancelled and the address
            // is shown in the status line.
            if (joined is null || !flow.Begin(args.Uri, args.NavigationId, args.IsRedirected))
            {
                args.Cancel = true;
                Status.Text = "Denne adressen er ikke tillatt i økten: " + args.Uri;
            }
        };
        core.DocumentTitleChanged += (_, _) =>
        {
            title.Text = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "Ny side" : core.DocumentTitle;
            title.ToolTip = title.Text;
            AutomationProperties.SetName(close, "Lukk fanen: " + title.Text);
        };
        core.DownloadStarting += (_, args) =>
        {
            // Every download is cancelled.
            args.Cancel = true;
            Status.Text = "Nedlasting er deaktivert i denne prototypen. Bruk lagring på nett.";
        };
        core.LaunchingExternalUriScheme += (_, args) =>
        {
            args.Cancel = true;
            Status.Text = "Åpning i andre programmer er deaktivert.";
        };
        // Popups never open as separate windows. An allowed address opens in a new tab, and a
        // deferral holds the request while CreateTab runs so the new tab's CoreWebView2 can take
        // over the request.
        core.NewWindowRequested += async (_, args) =>
        {
            args.Handled = true;
            if (joined is null || !NavigationPolicy.Allows(args.Uri, joined.Rules))
            {
                Status.Text = "Ny fane blokkert: " + args.Uri;
                return;
            }
            var deferral = args.GetDeferral();
            try
            {
                var newTab = await CreateTab();
                args.NewWindow = newTab.CoreWebView2;
            }
            catch (Exception ex) { Status.Text = "Kunne ikke åpne fanen: " + ex.Message; }
            finally { deferral?.Dispose(); }
        };
        return view;
    }
    /// <summary>
    /// Removes and disposes the tab. If it was selected, the tab now at the same position, or the
    /// new last tab, is selected. For example, closing index 2 of three tabs selects Min(2, 1) = 1.
    /// </summary>
    void CloseTab(TabItem tab)
    {
        int index = Tabs.Items.IndexOf(tab);
        if (index < 0) return;
        bool selected = Tabs.SelectedItem == tab;
        Tabs.Items.Remove(tab);
        (tab.Content as WebView2)?.Dispose();
        if (Tabs.Items.Count == 0)
        {
            // Keep the student out of an empty no-navigation frame.
            SetSidebarOpen(true);
            Status.Text = "Ingen åpne faner. Velg en ressurs i menyen for å fortsette.";
        }
        else if (selected) Tabs.SelectedIndex = Math.Min(index, Tabs.Items.Count - 1);
    }
    /// <summary>
    /// Posts a pulse about every three seconds while joined and locked. A released reply calls
    /// Release and ends the loop. Changed rules replace joined and refresh the lock state and the
    /// menu. Any other failure shows a status message and tries again.
    /// </summary>
    async Task Heartbeat()
    {
        while (!lifetime.IsCancellationRequested && joined is not null && closeLocked)
        {
            try
            {
                var response = await http.PostAsync($"/api/students/{joined.StudentId}/pulse", null, lifetime.Token);
                response.EnsureSuccessStatusCode();
                var reply = await response.Content.ReadFromJsonAsync<PulseReply>(lifetime.Token);
                if (reply?.Released == true)
                {
                    Release("Læreren har frigitt deg. Du kan lukke programmet.");
                    return;
                }
                // SequenceEqual compares in order, so the same rules in a different order also
                // count as a change.
                if (reply?.Rules is { } rules && joined is not null && !rules.SequenceEqual(joined.Rules))
                {
                    joined = joined with { Rules = rules };
                    // Re-applied with the current value so Topmost, the keyboard filter and the
                    // taskbar pick up a changed "app:word" permission.
                    SetCloseLocked(closeLocked);
                    RefreshResources();
                    Status.Text = "Læreren har oppdatert tilgjengelige nettsider. Du kan fortsette uten å logge inn på nytt.";
                }
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
            catch (Exception)
            {
                Status.Text = "Mistet kontakt med læreren. Prøver igjen. Avslutning er fortsatt sperret til læreren frigir deg.";
            }
            try { await Task.Delay(TimeSpan.FromSeconds(3), lifetime.Token); }
            catch (OperationCanceledException) { return; }
        }
    }
    /// <summary>
    /// The single place that applies the lock: taskbar, submit button, Topmost (off while desktop
    /// Word is allowed), keyboard filter, and the red or green lock indicator with its texts.
    /// </summary>
    void SetCloseLocked(bool locked)
    {
        closeLocked = locked;
        taskbar?.Update(DesktopWordAllowed, locked);
        SubmitButton.IsEnabled = locked;
        Topmost = locked && !DesktopWordAllowed;
        UpdateKeyboardGuard();
        LockLight.Fill = new System.Windows.Media.SolidColorBrush(locked ? System.Windows.Media.Color.FromRgb(255, 112, 112) : System.Windows.Media.Color.FromRgb(114, 224, 153));
        LockLabel.Text = locked ? "Avslutning låst" : "Du kan avslutte";
        LockHint.Text = locked ? "Be læreren frigi deg for å avslutte" : "Du kan fortsette å arbeide eller lukke programmet";
    }
    /// <summary>
    /// The filter is off when not locked. In unmanaged mode it is also off while Word is allowed or
    /// the window is minimized; a managed desktop keeps it on for the whole locked session. If
    /// Start throws, the filter is disposed and the failure is shown.
    /// </summary>
    void UpdateKeyboardGuard()
    {
        if (!closeLocked || (!App.ManagedDesktop && (DesktopWordAllowed || WindowState == WindowState.Minimized)))
        {
            keyboardGuard.Dispose();
            ShortcutStatus.Text = "Snarveisfilter: av";
            return;
        }
        try
        {
            keyboardGuard.Start();
            ShortcutStatus.Text = "Snarveisfilter: på · Be læreren frigi deg for å avslutte";
        }
        catch (Exception)
        {
            keyboardGuard.Dispose();
            ShortcutStatus.Text = "Snarveisfilter: kunne ikke aktiveres";
        }
    }
    /// <summary>
    /// Ends the desktop guard, unlocks, ends the service link without awaiting it, clears the
    /// capture lease and lifts the capture restriction. Heartbeat stops on its next check because
    /// closeLocked is now false.
    /// </summary>
    void Release(string message)
    {
        desktopGuard?.Dispose();
        desktopGuard = null;
        SetCloseLocked(false);
        serviceLink?.EndAsync(false);
        captureLease = false;
        SetCapture(false);
        Status.Text = message + " Lagre arbeidet før du avslutter.";
    }
    void OpenAddress(string input)
    {
        if (!input.Contains("://")) input = "https://" + input;
        if (joined is null || !NavigationPolicy.Allows(input, joined.Rules))
        {
            Status.Text = "Adressen er ikke tillatt i denne økten.";
            return;
        }
        Current?.CoreWebView2.Navigate(input);
    }
    void GoBack(object sender, RoutedEventArgs e) { if (Current?.CanGoBack == true) Current.GoBack(); }
    void Reload(object sender, RoutedEventArgs e) => Current?.Reload();
    /// <summary>
    /// Open means 280 units wide with the menu shown; closed means a 48-unit rail. A pending
    /// collapse is stopped so it cannot undo an explicit open.
    /// </summary>
    void SetSidebarOpen(bool open)
    {
        sidebarDelay.Stop();
        sidebarOpen = open;
        ResourceSidebar.Width = open ? 280 : 48;
        ResourceRail.Visibility = open ? Visibility.Collapsed : Visibility.Visible;
        ResourceMenu.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
    }

    void SidebarEnter(object sender, System.Windows.Input.MouseEventArgs e) => SetSidebarOpen(true);
    void SidebarLeave(object sender, System.Windows.Input.MouseEventArgs e) => sidebarDelay.Start();
    void OpenResources(object sender, RoutedEventArgs e) => SetSidebarOpen(true);
    void HideResources(object sender, RoutedEventArgs e)
    {
        SetSidebarOpen(false);
        ResourceRail.Focus();
    }
    void ToggleResources(object sender, RoutedEventArgs e)
    {
        SetSidebarOpen(!sidebarOpen);
        // All children are buttons added by RefreshResources, so the cast holds. The first one
        // gets focus when the menu opens; otherwise focus goes back to the rail.
        if (sidebarOpen && Shortcuts.Children.Count > 0) ((Button)Shortcuts.Children[0]).Focus();
        else ResourceRail.Focus();
    }
    /// <summary>
    /// Only active while the browser panel is visible. Ctrl+M with no other modifier toggles the
    /// menu, and Escape closes an open menu.
    /// </summary>
    void WindowKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (BrowserPanel.Visibility != Visibility.Visible) return;
        if (e.Key == System.Windows.Input.Key.M &&
            System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            ToggleResources(sender, e);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape && sidebarOpen)
        {
            SetSidebarOpen(false);
            ResourceRail.Focus();
            e.Handled = true;
        }
    }
    /// <summary>
    /// Maps Office web hosts to an app name. RefreshResources uses it both to group rules and to
    /// label buttons; any other host gives null.
    /// </summary>
    static string? OfficeLabel(string host) => host.ToLowerInvariant() switch
    {
        "word.office.com" or "word.cloud.microsoft" => "Word",
        "excel.office.com" or "excel.cloud.microsoft" => "Excel",
        "powerpoint.office.com" or "powerpoint.cloud.microsoft" => "PowerPoint",
        _ => null
    };
    /// <summary>
    /// Rebuilds the resource buttons from the current rules; with no join the list is simply left
    /// empty.
    /// </summary>
    void RefreshResources()
    {
        Shortcuts.Children.Clear();
        if (joined is null) return;
        // Sign-in and SharePoint hosts are allowed for navigation but left out of the menu. Office
        // web hosts collapse to a single entry per app, so word.office.com and
        // word.cloud.microsoft appear once, as "Word". A rule that is not an absolute address
        // has no entry to show, so it is left out before grouping and counting.
        var resources = joined.Rules
            .Where(rule => rule != "app:word")
            .Where(rule => Uri.TryCreate(rule, UriKind.Absolute, out var ruleUri) &&
                (ruleUri.Host != "idp.feide.no" && ruleUri.Host != "login.microsoftonline.com" && ruleUri.Host != "login.live.com" &&
                 ruleUri.Host != "sharepoint.com" && !ruleUri.Host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase)))
            .Distinct()
            .GroupBy(rule => OfficeLabel(new Uri(rule).Host) ?? rule)
            .Select(group => group.First())
            .ToArray();
        // The count is the number of entries after filtering and grouping, not the raw number of
        // rules.
        ResourceCount.Text = resources.Length + " tilgjengelige ressurser";
        foreach (string rule in resources)
        {
            if (!Uri.TryCreate(rule, UriKind.Absolute, out var uri)) continue;
            string host = uri.Host.StartsWith("www.") ? uri.Host.Substring(4) : uri.Host;
            string? officeName = OfficeLabel(host);
            // A path starting with /lesson-files/ is treated as a document named after its last
            // segment, unescaped. For example, /lesson-files/a/Oppgave%201.docx gives "Oppgave
            // 1.docx"; an empty name becomes "Dokument".
            bool officeDocument = uri.AbsolutePath.StartsWith("/lesson-files/", StringComparison.Ordinal);
            string? fileName = officeDocument ? Uri.UnescapeDataString(uri.Segments.Last()).Trim() : null;
            if (officeDocument && string.IsNullOrWhiteSpace(fileName)) fileName = "Dokument";
            string name = fileName ?? officeName ?? host switch
            {
                "ndla.no" => "NDLA",
                "snl.no" => "Store norske leksikon",
                "itslearning.com" => "itslearning",
                "idp.feide.no" => "Feide",
                "login.microsoftonline.com" => "Microsoft-innlogging",
                "login.live.com" => "Microsoft-konto",
                _ => host
            };
            var label = new StackPanel();
            label.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, FontSize = 14, TextWrapping = TextWrapping.Wrap });
            // The second line, showing host and path, appears only for plain web resources, not
            // for Office apps or documents.
            if (officeName is null && !officeDocument) label.Children.Add(new TextBlock { Text = host + (uri.AbsolutePath == "/" ? "" : Uri.UnescapeDataString(uri.AbsolutePath)), FontSize = 11, Foreground = System.Windows.Media.Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            var button = new Button
            {
                Content = label,
                ToolTip = officeDocument ? name : rule,
                Background = System.Windows.Media.Brushes.White,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 9),
                Padding = new Thickness(14)
            };
            AutomationProperties.SetName(button, officeDocument ? name : name + " " + uri.AbsolutePath);
            // Checks the policy again at click time. An allowed resource opens in a new tab, the
            // menu collapses, and the button is disabled while the tab starts.
            button.Click += async (_, _) =>
            {
                if (joined is null || !NavigationPolicy.Allows(rule, joined.Rules))
                {
                    Status.Text = "Ressursen er ikke tillatt i denne økten.";
                    return;
                }
                button.IsEnabled = false;
                try
                {
                    var view = await CreateTab();
                    view.CoreWebView2.Navigate(rule);
                    SetSidebarOpen(false);
                    view.Focus();
                }
                catch (Exception ex) { Status.Text = "Kunne ikke åpne en ny fane: " + ex.Message; }
                finally { button.IsEnabled = true; }
            };
            Shortcuts.Children.Add(button);
        }
    }

    /// <summary>
    /// Needs the native window handle, which is zero before the window is shown; in that case
    /// nothing happens. The restriction object is created on first use and is never applied while
    /// minimized. On failure it is disposed and the status reports it.
    /// </summary>
    void SetCapture(bool enabled)
    {
        try
        {
            nint handle = new WindowInteropHelper(this).Handle;
            if (handle == 0) return;
            capture ??= new CaptureRestriction(handle);
            capture.Set(enabled && WindowState != WindowState.Minimized);
        }
        catch
        {
            capture?.Dispose();
            CaptureStatus.Text = "Skjermfangst: Windows kunne ikke aktivere begrensningen";
            return;
        }
        CaptureStatus.Text = capture.Applied ? "Skjermfangst av TortaRia: begrenset (Windows-test)" : "Skjermfangst av TortaRia: ikke begrenset";
    }

    /// <summary>
    /// Ignored while the window is not visible. The capture lease holds only for ACTIVE or
    /// END_DENIED replies that also block capture, and every other state lifts the restriction. A
    /// RELEASED reply while locked releases the session.
    /// </summary>
    void ApplyServiceReply(Reply reply)
    {
        if (!IsVisible) return;
        captureLease = reply.State is "ACTIVE" or "END_DENIED" && reply.CaptureBlocked;
        SetCapture(captureLease && closeLocked);
        ServiceStatus.Text = reply.State switch
        {
            "ACTIVE" => "Økttjeneste: identitet og økt verifisert",
            "RELEASED" => "Økttjeneste: lærerens frigivelse verifisert",
            "END_DENIED" => "Økttjeneste: frigivelse ikke godkjent",
            _ => "Økttjeneste: utilgjengelig eller avvist · skjermfangstbegrensningen er fjernet"
        };
        if (reply.State == "RELEASED" && closeLocked) Release("Verifisert frigivelse");
    }

    /// <summary>
    /// Goes through the Closing handler, so the lock and the Word checks still apply.
    /// </summary>
    void NormalExit(object sender, RoutedEventArgs e)
    {
        Close();
    }
    /// <summary>
    /// The JSON error body returned by a rejected submission.
    /// </summary>
    record SubmissionError(string Error);
}
