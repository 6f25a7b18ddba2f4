/*
 * Runs WgService and WgInstallHelper against the WireGuard stub that TestEnv sets up, with the
 * stub's state folder named by WG_STUB_STATE. The configs come from the API server that the "api"
 * collection starts.
 */
using DALTAVIO.Core;

namespace DALTAVIO.Tests;

[Collection("api")]
public class WgServiceTests
{
    private const string User = "demo", Pass = "demo-pass";

    private static string WgState => Environment.GetEnvironmentVariable("WG_STUB_STATE")!;

    [Fact]
    public async Task Connect_runs_the_tunnel_with_a_handshake_and_disconnect_removes_it()
    {
        var wg = await ApiClient.WgConfigAsync(User, Pass, null, "global", reset: false);
        var (ok, error) = WgService.Connect(User, wg.Config!, reinstall: false, uninstallFirst: true,
            forceRefreshKeys: false, useWss: false, wssHost: null, wssPort: 443, wssPath: null);
        Assert.True(ok, error);
        Assert.True(WgService.IsTunnelRunning(User));
        Assert.Equal((true, "127.0.0.1"), await WgService.VerifyAsync(User));

        WgService.Disconnect(User, uninstallTunnel: true);
        Assert.False(WgService.IsTunnelRunning(User));
        Assert.Equal((false, null), await WgService.VerifyAsync(User, TimeSpan.Zero));
    }

    [Fact]
    public void A_config_that_WireGuard_refuses_gives_its_message()
    {
        // This config has no key and no peer, so WireGuard rejects it and Connect passes
        // WireGuard's message on.
        var (ok, error) = WgService.Connect(User, "[Interface]\nAddress = 10.66.0.2/32\n", reinstall: false,
            uninstallFirst: true, forceRefreshKeys: false, useWss: false, wssHost: null, wssPort: 443, wssPath: null);
        Assert.False(ok);
        Assert.Contains("Invalid config", error);
        Assert.False(WgService.IsTunnelRunning(User));
    }

    [Fact]
    public void Orphan_cleanup_removes_the_programs_tunnels_only()
    {
        var config = "[Interface]\nPrivateKey = a=\n[Peer]\nPublicKey = b=\nEndpoint = node01.service.example:51820\n";
        var user = "someone@mail.example-with-a-long-name";
        Assert.True(WgService.Connect(user, config, false, true, false, false, null, 443, null).ok);
        Directory.CreateDirectory(WgState);
        // A tunnel config this program did not make, which the cleanup must leave in place.
        File.WriteAllText(Path.Combine(WgState, "office.conf"), config);

        // The expected name is 32 characters long: the prefix "daltavio_", then the user with "@"
        // turned into "_", cut off at that length.
        Assert.Equal(["daltavio_someone_mail.example-wi"], WgService.CleanupOrphanDaltavioTunnels());
        Assert.False(WgService.IsTunnelRunning(user));
        Assert.True(File.Exists(Path.Combine(WgState, "office.conf")));
        File.Delete(Path.Combine(WgState, "office.conf"));
    }

    [Fact]
    public void WireGuard_is_looked_for_under_ProgramFiles()
    {
        // TestEnv points ProgramFiles at the repository's stubs folder, where a WireGuard install
        // is found; the temporary folder holds none.
        Assert.True(WgInstallHelper.IsInstalled());
        var stubs = Environment.GetEnvironmentVariable("ProgramFiles");
        Environment.SetEnvironmentVariable("ProgramFiles", TestEnv.Temp);
        try { Assert.False(WgInstallHelper.IsInstalled()); }
        finally { Environment.SetEnvironmentVariable("ProgramFiles", stubs); }
    }
}
