/*
 * Carries a remote package's required license declaration plus optional, nullable deprecation and
 * listing values, all set only at initialization.
 */
using Privobex.ProGet.Licenses;

#nullable enable

namespace Privobex.ProGet.RMetadata;

public sealed class RemotePackageMetadata
{
    public required PackageLicenseDeclaration License { get; init; }
    public bool? Deprecated { get; init; }
    public string? DeprecatedReason { get; init; }
    public bool? Listed { get; init; }
}
