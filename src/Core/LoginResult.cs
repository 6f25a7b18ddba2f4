namespace DALTAVIO.Core;

/// <summary>A sign-in's outcome: the node, protocol and account term the server gave, or its refusal.</summary>
public sealed record LoginResult
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public string? Server { get; set; }
    /// <summary>"wireguard" or "ikev2"; null counts as WireGuard.</summary>
    public string? Protocol { get; set; }
    public int Days { get; set; }
    public string? Expire { get; set; }
}

/// <summary>A WireGuard config issued for one node, with the peer command to wait for and the WebSocket fallback.</summary>
public sealed record WgConfigResult
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public string? Config { get; init; }
    public string? PeerCommandId { get; init; }
    public string? Server { get; init; }
    public bool WssEnabled { get; init; }
    public string? WssHost { get; init; }
    public int WssPort { get; init; }
    public string? WssPath { get; init; }
}
