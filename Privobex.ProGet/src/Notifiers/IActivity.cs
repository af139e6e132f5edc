using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Vulnerabilities;

#nullable enable

namespace Privobex.ProGet.Notifiers;

/// <summary>
/// Something that happened which notifiers may be told about; FeedId is null for activities that
/// belong to no feed, which only notifiers for all feeds receive.
/// </summary>
public interface IActivity
{
    FeedId? FeedId { get; }
}

/// <summary>
/// An event done by a user, named by its event code (see Domains.NotifierPackageEventTypes).
/// </summary>
public interface IEventActivity : IActivity
{
    string? UserName { get; }
    string? EventCode { get; }
    IReadOnlyDictionary<string, string?> EventDetails { get; }
}

/// <summary>
/// An activity about one package. GetProperty reads a named property of the package; unless an
/// activity supplies its own, it reads the package metadata.
/// </summary>
public interface IPackageActivity : IActivity
{
    IPackageMetadata PackageMetadata { get; }

    object? GetProperty(string name) => this.PackageMetadata is { } package && package.TryGetProperty(name, out var value) ? value : null;
}

/// <summary>
/// A vulnerability found in a package.
/// </summary>
public interface IVulnerabilityActivity : IPackageActivity
{
    PgvdVulnerability Vulnerability { get; }
}

/// <summary>
/// A package found noncompliant, with the analysis result and its details.
/// </summary>
public interface IPackageComplianceActivity : IPackageActivity
{
    string? ComplianceResult { get; }
    string? ComplianceDetails { get; }
}

/// <summary>
/// A project build that has open issues.
/// </summary>
public interface IBuildActivity : IActivity
{
    ProjectBuilds_Extended Build { get; }
    IList<ProjectIssues_Extended> Issues { get; }
}

/// <summary>
/// API keys with an expiration date.
/// </summary>
public interface IApiKeyActivity : IActivity
{
    IList<Data.Tables.ApiKeys> ApiKeys { get; }
}
