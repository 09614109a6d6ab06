/*
 * Wraps JSON POST calls to a remote account service: checking an account code, enrolling this
 * device's public key to obtain tunnel settings, and listing or removing the account's devices.
 * Each public method normalizes the account code, sends an anonymous object through PostAsync, and
 * reads the reply with the Get helpers, which fall back to defaults when a property is missing or
 * has another JSON kind. A null from PostAsync becomes status "network_error" or a false result.
 * The only shared state is the static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelneTor.Services;

public static class CaltanoApi
{
    /// <summary>
    /// The environment variable replaces the default base; endpoint paths are appended by plain
    /// concatenation, so a trailing slash here would give a doubled slash in every request URL.
    /// </summary>
    public static readonly string BaseUrl = Environment.GetEnvironmentVariable("CALTANO_API_URL") ?? "https://api.vpnprovider.example";
    /// <summary>
    /// One client serves every call; a request that exceeds 10 seconds throws inside PostAsync and
    /// comes back as null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public record ValidateResult(bool Valid, string Status, int DaysLeft);

    public static async Task<ValidateResult> ValidateAsync(string account, string deviceId)
    {
        string code = Normalize(account);
        // A code that is not 16 characters after normalization is rejected here as "invalid"
        // without any request being sent.
        if (code.Length != 16) return new ValidateResult(false, "invalid", 0);
        var j = await PostAsync("/api/v1/validate", new { account = code, device_id = deviceId });
        if (j == null) return new ValidateResult(false, "network_error", 0);
        var e = j.Value;
        // Missing fields default to not valid, status "error" and 0 days left.
        return new ValidateResult(GetBool(e, "valid"), GetStr(e, "status", "error"), GetInt(e, "days_left"));
    }

    /// <summary>
    /// Field defaults let failure results set only Ok and Status; Dns starts with the same fallback
    /// that GetStr uses when the node omits "dns".
    /// </summary>
    public class EnrollResult
    {
        public bool Ok, AdultOn;
        public string Status = "", AssignedIp = "", Endpoint = "", ServerPublicKey = "", Dns = "9.9.9.9";
        public int Jc, Jmin, Jmax, S1, S2;
        public long H1, H2, H3, H4;
    }

    public static async Task<EnrollResult> EnrollAsync(string account, string publicKey,
        IEnumerable<string> chain, bool adblock, bool adult, string deviceId)
    {
        // An empty chain means the client doesn't know its location; send a single
        // placeholder node instead.
        var list = new List<string>(chain);
        // The first entry, placeholder or not, is also sent separately as node_id.
        if (list.Count == 0) list.Add("is");
        string head = list[0];

        var j = await PostAsync("/api/v1/enroll", new {
            account = Normalize(account),
            public_key = publicKey,
            chain = list,
            node_id = head,
            adblock,
            adult,
            device_id = deviceId
        });
        if (j == null) return new EnrollResult { Ok = false, Status = "network_error" };
        var e = j.Value;
        if (!GetBool(e, "ok"))
            return new EnrollResult { Ok = false, Status = GetStr(e, "status", GetStr(e, "error", "error")) };
        // A reply with ok true still counts as a failure unless it has a "node" object that holds
        // an "obfs" object.
        if (!e.TryGetProperty("node", out var node) || !node.TryGetProperty("obfs", out var ob))
            return new EnrollResult { Ok = false, Status = "error" };

        return new EnrollResult {
            Ok = true, Status = "ok",
            AssignedIp = GetStr(e, "assigned_ip"),
            Endpoint = GetStr(node, "endpoint"),
            ServerPublicKey = GetStr(node, "server_public_key"),
            Dns = GetStr(node, "dns", "9.9.9.9"),
            AdultOn = GetBool(node, "adult"),
            Jc = GetInt(ob, "Jc"), Jmin = GetInt(ob, "Jmin"), Jmax = GetInt(ob, "Jmax"),
            S1 = GetInt(ob, "S1"), S2 = GetInt(ob, "S2"),
            H1 = GetLong(ob, "H1"), H2 = GetLong(ob, "H2"), H3 = GetLong(ob, "H3"), H4 = GetLong(ob, "H4")
        };
    }

    public record Device(string Key, string Label, string Node, string Added);

    public static async Task<(bool ok, int max, List<Device> devices, string status)>
        ListDevicesAsync(string account)
    {
        var j = await PostAsync("/api/v1/devices/list", new { account = Normalize(account) });
        // The device limit is reported as 5 whenever the server does not supply one, including on
        // network failure.
        if (j == null) return (false, 5, new(), "network_error");
        var e = j.Value;
        if (!GetBool(e, "ok"))
            return (false, GetInt(e, "max_devices", 5), new(), GetStr(e, "status", "error"));
        var devs = new List<Device>();
        // If "devices" is absent or not an array, the call still succeeds with an empty list.
        if (e.TryGetProperty("devices", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var d in arr.EnumerateArray())
                devs.Add(new Device(GetStr(d, "key"), GetStr(d, "label", "Device"),
                    GetStr(d, "node"), GetStr(d, "added")));
        return (true, GetInt(e, "max_devices", 5), devs, "ok");
    }

    public static async Task<bool> RemoveDeviceAsync(string account, string key)
    {
        var j = await PostAsync("/api/v1/devices/remove",
            new { account = Normalize(account), key });
        // True only when a reply was parsed and its "ok" is the JSON value true.
        return j != null && GetBool(j.Value, "ok");
    }

    public static string Normalize(string account)
    {
        // Uppercases with the invariant culture, then keeps only ASCII letters and digits, so
        // "ab12-cd34 ef56-gh78" becomes "AB12CD34EF56GH78" (16 characters).
        var sb = new StringBuilder(account.Length);
        foreach (char ch in account.ToUpperInvariant())
            if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) sb.Append(ch);
        return sb.ToString();
    }

    private static async Task<JsonElement?> PostAsync(string path, object body)
    {
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            var res = await Http.PostAsync(BaseUrl + path, content);
            // The body is parsed whatever the HTTP status, so JSON error replies still reach the
            // callers' status handling.
            string text = await res.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(text);
            // Clone is needed because the document is disposed when the method returns, which
            // would invalidate its root element.
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    /// <summary>
    /// Only JSON true counts; a string "true" or the number 1 reads as false.
    /// </summary>
    private static bool GetBool(JsonElement e, string k) =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
    private static string GetStr(JsonElement e, string k, string dflt = "") =>
        e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? dflt : dflt;
    /// <summary>
    /// A number with a fraction or outside the Int32 range yields the default.
    /// </summary>
    private static int GetInt(JsonElement e, string k, int dflt = 0) =>
        e.TryGetProperty(k, out var v) && v.TryGetInt32(out var i) ? i : dflt;
    private static long GetLong(JsonElement e, string k, long dflt = 0) =>
        e.TryGetProperty(k, out var v) && v.TryGetInt64(out var i) ? i : dflt;
}
