/*
 * STAND-IN for sing-box, which can't be had on these machines. It makes no network adapter and
 * moves no traffic. "sing-box run -c FILE --disable-color" reads FILE: when the file is missing,
 * is not JSON or lacks a wireguard endpoint with a private key, a peer address and a peer public
 * key, it prints a FATAL line and exits 1; else it prints what it would start and runs until it
 * is killed.
 */
using System.Text.Json.Nodes;

if (args.Length < 3 || args[0] != "run" || args[1] != "-c")
{
    Console.Error.WriteLine("FATAL usage: sing-box run -c FILE [--disable-color]");
    return 1;
}

string? Text(JsonNode? node) =>
    node is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;

try
{
    var config = JsonNode.Parse(File.ReadAllText(args[2]));
    var wg = config?["endpoints"]?.AsArray().FirstOrDefault(e => Text(e?["type"]) == "wireguard");
    var peer = wg?["peers"]?.AsArray().FirstOrDefault();
    if (wg == null) throw new InvalidDataException("no wireguard endpoint");
    if (Text(wg["private_key"]) == null) throw new InvalidDataException("endpoint[wg]: missing private key");
    if (Text(peer?["address"]) == null) throw new InvalidDataException("endpoint[wg]: missing peer address");
    if (Text(peer?["public_key"]) == null) throw new InvalidDataException("endpoint[wg]: missing peer public key");
    var tun = config?["inbounds"]?.AsArray().FirstOrDefault(i => Text(i?["type"]) == "tun");
    Console.WriteLine($"INFO stand-in: would bring up wireguard endpoint {Text(wg["tag"])} to " +
                      $"{Text(peer!["address"])}:{peer["port"]} on tun {Text(tun?["interface_name"])}; no adapter is made");
}
catch (Exception ex)
{
    Console.Error.WriteLine("FATAL[0000] " + ex.Message);
    return 1;
}

Thread.Sleep(Timeout.Infinite);
return 0;
