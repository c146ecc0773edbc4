' The tortaria: link handler that ProtocolInstaller registers. It starts the client from this
' script's own folder with the runtime the package carries, hidden, so no console shows.
Option Explicit
Dim shell, folder, link
Set shell = CreateObject("WScript.Shell")
folder = CreateObject("Scripting.FileSystemObject").GetParentFolderName(WScript.ScriptFullName)
link = ""
If WScript.Arguments.Count > 0 Then link = WScript.Arguments(0)
shell.CurrentDirectory = folder
' Window style 0 hides the window; False returns without waiting for the client.
shell.Run """" & folder & "\dotnet.exe"" """ & folder & "\TortaRia.Elev.dll"" """ & link & """", 0, False
