/*
 * Confirms and performs deletion of a Debian package identified by component, name, version and
 * architecture, in either single-version or all-versions mode. The DeleteAllVersions flag chooses
 * the title, which warning box is visible, and which mode-switch link appears. Each switch link
 * reloads this same page with the flag flipped. On postback the handler fetches every deb version
 * of the name in the component and narrows them by version (single mode only) and by architecture.
 * It deletes each one through the feed, then closes the modal and points at the package list.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Debian.Packages;

[ModalPage]
[CanonicalUrl("/packages/debian/delete")]
[SecuredTaskRequired(ProGetSecuredTask.Package_Delete)]
internal class DeleteDebianPackagePage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string? PackageComponent { get; set; }

    [QueryStringArgument]
    public string? PackageName { get; set; }

    [QueryStringArgument]
    public string? PackageVersion { get; set; }

    [QueryStringArgument]
    public string? PackageArchitecture { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public bool DeleteAllVersions { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    /// <summary>
    /// The architecture and all-versions arguments are optional. The mode-switch links below pass
    /// every current value back, so only the flag changes.
    /// </summary>
    public static string BuildUrl(int feedId, string? packageComponent, string? packageName, string? packageVersion, string? packageArchitecture = null, bool? deleteAllVersions = default) => HttpArgumentProvider.BuildUrl<DeleteDebianPackagePage>(
        Arg("FeedId", feedId),
        Arg("PackageComponent", packageComponent),
        Arg("PackageName", packageName),
        Arg("PackageVersion", packageVersion),
        Arg("PackageArchitecture", packageArchitecture),
        Arg("DeleteAllVersions", deleteAllVersions)
    );

    protected override void CreateChildControls()
    {
        // Example: name "curl", architecture "amd64", component "main" gives "curl:amd64 (main)".
        // In single-version mode with version "7.88.1" the title becomes "Delete curl:amd64 (main)
        // v7.88.1".
        var packageTitle = $"{this.PackageName}:{this.PackageArchitecture} ({this.PackageComponent})";
        this.Title = this.DeleteAllVersions ? "Delete " + packageTitle : "Delete " + packageTitle + " v" + this.PackageVersion;

        var deleteButton = new PostBackButtonLink
        {
            InnerText = "Delete Package",
            Color = ButtonColor.Red
        };

        // A missing feed produces a 404 before any controls are built. This instance is disposed
        // when the method returns, so the click handler loads its own copy instead of capturing
        // it.
        using var feed = DebianFeed.GetDebianFeed(this.FeedId) ?? throw new HttpException(404, "Feed not found.");

        deleteButton.ClickAsync = async () =>
        {
            using var feed = DebianFeed.GetDebianFeed(this.FeedId);

            // The query is scoped to package type "deb", the component and the name. Version and
            // architecture filtering happen in memory below.
            IEnumerable<FeedPackageVersions_Extended> versions = await DB.FeedPackageVersions_GetPackageVersionsAsync(this.FeedId, null, "deb", this.PackageComponent, this.PackageName);

            // Single-version mode keeps only rows whose version string equals the query-string
            // version exactly.
            if (!this.DeleteAllVersions)
                versions = versions.Where(v => v.Package_Version == this.PackageVersion);

            // The architecture filter applies in both modes. It reads the "arch" qualifier of each
            // version's package URL, so "Delete All Versions" for amd64 removes every amd64
            // version but leaves i386 versions.
            versions = versions.Where(v => new PUrlQualifier(v.Qualifier_Text)["arch"] == this.PackageArchitecture);
            // Deletions run one at a time, each awaited before the next begins.
            foreach (var version in versions)
            {
                await feed.DeletePackageAsync(version.GetPUrl());
            }

            // This closes the modal and sends the parent to the feed's package list, since the
            // package page may no longer exist.
            this.CloseModalWindow(ListPackagesPage.BuildUrl(this.FeedId));
        };

        // Exactly one of the two warnings and one of the two mode-switch links is visible at a
        // time, selected by the flag.
        AhControls.Add(this.MainContent,
            new InfoBox(InfoBoxType.Warning, new P("Are you sure you want to permanently delete ", new B(packageTitle + " " + this.PackageVersion), "?"))
            {
                Visible = !this.DeleteAllVersions
            },
            new InfoBox(InfoBoxType.Warning, new P("Are you sure you want to permanently delete all ", new B(packageTitle), " versions?"))
            {
                Visible = this.DeleteAllVersions
            },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(DeleteDebianPackagePage.BuildUrl(this.FeedId, this.PackageComponent, this.PackageName, this.PackageVersion, this.PackageArchitecture, deleteAllVersions: true), "Delete All Versions...")
                    {
                        Color = ButtonColor.Red,
                        Hollow = true,
                        Visible = !this.DeleteAllVersions
                    },
                    new ButtonLink(DeleteDebianPackagePage.BuildUrl(this.FeedId, this.PackageComponent, this.PackageName, this.PackageVersion, this.PackageArchitecture, deleteAllVersions: false), "Delete Specific Version...")
                    {
                        Color = ButtonColor.Red,
                        Hollow = true,
                        Visible = this.DeleteAllVersions
                    }
                ),
                deleteButton,
                new CloseModalButtonLink()
            )
        );
    }
}
