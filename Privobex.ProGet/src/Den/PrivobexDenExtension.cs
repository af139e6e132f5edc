using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Privobex.UPack;
using Privobex.UPack.Net;

#nullable enable

namespace Privobex.ProGet.Den;

/// <summary>
/// One version of an extension package, as the extension feed or a local extensions directory
/// lists it.
/// </summary>
public sealed class PrivobexDenExtension
{
    private PrivobexDenExtension(RemoteUniversalPackageVersion package, DateTimeOffset published)
    {
        this.Name = package.Name;
        this.Title = string.IsNullOrWhiteSpace(package.Title) ? package.Name : package.Title;
        this.Description = package.Description;
        this.IconUrl = package.Icon;
        this.Published = published;
        this.Version = package.Version;
    }

    public string Name { get; }
    /// <summary>
    /// The package title, or its name when it has none.
    /// </summary>
    public string Title { get; }
    public string? Description { get; }
    public string? IconUrl { get; }
    public DateTimeOffset Published { get; }
    public UniversalPackageVersion Version { get; }

    /// <summary>
    /// A version without a published date is rejected. Unless allProducts is set, so is one whose
    /// "products" list does not name ProGet; a package without that list is for every product.
    /// </summary>
    public static bool TryCreate(RemoteUniversalPackageVersion remoteVersion, [NotNullWhen(true)] out PrivobexDenExtension? extension, bool allProducts = false)
    {
        extension = null;
        if (remoteVersion.Published is not { } published)
            return false;

        if (!allProducts && remoteVersion.AllProperties.TryGetValue("products", out var products) && products.ValueKind == JsonValueKind.Array
            && !products.EnumerateArray().Any(p => p.ValueKind == JsonValueKind.String && string.Equals(p.GetString(), "ProGet", StringComparison.OrdinalIgnoreCase)))
            return false;

        extension = new PrivobexDenExtension(remoteVersion, published);
        return true;
    }
}
