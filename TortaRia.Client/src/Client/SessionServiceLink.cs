/*
 * Holds a line-based ASCII session with a local service over a named pipe. StartAsync connects and
 * sends BEGIN, and the session counts as active only if the reply is "ACTIVE TEST". KeepAlive then
 * sends PULSE every two seconds and raises ConnectionChanged(false) once the reply changes or the
 * pipe fails. EndAsync stops the pulses, then sends END, with the pipe's state taken into account.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace TortaRia.Client;

/// <summary>Keeps the user's visible client attached to its service-owned lockdown lease.</summary>
internal sealed class SessionServiceLink : IDisposable
{
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Allows one exchange at a time, so a PULSE and an END can never interleave their lines or
    /// read each other's replies.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    private NamedPipeClientStream? pipe;
    private StreamReader? reader;
    private StreamWriter? writer;
    private Task? loop;

    public bool IsActive { get; private set; }
    public event Action<bool>? ConnectionChanged;

    public async Task<bool> StartAsync()
    {
        try
        {
            pipe = new NamedPipeClientStream(".", "TortaRia.Session.Test.v1",
                PipeDirection.InOut, PipeOptions.Asynchronous);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
            // This single 1.5-second deadline covers both connecting and the BEGIN reply.
            deadline.CancelAfter(1500);
            await pipe.ConnectAsync(deadline.Token);
            reader = new(pipe, Encoding.ASCII, false, 256, leaveOpen: true);
            writer = new(pipe, Encoding.ASCII, 256, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
            IsActive = await Exchange("BEGIN", deadline.Token) == "ACTIVE TEST";
            // Dispose cancels stop for good. A link that failed to start can't be started again,
            // because a later StartAsync is cancelled at once.
            if (!IsActive) { Dispose(); return false; }
            loop = KeepAlive();
            return true;
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or TimeoutException
            or UnauthorizedAccessException)
        {
            Dispose();
            return false;
        }
    }

    private async Task<string> Exchange(string command, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try
        {
            await writer!.WriteLineAsync(command.AsMemory(), token);
            var chars = new char[1];
            var reply = new StringBuilder();
            // Reads one character at a time until a newline. A reply of 32 or more characters
            // without a newline is rejected as invalid.
            while (reply.Length < 32)
            {
                if (await reader!.ReadAsync(chars.AsMemory(), token) == 0)
                    throw new IOException("Service disconnected");
                if (chars[0] == '\n') return reply.ToString();
                _ = reply.Append(chars[0]);
            }
            throw new IOException("Invalid service reply");
        }
        finally { _ = gate.Release(); }
    }

    private async Task KeepAlive()
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                // A pulse is sent every two seconds, and each one must be answered within its own
                // two-second deadline.
                await Task.Delay(2000, stop.Token);
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                deadline.CancelAfter(2000);
                if (await Exchange("PULSE", deadline.Token) != "ACTIVE TEST")
                    throw new IOException("Test lease lost");
            }
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // This also runs on a normal EndAsync. Cancelling stop ends Task.Delay with an
            // OperationCanceledException, so subscribers see false then too.
            IsActive = false;
            ConnectionChanged?.Invoke(false);
        }
    }

    public async Task EndAsync()
    {
        stop.Cancel();
        // Waiting for the loop first means it has released the gate before END is sent.
        if (loop is not null) await loop;
        if (pipe?.IsConnected == true && writer is not null)
        {
            try
            {
                // This deadline is separate from stop, which is already cancelled at this point
                // and would abort the exchange at once.
                using var deadline = new CancellationTokenSource(1000);
                await Exchange("END", deadline.Token);
            }
            catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException) { }
        }
        Dispose();
    }

    public void Dispose()
    {
        IsActive = false;
        stop.Cancel();
        // The reader and writer were opened with leaveOpen, so disposing the pipe is what closes
        // the connection.
        pipe?.Dispose();
    }
}
