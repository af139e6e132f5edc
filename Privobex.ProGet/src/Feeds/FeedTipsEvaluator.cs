/*
 * Tracks three sets of feed tip flags for one feed: those the feed's usage and type make relevant
 * (expected), those its contents have shown to apply (eligible), and those already acted on
 * (cleared). The constructor derives the expected set and loads the other two from the feed
 * configuration. SetFeedTipsFromPackageAsync is run per package version row and SetGeneralFeedTips
 * once for the feed, and both only ever OR flags in. SaveFeedTipsConfiguration then writes the two
 * sets back, so it must come after the other calls for their results to persist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Notifiers;
using Privobex.ProGet.Policies;
using Privobex.ProGet.Vulnerabilities;
using Privobex.Serialization;

namespace Privobex.ProGet.Feeds;

#pragma warning disable
 
internal class FeedTipsEvaluator
{
	private IPackageFeed feed;
	private ILookup<PackageNameId, PackageVersion> packageVersions;

	/// <summary>
	/// Starts from the tips the feed's configuration already marks eligible and cleared;
	/// <paramref name="packageVersions"/> holds every version in the feed by package name.
	/// </summary>
	public FeedTipsEvaluator(IPackageFeed feed, ILookup<PackageNameId, PackageVersion> packageVersions)
	{
		this.feed = feed;
		this.packageVersions = packageVersions;
		this.ExpectedTips = GetEligibleFeedTips(feed);
		this.EligibleTips = feed.FeedConfig.FeedTipsEligible;
		this.ClearedTips = feed.FeedConfig.FeedTipsCleared;
	}
	public FeedTips ExpectedTips
	{
		get; private set;
	}
	public FeedTips EligibleTips
	{
		get; private set;
	}
	public FeedTips ClearedTips
	{
		get; private set;
	}
	public async Task SetFeedTipsFromPackageAsync(IPackageMetadata package, IFeedPackageVersionTable row, CancellationToken cancellationToken)
	{
		// When the cleared set equals the expected set, the row is not examined at all, which
		// avoids the database and policy lookups below.
		if (ExpectedTips != ClearedTips)
		{
			// A single downloaded version clears ConnectClient; it is never added to the eligible
			// set here.
			if (ExpectedTips.HasFlag(FeedTips.ConnectClient) && row.Download_Count > 0)
				ClearedTips = ClearedTips | FeedTips.ConnectClient;
			if (ExpectedTips.HasFlag(FeedTips.ApiKey) && !row.Cached_Indicator)
			{
				// Only non-cached rows count: an anonymous or missing publisher makes ApiKey
				// eligible, while a named publisher clears it.
				if (row.PublishedBy_User_Name == UserDirectory.AnonymousUser.Name || row.PublishedBy_User_Name == null)
					EligibleTips = EligibleTips | FeedTips.ApiKey;
				else if (!ClearedTips.HasFlag(FeedTips.ApiKey))
					ClearedTips = ClearedTips | FeedTips.ApiKey;
			}
			if (ExpectedTips.HasFlag(FeedTips.SymbolServer) && feed.FeedType == FeedType.NuGet && !row.Cached_Indicator)
			{
				EligibleTips = EligibleTips | FeedTips.SymbolServer;
				// The symbol lookup runs only until one version with symbols has cleared the tip.
				if (!ClearedTips.HasFlag(FeedTips.SymbolServer) && DB.NuGet_GetPackageSymbols(row.Feed_Id, row.PackageVersion_Id) != null)
					ClearedTips = ClearedTips | FeedTips.SymbolServer;
			}
			if (ExpectedTips.HasFlag(FeedTips.Repackage) && !row.Cached_Indicator)
			{
				if (!EligibleTips.HasFlag(FeedTips.Repackage) && package.Version.IsPrerelease)
					EligibleTips = EligibleTips | FeedTips.Repackage;
				if (!ClearedTips.HasFlag(FeedTips.Repackage))
				{
					// A null history is treated as empty, so the tip stays uncleared.
					IReadOnlyCollection<RepackageHistory> repackageHistory = await package.GetRepackageHistoryAsync(cancellationToken) ?? Array.Empty<RepackageHistory>();
					if (repackageHistory.Count > 0)
						ClearedTips = ClearedTips | FeedTips.Repackage;
				}
			}
			if (ExpectedTips.HasFlag(FeedTips.LicenseDetection))
			{
				if (!EligibleTips.HasFlag(FeedTips.LicenseDetection) && package.LicenseDeclaration != null)
					EligibleTips = EligibleTips | FeedTips.LicenseDetection;
				// Cleared when any policy applied to the feed has a license rule whose outcome is
				// Noncompliant.
				if (!ClearedTips.HasFlag(FeedTips.LicenseDetection) && PolicyMan.GetFeedPolicies((FeedId)feed.FeedId).Any((PolicyMan.Policy p) => p.LicenseRules.Any((PolicyMan.LicenseRule r) => r.Rule == PolicyRule.Noncompliant)))
					ClearedTips = ClearedTips | FeedTips.LicenseDetection;
			}
			// Vulnerabilities only becomes eligible here, from the first version with a known
			// vulnerability; nothing in this class clears it.
			if (ExpectedTips.HasFlag(FeedTips.Vulnerabilities) && !EligibleTips.HasFlag(FeedTips.Vulnerabilities) && VulnerabilityMan.EnumerateVulnerabilitiesForPackageVersion(PackageVersionId.FromTable(row)).Any())
				EligibleTips = EligibleTips | FeedTips.Vulnerabilities;
			if (ExpectedTips.HasFlag(FeedTips.DownloadBlocking))
			{
				if (!EligibleTips.HasFlag(FeedTips.DownloadBlocking))
					EligibleTips = EligibleTips | FeedTips.DownloadBlocking;
				// Because the flag was just made eligible, this comes down to the feed's own
				// noncompliant-download setting, falling back to the global default when the feed
				// leaves it null; the tip clears only when such downloads are disallowed.
				if (!ClearedTips.HasFlag(FeedTips.DownloadBlocking) && EligibleTips.HasFlag(FeedTips.DownloadBlocking))
				{
					if (!(feed.Data.AllowNoncompliant_Indicator ?? ProGetConfig.Feeds.AllowNoncompliantDownloads))
						ClearedTips = ClearedTips | FeedTips.DownloadBlocking;
				}
			}
			// Requires more than one feed of this feed's type. The check reads the license and
			// vulnerability flags set earlier in this same call, so it must stay after them.
			if (ExpectedTips.HasFlag(FeedTips.Promote) && !EligibleTips.HasFlag(FeedTips.Promote) && FeedCache.GetFeeds(false).Count(new Func<Privobex.ProGet.Data.Tables.Feeds, bool>(HasSameFeedType)) > 1)
			{
				// Promote becomes eligible only if each of those two tips is either not eligible
				// or already cleared.
				if ((!EligibleTips.HasFlag(FeedTips.LicenseDetection) || ClearedTips.HasFlag(FeedTips.LicenseDetection)) && (!EligibleTips.HasFlag(FeedTips.Vulnerabilities) || ClearedTips.HasFlag(FeedTips.Vulnerabilities)))
					EligibleTips = EligibleTips | FeedTips.Promote;
			}
			if (ExpectedTips.HasFlag(FeedTips.ProjectsAndBuilds))
			{
				// Skip(2) leaves an item only when the package name has at least three versions,
				// e.g. 1.0, 1.1 and 2.0 gives 2.0.
				if (!EligibleTips.HasFlag(FeedTips.ProjectsAndBuilds) && packageVersions[package.PUrl.Name].Skip(2).FirstOrDefault() != null)
					EligibleTips = EligibleTips | FeedTips.ProjectsAndBuilds;
				// Any existing project, not one tied to this package, clears the tip.
				if (!ClearedTips.HasFlag(FeedTips.ProjectsAndBuilds) && DB.Context.Default.Projects_GetProjects().Any())
					ClearedTips = ClearedTips | FeedTips.ProjectsAndBuilds;
			}
			if (ExpectedTips.HasFlag(FeedTips.Retention))
			{
				DateTime? lastDownloaded_Date = row.LastDownloaded_Date;
				// Only rows whose last download date is more than 14 days before the current UTC
				// time qualify; a null date never does.
				if (lastDownloaded_Date.HasValue && lastDownloaded_Date.GetValueOrDefault() < DateTime.UtcNow.AddDays(-14.0))
				{
					// Only prerelease or cached versions make Retention eligible.
					if (!EligibleTips.HasFlag(FeedTips.Retention) && (package.Version.IsPrerelease || row.Cached_Indicator))
						EligibleTips = EligibleTips | FeedTips.Retention;
					if (!ClearedTips.HasFlag(FeedTips.Retention) && feed.FeedConfig.RetentionRulesEnabled)
						ClearedTips = ClearedTips | FeedTips.Retention;
				}
			}
		}
	}
	public void SetGeneralFeedTips()
	{
		// ILookup.Count is the number of package names, so this needs more than 10 distinct names
		// or a cleared Vulnerabilities tip.
		if (ExpectedTips.HasFlag(FeedTips.Notifiers) && (packageVersions.Count > 10 || ClearedTips.HasFlag(FeedTips.Vulnerabilities)))
		{
			if (!EligibleTips.HasFlag(FeedTips.Notifiers))
				EligibleTips |= FeedTips.Notifiers;
			// Only notifiers of the three listed kinds clear the tip.
			if (!ClearedTips.HasFlag(FeedTips.Notifiers) && NotifierMan.GetAllNotifiers(false).Any(n =>
			{
				var notifier = n.Notifier_Configuration.Value;
				return notifier is NewVulnerabilityNotifier || notifier is NonCompliantPackageNotifier || notifier is PackageEventNotifier;
			}))
			{
				ClearedTips |= FeedTips.Notifiers;
			}
		}
	}
	public void SaveFeedTipsConfiguration()
	{
		// The configuration is written only when either set has changed, so an unchanged feed
		// costs no database call.
		if (feed.FeedConfig.FeedTipsEligible != EligibleTips || feed.FeedConfig.FeedTipsCleared != ClearedTips)
		{
			feed.FeedConfig.FeedTipsEligible = EligibleTips;
			feed.FeedConfig.FeedTipsCleared = ClearedTips;
			DB.Feeds_SetFeedProperty(feed.FeedId, null, null, null, null, null, null, null, null, null, null, Persistence.SerializeToPersistedObjectXml(feed.FeedConfig), null, null);
		}
	}
	private static FeedTips GetEligibleFeedTips(IPackageFeed feed)
	{
		FeedUsage? feedUsage = feed.FeedConfig.FeedUsage;
		// A null or unlisted usage adds no usage-specific tips.
		FeedTips flag = feedUsage switch
		{
			FeedUsage.PrivateOnly => FeedTips.Repackage | FeedTips.Notifiers,
			FeedUsage.PublicOnly => FeedTips.DownloadBlocking | FeedTips.Promote | FeedTips.Notifiers,
			FeedUsage.Mixed => FeedTips.DownloadBlocking | FeedTips.Promote | FeedTips.Notifiers,
			FeedUsage.Promoted => FeedTips.DownloadBlocking | FeedTips.Promote | FeedTips.Notifiers,
			_ => default,
		};
		// These four tips are expected for every feed regardless of usage.
		FeedTips expectedTips = FeedTips.ConnectClient | FeedTips.ApiKey | FeedTips.ProjectsAndBuilds | FeedTips.Retention | flag;
		if (feed.TypeInfo.SupportsVulnerabilities && feed.FeedConfig.FeedUsage is FeedUsage.PublicOnly or FeedUsage.Mixed or FeedUsage.Promoted)
			expectedTips |= FeedTips.Vulnerabilities;
		if (feed.TypeInfo.SupportsLicenses && feed.FeedConfig.FeedUsage is FeedUsage.PublicOnly or FeedUsage.Mixed or FeedUsage.Promoted)
			expectedTips |= FeedTips.LicenseDetection;
		// This tests the feed's class, while the per-row check tests FeedType, so both must hold
		// for symbol tips to become eligible.
		if (feed is NuGetFeed && feed.FeedConfig.FeedUsage is FeedUsage.PrivateOnly or FeedUsage.Mixed)
			expectedTips |= FeedTips.SymbolServer;
		return expectedTips;
	}
	private bool HasSameFeedType(Privobex.ProGet.Data.Tables.Feeds f)
	{
		FeedType? feedType = f.FeedType;
		FeedType feedType2 = feed.FeedType;
		// A feed row with a null FeedType never matches.
		return feedType.GetValueOrDefault() == feedType2 && feedType.HasValue;
	}
}
