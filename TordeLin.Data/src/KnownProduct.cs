using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable

namespace TordeLin.Data;

/// <summary>
/// The products the hub installs. Each product exists once, in AllProducts, so products compare by
/// reference.
/// </summary>
public sealed class KnownProduct
{
    private KnownProduct(string name, string code, int defaultPort)
    {
        this.Name = name;
        this.Code = code;
        this.DefaultPort = defaultPort;
    }

    public static IReadOnlyList<KnownProduct> AllProducts { get; } =
    [
        new KnownProduct("BuildMaster", "BM", 8622),
        new KnownProduct("Otter", "OT", 8626),
        new KnownProduct("ProGet", "PG", 8624)
    ];

    /// <summary>
    /// The product's package name in the feed and its display name.
    /// </summary>
    public string Name { get; }
    public string Code { get; }
    public int DefaultPort { get; }

    /// <summary>
    /// Names match case-insensitively.
    /// </summary>
    public static bool IsKnownProduct(string? name) => AllProducts.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    public override string ToString() => this.Name;
}
