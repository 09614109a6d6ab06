using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace WelneTor.Services;

public static class ManagerClient
{
    public enum Setup { Ready, Declined, Failed }

    public static async Task<Setup> EnsureManagerAsync()
    {
        if (ManagerControl.IsInstalled()) return Setup.Ready;
        // UseShellExecute with the "runas" verb raises the UAC prompt. Declining it throws
        // Win32Exception.
        try
        {
            // Re-run ourselves (the SAME exe) elevated, just to install the service.
            var psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule!.FileName!, "/installmanager")
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            using var p = Process.Start(psi);
            if (p == null) return Setup.Failed;
            // The exit code isn't read. Success is judged only by IsInstalled below.
            await p.WaitForExitAsync();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return Setup.Declined;     // user clicked No on UAC
        }
        catch { return Setup.Failed; }

        // Give the service a moment to come up.
        for (int i = 0; i < 20 && !ManagerControl.IsInstalled(); i++)
            await Task.Delay(300);
        // The loop above polls up to 20 × 300 ms, about 6 seconds, for the service to register.
        return ManagerControl.IsInstalled() ? Setup.Ready : Setup.Failed;
    }

    public static async Task<string> ConnectAsync(string confText)
    {
        // Base64 keeps the config's newlines from breaking the line-based pipe protocol: a command
        // line, then one payload line.
        string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(confText));
        return await SendAsync("CONNECT\n" + b64 + "\n");
    }

    public static Task<string> DisconnectAsync() => SendAsync("DISCONNECT\n");

    /// <summary>Ask the manager for a full wipe. Returns "ok" if the manager
    /// isn't installed (nothing to wipe there is a fine outcome too).
    /// </summary>
    public static Task<string> WipeAsync()
    {
        if (!ManagerControl.IsInstalled()) return Task.FromResult("ok");
        return SendAsync("WIPE\n");
    }

    private static async Task<string> SendAsync(string payload)
    {
        try
        {
            // The pipe is named after the service.
            using var pipe = new NamedPipeClientStream(".", ManagerControl.ServiceName, PipeDirection.InOut);
            await pipe.ConnectAsync(5000);
            // No BOM, so the command text is the first thing the manager reads.
            var utf8 = new UTF8Encoding(false);
            using var w = new StreamWriter(pipe, utf8) { AutoFlush = true };
            using var r = new StreamReader(pipe, utf8);
            await w.WriteAsync(payload);
            string? reply = await r.ReadLineAsync();
            string line = (reply ?? "").Trim();
            if (line == "OK") return "ok";
            // "OK" maps to "ok" and "ERR:x" to "x". Anything else, or no reply, gives
            // "manager_error". Any exception, including the 5-second connect timeout, gives
            // "manager_unreachable".
            return line.StartsWith("ERR:") ? line.Substring(4) : "manager_error";
        }
        catch { return "manager_unreachable"; }
    }
}
