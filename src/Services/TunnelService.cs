using System.Runtime.InteropServices;

namespace WelneTor.Services;

// The tunnel's own Windows service process: tunnel.dll (AmneziaWG, embeddable) runs the
// service dispatcher and the tunnel itself until the service is stopped.
public static class TunnelService
{
    // tunnel.dll wants "WireGuardTunnel$<name>" with the config at "<name>.conf".
    public const string TunnelName = "WELNETOR";
    public const string ServiceName = "WireGuardTunnel$" + TunnelName;

    [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl,
        CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool WireGuardTunnelService(string confPath);

    public static bool Run(string confPath) => WireGuardTunnelService(confPath);
}
