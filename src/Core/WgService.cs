using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DALTAVIO.Core;

/// <summary>
/// One WireGuard tunnel per account, run through WireGuard for Windows' own programs: wireguard.exe installs and
/// removes the tunnel service, wg.exe reports on it. Connect, IsTunnelRunning and Disconnect never throw.
/// </summary>
public static class WgService
{
    private const string Prefix = "daltavio_";
    private static WssRelay? _relay;

    private static string WireGuardExe => Path.Combine(WgInstallHelper.Dir, "wireguard.exe");
    private static string WgExe => Path.Combine(WgInstallHelper.Dir, "wg.exe");

    /// <summary>The account's tunnel name: only the characters WireGuard allows, at most 32 of them.</summary>
    internal static string TunnelName(string username)
    {
        var name = Regex.Replace(Prefix + username, "[^A-Za-z0-9_=+.-]", "_");
        return name.Length > 32 ? name[..32] : name;
    }

    // WireGuard names the tunnel after its config file.
    private static string ConfigPath(string username) =>
        Path.Combine(AppPaths.SettingsDir, TunnelName(username) + ".conf");

    public static (bool ok, string? error) Connect(string username, string config, bool reinstall,
        bool uninstallFirst, bool forceRefreshKeys, bool useWss, string? wssHost, int wssPort, string? wssPath)
    {
        try
        {
            var path = ConfigPath(username);
            if (uninstallFirst || reinstall)
                RemoveTunnel(TunnelName(username));
            if (forceRefreshKeys)
                File.Delete(path);
            if (useWss)
            {
                // WireGuard's UDP goes to the loopback relay, which carries it over the WebSocket.
                _relay = new WssRelay(wssHost!, wssPort, wssPath!);
                config = Regex.Replace(config, @"(?m)^\s*Endpoint\s*=.*$", $"Endpoint = 127.0.0.1:{_relay.Port}");
            }
            File.WriteAllText(path, config);
            var (code, output) = Shell.Run(WireGuardExe, "/installtunnelservice", path);
            if (code != 0)
                return (false, "WireGuard: " + output);
            // The service takes a moment to bring the tunnel up.
            for (int i = 0; i < 20; i++)
            {
                if (IsTunnelRunning(username)) return (true, null);
                Thread.Sleep(250);
            }
            return (false, "WireGuard tunnel did not start");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    public static bool IsTunnelRunning(string username) => Shell.Run(WgExe, "show", TunnelName(username)).code == 0;

    public static void Disconnect(string? username, bool uninstallTunnel)
    {
        if (string.IsNullOrWhiteSpace(username)) return;
        RemoveTunnel(TunnelName(username));
        if (uninstallTunnel)
        {
            try { File.Delete(ConfigPath(username)); } catch { }
        }
    }

    private static void RemoveTunnel(string tunnel)
    {
        Shell.Run(WireGuardExe, "/uninstalltunnelservice", tunnel);
        _relay?.Dispose();
        _relay = null;
    }

    /// <summary>Removes every running tunnel with the program's prefix and leaves the others alone.</summary>
    public static string[] CleanupOrphanDaltavioTunnels()
    {
        var (code, output) = Shell.Run(WgExe, "show", "interfaces");
        if (code != 0) return [];
        var ours = output.Split((char[])[' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Where(n => n.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)).ToArray();
        foreach (var tunnel in ours)
            RemoveTunnel(tunnel);
        return ours;
    }

    /// <summary>
    /// The tunnel runs and has had a handshake within handshakeWait (10 s when null); then the exit IP as the API
    /// server sees it.
    /// </summary>
    public static async Task<(bool ok, string? exitIp)> VerifyAsync(string? username, TimeSpan? handshakeWait = null)
    {
        if (string.IsNullOrWhiteSpace(username)) return (false, null);
        var tunnel = TunnelName(username);
        var deadline = DateTime.UtcNow + (handshakeWait ?? TimeSpan.FromSeconds(10));
        while (true)
        {
            var (code, output) = await Task.Run(() => Shell.Run(WgExe, "show", tunnel, "latest-handshakes"));
            if (code != 0) return (false, null);
            // Each line is "<peer key>\t<unix time>"; 0 means no handshake yet.
            if (output.Split('\n').Any(l => long.TryParse(l.Split('\t')[^1], out var t) && t > 0)) break;
            if (DateTime.UtcNow >= deadline) return (false, null);
            await Task.Delay(500);
        }
        return (true, await VpnService.GetPublicIpAsync());
    }

    /// <summary>Removes orphan tunnels and flushes the DNS cache; each step's outcome goes into the log.</summary>
    public static string SafeRepairNetwork()
    {
        var removed = CleanupOrphanDaltavioTunnels();
        var (code, output) = Shell.Run("ipconfig", "/flushdns");
        return $"tunnels removed: {removed.Length}; " + (code == 0 ? "DNS cache flushed" : "flushdns failed: " + output);
    }

    /// <summary>Carries each UDP datagram from WireGuard as one binary WebSocket message, and the replies back.</summary>
    private sealed class WssRelay : IDisposable
    {
        private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly ClientWebSocket _ws = new();
        private readonly CancellationTokenSource _cts = new();
        private IPEndPoint? _wireGuard;

        public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

        public WssRelay(string host, int port, string path)
        {
            _ws.ConnectAsync(new Uri($"wss://{host}:{port}/{path.TrimStart('/')}"), _cts.Token).GetAwaiter().GetResult();
            _ = Task.Run(UdpToWsAsync);
            _ = Task.Run(WsToUdpAsync);
        }

        private async Task UdpToWsAsync()
        {
            try
            {
                while (true)
                {
                    var r = await _udp.ReceiveAsync(_cts.Token);
                    _wireGuard = r.RemoteEndPoint;
                    await _ws.SendAsync(r.Buffer, WebSocketMessageType.Binary, true, _cts.Token);
                }
            }
            catch { }
        }

        private async Task WsToUdpAsync()
        {
            var buf = new byte[65536];
            try
            {
                while (true)
                {
                    int n = 0;
                    ValueWebSocketReceiveResult r;
                    do
                    {
                        r = await _ws.ReceiveAsync(buf.AsMemory(n), _cts.Token);
                        n += r.Count;
                    } while (!r.EndOfMessage);
                    if (r.MessageType == WebSocketMessageType.Close) return;
                    if (_wireGuard != null)
                        await _udp.SendAsync(buf.AsMemory(0, n), _wireGuard, _cts.Token);
                }
            }
            catch { }
        }

        public void Dispose()
        {
            _cts.Cancel();
            _udp.Dispose();
            _ws.Dispose();
        }
    }
}
