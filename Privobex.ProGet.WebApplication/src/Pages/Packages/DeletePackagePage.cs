/*
 * Shows a modal confirmation page for deleting either one version or every version of a package
 * from a browsable feed, with the feed, package, version and mode taken from the query string.
 * Building the controls opens the feed to parse the version and build the warning text. It then
 * wires a postback button whose handler reopens the feed, deletes the package and closes the modal
 * back to that feed's package list. Two links rebuild this page's own URL with the mode flipped,
 * so the user can switch between single-version and all-versions deletion inside the dialog.
 */
using Privobex.ProGet.Feeds;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;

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
    public string PackageName { get; set; } = null!;
    [QueryStringArgument]
    public string? PackageVersion { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool DeleteAllVersions { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? FileType { get; set; }

    /// <summary>
    /// Each argument name is the name of one of the query-string properties above; callers that
    /// omit the last two arguments get single-version mode and no file type.
    /// </summary>
    public static string BuildUrl(int feedId, string? packageGroup, string packageName, string? packageVersion, bool deleteAllVersions = false, string? fileType = null) => HttpArgumentProvider.BuildUrl<DeletePackagePage>(Arg("FeedId", feedId), Arg("PackageGroup", packageGroup), Arg("PackageName", packageName), Arg("PackageVersion", packageVersion), Arg("DeleteAllVersions", deleteAllVersions), Arg("FileType", fileType));

    /// <summary>
    /// Exposes the required feed id through the scoping interface as a nullable value.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    protected override void CreateChildControls()
    {
        // For example, PackageName "Foo" and PackageVersion "1.2" give "Delete Foo (v1.2)" in
        // single mode and "Delete Foo" in all-versions mode.
        this.Title = this.DeleteAllVersions ? "Delete " + this.PackageName : $"Delete {this.PackageName} (v{this.PackageVersion})";

        var deleteButton = new PostBackButtonLink
        {
            InnerText = "Delete Package",
            Color = ButtonColor.Red
        };

        using (var feed = Feed.GetFeed(this.FeedId))
        {
            if (feed == null) throw new HttpException(404, "Feed not found.");
            if (feed is not IBrowsablePackageFeed browsableFeed) throw new HttpException(400, "Feed does not support browsing.");
            // The version is parsed even in all-versions mode, because the identifier passed to
            // the delete call always carries one.
            var package = new BrowsablePackageId(this.PackageGroup, this.PackageName, browsableFeed.ParseVersion(this.PackageVersion!));

            // The handler runs on a later postback, after the using block has already disposed the
            // first feed, so it opens its own feed and disposes it in finally even when deletion
            // throws.
            deleteButton.ClickAsync = async () =>
            {
                var f = Feed.GetFeed(this.FeedId);
                try
                {
                    await ((IBrowsablePackageFeed)f).DeletePackageAsync(package, this.DeleteAllVersions);
                    // The modal closes only after the delete completes; if the delete throws, this
                    // line is skipped and the dialog stays open.
                    CloseModalWindow(ListPackagesPage.BuildUrl(this.FeedId));
                }
                finally
                {
                    f?.Dispose();
                }
            };

            // Exactly one warning box and one mode-switch link are visible at a time, chosen by
            // DeleteAllVersions.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new P("Are you sure you want to permanently delete ", new B($"{package.FullName} {package.Version}"), "?")
                )
                {
                    Visible = !this.DeleteAllVersions
                },
                new InfoBox(
                    InfoBoxType.Warning,
                    new P("Are you sure you want to permanently delete all ", new B(package.FullName), " versions?")
                )
                {
                    Visible = this.DeleteAllVersions
                },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(BuildUrl(this.FeedId, this.PackageGroup, this.PackageName, this.PackageVersion, true, this.FileType), "Delete All Versions...")
                        {
                            Color = ButtonColor.Red,
                            Hollow = true,
                            Visible = !this.DeleteAllVersions
                        },
                        new ButtonLink(BuildUrl(this.FeedId, this.PackageGroup, this.PackageName, this.PackageVersion, false, this.FileType), "Delete Specific Version...")
                        {
                            Color = ButtonColor.Red,
                            Hollow = true,
                            Visible = this.DeleteAllVersions
                        }
                    ),
                    deleteButton,
                    new CloseModalButtonLink()
                ));
        }
    }
}
