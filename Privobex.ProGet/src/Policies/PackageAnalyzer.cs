/*
 * Decides whether a package version in a feed complies with the feed's policies and, for
 * downloads, whether it must be blocked. The static entry points run a fresh analyzer, while
 * AnalyzeAsync wraps the same internal path and turns any exception into an error report. That
 * path reuses a recent stored result for local or cached packages. Otherwise it refreshes remote
 * metadata, gathers licenses and vulnerabilities when the feed enables them, and evaluates the
 * feed's policies. Results for stored packages are written back, and newly noncompliant ones
 * trigger notifications, while the instance serves as its own log sink.
 */
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Notifiers;
using Privobex.ProGet.RMetadata;
using Privobex.ProGet.Vulnerabilities;

namespace Privobex.ProGet.Policies;

public sealed class PackageAnalyzer : ILogSink
{
    /// <summary>
    /// When true, every assessment is loaded once into cachedAssessments and joined in memory with
    /// each package's vulnerabilities, so one instance can serve many analyses.
    /// </summary>
    private readonly bool multiPackageAnalysis;
    /// <summary>
    /// Filled lazily on the first vulnerability scan in multi-package mode and not reloaded for the
    /// life of this instance.
    /// </summary>
    private IReadOnlyList<PgvdAssessments_Extended>? cachedAssessments;

    public PackageAnalyzer(bool multiPackageAnalysis = false) => this.multiPackageAnalysis = multiPackageAnalysis;

    /// <summary>
    /// Returns null to allow the download or a reason to block it. A known-malicious package is
    /// blocked unless AllowOverride is exactly true. An explicit override then decides, and after
    /// that the feed's setting applies, falling back to the global one when the feed's indicator is
    /// null. A full analysis runs only when none of these has decided.
    /// </summary>
    public static async ValueTask<string?> GetDownloadBlockReasonAsync(IPackageFeed feed, IPackageMetadata package, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);

        if (MaliciousPackageMan.IsKnownMaliciousPackage(package.PUrl) && package.AllowOverride != true)
        {
            return "Package is known to contain malicious code.";
        }

        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            return null;

        if (package.AllowOverride != null)
        {
            // override 'Block': always block;
            // override 'Allow': do not check noncompliance, always download
            return package.AllowOverride == false ? "Package is configured to be always blocked." : null;
        }


        if ((bool)(feed.Data.AllowNoncompliant_Indicator ?? (YNIndicator)ProGetConfig.Feeds.AllowNoncompliantDownloads))
        {
            return null;
        }

