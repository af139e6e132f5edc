/*
 * A modal page lets users with the artifact-management task delete one version, or every version,
 * of a legacy Maven artifact named by feed, group and artifact in the query string. BuildUrl
 * produces the link that fills those arguments. CreateChildControls resolves the feed, fills a
 * version drop-down from the database and wires a red postback button whose handler deletes the
 * chosen version or versions and then closes the modal.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

[ModalPage]
[PageTitle("Delete Legacy Maven Artifact(s)")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeedArtifacts)]
[CanonicalUrl("/legacy-maven-artifacts/delete")]
internal sealed class DeleteLegacyMavenArtifactsPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument]
    public string GroupId { get; set; }
    [QueryStringArgument]
    public string ArtifactId { get; set; }

    /// <summary>
    /// Supplies the query-string feed id through the interface; here it is never null.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, string groupId, string artifactId)
    {
        // Each argument is keyed with nameof, so renaming a property keeps the URL and the bound
        // argument in step.
        return HttpArgumentProvider.BuildUrl<DeleteLegacyMavenArtifactsPage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(GroupId), groupId),
            Arg(nameof(ArtifactId), artifactId)
        );
    }

    protected override void CreateChildControls()
    {
        // An id that does not resolve to a Maven feed throws instead of showing the form.
        var feed = MavenFeed.GetMavenFeed(this.FeedId) ?? throw new InvalidOperationException();
        // The blank first option plus Required forces an explicit choice; "(all versions)" is a
        // marker value that the handler compares by text.
        var ddlVersion = new Select(
            new Option("", ""),
            new Option("(all versions)", "(all versions)"),
            from v in DB.MavenArtifacts_GetArtifactVersions(this.FeedId, this.GroupId, this.ArtifactId)
            select new Option(v.Version_Text, v.Version_Text)
        )
        {
            Required = true
        };

        this.MainContent.Add(
            InfoBox.Error("This will permanently delete the specified artifacts."),
            new SlimFormField("Group ID:", this.GroupId),
            new SlimFormField("Artifact ID:", this.ArtifactId),
            new SlimFormField("Version:", ddlVersion),
            new ActionButtonContainer(
                new PostBackButtonLink("Delete Artifact", async () =>
                {
                    if (ddlVersion.SelectedValue == "(all versions)")
                    {
                        // Versions are read again at postback, so the deletion covers what exists
                        // when the button is pressed; deletes run one at a time.
                        var artifacts = await DB.MavenArtifacts_GetArtifactVersionsAsync(this.FeedId, this.GroupId, this.ArtifactId);
                        foreach (var v in artifacts)
                        {
                            await feed.DeleteArtifactVersionAsync(this.GroupId, this.ArtifactId, v.Version_Text);
                        }
                    }
                    else if (!string.IsNullOrEmpty(ddlVersion.SelectedValue))
                    {
                        await feed.DeleteArtifactVersionAsync(this.GroupId, this.ArtifactId, ddlVersion.SelectedValue);
                    }
                    // Reached after either branch, even when nothing was deleted.
                    this.CloseModalWindow(true);
                })
                {
                    Color = ButtonColor.Red
                },
                new CloseModalButtonLink()
            )
        );
    }
}
