/*
 * Defines a feed that stores Terraform modules as zip-based universal packages. The package name
 * is "moduleName.provider" and the namespace is the group, matching the split done by
 * TerraformUPackManifest. Module lookups build that name and call the base feed's queries with
 * skipFilter set. Each stored row is wrapped as a LocalPackage, which reads module fields from its
 * parsed manifest.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Data.Tables;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.UPack;
using Privobex.UPack.Packaging;

namespace Privobex.ProGet.Feeds.Terraform;

public sealed class TerraformFeed
    : PackageFeed<FeedPackageVersions_Extended, SemanticVersion2, TerraformUPackManifest, ITerraformModule, TerraformConnector>
{
    public override IEnumerable<string> PackageFileExtensions { get; } = [".zip"];

    public TerraformFeed(Data.Tables.Feeds f) : base(f)
    {
    }

    public override string DefaultRootStoragePath => ProGetConfig.Storage.TerraformPackagesLibrary;
    public override bool HasMultiplePackagesPerVersion => false;
    protected override PackageFileArchiveType ArchiveType => PackageFileArchiveType.Zip;

    /// <summary>
    /// The feed name is URL-escaped, and "__" is appended after it.
    /// </summary>
    public override string RelativeFeedApiUrl => "/terraform/" + Uri.EscapeDataString(this.FeedName) + "__";

    /// <summary>
    /// The result holds a host and a port but no scheme.
    /// </summary>
    public override string ApiEndpointUrl
    {
        get
        {
            string baseUrl;
            if (Uri.TryCreate(this.ProGetBaseUrl, UriKind.Absolute, out var parsedBaseUrl))
            {
                // The port appears only when it is not the default for the scheme. For example,
                // host h on port 8443 gives "h:8443", and on port 443 over https just "h".
                baseUrl = parsedBaseUrl.IsDefaultPort ? parsedBaseUrl.Host : $"{parsedBaseUrl.Host}:{parsedBaseUrl.Port}";
            }
            else
            {
                // A base URL that is not absolute still produces a value rather than throwing.
                baseUrl = "UNKNOWN";
            }
            return baseUrl + "/" + this.FeedName + "__";
        }
    }

    /// <summary>
    /// Joins moduleName and provider with "." so the name matches what the manifest constructor
    /// splits apart.
    /// </summary>
    public IAsyncEnumerable<ITerraformModule> GetModuleVersionsAsync(string @namespace, string moduleName, string provider, CancellationToken cancellationToken = default)
        => this.GetPackagesAsync(new PackageNameId(this.FeedType, moduleName + "." + provider, @namespace), skipFilter: true, cancellationToken: cancellationToken);
    public Task<ITerraformModule?> GetModuleAsync(string @namespace, string moduleName, string provider, string version, CancellationToken cancellationToken = default)
        => this.GetPackageAsync(new PackageVersionId(new PackageNameId(this.FeedType, moduleName + "." + provider, @namespace), version), skipFilter: true, cancellationToken: cancellationToken);

    protected override ITerraformModule GetLocalPackage(FeedPackageVersions_Extended row) => new LocalPackage(row);
    /// <summary>
    /// For example, group "infra", name "vpc.aws" and version 1.0.0 give
    /// "infra/vpc.aws/vpc.aws-1.0.0.upack".
    /// </summary>
    protected override string GetStoragePath(PackageVersionId purl)
        => $"{purl.Name.Group}/{purl.Name.Name}/{purl.Name.Name}-{purl.Version}.upack";

    private sealed class LocalPackage(FeedPackageVersions_Extended row) : LocalPackageMetadata(row), ITerraformModule
    {
        string ITerraformModule.Provider => this.Manifest.Provider;
        string ITerraformModule.ModuleName => this.Manifest.ModuleName;
        string? IPackageMetadata.Summary => this.Manifest.Summary;
        /// <summary>
        /// The description is always empty here; the manifest's readme is exposed through Readme
        /// instead.
        /// </summary>
        FormattedText? IPackageMetadata.Description => null;
        /// <summary>
        /// The readme is always tagged as Markdown, even when Manifest.Readme is null.
        /// </summary>
        FormattedText? ITerraformModule.Readme => new(this.Manifest.Readme, TextFormat.Markdown);
    }
}