        var report = await AnalyzePackageAsync(feed, package, cancellationToken).ConfigureAwait(false);
        // Blocks when the result is Noncompliant or ranks above it in the enum, using the report's
        // details as the reason.
        return (report.Result >= ComplianceAnalysisResult.Noncompliant) ? report.ResultDetails : null;
    }
    /// <summary>
    /// Uses a single-package analyzer, so there is no assessment cache, and alwaysReanalyze is
    /// false, so a recent stored result can be returned. Unlike AnalyzeAsync, exceptions propagate
    /// to the caller.
    /// </summary>
    public static Task<PackageAnalysisReport> AnalyzePackageAsync(IPackageFeed feed, IPackageMetadata package, CancellationToken cancellationToken)
    {
        var analyzer = new PackageAnalyzer();
        return analyzer.AnalyzePackageInternalAsync(feed, package, false, feed.GetLatestPatchVersion, cancellationToken);
    }
    /// <summary>
    /// Any exception, including cancellation, is returned as an Error report instead of being
    /// thrown.
    /// </summary>
    public async Task<PackageAnalysisReport> AnalyzeAsync(IPackageFeed feed, IPackageMetadata package, bool alwaysReanalyze, Func<PackageVersionId, PackageVersion>? getLocalLatestPatchVersion, CancellationToken cancellationToken = default)
    {
        try
        {
            return await this.AnalyzePackageInternalAsync(feed, package, alwaysReanalyze, getLocalLatestPatchVersion, cancellationToken);
        }
        catch (Exception ex)
        {
            return new PackageAnalysisReport.Error(ex);
        }
    }

    private async Task<PackageAnalysisReport> AnalyzePackageInternalAsync(IPackageFeed feed, IPackageMetadata package, bool alwaysReanalyze, Func<PackageVersionId, PackageVersion>? getLocalLatestPatchVersion, CancellationToken cancellationToken)
    {
        // Id!.Value throws if the database id is still null after EnsureDatabaseId.
        var packageId = package.PUrl.EnsureDatabaseId().Id!.Value;
        var locallyStored = package.PackageState is FeedPackageState.Local or FeedPackageState.Cached;

        var log = this;

        // reuse the previous analysis of cached or direct-uploaded packages if it was made after the last policy change
        if (locallyStored && !alwaysReanalyze)
        {
            var previousAnalysis = DB.FeedPackageVersions_GetAnalysis(feed.FeedId, packageId);
            // Requires the analysis to be more than five minutes newer than the last policy
            // update. For example, with a policy update at 9:54, an analysis at 10:00 qualifies
            // (9:55 > 9:54), but one at 9:58 does not.
            if (previousAnalysis is not null && previousAnalysis.Analysis_Date.AddMinutes(-5) > feed.Data.LastPolicyUpdate_Date)
            {
                log.LogInformation($"Analysis skipped due to recent analysis ({previousAnalysis.Analysis_Date}).");
                return new PackageAnalysisReport.Cached(previousAnalysis);
            }

        }

        log.LogInformation($"Package \"{package.PUrl}\" will analyzed with {(locallyStored ? "local data" : "remote metadata")}");
        // A caller-supplied lookup takes precedence over the feed's own.
        Func<PackageVersionId, PackageVersion> getLatestPatchVersion = getLocalLatestPatchVersion ?? feed.GetLatestPatchVersion;
        // Only packages with an origin URL refresh remote metadata. If that fetch succeeds,
        // latest-patch lookups switch to the remote metadata.
        if (!string.IsNullOrWhiteSpace(package.OriginUrl))
        {
            bool fetchedRemotePackageMetadata;
            if (package.LocalPackageInfo != null)
            {
                fetchedRemotePackageMetadata = await RMetadataMan.UpdateConnectorOriginPackageAsync(package.LocalPackageInfo, log).ConfigureAwait(false);
            }
            else
            {
                var rMetadata = await RMetadataMan.GetRMetadataAsync(package.PUrl, log).ConfigureAwait(false);
                fetchedRemotePackageMetadata = rMetadata != null;
            }
            if (fetchedRemotePackageMetadata)
                getLatestPatchVersion = purl => RMetadataMan.GetLatestPatchVersion(purl, log);
        }

        // search for licensing information (requires feed configuration)
        List<LicenseMan.FoundLicense>? licenses;
        // Null here means detection did not run, while an empty list means it ran and found
        // nothing; policies receive whichever applies.
        if (feed.TypeInfo.SupportsLicenses && feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.LicenseDetection))
        {
            log.LogDebug($"Detecting licenses for \"{package.PUrl.WithoutQualifier()}\"...");

            licenses = await LicenseMan.FindLicensesAsync(package, feed.GetBestLicenseFileWithinPackageAsync)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // Licenses are recorded against the package before any policy is evaluated.
            await DB.Packages_RecordPackageLicensesAsync(packageId, licenses).ConfigureAwait(false);

            log.LogInformation($"Found {licenses.Count} licenses: {string.Join(", ", licenses.Select(l => l.Definition.Code))}");
        }
        else
        {
            licenses = null;
        }

        // search for vulnerability information (requires feed configuration)
        List<PgvdVulnerability>? vulnerabilities;
        if (feed.TypeInfo.SupportsVulnerabilities && feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning))
        {
            log.LogDebug($"Detecting vulnerabilities for \"{package.Name}\" version \"{package.Version}\"...");

            var enumerable = VulnerabilityMan.EnumerateVulnerabilitiesForPackageVersion(package.PUrl);
            if (multiPackageAnalysis)
            {
                // if performing many analyses at once, cache them and join them in code
                if (this.cachedAssessments == null)
                {
                    log.LogDebug("Caching all assessments...");
                    this.cachedAssessments = DB.PgvdAssessments_GetAssessments().AsReadOnly();
                }

                // Attaches to each ProGetVulnerability the cached assessments with a matching
                // Vulnerability_Id, while other vulnerability types pass through unchanged. The
                // query stays deferred until ToList below.
                enumerable = enumerable
                    .Select(v => new { Vulnerability = v, ProGetVulnerability = v as ProGetVulnerability })
                    .Select(x => new
                    {
                        Item = x,
                        Assessments = this.cachedAssessments
                            .Select(ass => new { Assessment = ass, x.ProGetVulnerability })
                            .Where(c => c.ProGetVulnerability != null)
                            .Where(c => c.Assessment.Vulnerability_Id == c.ProGetVulnerability!.VulnerabilityId)
                            .Select(c => new ProGetAssessment(c.Assessment))
                    })
                    .Select(x => x.Item.ProGetVulnerability?.WithAssessments(x.Assessments) ?? x.Item.Vulnerability);
            }

            // Enumeration and the assessment join actually run here.
            vulnerabilities = enumerable.ToList();
            log.LogInformation($"Found {vulnerabilities.Count} vulnerabilities.");
        }
        else
        {
            vulnerabilities = null;
        }

        // find and analyze policies
        log.LogDebug("Searching policies associated with feed \"" + feed.FeedName + "\"...");
        var policies = PolicyMan.GetFeedPolicies(feed.FeedId);

        // The singular label is used only for exactly one policy, so zero prints "policies".
        var policyLabel = policies.Count == 1 ? "policy" : "policies";
        log.LogInformation($"Found {policies.Count} {policyLabel} to use for analysis.");

        // The latest-patch lookup is passed as a delegate, so it runs only if the policy analysis
        // invokes it.
        var report = PolicyMan.AnalyzePackage(policies, package, licenses, vulnerabilities, null, () => getLatestPatchVersion(package.PUrl), log);

        if (locallyStored)
        {
            // Only exactly Noncompliant triggers notifications, not results ranked above it.
            if (report.Result == ComplianceAnalysisResult.Noncompliant)
            {
                // The stored result must be read before it is overwritten below, otherwise the
                // comparison would always see the new code.
                var previousAnalysis = await DB.FeedPackageVersions_GetAnalysisAsync(feed.FeedId, package.PUrl.Id);
                if (previousAnalysis?.Result_Code != report.ResultCode)
                {
                    // send notification if the package is _newly_ noncompliant; this prevents the need to constantly reanalyze every package (which would be very taxing on the server)
                    NotifierMan.SendNoncompliantPackageNotificationsAsync(feed, package, report, cancellationToken);
                }
            }

            // Stored details are cut to 1000 characters, and remote-only packages are never
            // stored.
            DB.FeedPackageVersions_SetAnalysis(feed.FeedId, packageId, report.ResultCode, report.ResultDetails?.Truncate(1000));
        }

        return report;
    }
    public event EventHandler<LogMessageEventArgs>? MessageLogged;

    /// <summary>
    /// Forwards every message logged through this analyzer to subscribers, and when none are
    /// attached the message is dropped.
    /// </summary>
    void ILogSink.Log(IMessage message) => this.MessageLogged?.Invoke(this, new LogMessageEventArgs(message.Level, message.Message, message.Category, message.Details, message.ContextData));
}
