/*
 * Opens a local named-pipe session with a service and rejects the connection unless the server's
 * process id matches the expected one. It then sends commands and reads replies over that pipe.
 * StartAsync sends BEGIN and, on ACTIVE, can start a background loop that pulses every two seconds
 * and reports each reply through Changed. All exchanges share one pipe and run one at a time.
 * Dispose cancels the shared stop token, which ends the loop and any waits linked to it.
 */
using System; using System.IO; using System.IO.Pipes; using System.Security.Principal; using System.Text.Json; using System.Threading; using System.Threading.Tasks; namespace TortaRia.Secure { public sealed class VerifiedSessionLink : IDisposable {
  private readonly Func<uint> expectedServer;
  private NamedPipeClientStream? pipe;
  private readonly CancellationTokenSource stop=new CancellationTokenSource();
  /// <summary>
  /// Admits one write-then-read pair at a time, so a pulse from the loop and a caller's END cannot
  /// interleave and take each other's replies.
  /// </summary>
  private readonly SemaphoreSlim serial=new SemaphoreSlim(1);
  private Task? pump;
  public event Action<Reply>? Changed;
  public VerifiedSessionLink() : this(Peer.ServicePid) {}
  internal VerifiedSessionLink(Func<uint> expectedServer) { this.expectedServer = expectedServer; }
  public async Task<Reply> StartAsync(string origin, string student, string token, bool keepAlive = true) {
    try { pipe=new NamedPipeClientStream(".", "TortaRia.Session.Managed.v3", PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
      // Linked to stop, so Dispose aborts the connect or BEGIN; otherwise five seconds bound both
      // steps together.
      using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token); deadline.CancelAfter(5000);
      // An expected id of 0 is rejected outright rather than compared.
      await pipe.ConnectAsync(deadline.Token); uint expected=expectedServer(); if (expected==0 || Peer.ServerPid(pipe)!=expected) throw new UnauthorizedAccessException("Service identity mismatch");
      var first=await Exchange(new Command("BEGIN",student,token,origin),deadline.Token);
      if (first.State=="ACTIVE") { if (keepAlive) pump=Task.Run(KeepAlive); } else Dispose();
      return first;
    } catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException) { Dispose(); return new Reply("UNAVAILABLE",false,false); }
  }
  /// <summary>
  /// A null reply means the stream ended; it becomes an IOException so callers' catch clauses treat
  /// it as a lost link.
  /// </summary>
  private async Task<Reply> Exchange(Command command,CancellationToken token) { await serial.WaitAsync(token); try { await Wire.Write(pipe!,command,token); return await Wire.Read<Reply>(pipe!,token) ?? throw new IOException("Service disconnected"); } finally { serial.Release(); } }
  public async Task<Reply> PulseAsync(CancellationToken token) => await Exchange(new Command("PULSE",null,null,null),token);
  /// <summary>
  /// LOST is raised only when stop was not already cancelled, so a failure caused by Dispose stays
  /// silent.
  /// </summary>
  private async Task KeepAlive() { try { while(!stop.IsCancellationRequested){ await Task.Delay(2000,stop.Token); using var deadline=CancellationTokenSource.CreateLinkedTokenSource(stop.Token); deadline.CancelAfter(5000); var reply=await Exchange(new Command("PULSE",null,null,null),deadline.Token); Changed?.Invoke(reply); if(reply.State!="ACTIVE"){Dispose();return;}}} catch(Exception ex) when(ex is IOException or OperationCanceledException or ObjectDisposedException or JsonException){ if(!stop.IsCancellationRequested)Changed?.Invoke(new Reply("LOST",false,false)); Dispose(); } }
  /// <summary>
  /// The deadline is not linked to stop, so only its five seconds bound this call; END_DENIED
  /// leaves the link and its pulse loop running.
  /// </summary>
  public async Task<Reply> EndAsync(bool emergency=false) { try { using var deadline=new CancellationTokenSource(5000); var reply=await Exchange(new Command(emergency?"EMERGENCY":"END",null,null,null),deadline.Token); Changed?.Invoke(reply); if (reply.State!="END_DENIED") Dispose(); return reply; } catch(Exception ex) when(ex is IOException or OperationCanceledException or ObjectDisposedException){Dispose();Changed?.Invoke(new Reply("LOST",false,false));return new Reply("LOST",false,false);} }
  public void Dispose() { stop.Cancel(); pipe?.Dispose(); } } }
