using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DALTAVIO.Core;

/// <summary>
/// The service's API: sign-in and node choice, the node list, WireGuard configs and their peer commands, and the
/// latest version. Refusals and network failures come back as Ok=false with a message; only cancellation throws.
/// </summary>
public static class ApiClient
{
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;

    /// <summary>The API's base address; DALTAVIO_API_URL points it elsewhere, such as at the stand-in.</summary>
    internal static string BaseUrl =>
        (Environment.GetEnvironmentVariable("DALTAVIO_API_URL") ?? "https://api.service.example").TrimEnd('/');

    internal static async Task<T> PostAsync<T>(string path, object body, CancellationToken ct = default)
    {
        using var resp = await Http.PostAsJsonAsync(BaseUrl + path, body, Json, ct);
        // A refusal carries its message in a JSON body whatever the status code, so the body is read either way.
        return await resp.Content.ReadFromJsonAsync<T>(Json, ct)
               ?? throw new InvalidDataException($"{path}: empty reply ({(int)resp.StatusCode})");
    }

    public static async Task<LoginResult> LoginAsync(string username, string password,
        IEnumerable<string>? exclude = null, string? server = null, CancellationToken ct = default)
    {
        try
        {
            var r = await PostAsync<LoginResult>("/api/login",
                new { username, password, exclude = exclude ?? [], server }, ct);
            return r with { Username = username, Password = password };
        }
        // A timeout also arrives as a cancellation; only the caller's own token is let through.
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return new LoginResult { Ok = false, Error = ex.Message, Username = username, Password = password };
        }
    }

    public static async Task<List<string>> FetchServersAsync()
    {
        try { return await Http.GetFromJsonAsync<List<string>>(BaseUrl + "/api/servers", Json) ?? []; }
        catch { return []; }
    }

    public static async Task<WgConfigResult> WgConfigAsync(string username, string password, string? server,
        string mode, bool reset)
    {
        try
        {
            return await PostAsync<WgConfigResult>("/api/wg/config",
                new { username, password, server, mode, reset });
        }
        catch (Exception ex) { return new WgConfigResult { Ok = false, Error = ex.Message }; }
    }

    /// <summary>
    /// Polls until the node has applied the peer command, or until 5 s per attempt have passed. True when it was
    /// applied; false without an id or when the time ran out.
    /// </summary>
    public static async Task<bool> WaitPeerReadyAsync(string username, string password, string? peerCommandId,
        int attempt, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(peerCommandId)) return false;
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(5 * Math.Max(1, attempt));
        while (true)
        {
            try
            {
                var r = await PostAsync<JsonElement>("/api/wg/peer",
                    new { username, password, id = peerCommandId }, ct);
                if (r.TryGetProperty("done", out var done) && done.GetBoolean()) return true;
            }
            catch (Exception) when (!ct.IsCancellationRequested) { }
            if (DateTime.UtcNow >= deadline) return false;
            await Task.Delay(500, ct);
        }
    }

    /// <summary>The product's latest version and download address, or the reason the check failed.</summary>
    public static async Task<(string? version, string? url, string? error)> LatestVersionAsync(string product)
    {
        try
        {
            using var resp = await Http.GetAsync($"{BaseUrl}/api/update/{Uri.EscapeDataString(product)}");
            var r = await resp.Content.ReadFromJsonAsync<JsonElement>(Json);
            if (!resp.IsSuccessStatusCode)
                return (null, null, r.TryGetProperty("error", out var e) ? e.GetString() : resp.ReasonPhrase);
            return (r.GetProperty("version").GetString(), r.GetProperty("url").GetString(), null);
        }
        catch (Exception ex) { return (null, null, ex.Message); }
    }
}
