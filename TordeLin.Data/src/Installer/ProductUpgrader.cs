using System;
using System.Collections.Generic;
using TordeLin.Data;

#nullable enable

namespace TordeLin.Installer;

/// <summary>
/// Installs the chosen version over an installed product, in its own folder and with the settings
/// read from that installation.
/// </summary>
public sealed class ProductUpgrader : ProductInstaller
{
    private readonly InstalledProduct product;

    public ProductUpgrader(InstalledProduct product) : base(product) => this.product = product;

    protected override Dictionary<string, string> GetArguments() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["TargetDirectory"] = this.product.TargetPath ?? string.Empty,
        ["ConnectionString"] = this.product.ConnectionString ?? string.Empty,
        ["DatabaseName"] = this.product.DatabaseName ?? string.Empty,
        ["UsePostgres"] = this.product.UsingPostgres.ToString(),
        ["UserAccount"] = this.product.ServiceUserName ?? string.Empty,
        ["UseIIS"] = (this.product.ConfigFile?.UseIIS == true).ToString()
    };
}
