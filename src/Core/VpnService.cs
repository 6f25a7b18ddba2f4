using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DALTAVIO.Core;

/// <summary>
/// The public address, other VPNs that hold the default route, and IKEv2 through Windows' own VPN client under one
/// entry of the program's. Nothing here throws to the window: a failed command becomes its message, false or null.
/// </summary>
public static class VpnService
{
    private const string Entry = "DALTAVIO";

    /// <summary>This machine's public address as the API server sees it; null on any failure.</summary>
    public static async Task<string?> GetPublicIpAsync()
    {
        try { return (await ApiClient.Http.GetStringAsync(ApiClient.BaseUrl + "/api/ip")).Trim(); }
        catch { return null; }
    }

    /// <summary>Another VPN adapter that is up and carries a default gateway, other than this program's tunnel.</summary>
    public static (bool conflict, string warning) DetectRouteConflicts()
    {
        try
        {
            var lines = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && !n.Name.StartsWith("daltavio_", StringComparison.OrdinalIgnoreCase)
                            && (n.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel
                                || new[] { "VPN", "TAP", "WireGuard" }.Any(w =>
                                    n.Description.Contains(w, StringComparison.OrdinalIgnoreCase)))
                            && n.GetIPProperties().GatewayAddresses.Count > 0)
                .Select(n => $"{n.Name} ({n.Description})")
                .ToArray();
            return (lines.Length > 0, string.Join("\n", lines));
        }
        catch { return (false, ""); }
    }

    /// <summary>Creates the IKEv2 entry for the server, or points the existing entry at it.</summary>
    public static bool EnsureVpnConnection(string server)
    {
        var s = server.Replace("'", "''");
        var script =
            $"if (Get-VpnConnection -Name '{Entry}' -ErrorAction SilentlyContinue) " +
            $"{{ Set-VpnConnection -Name '{Entry}' -ServerAddress '{s}' -Force }} " +
            $"else {{ Add-VpnConnection -Name '{Entry}' -ServerAddress '{s}' -TunnelType Ikev2 " +
            "-AuthenticationMethod EAP -EncryptionLevel Required -RememberCredential -Force }";
        return Shell.Run("powershell", "-NoProfile", "-NonInteractive", "-Command", script).code == 0;
    }

    /// <summary>Dials the entry; what rasdial printed, which the window shows when the link is not up.</summary>
    public static string Connect(string username, string password) =>
        Shell.Run("rasdial", Entry, username, password).output;

    public static void ForceDisconnectAndWait(int maxWaitMs)
    {
        Shell.Run("rasdial", Entry, "/disconnect");
        var deadline = DateTime.UtcNow.AddMilliseconds(maxWaitMs);
        while (IsListed() && DateTime.UtcNow < deadline)
            System.Threading.Thread.Sleep(200);
    }

    public static async Task<(bool up, string? status, string? exitIp)> VerifyConnectionAsync()
    {
        var (code, output) = await Task.Run(() => Shell.Run("rasdial"));
        bool up = code == 0 && Listed(output);
        return (up, output, up ? await GetPublicIpAsync() : null);
    }

    // rasdial without arguments lists the connected entries, one a line.
    private static bool IsListed()
    {
        var (code, output) = Shell.Run("rasdial");
        return code == 0 && Listed(output);
    }

    private static bool Listed(string rasdialOutput) =>
        rasdialOutput.Split('\n').Any(l => l.Trim().Equals(Entry, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether the API server's IKEv2 root certificate is in the machine's trusted roots.</summary>
    public static bool IsCertInstalled(string? server)
    {
        if (string.IsNullOrWhiteSpace(server)) return false;
        try
        {
            using var ca = FetchRootCert();
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates.Find(X509FindType.FindByThumbprint, ca.Thumbprint, false).Count > 0;
        }
        catch { return false; }
    }

    /// <summary>Adds the API server's IKEv2 root certificate to the machine's trusted roots.</summary>
    public static bool InstallCert()
    {
        try
        {
            using var ca = FetchRootCert();
            using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(ca);
            return true;
        }
        catch { return false; }
    }

    private static X509Certificate2 FetchRootCert() =>
        X509CertificateLoader.LoadCertificate(
            ApiClient.Http.GetByteArrayAsync(ApiClient.BaseUrl + "/api/ikev2/ca").GetAwaiter().GetResult());
}
