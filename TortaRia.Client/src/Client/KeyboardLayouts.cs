/*
 * Lists the keyboard layouts installed on the machine, labels them, and asks another window to
 * switch to one of them. Installed reads the layout handles from Win32, and Describe turns each
 * handle into a label. The label uses the handle's language culture and the layout's display text
 * from the registry. Select checks a handle against that same list before posting it to the target
 * window and to the target's focused control. Current reads the layout in use on the thread that
 * owns a window.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace TortaRia.Client;

internal static class KeyboardLayouts
{
    /// <summary>
    /// Handle is the raw layout handle that Select expects back. Name joins the language's native
    /// name to the layout text. Code is the upper-case two-letter language code, or "?" when the
    /// culture is unknown.
    /// </summary>
    internal record Layout(nint Handle, string Name, string Code);

    /// <summary>
    /// Field order and sizes follow the Win32 GUITHREADINFO structure, because it is marshalled by
    /// reference. Size must be filled in before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct GuiInfo
    {
        public int Size, Flags;
        public nint Active, Focus, Capture, MenuOwner, MoveSize, Caret;
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")] private static extern int GetKeyboardLayoutList(int count, [Out] nint[]? layouts);
    [DllImport("user32.dll")] private static extern nint GetKeyboardLayout(uint thread);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint process);
    [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint thread, ref GuiInfo info);
    [DllImport("user32.dll")] private static extern bool PostMessage(nint window, uint message, nint wparam, nint lparam);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint window);

    internal static IReadOnlyList<Layout> Installed()
    {
        // Called with no buffer, this returns only the count. A count above 256 is treated like a
        // failure and gives an empty list.
        int count = GetKeyboardLayoutList(0, null);
        if (count is <= 0 or > 256) return [];
        var buffer = new nint[count];
        // The second call can return fewer handles if layouts were removed between the two calls,
        // hence Take(count). Distinct drops repeated handles.
        count = GetKeyboardLayoutList(buffer.Length, buffer);
        return buffer.Take(count).Distinct().Select(Describe).ToArray();
    }

    private static Layout Describe(nint handle)
    {
        // Only the low 32 bits of the handle are used. The low 16 bits are the language and the
        // high 16 bits the device part, so 0x04140414 gives language 0x0414 and device 0x0414.
        uint value = unchecked((uint)handle.ToInt64());
        int language = unchecked((int)value & 0xffff);
        uint device = value >> 16;
        string name, code;
        try
        {
            var culture = System.Globalization.CultureInfo.GetCultureInfo(language);
            name = culture.NativeName;
            code = culture.TwoLetterISOLanguageName.ToUpperInvariant();
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            name = "Tastaturoppsett";
            code = "?";
        }
        string? layoutName = null;
        try
        {
            using var table = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts");
            // A device part whose top hex digit is F marks a variant layout. Subkeys whose names
            // end in the language hex are searched for a Layout Id equal to the low 12 bits. For
            // example, device 0xF002 with language 0x0409 looks for Layout Id "0002" under a key
            // ending in "0409".
            if ((device & 0xf000) == 0xf000)
            {
                foreach (string child in table?.GetSubKeyNames() ?? [])
                {
                    if (!child.EndsWith(language.ToString("x4"), System.StringComparison.OrdinalIgnoreCase)) continue;
                    using var layout = table!.OpenSubKey(child);
                    if (string.Equals(layout?.GetValue("Layout Id") as string, (device & 0xfff).ToString("x4"),
                        System.StringComparison.OrdinalIgnoreCase))
                    {
                        layoutName = layout?.GetValue("Layout Text") as string;
                        break;
                    }
                }
            }
            else
            {
                // Otherwise the key is the device part padded to eight hex digits, such as
                // "00000414". It can differ from the language, as for English with a Norwegian
                // keyboard.
                using var standard = table?.OpenSubKey(device.ToString("x8"));
                layoutName = standard?.GetValue("Layout Text") as string;
            }
        }
        catch (System.Security.SecurityException) { }
        catch (UnauthorizedAccessException) { }
        // The registry may be unreadable or have no matching entry. The layout part then falls
        // back to the full value in hex, giving a label such as "… · 04140414".
        return new(handle, $"{name} · {layoutName ?? value.ToString("X8")}", code);
    }

    /// <summary>
    /// Gives the layout of the thread that owns the window, not the caller's own layout.
    /// </summary>
    internal static nint Current(nint target)
        => GetKeyboardLayout(GetWindowThreadProcessId(target, out _));

    internal static bool Select(nint target, nint layout)
    {
        // The layout must be in the installed list, so stale or foreign handles are rejected
        // before any message is sent.
        if (target == nint.Zero || !IsWindow(target) || !Installed().Any(item => item.Handle == layout)) return false;
        uint remote = GetWindowThreadProcessId(target, out _);
        var info = new GuiInfo { Size = Marshal.SizeOf<GuiInfo>() };
        // The focused control in the target's UI thread may be a child window, so it is asked as
        // well. If the thread info can't be read, only the target itself is used.
        nint focused = GetGUIThreadInfo(remote, ref info) && info.Focus != 0 ? info.Focus : target;
        SetForegroundWindow(target);
        // 0x0050 is the Win32 input-language change request. It is posted, not sent, so the result
        // only tells whether at least one post was queued, not whether the switch took place.
        bool accepted = PostMessage(target, 0x0050, nint.Zero, layout);
        if (focused != target) accepted |= PostMessage(focused, 0x0050, nint.Zero, layout);
        return accepted;
    }
}
