/*
 * Accumulates, across any order of Update calls, the highest version seen, the highest
 * non-prerelease version and the sum of all download counts passed in.
 */
using Privobex.Web.Controls;

namespace Privobex.ProGet.Feeds;

#pragma warning disable

internal sealed class PackageVersionSummary
{
	public PackageVersion LatestVersion { get; private set; }
	public PackageVersion LatestStableVersion { get; private set; }
	public long TotalDownloads { get; private set; }

	public void Update(PackageVersion version, long downloads)
	{
		if (version.CompareTo(this.LatestVersion) > 0)
			this.LatestVersion = version;

		if (!version.IsPrerelease && version.CompareTo(this.LatestStableVersion) > 0)
			this.LatestStableVersion = version;

		this.TotalDownloads += downloads;
	}
}
