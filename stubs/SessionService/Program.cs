// Stand-in for the TortaRia session service, a Windows service that this repository doesn't hold.
// Installed as TortaRiaSession, it serves the pipe TortaRia.Session.Managed.v3 that
// VerifiedSessionLink talks to, and asks the teacher's server at the session's origin whether the
// student is still in the session.
using System.IO;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using TortaRia;
using TortaRia.Secure;

ServiceBase.Run(new SessionService());

sealed class SessionService : ServiceBase
{
    private readonly CancellationTokenSource stop = new();
    // Under the link's 5 s budget for a reply, so a slow server gives DENIED, not a lost link.
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(4) };

    public SessionService() => ServiceName = "TortaRiaSession";

    protected override void OnStart(string[] args) => _ = Listen();

    protected override void OnStop() => stop.Cancel();

    private async Task Listen()
    {
        // A service's default pipe is read-only to other users, so signed-in users are granted
        // read and write.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        while (!stop.IsCancellationRequested)
        {
            var pipe = NamedPipeServerStreamAcl.Create("TortaRia.Session.Managed.v3", PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
            try { await pipe.WaitForConnectionAsync(stop.Token); }
            catch (OperationCanceledException) { pipe.Dispose(); return; }
            _ = Converse(pipe);
        }
    }

    /// <summary>One conversation per connection: BEGIN names the session, and each later command is checked against it.</summary>
    private async Task Converse(NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            try
            {
                Command? session = null;
                while (await Wire.Read<Command>(pipe, stop.Token) is { } command)
                {
                    if (command.Name == "BEGIN") session = command;
                    string state = await Check(session);
                    // An end is granted only when the teacher has released the student.
                    if (command.Name == "END" && state != "RELEASED") state = "END_DENIED";
                    await Wire.Write(pipe, new Reply(state, state == "ACTIVE", false), stop.Token);
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException) { }
        }
    }

    /// <summary>ACTIVE or RELEASED as the teacher's server says; DENIED when it refuses or can't be reached.</summary>
    private async Task<string> Check(Command? session)
    {
        if (session is null) return "DENIED";
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{session.Origin}/api/students/{Uri.EscapeDataString(session.Student ?? "")}/pulse");
            request.Headers.Add("X-Student-Token", session.Token);
            using var response = await http.SendAsync(request, stop.Token);
            if (!response.IsSuccessStatusCode) return "DENIED";
            var reply = await response.Content.ReadFromJsonAsync<PulseReply>(stop.Token);
            return reply?.Released == true ? "RELEASED" : "ACTIVE";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException or UriFormatException) { return "DENIED"; }
    }
}
