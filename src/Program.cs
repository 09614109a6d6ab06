using System;
using WelneTor.Services;

namespace WelneTor;

public static class Program
{
    [System.STAThread]
    public static int Main(string[] args)
    {
        // Modes launched by the app itself (never shown/typed by the user).
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i].Equals("/tunnelservice", StringComparison.OrdinalIgnoreCase))
                return TunnelService.Run(args[i + 1]) ? 0 : 1; // runs as a service itself
        // These flags are matched in argument order, and the first one found exits before any UI
        // is built.
        foreach (string a in args)
        {
            if (a.Equals("/installmanager", StringComparison.OrdinalIgnoreCase))
                return ManagerControl.Install() ? 0 : 1;   // one UAC prompt from the app
            if (a.Equals("/uninstallmanager", StringComparison.OrdinalIgnoreCase))
            { ManagerControl.Uninstall(); return 0; }
            if (a.Equals("/managerservice", StringComparison.OrdinalIgnoreCase))
                return ManagerHost.Run();                  // the service's own entry point
        }

        // Normal app — build the whole App up here (NOT via auto-generated Main,
        // which would lose these branches and relaunch the app inside the manager).
        var app = new App();
        app.InitializeComponent();
        return app.Run(new MainWindow());
    }
}
