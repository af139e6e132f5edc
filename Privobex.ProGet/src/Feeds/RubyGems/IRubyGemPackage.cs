/*
 * Describes the metadata of a gem package: its gemspec, platform, URLs and two dependency lists.
 * It supplies DependencyGroups to IPackageMetadata from those lists.
 */
namespace Privobex.ProGet.Feeds.RubyGems;

public interface IRubyGemPackage : IPackageMetadata
{
    RubyGemSpec GemSpec { get; }
    string? Platform { get; }
    string? RubyVersion { get; }
    string? RubyGemsVersion { get; }
    string? Authors { get; }
    HexString? Hash { get; }
    long? TotalDownloadCount { get; }
    IReadOnlyDictionary<string, string>? Metadata { get; }
    DateTime Created { get; }

    IEnumerable<RubyGemPackageDependency>? RuntimeDependencies { get; }
    IEnumerable<RubyGemPackageDependency>? DevelopmentDependencies { get; }
    /// <summary>
    /// Always yields two groups, development first, and a null list becomes an empty group.
    /// </summary>
    IReadOnlyCollection<DisplayableDependencyGroup> IPackageMetadata.DependencyGroups => [
        new DisplayableDependencyGroup("Development Dependencies", this.DevelopmentDependencies ?? []),
        new DisplayableDependencyGroup("Runtime Dependencies", this.RuntimeDependencies ?? []),
    ];

    string? DocumentationUrl { get; }
    string? HomepageUrl { get; }
    string? MailingListUrl { get; }
    string? ProjectUrl { get; }
    string? SourceCodeUrl { get; }
    string? WikiUrl { get; }
    string? BugTrackerUrl { get; }
}
