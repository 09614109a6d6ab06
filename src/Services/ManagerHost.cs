/*
 * Runs as a LocalSystem Windows service that serves a named pipe, one client at a time, taking a
 * one-line command and answering with one line. CONNECT reads a second line holding a base64
 * config, writes it to a file under common application data, then registers and starts the tunnel
 * service as this same executable, pointed at that file. DISCONNECT removes the tunnel service and
 * its config file, and WIPE removes the service and the whole data folder. OnStart launches the
 * serving loop, and OnStop cancels it through a shared token. All service work goes through
 * ManagerControl.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelneTor.Services;

// The manager: a LocalSystem Windows service that creates, starts and removes the tunnel
// service for the unelevated app, one request per pipe connection (see ManagerClient).
public static class ManagerHost
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WELNETOR");
    /// <summary>
    /// The file is named after TunnelName with a ".conf" suffix, because that is the name
    /// tunnel.dll expects.
    /// </summary>
    private static readonly string ConfPath = Path.Combine(Dir, TunnelService.TunnelName + ".conf");

    public static int Run()
    {
        // This blocks until the service stops, and only then returns 0.
        ServiceBase.Run(new Host());
        return 0;
    }

    private sealed class Host : ServiceBase
    {
        private readonly CancellationTokenSource _cts = new();

        public Host() => ServiceName = ManagerControl.ServiceName;

        /// <summary>
        /// OnStart must return to the SCM quickly, so the loop is started and its task is
        /// discarded; the loop catches its own errors.
        /// </summary>
        protected override void OnStart(string[] args) => _ = ServeAsync(_cts.Token);

        protected override void OnStop() => _cts.Cancel();
    }

    private static async Task ServeAsync(CancellationToken ct)
    {
        // Without a BOM, the reply's first bytes are not a byte-order mark that the client would
        // read as part of the line.
        var utf8 = new UTF8Encoding(false);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The pipe allows one instance and is rebuilt on each pass, so a second client
                // waits until the current exchange ends and the pipe is disposed. The zero sizes
                // leave buffering to the system.
                using var pipe = NamedPipeServerStreamAcl.Create(ManagerControl.ServiceName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, PipeAcl());
                await pipe.WaitForConnectionAsync(ct);
                using var r = new StreamReader(pipe, utf8);
                using var w = new StreamWriter(pipe, utf8) { AutoFlush = true };
                // If a client closes without sending anything, the result is null, which becomes
                // "" and falls through to unknown_command.
                string command = (await r.ReadLineAsync(ct) ?? "").Trim();
                string reply = command switch
                {
                    "CONNECT" => Connect(await r.ReadLineAsync(ct) ?? ""),
                    "DISCONNECT" => Disconnect(),
                    "WIPE" => Wipe(),
                    _ => "ERR:unknown_command",
                };
                await w.WriteLineAsync(reply);
            }
            catch (OperationCanceledException) { break; }
            catch { /* one bad client must not stop the manager */ }
        }
    }

    // The signed-in (unelevated) user talks to us; only SYSTEM and admins own the pipe.
    // Remote clients are refused: network logons carry the Network SID.
    private static PipeSecurity PipeAcl()
    {
        var acl = new PipeSecurity();
        // The deny entry outranks the allow entries, so a network logon is refused even when
        // another rule would allow it.
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return acl;
    }

    private static string Connect(string confBase64)
    {
        // A leftover tunnel service with the same name would make sc create fail.
        ManagerControl.Remove(TunnelService.ServiceName);
        try
        {
            Directory.CreateDirectory(Dir);
            // Bad base64 throws FormatException, and that is reported as create_error.
            File.WriteAllBytes(ConfPath, Convert.FromBase64String(confBase64));
        }
        catch { return "ERR:create_error"; }

        string exe = Environment.ProcessPath!;
        // sc.exe exits with 0 on success, and Sc returns -1 when it can't launch sc.exe. The
        // quotes keep paths that contain spaces as single arguments. sidtype unrestricted gives
        // the service its own SID.
        if (ManagerControl.Sc("create", TunnelService.ServiceName, "type=", "own", "start=", "demand",
                "depend=", "Nsi/TcpIp", "binPath=", $"\"{exe}\" /tunnelservice \"{ConfPath}\"") != 0
            || ManagerControl.Sc("sidtype", TunnelService.ServiceName, "unrestricted") != 0)
            return "ERR:create_error";

        if (!ManagerControl.Start(TunnelService.ServiceName)) return "ERR:start_error";
        // It stops instead of running when tunnel.dll is missing or the config is bad.
        return ManagerControl.WaitRunning(TunnelService.ServiceName) ? "OK" : "ERR:tunnel_error";
    }

    private static string Disconnect()
    {
        ManagerControl.Remove(TunnelService.ServiceName);
        try { File.Delete(ConfPath); } catch { /* best effort */ }
        return "OK";
    }

    private static string Wipe()
    {
        // Only a tunnel service that is still registered makes the reply an error; a failed folder
        // delete doesn't change it.
        bool gone = ManagerControl.Remove(TunnelService.ServiceName);
        try { if (Directory.Exists(Dir)) Directory.Delete(Dir, recursive: true); } catch { /* best effort */ }
        return gone ? "OK" : "ERR:tunnel_error";
    }
}
