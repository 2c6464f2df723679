using System.IO;

namespace SmartVpn;

public static class OpenConnectProvider
{
    /// <summary>The sing-box executable beside the program, else null.</summary>
    public static string? FindExe()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "sing-box.exe" : "sing-box");
        return File.Exists(exe) ? exe : null;
    }
}
