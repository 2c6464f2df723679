/*
 * Traffic statistics of a sing-box tunnel: AddTo turns on sing-box's clash API on a free loopback
 * port of the config being built, where its /traffic and /connections figures can be read; Stop
 * forgets that address once the tunnel is gone.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace SmartVpn;

public static class SingBoxStats
{
    private static string? _controller;

    public static void AddTo(JsonObject json)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _controller = probe.LocalEndpoint.ToString();
        probe.Stop();
        json["experimental"] = new JsonObject
        {
            ["clash_api"] = new JsonObject { ["external_controller"] = _controller },
        };
    }

    public static void Stop() => _controller = null;
}
