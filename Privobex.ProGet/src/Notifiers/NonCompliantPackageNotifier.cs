namespace Privobex.ProGet.Notifiers;

/// <summary>
/// Notifies when a newly added package is found noncompliant.
/// </summary>
public sealed class NonCompliantPackageNotifier : Notifier<IPackageComplianceActivity>
{
    public override string Description => "Noncompliant Package Discovered";
    /// <summary>
    /// The default webhook payload and both email defaults all name the package and version, and
    /// the payload and body also name the feed.
    /// </summary>
    protected override string DefaultWebhookContent => "$ToJson(%(\n    package: $PackageId,\n    version: $PackageVersion,\n    feed: $FeedName\n))";
    protected override string DefaultEmailSubject => "$PackageId $PackageVersion is noncompliant";
    protected override string DefaultEmailBody => "$PackageId $PackageVersion in $FeedName is noncompliant.";
}
