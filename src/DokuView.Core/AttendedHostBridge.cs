/*
 * Carries one-line text commands over a local named pipe, between a client and a server that share
 * the pipe name. On the client side, StartAsync, StopAsync and ActiveAsync each send one command
 * through CommandAsync. CommandAsync opens a new connection, writes the command line, reads one
 * reply line and turns failures into exceptions. On the server side, ServeAsync loops: it creates
 * a single-instance pipe, accepts one client and checks that the client runs in the server's own
 * session. It then passes START, STOP or STATUS to the supplied delegates and writes an "OK …" or
 * "ERROR …" line back. Each connection carries exactly one command.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace DokuView.Services;

internal static class AttendedHostBridge
{
    /// <summary>
    /// Client and server must use the same name, so changing it breaks any server or client built
    /// with the old one.
    /// </summary>
    const string PipeName = "DokuViewAttendedHost-v1";

    internal static async Task<(string Code, string Pin)> StartAsync(CancellationToken ct = default)
    {
        // Splitting into at most three parts leaves any extra tokens inside the pin part; "OK
        // 123456789 654321 x" gives a pin of "654321 x", which fails the length check.
        var parts = (await CommandAsync("START", ct)).Split(' ', 3);
        // Accepts only a nine-digit code and a six-digit pin; "OK 123456789 654321" returns
        // ("123456789", "654321").
        if (parts is not ["OK", { Length: 9 } code, { Length: 6 } pin]
            || code.Any(c => !char.IsAsciiDigit(c)) || pin.Any(c => !char.IsAsciiDigit(c)))
            throw new InvalidDataException("Risposta dell'helper UAC non valida.");
        return (code, pin);
    }

    internal static Task StopAsync(CancellationToken ct = default) => CommandAsync("STOP", ct);
    /// <summary>
    /// Returns true only for the exact reply "OK ACTIVE", so "OK CLOSED" gives false; ERROR replies
    /// have already thrown inside CommandAsync.
    /// </summary>
    internal static async Task<bool> ActiveAsync(CancellationToken ct = default)
        => await CommandAsync("STATUS", ct) == "OK ACTIVE";

    static async Task<string> CommandAsync(string command, CancellationToken ct)
    {
        // Linking to the caller's token means either caller cancellation or the 20-second limit
        // cancels the connect, write and read.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(deadline.Token);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
            await writer.WriteLineAsync(command.AsMemory(), deadline.Token);
            // A null line means the server closed without replying; this IOException is caught
            // below and rethrown as "not available".
            var reply = await reader.ReadLineAsync(deadline.Token) ?? throw new IOException("Helper UAC disconnesso.");
            // For a reply "ERROR x", the six-character prefix is dropped so the server's message
            // reaches the caller as is.
            if (!reply.StartsWith("OK ", StringComparison.Ordinal))
                throw new InvalidOperationException(reply.StartsWith("ERROR ", StringComparison.Ordinal) ? reply[6..] : "Risposta dell'helper UAC non valida.");
            return reply;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("L'helper UAC non risponde. Reinstalla DokuView o riavvia il servizio.");
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException("L'helper UAC non è disponibile. Installa DokuView con il setup Windows.", ex);
        }
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeClientProcessId(nint pipe, out uint processId);

    internal static async Task ServeAsync(Func<Task<(string Code, string Pin)>> start, Func<Task> stop, Func<Task<bool>> status, CancellationToken ct)
    {
        var security = new PipeSecurity();
        // LocalSystem gets full control and built-in Users get read/write, so ordinary desktop
        // processes can connect as clients.
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        while (!ct.IsCancellationRequested)
        {
            // A new one-instance pipe is made on each pass and disposed in finally, so only one
            // client is served at a time.
            var pipe = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 1024, 1024, security);
            try
            {
                await pipe.WaitForConnectionAsync(ct);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
                // The client is checked before its command is read; after a rejection, continue
                // still runs finally, which disposes the pipe.
                if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out var pid) || !ClientInConsole(pid))
                { await writer.WriteLineAsync("ERROR Solo l'utente della console fisica può avviare l'host."); continue; }
                // If the client hangs up, line is null and the reply is "Comando non valido"; any
                // IOException from that write is swallowed below.
                var line = await reader.ReadLineAsync(ct);
                try
                {
                    if (line == "START") { var x = await start(); await writer.WriteLineAsync($"OK {x.Code} {x.Pin}"); }
                    else if (line == "STOP") { await stop(); await writer.WriteLineAsync("OK STOP"); }
                    else if (line == "STATUS") { var active = await status(); await writer.WriteLineAsync(active ? "OK ACTIVE" : "OK CLOSED"); }
                    else await writer.WriteLineAsync("ERROR Comando non valido.");
                }
                catch (Exception ex) { await writer.WriteLineAsync("ERROR " + ex.Message.Replace('\r',' ').Replace('\n',' ')); }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (IOException) { }
            finally { await pipe.DisposeAsync(); }
        }
    }

    /// <summary>
    /// Returns true only when the client process has the same session id as this process; a process
    /// that has exited or a pid beyond int range gives false.
    /// </summary>
    static bool ClientInConsole(uint pid)
    {
        try { using var p = System.Diagnostics.Process.GetProcessById(checked((int)pid)); return p.SessionId == System.Diagnostics.Process.GetCurrentProcess().SessionId; }
        catch { return false; }
    }
}
