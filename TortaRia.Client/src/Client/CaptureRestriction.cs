using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TortaRia.Client;

/// <summary>Keeps the window's contents out of screenshots and screen recordings while it is set.</summary>
internal sealed class CaptureRestriction(nint window) : IDisposable
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);

    public bool Applied { get; private set; }

    /// <summary>Throws when Windows refuses, so the caller can tell the student the restriction isn't on.</summary>
    public void Set(bool restricted)
    {
        // 0x11 is WDA_EXCLUDEFROMCAPTURE and 0 is WDA_NONE.
        if (!SetWindowDisplayAffinity(window, restricted ? 0x11u : 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        Applied = restricted;
    }

    /// <summary>Clears the restriction without throwing, since it runs from a failure path and on close.</summary>
    public void Dispose()
    {
        if (Applied && SetWindowDisplayAffinity(window, 0)) Applied = false;
    }
}
