using CaltanoApiStub;
using Microsoft.AspNetCore.Builder;
using WelneTor.Services;
using Xunit;

namespace WelneTor.Tests;

// Starts the CALTANO API stand-in on a free loopback port and points the app at it.
public sealed class StubFixture : IDisposable
{
    private readonly WebApplication _app;

    public StubFixture()
    {
        _app = Stub.Build(Array.Empty<string>());
        _app.Urls.Add("http://127.0.0.1:0");
        _app.StartAsync().GetAwaiter().GetResult();
        // Set before CaltanoApi is first used: it reads the setting once.
        Environment.SetEnvironmentVariable("CALTANO_API_URL", _app.Urls.First());
    }

    public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();
}

public class CaltanoTests : IClassFixture<StubFixture>
{
    public CaltanoTests(StubFixture _) { }

    [Fact]
    public async Task Login_accepts_a_paid_code_and_refuses_the_rest()
    {
        Stub.AddAccount("ABCD2345EFGH6789", DateTime.UtcNow.AddDays(30), 5);
        Stub.AddAccount("ZZZZ2345EFGH6789", DateTime.UtcNow.AddDays(-1), 5);

        var paid = await CaltanoApi.ValidateAsync("abcd-2345-efgh-6789", "dev-login");
        Assert.True(paid.Valid);
        Assert.Equal(30, paid.DaysLeft);

        Assert.Equal("expired", (await CaltanoApi.ValidateAsync("ZZZZ-2345-EFGH-6789", "dev-login")).Status);
        Assert.Equal("not_found", (await CaltanoApi.ValidateAsync("QQQQ-2345-EFGH-6789", "dev-login")).Status);
        var tooShort = await CaltanoApi.ValidateAsync("ABCD-2345", "dev-login");
        Assert.False(tooShort.Valid);
        Assert.Equal("invalid", tooShort.Status);   // the server would say not_found
    }

    [Fact]
    public async Task Connect_builds_the_config_of_the_entry_node_and_stops_at_the_device_limit()
    {
        Stub.AddAccount("CCCC2345EFGH6789", DateTime.UtcNow.AddDays(10), 1);

        var e = await CaltanoApi.EnrollAsync("CCCC2345EFGH6789", "key-c1", new[] { "fi", "is" },
            adblock: false, adult: false, "dev-c1");
        Assert.True(e.Ok, e.Status);
        string conf = CaltanoConfig.Build("private-key", e);

        var entry = Stub.Nodes["fi"];
        Assert.NotEmpty(e.AssignedIp);
        Assert.Contains($"Address = {e.AssignedIp}/32", conf);
        Assert.Contains($"Endpoint = {entry.Endpoint}", conf);
        Assert.Contains($"PublicKey = {entry.ServerPublicKey}", conf);
        Assert.Contains("PrivateKey = private-key", conf);
        foreach (var (name, value) in entry.Obfs)
            Assert.Contains($"{name} = {value}", conf);

        var second = await CaltanoApi.EnrollAsync("CCCC2345EFGH6789", "key-c2", new[] { "is" },
            adblock: false, adult: false, "dev-c2");
        Assert.False(second.Ok);
        Assert.Equal("device_limit", second.Status);
    }

    [Fact]
    public async Task Devices_lists_the_enrolled_device_until_it_is_removed()
    {
        Stub.AddAccount("DDDD2345EFGH6789", DateTime.UtcNow.AddDays(10), 5);
        // An empty chain enrolls through the placeholder node "is".
        Assert.True((await CaltanoApi.EnrollAsync("DDDD2345EFGH6789", "key-d", new string[0],
            adblock: true, adult: false, "dev-d")).Ok);

        var (ok, max, devices, _) = await CaltanoApi.ListDevicesAsync("DDDD2345EFGH6789");
        Assert.True(ok);
        Assert.Equal(5, max);
        var device = Assert.Single(devices);
        Assert.Equal("key-d", device.Key);
        Assert.Equal("is", device.Node);

        Assert.True(await CaltanoApi.RemoveDeviceAsync("DDDD2345EFGH6789", "key-d"));
        Assert.Empty((await CaltanoApi.ListDevicesAsync("DDDD2345EFGH6789")).devices);
    }

    [Fact]
    public async Task SelfTest_without_a_tunnel_fails_it_and_still_reaches_the_servers()
    {
        var results = await SelfTestRunner.RunAllAsync(new TunnelManager(), "is");

        Assert.Equal("Tunnel is up", results[0].Title);
        Assert.False(results[0].Passed);
        Assert.True(results.Single(r => r.Title == "Can reach CALTANO servers").Passed);
    }
}
