/*
 * Installs the client for the current user. It first checks that it is running from a complete
 * unpacked package, then mirrors the package into a fixed folder under local application data.
 * Last, it registers the tortaria: URL scheme under HKCU to start Launch.vbs through wscript.
 * Copying comes before registration, so a failed copy throws before any registry change.
 */
using System.IO;
using Microsoft.Win32;

namespace TortaRia.Client;

/// <summary>Installs the protocol and local launcher for the current user.</summary>
internal static class ProtocolInstaller
{
    /// <summary>
    /// Copies the unpacked package into the per-user install folder and registers the tortaria: URL
    /// scheme to launch it.
    /// </summary>
    internal static void Install()
    {
        string source = AppContext.BaseDirectory;
        string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "TortaRia", "v20");

        // The package counts as complete only if the bundled dotnet.exe, Launch.vbs and host\fxr
        // are all next to the running program. Otherwise installation stops with an IOException.
        bool isRoot = File.Exists(Path.Combine(source, "dotnet.exe")) &&
            File.Exists(Path.Combine(source, "Launch.vbs")) &&
            Directory.Exists(Path.Combine(source, "host", "fxr"));
        if (!isRoot) throw new IOException("Pakk ut hele klientpakken før installasjon.");
        // Copying is skipped when already running from the target, since that would copy each file
        // onto itself. The combined target path has no trailing separator, so the source is
        // trimmed the same way before comparing.
        if (!Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar)
            .Equals(target, StringComparison.OrdinalIgnoreCase))
        {
            foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                string destination = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Existing files are overwritten, so reinstalling replaces the package file by
                // file. Files that exist only in the target are left in place.
                File.Copy(file, destination, true);
            }
        }

        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\tortaria");
        key.SetValue(string.Empty, "URL:TortaRia");
        key.SetValue("URL Protocol", string.Empty);
        using var command = key.CreateSubKey(@"shell\open\command");
        string hostPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wscript.exe");
        // %1 receives the whole tortaria: URL, quoted as one argument to Launch.vbs. //B runs the
        // script in batch mode.
        command.SetValue(string.Empty,
            $"\"{hostPath}\" //B //Nologo \"{Path.Combine(target, "Launch.vbs")}\" \"%1\"");
    }
}
