namespace Privobex.ProGet.Feeds;

/// <summary>
/// Optional features turned on for a feed; stored as flags in the feed configuration.
/// </summary>
[Flags]
public enum FeedFeatures
{
    PackageDownloadStatistics = 1,
    PackageDownloadStatisticsRestricted = 2,
    DeploymentRecords = 4,
    UsageRecords = 8,
    VulnerabilityScanning = 16,
    LicenseDetection = 32,
    ProjectsAndBuilds = 64
}
