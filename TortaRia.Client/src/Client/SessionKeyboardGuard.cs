/*
 * Installs a system-wide low-level keyboard hook and blocks selected shortcuts. In managed-desktop
 * mode it blocks them always; otherwise only while a window of this process is in front. A blocked
 * key-down is remembered so its matching key-up is blocked too. Start installs the hook and
 * Dispose removes it; the hook runs OnKey for every keystroke until then.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TortaRia.Client;

internal sealed class SessionKeyboardGuard : IDisposable
{
    private delegate nint HookProc(int code, nint message, nint data);

    /// <summary>
    /// Holding the delegate in a field keeps the GC from collecting it while the native hook still
    /// calls into it.
    /// </summary>
    private readonly HookProc callback;
    /// <summary>
    /// A set, so auto-repeated key-downs of one blocked key are stored once. The first key-up of
    /// that key removes it.
    /// </summary>
    private readonly HashSet<int> swallowed = [];
    private nint handle;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int type, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);
    [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
    private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint process);

    public bool IsInstalled => handle != 0;

    public SessionKeyboardGuard() => callback = OnKey;

    public void Start()
    {
        if (handle != 0) return;
        // Type 13 is the low-level keyboard hook, and thread 0 makes it system-wide. Start does
        // nothing if the hook is already set and throws with the Win32 error if setting it fails.
        handle = SetWindowsHookEx(13, callback, GetModuleHandle(null), 0);
        if (handle == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    private nint OnKey(int code, nint message, nint data)
    {
        // Negative codes must be passed on untouched.
        if (code >= 0)
        {
            // In the hook data, offset 0 is the virtual-key code and offset 8 holds the flags,
            // where 0x20 means Alt was down.
            int key = Marshal.ReadInt32(data);
            bool up = message is 0x0101 or 0x0105;
            // A key-up whose key-down was blocked is eaten as well, so the receiving window never
            // sees a lone release.
            if (up && swallowed.Remove(key)) return 1;
            GetWindowThreadProcessId(GetForegroundWindow(), out uint process);
            if (!up && (App.ManagedDesktop || process == Environment.ProcessId))
            {
                bool alt = (Marshal.ReadInt32(data, 8) & 0x20) != 0;
                bool control = (GetAsyncKeyState(0x11) & 0x8000) != 0;
                bool shift = (GetAsyncKeyState(0x10) & 0x8000) != 0;
                // && binds before ||. The Windows keys (0x5b and 0x5c) are blocked alone, but
                // Escape (0x1b) only with Ctrl or Alt, so a plain Escape passes.
                bool block = App.ManagedDesktop
                    ? key is 0x5b or 0x5c || key == 0x1b && (control || alt)
                    : SessionShortcuts.ShouldBlock(key, alt, control, shift);
                if (block)
                {
                    swallowed.Add(key);
                    return 1;
                }
            }
        }
        return CallNextHookEx(handle, code, message, data);
    }

    public void Dispose()
    {
        if (handle != 0)
        {
            UnhookWindowsHookEx(handle);
            handle = 0;
        }
        // Clearing the set means a key held during Dispose doesn't stay marked if the guard's hook
        // is set again later.
        swallowed.Clear();
    }
}
