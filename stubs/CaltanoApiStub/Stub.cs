// Stand-in for the CALTANO API: the four POST endpoints that the app's CaltanoApi calls,
// kept in memory. It stands in for a billing server, so it answers unpaid: it starts
// knowing no account, and only a test's own call to AddAccount makes a code valid.
using System.Security.Cryptography;
using System.Text.Json;

namespace CaltanoApiStub;

public static class Stub
{
    public record Node(string Endpoint, string ServerPublicKey, Dictionary<string, long> Obfs);
    public record Request(string Account, string? DeviceId, string? PublicKey, string? NodeId,
        bool Adblock, bool Adult, string? Key);
    private record Device(string Key, string Label, string Node, string Added, string DeviceId);
    private class Account
    {
        public DateTime Expires;
        public int MaxDevices;
        public readonly List<Device> Devices = new();
    }

    private static readonly Dictionary<string, Account> Accounts = new();
    private static int _nextHost = 2;

    // The three nodes the app lists; each start draws their keys and obfuscation anew.
    public static readonly Dictionary<string, Node> Nodes = new[] { "is", "fi", "my" }.ToDictionary(id => id, NewNode);

    public static void AddAccount(string code, DateTime expires, int maxDevices)
    {
        lock (Accounts) Accounts[code] = new Account { Expires = expires, MaxDevices = maxDevices };
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();

        app.MapPost("/api/v1/validate", (Request r) =>
        {
            lock (Accounts)
            {
                var (a, status) = Find(r.Account);
                int daysLeft = a == null ? 0 : (int)Math.Ceiling((a.Expires - DateTime.UtcNow).TotalDays);
                return Results.Ok(new { Valid = a != null, Status = status, DaysLeft = daysLeft });
            }
        });

        app.MapPost("/api/v1/enroll", (Request r) =>
        {
            lock (Accounts)
            {
                var (a, status) = Find(r.Account);
                if (a == null) return Results.Ok(new { Ok = false, Status = status });
                if (r.NodeId == null || !Nodes.TryGetValue(r.NodeId, out var node))
                    return Results.Ok(new { Ok = false, Status = "unknown_node" });
                // Enrolling again from the same device replaces its entry.
                if (a.Devices.Count(d => d.DeviceId != r.DeviceId) >= a.MaxDevices)
                    return Results.Ok(new { Ok = false, Status = "device_limit" });
                a.Devices.RemoveAll(d => d.DeviceId == r.DeviceId);
                a.Devices.Add(new Device(r.PublicKey ?? "", "Windows PC", r.NodeId,
                    DateTime.UtcNow.ToString("yyyy-MM-dd"), r.DeviceId ?? ""));
                int host = _nextHost++;
                return Results.Ok(new
                {
                    Ok = true,
                    AssignedIp = $"10.64.{host / 256}.{host % 256}",
                    Node = new
                    {
                        node.Endpoint,
                        node.ServerPublicKey,
                        Dns = r.Adult ? "94.140.14.15" : r.Adblock ? "94.140.14.14" : "9.9.9.9",
                        r.Adult,
                        node.Obfs,
                    },
                });
            }
        });

        app.MapPost("/api/v1/devices/list", (Request r) =>
        {
            lock (Accounts)
            {
                var (a, status) = Find(r.Account);
                if (a == null) return Results.Ok(new { Ok = false, Status = status });
                var devices = a.Devices.Select(d => new { d.Key, d.Label, d.Node, d.Added }).ToList();
                return Results.Ok(new { Ok = true, MaxDevices = a.MaxDevices, Devices = devices });
            }
        });

        app.MapPost("/api/v1/devices/remove", (Request r) =>
        {
            lock (Accounts)
            {
                var (a, _) = Find(r.Account);
                return Results.Ok(new { Ok = a != null && a.Devices.RemoveAll(d => d.Key == r.Key) > 0 });
            }
        });

        return app;
    }

    private static (Account? account, string status) Find(string code)
    {
        if (!Accounts.TryGetValue(code, out var a)) return (null, "not_found");
        return a.Expires <= DateTime.UtcNow ? (null, "expired") : (a, "ok");
    }

    // Values in AmneziaWG's ranges: Jmin < Jmax <= 1280, S1 + 56 != S2, H1-H4 distinct and above 4.
    private static Node NewNode(string id)
    {
        int jmin = RandomNumberGenerator.GetInt32(40, 70);
        int s1 = RandomNumberGenerator.GetInt32(15, 150), s2;
        do s2 = RandomNumberGenerator.GetInt32(15, 150); while (s2 == s1 + 56);
        var headers = new HashSet<long>();
        while (headers.Count < 4) headers.Add(RandomNumberGenerator.GetInt32(5, int.MaxValue));
        var h = headers.ToArray();
        return new Node($"{id}.nodes.vpnprovider.example:51820",
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            new Dictionary<string, long>
            {
                ["Jc"] = RandomNumberGenerator.GetInt32(3, 11), ["Jmin"] = jmin,
                ["Jmax"] = jmin + RandomNumberGenerator.GetInt32(10, 270),
                ["S1"] = s1, ["S2"] = s2, ["H1"] = h[0], ["H2"] = h[1], ["H3"] = h[2], ["H4"] = h[3],
            });
    }
}
