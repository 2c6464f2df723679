using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

// Settings.json beside the tests and the static DNS/sing-box state are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartVpn.Tests;

/// <summary>The server stand-in of stubs/, fresh for each test class, on a free local port.</summary>
public sealed class ServerFixture : IDisposable
{
    private readonly Process _server;
    public string Url { get; }

    public ServerFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var dll = Path.Combine(AppContext.BaseDirectory, "PortalServer.dll");
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --Logging:LogLevel:Default=Warning")
        {
            WorkingDirectory = AppContext.BaseDirectory,
        })!;
        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            try { http.GetAsync(Url + "/api/app/services").Wait(); break; }
            catch when (i < 200) { Thread.Sleep(100); }
        }
        File.Delete(AppConfig.FilePath);
    }

    public void Dispose()
    {
        _server.Kill(entireProcessTree: true);
        _server.Dispose();
        File.Delete(AppConfig.FilePath);
    }
}
