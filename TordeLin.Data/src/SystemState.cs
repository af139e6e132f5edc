using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

#nullable enable

namespace TordeLin.Data;

/// <summary>
/// What the install pages need to know about this machine: whether IIS is installed and the names
/// of the local SQL Server instances. Both are read from the Windows registry; elsewhere there are
/// neither.
/// </summary>
public sealed class SystemState
{
    private SystemState()
    {
    }

    public static SystemState Instance { get; } = new SystemState();

    public bool HasIIS { get; private set; }
    /// <summary>
    /// Instance names, "MSSQLSERVER" for the default instance; empty until a refresh that includes
    /// them.
    /// </summary>
    public IReadOnlyList<string> SqlServers { get; private set; } = [];

    /// <summary>
    /// An install looks for SQL Server instances too; an upgrade keeps its product's database and
    /// needs only the IIS check.
    /// </summary>
    public Task RefreshAsync(bool includeSqlServers) => Task.Run(() =>
    {
        if (!OperatingSystem.IsWindows())
            return;

        using (var iis = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
            this.HasIIS = iis?.GetValue("MajorVersion") != null;

        if (includeSqlServers)
        {
            using var instances = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
            this.SqlServers = instances?.GetValueNames().ToList() ?? [];
        }
    });
}
