/*
 * Drives ApiClient, SessionApi and VpnService against the API server that the shared "api"
 * collection fixture starts. The tests check sign-in, node exclusion, WireGuard configs, sessions,
 * update lookups and the public-IP echo. The expected values follow that server's data and rules,
 * so a change to either means a change to these assertions. The tests run one at a time and share
 * the server's in-memory sessions and issued keys.
 */
using System.Net.Http.Json;
using DALTAVIO.Core;

namespace DALTAVIO.Tests;

[Collection("api")]
public class ApiClientTests(StubApi api)
{
    private const string User = "demo", Pass = "demo-pass";

    [Fact]
    public async Task Sign_in_gives_the_first_node_and_the_account_term()
    {
        var r = await ApiClient.LoginAsync(User, Pass);
        Assert.True(r.Ok, r.Error);
        // With no server asked for and nothing excluded, the server takes the first node in its
        // data, and the client is expected to hand the credentials back in the result.
        Assert.Equal(("node01.service.example", "wireguard", User, Pass), (r.Server, r.Protocol, r.Username, r.Password));
        // Days is the expiry's day number minus today's, so it stays positive until the term ends.
        Assert.True(r.Days > 0);
        Assert.Equal("2099-12-31", r.Expire);
    }

    [Fact]
    public async Task Wrong_password_and_expired_account_are_refused_with_the_servers_message()
    {
        var wrong = await ApiClient.LoginAsync(User, "nope");
        Assert.False(wrong.Ok);
        Assert.Contains("Wrong username or password", wrong.Error);
        var lapsed = await ApiClient.LoginAsync("lapsed", "lapsed-pass");
        Assert.False(lapsed.Ok);
        // The lapsed account's password matches, so SignIn fails at the expiry check, whose
        // message carries the word "expired" and the date.
        Assert.Contains("expired", lapsed.Error);
    }

    [Fact]
    public async Task Excluded_nodes_are_skipped_without_regard_to_case_until_none_is_left()
    {
        // The server compares exclusions with a comparer that ignores case, so this upper-case
        // entry still skips node01 and login moves to the next node.
        var exclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "NODE01.service.example" };
        var r = await ApiClient.LoginAsync(User, Pass, exclude);
        Assert.Equal("node02.service.example", r.Server);

        // Excluding every listed name leaves the server no node to give, and it answers "No server
        // is available".
        exclude.UnionWith(await ApiClient.FetchServersAsync());
        var none = await ApiClient.LoginAsync(User, Pass, exclude);
        Assert.False(none.Ok);
        Assert.NotNull(none.Error);
    }

    [Fact]
    public async Task A_config_is_issued_its_peer_applied_and_reset_gives_new_keys()
    {
        var wg = await ApiClient.WgConfigAsync(User, Pass, "node02.service.example", "global", reset: false);
        Assert.True(wg.Ok, wg.Error);
        Assert.Contains("AllowedIPs = 0.0.0.0/0", wg.Config);
        // WssEnabled is true because this node has a WSS host in the server's data.
        Assert.Equal(("node02.service.example", true, 443), (wg.Server, wg.WssEnabled, wg.WssPort));
        // The server marks the peer command done one second after it issues the config, so this
        // wait has to last past that second.
        Assert.True(await ApiClient.WaitPeerReadyAsync(User, Pass, wg.PeerCommandId, 1, CancellationToken.None));

        var again = await ApiClient.WgConfigAsync(User, Pass, "node02.service.example", "global", reset: false);
        var reset = await ApiClient.WgConfigAsync(User, Pass, "node02.service.example", "global", reset: true);
        // Without reset, the server hands back the key already kept for this account and node;
        // with reset, it replaces that key.
        Assert.Equal(PrivateKey(wg.Config), PrivateKey(again.Config));
        Assert.NotEqual(PrivateKey(wg.Config), PrivateKey(reset.Config));
    }

    /// <summary>
    /// Single makes sure the config holds exactly one PrivateKey line and throws otherwise, and the
    /// whole line is compared.
    /// </summary>
    private static string PrivateKey(string? config) =>
        config!.Split('\n').Single(l => l.StartsWith("PrivateKey"));

    [Fact]
    public async Task Cancelling_the_peer_wait_throws()
    {
        var wg = await ApiClient.WgConfigAsync(User, Pass, null, "global", reset: false);
        // The token fires after 200 ms, before the server reports the command done at one second,
        // so the wait ends by cancellation.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => ApiClient.WaitPeerReadyAsync(User, Pass, wg.PeerCommandId, 1, cts.Token));
    }

    [Fact]
    public async Task Heartbeat_refreshes_the_session_and_logout_ends_it()
    {
        using var http = new HttpClient();
        // /api/sessions returns the server's session map, from account to the time of its last
        // sign-in or heartbeat.
        Task<Dictionary<string, DateTime>?> Sessions() =>
            http.GetFromJsonAsync<Dictionary<string, DateTime>>(api.Url + "/api/sessions");

        await ApiClient.LoginAsync(User, Pass);
        var opened = (await Sessions())![User];
        // The pause makes the heartbeat's time strictly later than the sign-in's.
        await Task.Delay(20);
        await SessionApi.HeartbeatAsync(User, Pass);
        Assert.True((await Sessions())![User] > opened);

        await SessionApi.LogoutAsync(User, Pass);
        Assert.False((await Sessions())!.ContainsKey(User));
    }

    [Fact]
    public async Task Latest_version_is_known_for_the_launcher_only()
    {
        Assert.Equal(("1.0.0", "https://www.service.example/download", (string?)null),
            await ApiClient.LatestVersionAsync("launcher"));
        // An unknown product gets a 404 with an error body, which the client is expected to turn
        // into a null version plus the message.
        var (version, _, error) = await ApiClient.LatestVersionAsync("nothing");
        Assert.Null(version);
        Assert.Contains("Unknown product", error);
    }

    [Fact]
    public async Task Public_ip_is_the_servers_echo_and_an_unreachable_server_fails_softly()
    {
        // The server echoes the caller's address mapped to IPv4, and the test connects over
        // loopback.
        Assert.Equal("127.0.0.1", await VpnService.GetPublicIpAsync());

        // Binding port 0 gives a free port; stopping the listener leaves nothing on it, so
        // requests to that port are refused.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var closed = $"http://127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // The client takes its server address from this variable, so this points every call at the
        // dead port. The finally block restores the fixture's URL for the tests that follow.
        Environment.SetEnvironmentVariable("DALTAVIO_API_URL", closed);
        try
        {
            Assert.Null(await VpnService.GetPublicIpAsync());
            var r = await ApiClient.LoginAsync(User, Pass);
            Assert.False(r.Ok);
            Assert.NotNull(r.Error);
            Assert.Empty(await ApiClient.FetchServersAsync());
        }
        finally { Environment.SetEnvironmentVariable("DALTAVIO_API_URL", api.Url); }
    }
}
