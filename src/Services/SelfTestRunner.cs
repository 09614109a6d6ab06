/*
 * Builds three pass/fail results in a fixed order: whether the SCM reports the tunnel service as
 * running, whether the exit node of the last connect matches the selected one, and whether the API
 * base URL answers. The tunnel state is read once and passed to the exit-node check, so the two
 * results can't disagree about whether the tunnel is up.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace WelneTor.Services;

// The checks behind the SELF-TEST button and the leak monitor. LeakMonitor.HumanBody
// matches the titles: keep them as they are.
public static class SelfTestRunner
{
    public record Result(string Title, string Detail, bool Passed);

    /// <summary>
    /// A single shared client is used. Its 5-second timeout throws, that error is caught, and it
    /// matches the failure text.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public static async Task<List<Result>> RunAllAsync(TunnelManager tunnel, string? expectedExitNodeId)
    {
        bool up = tunnel.IsUp();
        return new List<Result>
        {
            new("Tunnel is up", up ? "The tunnel service is running." : "The tunnel service isn't running.", up),
            ExitNode(up, tunnel.ExitNodeId, expectedExitNodeId),
            await ReachCaltanoAsync(),
        };
    }

    private static Result ExitNode(bool up, string? actual, string? expected)
    {
        const string title = "Exit node";
        if (!up) return new(title, "Not connected, so there is no exit node.", false);
        if (actual == null) return new(title, "The exit node of this tunnel isn't known to this app.", false);
        // The comparison is ordinal and case-sensitive, so "de1" against "DE1" fails even though
        // both show as DE1. With actual "de1" and expected null, the detail reads "Connected
        // through DE1, but none is selected."
        if (actual != expected)
            return new(title, $"Connected through {actual.ToUpperInvariant()}, but {expected?.ToUpperInvariant() ?? "none"} is selected.", false);
        return new(title, $"Leaving through {actual.ToUpperInvariant()} as selected.", true);
    }

    private static async Task<Result> ReachCaltanoAsync()
    {
        const string title = "Can reach CALTANO servers";
        try
        {
            // GetAsync doesn't throw on error statuses, so a 404 still passes; only network
            // failures and timeouts fail.
            using var res = await Http.GetAsync(CaltanoApi.BaseUrl);   // any answer will do
            return new(title, "CALTANO's servers answer.", true);
        }
        catch { return new(title, "CALTANO's servers didn't answer within 5 seconds.", false); }
    }
}
