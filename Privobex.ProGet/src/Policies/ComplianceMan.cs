/*
 * Decides whether a package download is blocked, and analyzes a package version against the feed's
 * compliance policies. The download check runs through fixed gates before any analysis: the
 * malicious-package list, then licensing, then the per-package override, then the feed's
 * noncompliant-download setting. AnalyzePackageInternalAsync reuses a stored analysis when
 * possible. Otherwise it refreshes remote metadata, detects licenses and vulnerabilities, and
 * evaluates the feed's policies. For locally stored packages it then persists the result and sends
 * notifications when the result code changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.RMetadata;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.Data;

#nullable enable

namespace Privobex.ProGet.Policies;

public static class ComplianceMan
{
    public static async ValueTask<string?> GetDownloadBlockReasonAsync(
        this IPackageFeed feed,
        IPackageMetadata package,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);

        // The malicious check comes before the licensing gate, so it applies even when every other
        // gate is disabled. Only an override of exactly true lets such a package through; null or
        // false still block.
        if (MaliciousPackageMan.IsKnownMaliciousPackage(package.PUrl))
        {
            if (package.AllowOverride != true)
                return "Package is known to contain malicious code.";
        }

        if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            return null; // all product functions disabled

        // A package-level override settles the outcome directly: true allows the download and
        // false blocks it. Null falls through to the feed and policy checks.
        if (package.AllowOverride is bool b)
            return b ? null : "Package is configured to be always blocked.";

        // The feed's own indicator takes precedence, and the global setting is used only when the
        // feed has none. Either one allowing noncompliant downloads skips analysis entirely.
        if ((bool)(((IFeed)feed).Data.AllowNoncompliant_Indicator ?? (YNIndicator)ProGetConfig.Feeds.AllowNoncompliantDownloads))
            return null;

        var analysis = await AnalyzePackageAsync(feed, package, cancellationToken).ConfigureAwait(false);
        // Any result ordered before Noncompliant in the enum lets the download proceed.
        // Noncompliant and every later value return the issues text as the block reason.
        if (analysis.Result < ComplianceAnalysisResult.Noncompliant)
            return null;

        return analysis.IssuesString;
    }

    /// <summary>
    /// This overload never forces reanalysis, uses the feed's own patch-version lookup and discards
    /// log output. Unlike the logging overload it has no catch, so exceptions reach the caller.
    /// </summary>
    public static Task<PackageAnalysisReport> AnalyzePackageAsync(this IPackageFeed feed, IPackageMetadata package, CancellationToken cancellationToken)
    {
        return AnalyzePackageInternalAsync(
            feed: feed,
            package: package,
            alwaysReanalyze: false,
            getLocalLatestPatchVersion: feed.GetLatestPatchVersion,
            log: LogSink.Null,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Analyzes an individual package version with compliance policies. See remarks.
    /// </summary>
    /// <remarks>
    /// This method will skip analysis if the package is locally stored and was last analyzed more than five minutes after the latest policy configuration
    /// modification. The <paramref name="alwaysReanalyze"/> can be used to bypass this logic.
    /// </remarks>
    public static async Task<PackageAnalysisReport> AnalyzePackageAsync(
        this IPackageFeed feed,
        IPackageMetadata package,
        bool alwaysReanalyze,
        Func<PackageVersionId, PackageVersion?>? getLocalLatestPatchVersion,
        ILogSink? log = null,
        CancellationToken cancellationToken = default)
    {
        // Every exception, including cancellation, is converted into an Error report with the
        // message, rather than propagating.
        log ??= LogSink.Null;
        try
        {
            return await AnalyzePackageInternalAsync(feed, package, alwaysReanalyze, getLocalLatestPatchVersion, log, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            log.LogError(ex);
            return new PackageAnalysisReport(ComplianceAnalysisResult.Error, ["An unexpected error occurred: " + ex.Message]);
        }
    }

    private static async Task<PackageAnalysisReport> AnalyzePackageInternalAsync(
        IPackageFeed feed,
        IPackageMetadata package,
        bool alwaysReanalyze,
        Func<PackageVersionId, PackageVersion?>? getLocalLatestPatchVersion,
        ILogSink log,
        CancellationToken cancellationToken)
    {
        // The database id is used both to look up and store the feed's analysis and to record
        // detected licenses.
        int packageId = package.PUrl.EnsureDatabaseId().Id!.Value;
        var locallyStored = package.PackageState is FeedPackageState.Local or FeedPackageState.Cached;
        if (locallyStored && !alwaysReanalyze)
        {
             var feedPackageAnalysis = DB.FeedPackageVersions_GetAnalysis(feed.FeedId, packageId);
            // A stored analysis is reused only if it ran more than five minutes after the last
            // policy update. Example: policy updated 10:00, analyzed 10:06 gives 10:01 > 10:00, so
            // it is reused. Analyzed 10:04 gives 09:59, which is not later, so the package is
            // reanalyzed.
            if (feedPackageAnalysis != null && feedPackageAnalysis.Analysis_Date.AddMinutes(-5) > ((IFeed)feed).Data.LastPolicyUpdate_Date)
            {
                log.LogInformation($"Analysis skipped due to recent analysis ({feedPackageAnalysis.Analysis_Date}).");
                return new PackageAnalysisReport(feedPackageAnalysis);
            }
        }

        log.LogInformation($"Package \"{package.PUrl}\" will analyzed with {(locallyStored ? "local data" : "remote metadata")}");

        var getLatestPatchVersion = getLocalLatestPatchVersion ?? feed.GetLatestPatchVersion;
        // For packages with an origin URL, remote metadata is refreshed first. Only on success
        // does the patch-version lookup switch to that metadata; a failed refresh keeps the
        // earlier lookup.
        if (!string.IsNullOrWhiteSpace(package.OriginUrl))
        {
            bool success = false;
            if (package.LocalPackageInfo is not null)
            {
                var updated = await RMetadataMan.UpdateConnectorOriginPackageAsync(package.LocalPackageInfo, log).ConfigureAwait(false);
                success = updated;
            }
            else
            {
                var updated = await RMetadataMan.GetRMetadataAsync(package.PUrl, log).ConfigureAwait(false);
                success = updated != null;
            }

            if (success)
            {
                getLatestPatchVersion = purl => RMetadataMan.GetLatestPatchVersion(purl, log);
            }
        }

        List<LicenseMan.FoundLicense>? licenses = null;
        // License detection requires both type support and the feed feature flag. Otherwise
        // licenses stays null and is passed to the policy analysis as null.
        if (((IFeed)feed).TypeInfo.SupportsLicenses && ((IFeed)feed).FeedConfig.FeedFeatures.HasFlag(FeedFeatures.LicenseDetection))
        {
            log.LogDebug($"Detecting licenses for \"{package.PUrl.WithoutQualifier()}\"...");
            licenses = await LicenseMan
                .FindLicensesAsync(package, feed.GetFileWithinPackageAsync, cancellationToken)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            // Detected licenses are recorded for every analyzed package, including ones that are
            // not stored locally.
            await DB.Packages_RecordPackageLicensesAsync(packageId, licenses).ConfigureAwait(false);
            log.LogInformation($"Found {licenses.Count} licenses: {string.Join(", ", licenses.Select(l => l.Definition.Code))}");
        }

        List<VulnerabilityMan.PackageVulnerability>? vulnerabilities = null;
        // As with licenses, vulnerabilities stay null unless the feed type supports scanning and
        // the feature is enabled.
        if (((IFeed)feed).TypeInfo.SupportsVulnerabilities && ((IFeed)feed).FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning))
        {
            log.LogDebug($"Detecting vulnerabilities for \"{package.Name}\" version \"{package.Version}\"...");
            vulnerabilities = VulnerabilityMan.GetVulnerabilitiesForPackageVersion(package.PUrl).ToList();
            log.LogInformation($"Found {vulnerabilities.Count} vulnerabilities.");
        }

        log.LogDebug("Searching policies associated with feed \"" + feed.FeedName + "\"...");
        var policies = PolicyMan.GetFeedPolicies(feed.FeedId);

        var policyLocalizedOrPlural = policies.Count == 1 ? "policy" : "policies";
        log.LogInformation($"Found {policies.Count} {policyLocalizedOrPlural} to use for analysis.");

        // The patch-version lookup is passed as a deferred call, so it runs only if the policy
        // analysis invokes it.
        var report = PolicyMan.AnalyzePackage(
            activePolicies: policies,
            package: package,
            licenses: licenses,
            vulnerabilities: vulnerabilities,
            allowedLicenses: null,
            getLatestPatchVersion: () => getLatestPatchVersion(package.PUrl),
            log: log);

        // Only local or cached packages persist their analysis and trigger notifications.
        // Remote-only packages just return the report.
        if (locallyStored)
        {
            if (report.Result == ComplianceAnalysisResult.Noncompliant)
            {
                // The previous stored result is read before it is overwritten below. A
                // notification goes out only when the result code changed, so repeated
                // noncompliant analyses do not resend it.
                var feedPackageAnalysis = await DB.FeedPackageVersions_GetAnalysisAsync(feed.FeedId, package.PUrl.Id);
                if (feedPackageAnalysis?.Result_Code != report.ResultCode)
                {
                    // The notification task is discarded rather than awaited, so the analysis
                    // returns without waiting for delivery.
                    _ = Notifiers.NotifierMan.SendNoncompliantPackageNotificationsAsync(feed, package, report, cancellationToken);
                }
            }

            // The stored issues text is cut to 1000 characters and may be null.
            DB.FeedPackageVersions_SetAnalysis(feed.FeedId, packageId, report.ResultCode, report.IssuesString?.Truncate(1000));
        }

        return report;
    }
}
