using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace TortaRia.Secure;

/// <summary>Tells which process stands behind a pipe, so a link talks only to the server it expects.</summary>
public static class Peer
{
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatusProcess
    {
        public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint, ProcessId, ServiceFlags;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafeHandle pipe, out uint process);
    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenService(nint manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(nint service, int level, out ServiceStatusProcess status, int size, out int needed);
    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(nint handle);

    /// <summary>The process id of a connected pipe's server, or 0 when Windows can't tell.</summary>
    public static uint ServerPid(PipeStream pipe) =>
        GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint process) ? process : 0;

    /// <summary>
    /// The process id of the running TortaRia session service, or 0 when it isn't installed or
    /// isn't running.
    /// </summary>
    public static uint ServicePid()
    {
        // 0x0001 is SC_MANAGER_CONNECT and 0x0004 SERVICE_QUERY_STATUS: nothing more is asked for,
        // so a standard user can make the query.
        nint manager = OpenSCManager(null, null, 0x0001);
        if (manager == 0) return 0;
        try
        {
            nint service = OpenService(manager, "TortaRiaSession", 0x0004);
            if (service == 0) return 0;
            try
            {
                // Level 0 is SC_STATUS_PROCESS_INFO; state 4 is SERVICE_RUNNING. A stopped or
                // starting service has no process to trust yet.
                return QueryServiceStatusEx(service, 0, out var status, Marshal.SizeOf<ServiceStatusProcess>(), out _)
                    && status.CurrentState == 4 ? status.ProcessId : 0;
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }
}
