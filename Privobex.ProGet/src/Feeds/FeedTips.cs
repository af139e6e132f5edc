namespace Privobex.ProGet.Feeds;

/// <summary>
/// Tips offered for a feed; the feed configuration stores which ones are eligible and which
/// are already cleared.
/// </summary>
[Flags]
public enum FeedTips
{
    ConnectClient = 1,
    ApiKey = 2,
    SymbolServer = 4,
    Repackage = 8,
    LicenseDetection = 16,
    Vulnerabilities = 32,
    DownloadBlocking = 64,
    Promote = 128,
    ProjectsAndBuilds = 256,
    Retention = 512,
    Notifiers = 1024
}
