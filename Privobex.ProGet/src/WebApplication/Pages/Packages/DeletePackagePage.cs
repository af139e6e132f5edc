/*
 * Confirms and performs, in a modal page, the deletion of either one package version or every
 * version of a package from a feed. Query-string arguments select the feed, group, name and
 * version. BuildUrl rebuilds links to this page from the same arguments, which the page uses to
 * switch between single-version and all-versions mode. The delete button's handler removes the
 * matching packages, then counts what is left under that name. It closes the modal to the version
 * list when packages remain, and to the feed's package list when none do.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages.Versions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[ModalPage]
[CanonicalUrl("/packages/delete")]
[SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
internal class DeletePackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? PackageGroup { get; set; }
    [QueryStringArgument]
    public string? PackageName { get; set; }
    [QueryStringArgument]
    public string? PackageVersion { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool DeleteAllVersions { get; set; }

    /// <summary>
    /// FeedId is a non-nullable int, so the feed scope this page reports is never null.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId, PackageNameId nameId, string? packageVersion, bool deleteAllVersions = false)
    {
        return HttpArgumentProvider.BuildUrl<DeletePackagePage>(
            Arg(nameof(FeedId), feedId),
            Arg(nameof(PackageGroup), nameId.Group),
            Arg(nameof(PackageName), nameId.Name),
            Arg(nameof(PackageVersion), packageVersion),
            Arg(nameof(DeleteAllVersions), deleteAllVersions)
        );
    }

    protected override void CreateChildControls()
    {
        // For PackageName "Foo" and version "1.2", the title is "Delete Foo (v1.2)" in single mode
        // and "Delete Foo" in all-versions mode.
        this.Title = this.DeleteAllVersions ? "Delete " + this.PackageName : $"Delete {this.PackageName} (v{this.PackageVersion})";

        var deleteButton = new PostBackButtonLink
        {
            InnerText = "Delete Package",
            Color = ButtonColor.Red
        };

        using (var feedInfo = Feed.GetFeed(this.FeedId)!)
        {
            // The feed type comes from the feed record, and the group stays null when the optional
            // PackageGroup is absent.
            var nameId = new PackageNameId(feedInfo.FeedType, this.PackageName!, this.PackageGroup);
            // The handler captures only nameId and opens its own feed, because feedInfo is
            // disposed when this block ends.
            deleteButton.ClickAsync = async () =>
            {
                using var feed = IPackageFeed.GetFeed(this.FeedId);
                // Passing a null version asks for every version of the name, so DeleteAllVersions
                // widens the deletion.
                await foreach (var pak in feed.GetPackagesAsync(nameId, this.DeleteAllVersions ? null : this.PackageVersion, false, this.Context.CancellationToken))
                {
                    await feed.DeletePackageAsync(pak.PUrl, false, this.Context.CancellationToken);
                }
                // A fresh query with a null version counts what survived the deletion, and that
                // count picks the page to return to.
                var count = await feed.GetPackagesAsync(nameId, null, true, this.Context.CancellationToken).CountAsync();

                this.CloseModalWindow(count > 0 ? ListPackageVersionsPage.BuildUrl(this.FeedId, nameId.Group, nameId.Name) : ListPackagesPage.BuildUrl(this.FeedId));
            };

            // Both warnings and both mode-switch links are always added, and Visible shows only
            // the pair that matches DeleteAllVersions.
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, new P("Are you sure you want to permanently delete ", new B(nameId.ToReadableName() + " " + this.PackageVersion), "?")) { Visible = !this.DeleteAllVersions },
                new InfoBox(InfoBoxType.Warning, new P("Are you sure you want to permanently delete all ", new B(nameId.ToReadableName()), " versions?")) { Visible = this.DeleteAllVersions },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(BuildUrl(this.FeedId, nameId, this.PackageVersion, deleteAllVersions: true), "Delete All Versions...") { Color = ButtonColor.Red, Hollow = true, Visible = !this.DeleteAllVersions },
                        new ButtonLink(BuildUrl(this.FeedId, nameId, this.PackageVersion, deleteAllVersions: false), "Delete Specific Version...") { Color = ButtonColor.Red, Hollow = true, Visible = this.DeleteAllVersions }
                    ),
                    deleteButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
