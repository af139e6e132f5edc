using System.Collections.Generic;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Licenses;

/// <summary>
/// JSON shape for license definitions; list leaves empty collections as null, and update treats a
/// null collection as "leave unchanged".
/// </summary>
internal sealed class LicenseInfo
{
    public int? Id { get; init; }
    public required string Code { get; init; }
    public string? Title { get; init; }
    public IReadOnlyList<string>? Spdx { get; init; }
    public IReadOnlyList<string>? Urls { get; init; }
    public IReadOnlyList<string>? Hashes { get; init; }
    public IReadOnlyList<string>? PackageNames { get; init; }
    public IReadOnlyList<string>? Purls { get; init; }
}
