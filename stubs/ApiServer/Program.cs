// Stand-in for the service's API server, which cannot be had (it commands the VPN nodes). It does the work from
// data.json beside it: accounts and their terms, nodes with their WebSocket settings, the products' latest versions.
// Sessions, keys and peer commands live in memory; the IKEv2 root certificate is made when it starts.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

// Serves the client's HTTP API from data.json, keeping its own state in memory only for as long as
// the process runs. SignIn gates the login, config, heartbeat and logout routes: it matches the
// account name without regard to case and refuses expired terms. Login records the session that
// heartbeat requires and refreshes and that logout removes. A config request reuses the key kept
// for each account and node pair unless Reset asks for a new one, and sets the client address to
// the account's position plus two. It also issues a peer command, which /api/wg/peer reports as
// done one second later.
var data = JsonSerializer.Deserialize<Data>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")), JsonSerializerOptions.Web)!;
var ic = StringComparer.OrdinalIgnoreCase;
var sessions = new ConcurrentDictionary<string, DateTime>(ic);    // account -> last sign-in or heartbeat
var clientKeys = new ConcurrentDictionary<string, string>(ic);    // "account|node" -> private key
var peerCommands = new ConcurrentDictionary<string, DateTime>();  // id -> when the node has applied it
var nodeKeys = data.Nodes.ToDictionary(n => n.Name, _ => NewKey(), ic);
using var rootKey = RSA.Create(2048);
var root = new CertificateRequest("CN=VPN Stand-in IKEv2 Root CA", rootKey, HashAlgorithmName.SHA256,
    RSASignaturePadding.Pkcs1);
root.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
using var rootCert = root.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/api/login", (LoginRequest r) =>
{
    var (acc, error) = SignIn(r.Username, r.Password);
    if (acc == null) return Results.Json(new { ok = false, error });
    var node = string.IsNullOrEmpty(r.Server)
        ? data.Nodes.FirstOrDefault(n => !(r.Exclude ?? []).Contains(n.Name, ic))
        : data.Nodes.FirstOrDefault(n => ic.Equals(n.Name, r.Server));
    if (node == null) return Results.Json(new { ok = false, error = "No server is available" });
    sessions[acc.Username] = DateTime.UtcNow;
    return Results.Json(new
    {
        ok = true, server = node.Name, protocol = acc.Protocol,
        days = acc.Expires.DayNumber - Today().DayNumber, expire = acc.Expires.ToString("yyyy-MM-dd"),
    });
});

app.MapGet("/api/servers", () => data.Nodes.Select(n => n.Name));

app.MapPost("/api/wg/config", (ConfigRequest r) =>
{
    var (acc, error) = SignIn(r.Username, r.Password);
    if (acc == null) return Results.Json(new { ok = false, error });
    var node = data.Nodes.FirstOrDefault(n => string.IsNullOrEmpty(r.Server) || ic.Equals(n.Name, r.Server));
    if (node == null) return Results.Json(new { ok = false, error = $"Unknown server {r.Server}" });
    var slot = acc.Username + "|" + node.Name;
    var key = r.Reset ? clientKeys[slot] = NewKey() : clientKeys.GetOrAdd(slot, _ => NewKey());
    // The node applies the new peer a moment after the config is issued.
    var id = Guid.NewGuid().ToString("N");
    peerCommands[id] = DateTime.UtcNow.AddSeconds(1);
    var config = $"""
        [Interface]
        PrivateKey = {key}
        Address = 10.66.0.{Array.IndexOf(data.Accounts, acc) + 2}/32

        [Peer]
        PublicKey = {nodeKeys[node.Name]}
        Endpoint = {node.Name}:51820
        AllowedIPs = {(r.Mode == "global" ? "0.0.0.0/0" : "10.66.0.0/24")}
        PersistentKeepalive = 25

        """;
    return Results.Json(new
    {
        ok = true, config, peerCommandId = id, server = node.Name, wssEnabled = node.WssHost != null,
        node.WssHost, node.WssPort, node.WssPath,
    });
});

app.MapPost("/api/wg/peer", (PeerRequest r) =>
    Results.Json(new { done = peerCommands.TryGetValue(r.Id ?? "", out var at) && DateTime.UtcNow >= at }));

app.MapPost("/api/session/heartbeat", (Credentials r) =>
{
    var (acc, error) = SignIn(r.Username, r.Password);
    if (acc == null || !sessions.ContainsKey(acc.Username))
        return Results.Json(new { ok = false, error = error ?? "No open session" });
    sessions[acc.Username] = DateTime.UtcNow;
    return Results.Json(new { ok = true });
});

app.MapPost("/api/session/logout", (Credentials r) =>
{
    var (acc, error) = SignIn(r.Username, r.Password);
    if (acc == null || !sessions.TryRemove(acc.Username, out _))
        return Results.Json(new { ok = false, error = error ?? "No open session" });
    return Results.Json(new { ok = true });
});

app.MapGet("/api/sessions", () => sessions);

app.MapGet("/api/ip", (HttpContext c) => (c.Connection.RemoteIpAddress ?? IPAddress.None).MapToIPv4().ToString());

app.MapGet("/api/ikev2/ca", () => Results.File(rootCert.Export(X509ContentType.Cert), "application/pkix-cert"));

app.MapGet("/api/update/{product}", (string product) =>
    data.Products.TryGetValue(product, out var p)
        ? Results.Json(p)
        : Results.Json(new { error = $"Unknown product {product}" }, statusCode: 404));

app.Run();

(Account? acc, string? error) SignIn(string? username, string? password)
{
    var acc = data.Accounts.FirstOrDefault(a => ic.Equals(a.Username, username));
    if (acc == null || acc.Password != password) return (null, "Wrong username or password");
    if (acc.Expires < Today()) return (null, $"The account expired on {acc.Expires:yyyy-MM-dd}");
    return (acc, null);
}

static DateOnly Today() => DateOnly.FromDateTime(DateTime.Today);

static string NewKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

record Account(string Username, string Password, string Protocol, DateOnly Expires);
record Node(string Name, string? WssHost, int WssPort, string? WssPath);
record Product(string Version, string Url);
record Data(Account[] Accounts, Node[] Nodes, Dictionary<string, Product> Products);
record Credentials(string? Username, string? Password);
record LoginRequest(string? Username, string? Password, string[]? Exclude, string? Server);
record ConfigRequest(string? Username, string? Password, string? Server, string Mode, bool Reset);
record PeerRequest(string? Username, string? Password, string? Id);
