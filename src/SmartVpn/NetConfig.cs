using Microsoft.Win32;

namespace SmartVpn;

public static class NetConfig
{
    /// <summary>
    /// Writes the adapter's static IPv4 name servers ("" = automatic) into its TCP/IP registry
    /// key. A failure is logged, never thrown.
    /// </summary>
    public static void SetDnsServersInRegistry(string interfaceId, string servers, Action<string>? log)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("no Windows registry here");
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{interfaceId}", writable: true)
                ?? throw new InvalidOperationException("interface key not found");
            key.SetValue("NameServer", servers, RegistryValueKind.String);
            log?.Invoke($"[dns] registry NameServer of {interfaceId} set to '{servers}'");
        }
        catch (Exception ex)
        {
            log?.Invoke($"[dns] registry write for {interfaceId} failed: {ex.Message}");
        }
    }
}
