using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace WelneTor.Services;

// Installs the privileged helper service that ManagerHost runs, and the service
// plumbing that both share (sc.exe, status waits).
public static class ManagerControl
{
    public const string ServiceName = "WELNETORManager";

    public static bool Install()
    {
        Uninstall();   // a stale entry may point at an older exe
        string exe = Environment.ProcessPath!;
        if (Sc("create", ServiceName, "binPath=", $"\"{exe}\" /managerservice",
                "start=", "auto", "obj=", "LocalSystem") != 0)
            return false;
        return Start(ServiceName) && WaitRunning(ServiceName);
    }

    public static void Uninstall() => Remove(ServiceName);

    public static bool IsInstalled() => IsRunning(ServiceName);

    internal static bool IsRunning(string name)
    {
        try
        {
            using var sc = new ServiceController(name);
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch { return false; }   // no such service, or the SCM can't be asked
    }

    internal static bool Exists(string name)
    {
        try { return ServiceController.GetServices().Any(s => s.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase)); }
        catch { return false; }
    }

    internal static bool Start(string name)
    {
        try
        {
            using var sc = new ServiceController(name);
            sc.Start();
            return true;
        }
        catch { return false; }
    }

    /// <summary>Waits while the service starts; false when it stops instead.</summary>
    internal static bool WaitRunning(string name)
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < until; Thread.Sleep(250))
        {
            try
            {
                using var sc = new ServiceController(name);
                if (sc.Status == ServiceControllerStatus.Running) return true;
                if (sc.Status == ServiceControllerStatus.Stopped) return false;
            }
            catch { return false; }
        }
        return false;
    }

    /// <summary>Stops and deletes the service; true when it's gone.</summary>
    internal static bool Remove(string name)
    {
        if (!Exists(name)) return true;
        try
        {
            using var sc = new ServiceController(name);
            if (sc.Status != ServiceControllerStatus.Stopped)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
            }
        }
        catch { /* already stopping or stopped: delete anyway */ }
        Sc("delete", name);
        // The SCM drops a deleted service once its last handle closes.
        for (int i = 0; i < 40 && Exists(name); i++) Thread.Sleep(250);
        return !Exists(name);
    }

    internal static int Sc(params string[] args)
    {
        var psi = new ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (string a in args) psi.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(psi)!;
            p.WaitForExit();
            return p.ExitCode;
        }
        catch { return -1; }
    }
}
