using System.IO;
using System.Text.Json;
using TortaRia.Secure;

namespace TortaRia.DesktopSession;

internal sealed partial class Supervisor {
    /// <summary>
    /// Serves the client's end of the desktop session pipe. Its BEGIN goes on to the TortaRia
    /// session service, and each PULSE renews lastPulse. A closed or broken pipe ends this
    /// quietly: the timer deals with a client that has gone.
    /// </summary>
    async Task Serve() {
        try {
            while (true) {
                await pipe!.WaitForConnectionAsync(stop.Token);
                if (!await Converse()) return;
                // The service refused the BEGIN, so that connection is closed and the student can
                // join again on a new one.
                pipe.Disconnect();
            }
        } catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or JsonException) { }
    }

    /// <summary>
    /// Answers one connection. False when the client has closed it, true when a BEGIN was refused.
    /// WindowsRestricted is true while the work desktop is in force, and the client goes on only
    /// with that and ACTIVE.
    /// </summary>
    async Task<bool> Converse() {
        while (await Wire.Read<Command>(pipe!, stop.Token) is { } command) {
            if (command.Name == "BEGIN") {
                service = new VerifiedSessionLink();
                service.Changed += ServiceChanged;
                var granted = await service.StartAsync(command.Origin ?? "", command.Student ?? "", command.Token ?? "");
                // The silence limit counts from the grant, not from the supervisor's start, or a
                // student who took more than 12 s to join would be ended at once.
                lock (stateGate) { if (!finished && granted.State == "ACTIVE") { state = "ACTIVE"; lastPulse = DateTime.UtcNow; } }
                await Wire.Write(pipe!, granted with { WindowsRestricted = !finished }, stop.Token);
                if (granted.State != "ACTIVE") return true;
                continue;
            }
            if (command.Name == "PULSE") lastPulse = DateTime.UtcNow;
            await Wire.Write(pipe!, new Reply(state, false, !finished), stop.Token);
        }
        return false;
    }

    /// <summary>
    /// Changed comes from the service link's own thread, so the state and the window are touched
    /// on the window's dispatcher. Finish sets the state RELEASED, which the client reads on its
    /// next PULSE.
    /// </summary>
    void ServiceChanged(Reply reply) => Window.Dispatcher.BeginInvoke(() => {
        if (reply.State == "ACTIVE") return;
        // A released student stays on the work desktop to save and close Word; the timer brings
        // them back once the client has exited.
        if (reply.State == "RELEASED") Finish("Læreren har frigitt økten.", false);
        else Finish("Kontakten med TortaRia-tjenesten ble brutt. Windows er frigitt.");
    });
}
