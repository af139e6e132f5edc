namespace Privobex.ProGet.Notifiers;

/// <summary>
/// Notifies when issues are opened on a project build.
/// </summary>
public sealed class BuildIssueNotifier : Notifier<IBuildActivity>
{
    public override string Description => "Issues Opened on Build";
    protected override string DefaultWebhookContent => "Issues were opened on a project build.";
    protected override string DefaultEmailSubject => "Issues opened on a build";
    protected override string DefaultEmailBody => "Issues were opened on a project build.";
}
