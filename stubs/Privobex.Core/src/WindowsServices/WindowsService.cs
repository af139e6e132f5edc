// Stands in for Privobex.WindowsServices.WindowsService from the maker's Windows services library:
// an installed Windows service's settings as the service control manager records them; services are
// created, described and deleted through the service control manager's own tool (sc.exe).
using System.Diagnostics;
using Microsoft.Win32;

namespace Privobex.WindowsServices;

public sealed class WindowsService : IDisposable
{
    private readonly string name;

    private WindowsService(string name, string? userAccountName)
    {
        this.name = name;
        this.UserAccountName = userAccountName;
    }

    public string? UserAccountName { get; }
    /// <summary>
    /// Setting it changes the description the service control manager shows.
    /// </summary>
    public string? Description
    {
        set => RunSc("description", this.name, value ?? string.Empty);
    }

    /// <summary>
    /// Null when no service of that name is installed, which is always so off Windows.
    /// </summary>
    public static WindowsService? GetService(string name)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name);
        return key != null ? new WindowsService(name, key.GetValue("ObjectName") as string) : null;
    }
    /// <summary>
    /// Installs a service that starts automatically and runs <paramref name="path"/> (the
    /// executable and its arguments) as <paramref name="user"/>.
    /// </summary>
    public static WindowsService CreateService(string name, string displayName, string path, string user, string? password)
    {
        var args = new List<string> { "create", name, "binPath=", path, "DisplayName=", displayName, "start=", "auto", "obj=", user };
        if (password != null)
            args.AddRange(["password=", password]);

        RunSc([.. args]);
        return new WindowsService(name, user);
    }

    public void Delete() => RunSc("delete", this.name);

    /// <summary>
    /// The settings are read when the service is opened, so nothing is left open.
    /// </summary>
    public void Dispose()
    {
    }

    private static void RunSc(params string[] arguments)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Windows services are available only on Windows.");

        var startInfo = new ProcessStartInfo("sc.exe") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var a in arguments)
            startInfo.ArgumentList.Add(a);

        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"sc {arguments[0]} failed ({process.ExitCode}): {output.Trim()}");
    }
}
