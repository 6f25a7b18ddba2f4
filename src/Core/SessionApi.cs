using System.Text.Json;
using System.Threading.Tasks;

namespace DALTAVIO.Core;

/// <summary>The session's heartbeat and logout; neither throws, since the windows fire them unawaited.</summary>
public static class SessionApi
{
    public static Task HeartbeatAsync(string username, string password) =>
        SendAsync("/api/session/heartbeat", username, password);

    public static Task LogoutAsync(string username, string password) =>
        SendAsync("/api/session/logout", username, password);

    private static async Task SendAsync(string path, string username, string password)
    {
        try { await ApiClient.PostAsync<JsonElement>(path, new { username, password }); }
        catch { }
    }
}
