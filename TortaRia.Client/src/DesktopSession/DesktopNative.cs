/*
 * Wraps user32 and kernel32 calls for switching desktops, inspecting and closing the windows on a
 * desktop, and starting a process on a named desktop. The window helpers walk a given desktop's
 * windows with a callback that always returns true, so every window is visited. A zero desktop
 * handle makes them return false or do nothing. Start builds the command line and startup record
 * itself and returns a Process looked up by id.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO;

namespace TortaRia.DesktopSession;

internal static class DesktopNative {
    internal delegate bool WindowCallback(IntPtr window, IntPtr parameter);
    /// <summary>
    /// The field order and types follow the Win32 startup record passed to CreateProcessW, and the
    /// desktop field names the desktop the new process starts on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    struct Startup { public int cb; public string? reserved; public string? desktop; public string? title;
        public uint x,y,width,height,xChars,yChars,fill,flags; public ushort show,reservedSize;
        public IntPtr reservedPtr,input,output,error; }
    struct Info { public IntPtr process,thread; public uint pid,tid; }
    [DllImport("user32.dll",EntryPoint="PostMessage")] static extern bool PostMessage(IntPtr window,uint message,IntPtr wParam,IntPtr lParam);
    [DllImport("user32.dll",EntryPoint="GetWindowThreadProcessId")] static extern uint GetWindowThreadProcessId(IntPtr window,out uint process);
    [DllImport("user32.dll",EntryPoint="EnumDesktopWindows")] internal static extern bool EnumDesktopWindows(IntPtr desktop,WindowCallback callback,IntPtr parameter);
    [DllImport("user32.dll",EntryPoint="IsWindowVisible")] internal static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll",EntryPoint="CreateDesktopW",CharSet=CharSet.Unicode,SetLastError=true)]
    internal static extern IntPtr CreateDesktop(string name,IntPtr device,IntPtr mode,uint flags,uint access,IntPtr attributes);
    [DllImport("user32.dll", EntryPoint="OpenInputDesktop", SetLastError=true)]
    internal static extern IntPtr OpenInputDesktop(uint flags,bool inherit,uint access);
    [DllImport("user32.dll",EntryPoint="OpenDesktopW",CharSet=CharSet.Unicode,SetLastError=true)]
    internal static extern IntPtr OpenDesktop(string name,uint flags,bool inherit,uint access);
    [DllImport("user32.dll",EntryPoint="SwitchDesktop",SetLastError=true)] internal static extern bool SwitchDesktop(IntPtr desktop);
    [DllImport("user32.dll", EntryPoint="CloseDesktop")] internal static extern bool CloseDesktop(IntPtr desktop);
    [DllImport("kernel32.dll",EntryPoint="CreateProcessW",CharSet=CharSet.Unicode,SetLastError=true)]
    static extern bool CreateProcess(string app,StringBuilder command,IntPtr pa,IntPtr ta,bool inherit,uint flags,IntPtr env,string cwd,ref Startup startup,out Info info);
    [DllImport("kernel32.dll", EntryPoint="CloseHandle")] static extern bool CloseHandle(IntPtr handle);

    static uint ProcessId(IntPtr window) { GetWindowThreadProcessId(window,out uint pid);return pid; }
    /// <summary>
    /// Returns false when Default cannot be opened and otherwise the SwitchDesktop result; the
    /// handle is closed either way.
    /// </summary>
    internal static bool ReturnToDefault() { var d=OpenDesktop("Default",0,false,0x100);
        if(d==IntPtr.Zero)return false; try{return SwitchDesktop(d);}finally{CloseDesktop(d);} }
    /// <summary>
    /// Posts a message to every window owned by processId without waiting for it to be handled; a
    /// zero desktop or a non-positive id does nothing.
    /// </summary>
    internal static void CloseProcessWindows(IntPtr desktop,int processId) {
        if(desktop==IntPtr.Zero||processId<=0)return;
        EnumDesktopWindows(desktop,(window,_)=>{
            if(ProcessId(window)==processId)PostMessage(window,0x0010,IntPtr.Zero,IntPtr.Zero);
            return true;
        },IntPtr.Zero);
    }
    internal static bool HasVisibleWindows(IntPtr desktop) {
        bool found=false;
        if(desktop!=IntPtr.Zero)EnumDesktopWindows(desktop,(window,_)=>{if(IsWindowVisible(window))found=true;return true;},IntPtr.Zero);
        return found;
    }
    /// <summary>
    /// True when any visible window belongs to a process outside excluded; with no ids excluded it
    /// gives the same answer as HasVisibleWindows.
    /// </summary>
    internal static bool HasDocumentWindows(IntPtr desktop,params int[] excluded) {
        bool found=false;
        if(desktop!=IntPtr.Zero)EnumDesktopWindows(desktop,(window,_)=>{
            if(IsWindowVisible(window)&&!Array.Exists(excluded,p=>p==(int)ProcessId(window)))found=true;
            return true;
        },IntPtr.Zero);
        return found;
    }
    internal static Process Start(string path,string arguments,string desktop) {
        var startup=new Startup{cb=Marshal.SizeOf<Startup>(),desktop=desktop};
        // The path is quoted and placed first in the command line, and the working directory is
        // the executable's folder; handles are not inherited and no creation flags are set.
        if(!CreateProcess(path,new StringBuilder("\""+path+"\" "+arguments),IntPtr.Zero,IntPtr.Zero,false,0,IntPtr.Zero,
            Path.GetDirectoryName(path),ref startup,out var info))
            throw new Win32Exception();
        // The thread and process handles from CreateProcess are closed whether or not the lookup
        // succeeds; if the process has already exited, GetProcessById throws.
        try { return Process.GetProcessById((int)info.pid); }
        finally { CloseHandle(info.thread);CloseHandle(info.process); }
    }
}
