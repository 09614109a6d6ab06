using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelneTor.Services;

// Runs the self-test periodically, but ONLY while we're supposedly connected,
// and only alerts once per distinct failure — silent while everything is healthy.
public static class LeakMonitor
{
    /// <summary>
    /// 90 seconds between checks, and the first check runs only after the first full delay.
    /// </summary>
    private const int CheckIntervalMs = 90_000;
    private static string? _lastAlertKey;
    private static CancellationTokenSource? _cts;

    public static void Start(TunnelManager tunnelManager, Func<string> expectedExitNodeId,
        Action<string, string> notify)
    {
        // Calling Start again cancels the previous loop, so only one loop runs at a time.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        _ = RunLoopAsync(tunnelManager, expectedExitNodeId, notify, _cts.Token);
    }

    private static async Task RunLoopAsync(TunnelManager tunnelManager, Func<string> expectedExitNodeId,
        Action<string, string> notify, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Cancelling during the delay ends the loop at once. A check already running isn't
            // given the token, so it finishes first.
            try { await Task.Delay(CheckIntervalMs, ct); }
            catch (OperationCanceledException) { break; }

            try { await CheckOnceAsync(tunnelManager, expectedExitNodeId, notify); }
            catch { /* never let a monitor hiccup tear anything down */ }
        }
    }

    private static async Task CheckOnceAsync(TunnelManager tunnelManager,
        Func<string> expectedExitNodeId, Action<string, string> notify)
    {
        // Only watch while supposedly protected — silent while disconnected/idle.
        if (!tunnelManager.IsUp())
        {
            _lastAlertKey = null;   // arm again for the next session
            return;
        }

        var report = await SelfTestRunner.RunAllAsync(tunnelManager, expectedExitNodeId());
        // Only the first failure is reported. Later ones wait until it clears or changes.
        var firstFail = report.FirstOrDefault(r => !r.Passed);
        if (firstFail == null)
        {
            _lastAlertKey = null;   // healthy again — arm for the next failure
            return;
        }

        // Detail is part of the key, so changed detail text for the same test alerts again.
        string key = firstFail.Title + "|" + firstFail.Detail;
        if (key == _lastAlertKey) return;   // same problem still failing — already alerted
        _lastAlertKey = key;

        notify("Possible connection leak", HumanBody(firstFail.Title, firstFail.Detail));
    }

    /// <summary>
    /// Two known titles get friendlier wording. Any other failure shows its raw detail.
    /// </summary>
    private static string HumanBody(string title, string detail) => title switch
    {
        "Tunnel is up" => "Your CALTANO tunnel dropped unexpectedly.",
        "Can reach CALTANO servers" => "Can't reach CALTANO's servers right now — your connection may not be fully protected.",
        _ => detail
    };
}
