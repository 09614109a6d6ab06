using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WelneTor.Services;

// The app's side of the tunnel: enrolls this device with CALTANO, then hands the
// config to the manager service, which runs the tunnel with admin rights.
public class TunnelManager
{
    public record ConnectResult(bool Ok, string Status);

    /// <summary>The chain's exit node of the last connect from this app instance.</summary>
    public string? ExitNodeId { get; private set; }

    // Asked of the SCM, so a tunnel started before this app instance counts too.
    public bool IsUp() => ManagerControl.IsRunning(TunnelService.ServiceName);

    public async Task<ConnectResult> ConnectAsync(string account, List<string> chain,
        bool adblockEnabled, bool blockAdult)
    {
        var setup = await ManagerClient.EnsureManagerAsync();
        if (setup == ManagerClient.Setup.Declined) return new(false, "needs_setup");
        if (setup == ManagerClient.Setup.Failed) return new(false, "manager_error");

        var enrolled = await CaltanoApi.EnrollAsync(account, CaltanoDevice.PublicKeyBase64(), chain,
            adblockEnabled, blockAdult, CaltanoDevice.DeviceId());
        if (!enrolled.Ok) return new(false, enrolled.Status);

        string answer = await ManagerClient.ConnectAsync(CaltanoConfig.Build(CaltanoDevice.PrivateKeyBase64(), enrolled));
        if (answer != "ok") return new(false, answer);
        ExitNodeId = chain.LastOrDefault();
        return new(true, "ok");
    }

    public async Task DisconnectAsync()
    {
        await ManagerClient.DisconnectAsync();
        ExitNodeId = null;
    }

    public async Task<bool> PanicWipeAsync() => await ManagerClient.WipeAsync() == "ok";
}
