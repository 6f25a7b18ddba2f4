using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

// The tests share environment variables and the stand-ins' state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DALTAVIO.Tests;

/// <summary>Points the settings folder, WireGuard's folder and the WireGuard stand-in's state at temporary folders.</summary>
internal static class TestEnv
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly string Temp = Directory.CreateTempSubdirectory("daltavio-tests-").FullName;

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Temp, "config")).FullName);
        Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(Root, "stubs"));
        Environment.SetEnvironmentVariable("WG_STUB_STATE", Path.Combine(Temp, "wg"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Temp, true);
    }

    private static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "DALTAVIO.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/'))!);
}

/// <summary>The API stand-in, started once on a free loopback port; DALTAVIO_API_URL points the client at it.</summary>
public sealed class StubApi : IDisposable
{
    private readonly Process _server;
    public string Url { get; }

    public StubApi()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // Built beside this project's output: bin/<configuration>/net10.0.
        var configuration = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
        var dll = Path.Combine(TestEnv.Root, "stubs/ApiServer/bin", configuration!, "net10.0/ApiServer.dll");
        var psi = new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--urls", Url } };
        psi.Environment["Logging__LogLevel__Default"] = "Warning";
        _server = Process.Start(psi)!;
        Environment.SetEnvironmentVariable("DALTAVIO_API_URL", Url);
        using var http = new HttpClient();
        for (int i = 0; ; i++)
        {
            try { http.GetStringAsync(Url + "/api/servers").GetAwaiter().GetResult(); return; }
            catch when (i < 100) { Thread.Sleep(200); }
        }
    }

    public void Dispose() => _server.Kill(true);
}

[CollectionDefinition("api")]
public class ApiCollection : ICollectionFixture<StubApi> { }
