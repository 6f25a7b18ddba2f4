/*
 * Finds wireguard.exe under Dir and, when it is missing, downloads the MSI that matches the OS
 * architecture into the temp folder and runs msiexec quietly. EnsureInstalledAsync returns at once
 * when the program is already there. Download and install failures come back as (false, message)
 * instead of throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DALTAVIO.Core;

/// <summary>Finds WireGuard for Windows and installs it from WireGuard's own MSI when it is missing.</summary>
public static class WgInstallHelper
{
    private const string MsiVersion = "0.5.3";

    /// <summary>WireGuard's folder under ProgramFiles; the variable is read each time so a run can point it elsewhere.</summary>
    internal static string Dir => Path.Combine(
        Environment.GetEnvironmentVariable("ProgramFiles")
        ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard");

    public static bool IsInstalled() => File.Exists(Path.Combine(Dir, "wireguard.exe"));

    public static async Task<(bool ok, string? error)> EnsureInstalledAsync()
    {
        if (IsInstalled()) return (true, null);
        try
        {
            // Any architecture other than Arm64 or X86, X64 included, takes the amd64 package.
            var arch = RuntimeInformation.OSArchitecture switch
            {
                Architecture.Arm64 => "arm64",
                Architecture.X86 => "x86",
                _ => "amd64",
            };
            var msi = Path.Combine(Path.GetTempPath(), $"wireguard-{arch}-{MsiVersion}.msi");
            using (var http = new HttpClient())
                await File.WriteAllBytesAsync(msi, await http.GetByteArrayAsync(
                    $"https://download.wireguard.com/windows-client/wireguard-{arch}-{MsiVersion}.msi"));
            var (code, output) = await Task.Run(() => Shell.Run("msiexec", "/i", msi, "/qn", "DO_NOT_LAUNCH=1"));
            // Success is judged by whether wireguard.exe exists afterwards, not by msiexec's exit
            // code; the code and output are used only in the failure message.
            return IsInstalled() ? (true, null) : (false, $"WireGuard install failed ({code}): {output}");
        }
        catch (Exception ex)
        {
            return (false, "WireGuard download failed: " + ex.Message);
        }
    }
}
