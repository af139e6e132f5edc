/*
 * Shows a modal page where a user picks how to add packages to one feed: copy package files from a
 * folder on the server, or download them from another service. The feed id comes from the query
 * string. CreateChildControls looks up that feed, takes its package type name for the labels, and
 * links each option to its import page with the same id. Also declares a serializable record of
 * persisted connection and import settings.
 */
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.FeedImporters;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.PageFree.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

/// <summary>
/// Each property is nullable and marked Persistent; ImportOptions is typed object, so it can hold
/// options of any shape.
/// </summary>
[Serializable]
internal sealed record FeedImportConnectionInfo
{
    [Persistent]
    public string? CredentialName { get; set; }
    [Persistent]
    public int? CredentialsId { get; set; }
    [Persistent]
    public FeedImportService? ServiceCredentials { get; set; }
    [Persistent]
    public object? ImportOptions { get; set; }
}

[PageTitle("Import Packages"), CanonicalUrl("/feed/import/packages2"), SecuredTaskRequired(ProGetSecuredTask.ManageFeed), ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
internal sealed class ImportPackagesPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// Exposes the query-string id through IScopedByFeed; here the value is never null.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        // Puts FeedId into the query string, so CreateChildControls can read it back.
        return HttpArgumentProvider.BuildUrl<ImportPackagesPage>(Arg(nameof(FeedId), feedId));
    }

    protected override void CreateChildControls()
    {
        // An unknown id throws HttpArgumentException instead of drawing an empty page.
        var feedRecord = FeedCache.GetFeed(this.FeedId) ?? throw new HttpArgumentException(nameof(this.FeedId), "Feed not found");
        var feed = Privobex.ProGet.Feeds.Feed.GetFeed(feedRecord, null);

        AhControls.Add(
            this.MainContent,
            new P("Select how you'd like to add a package to the local repository."),
            new PickList(new[]
            {
                new PickListItem(
                    ImportFromPathPage.BuildUrl(this.FeedId),
                    "Import/Copy " + feed.PackageTypeName + " Files on Disk",
                    "Import multiple existing " + feed.PackageTypeName + " at once from a folder on the server or network share."
                )
                {
                    // The folder option is hidden unless the feed implements IDropPathFeed; the
                    // download option below is always shown.
                    Visible = feed is IDropPathFeed
                },
                new PickListItem(
                    ImportPackagesForTheNewPage.BuildUrl(this.FeedId, null, null),
                    "Download " + feed.PackageTypeName + " From Another Service",
                    "Connect and download " + feed.PackageTypeName + " from a service like ProGet, Artifactory, Nexus, Azure DevOps, etc."
                )
            }),
            new ActionButtonContainer(
                new CloseModalButtonLink
                {
                    InnerText = "Close"
                }
            )
        );
    }
}
