/*
 * Builds the details page for one NuGet package in a feed by adding controls to a left column and
 * a right column, using the Package, Feed, FeedId, FeedName and PackageId that the page inherits
 * from PackageDetailsPageBase. The left column holds the icon, version, source, download and
 * symbol panels, then delete and statistics links that open modal dialogs. The right column holds
 * the title, the description, install instructions, the project link, release notes, dependencies
 * and other versions. Two nested Div subclasses build their own children from properties that the
 * page sets when it creates them. A private helper keeps any project URL that is not plain http or
 * https out of a link's href.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Packages;
using Privobex.ProGet.WebApplication.Pages.NuGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages.Details
{
    /// <summary>
    /// The page is marked as needing the Feeds_ViewFeed task. The delete link below also checks
    /// Feeds_DeletePackage against this feed.
    /// </summary>
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class NuGetPackageDetailsPage : PackageDetailsPageBase
    {
        protected override void CreateChildControls()
        {
            // The base class builds its controls first, so everything added here comes after them.
            base.CreateChildControls();

            // Items are added in this order and render top to bottom. The delete link shows only
            // for a local package when the user may delete packages in this feed. Its label reads
            // "Remove From Cache" when the package is cached. When the dialog closes, the page
            // redirects to the package's details URL.
            LeftContent.Add(
                new PackageIcon(this.Package.IconUrl, this.Package.IsLocalPackage ? PackageIcon.PackageIconOverlay.ProGetHosted : PackageIcon.PackageIconOverlay.RemoteConnector),
                new PackageVersionInfo(this.Package),
                new PackageSourceInfo { Package = this.Package, FeedId = this.FeedId, FeedName = this.FeedName },
                new DownloadInfo(
                    this.FeedName,
                    this.PackageId,
                    this.Package.Version,
                    this.Package.DownloadCount
                ),
                new SymbolSourceInfo { Package = this.Package, Feed = this.Feed },
                new P(
                    new OpenModalButtonLink
                    {
                        Href = DeletePackagePage.BuildUrl(this.FeedId, this.Package.Id, this.Package.Version.ToString()),
                        InnerText = this.Package.IsCached ? "Remove From Cache" : "Delete Package",
                        RefreshOnClose = true,
                        RedirectToOnClose = DetailsPageBase.BuildUrl(this.FeedName, this.PackageId),
                        ModalHeight = 275,
                        ModalWidth = 420,
                        Visible = this.Package.IsLocalPackage && WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_DeletePackage, this.FeedId)
                    }
                ),
                new P(
                    new OpenModalButtonLink
                    {
                        Href = PackageStatisticsPage.BuildUrl(this.FeedId, this.Package.Id, this.Package.Version.ToString()),
                        Class = "buttonMinor",
                        InnerText = "Statistics...",
                        ModalHeight = 600,
                        ModalWidth = 800
                    }
                )
            );

            // The heading joins the result of CoalesceStr on Title and Id with the version. The
            // Project URL heading and its paragraph hide together when ProjectUrl is null or
            // empty. The link text shows the raw URL, and the href comes from GetWebUrlOrNull.
            this.RightContent.Add(
                new Div(new H2(Privobex.PrivobexLib.Util.CoalesceStr(this.Package.Title, this.Package.Id), " ", this.Package.Version)) { Class = "top" },
                new NotLatestVersionInfo { Package = this.Package, FeedName = this.FeedName },
                new P(this.Package.Description),
                new InstallationInfo { Package = this.Package, Feed = this.Feed },
                new H2("Project URL") { Visible = !string.IsNullOrEmpty(this.Package.ProjectUrl) },
                new P(new A(this.Package.ProjectUrl ?? "") { Href = GetWebUrlOrNull(this.Package.ProjectUrl), Target = "_blank" }) { Visible = !string.IsNullOrEmpty(this.Package.ProjectUrl) },
                new ReleaseNotes { Package = this.Package },
                new Dependencies { Package = this.Package, FeedName = this.FeedName },
                new OtherVersions(this.Package, this.FeedName)
            );
        }

        private static string GetWebUrlOrNull(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                return url;
            return null;
        }

        /// <summary>
        /// Exactly one of the two paragraphs is visible, chosen by IsLocalPackage. A remote package
        /// shows "Remote Connector", a "(cached)" tag when it is cached, and a "Pull to ProGet"
        /// dialog link. A local package shows a small icon with "Cached from Connector" or "ProGet
        /// Hosted".
        /// </summary>
        private class PackageSourceInfo : Div
        {
            public ProGetFeedPackage Package { get; set; }
            public int FeedId { get; set; }
            public string FeedName { get; set; }

            protected override void CreateChildControls()
            {
                this.Controls.Add(
                    new H2("Package Source"),
                    new P(new LiteralControl(" Remote Connector" + (this.Package.IsCached ? " <span style=\"font-size: 75%;\">(cached)</span>" : "")),
                        new OpenModalButtonLink
                        {
                            Href = PullFromRepositoryPage.BuildUrl(this.FeedId, this.Package.Id, this.Package.Version.ToString()),
                            InnerText = "Pull to ProGet",
                            RefreshOnClose = true,
                        }
                    ) { Visible = !this.Package.IsLocalPackage },
                    new P { Controls = { new Img { Src = "/resources/images/icons/package-default.64.png", Style = "width:16px;height:16px;" }, new LiteralControl(this.Package.IsCached ? " Cached from Connector" : " ProGet Hosted") }, Visible = this.Package.IsLocalPackage }
                );
            }
        }
        /// <summary>
        /// Shows symbol and source status and a download link, but only when the feed's symbol
        /// server indicator is YN.Yes.
        /// </summary>
        private class SymbolSourceInfo : Div
        {
            public NuGetFeeds_Extended Feed { get; set; }
            public ProGetFeedPackage Package { get; set; }

            protected override void CreateChildControls()
            {
                // A null HasSymbols means the flag was never recorded, and the text below shows
                // that case as unknown.
                bool? hasSymbols = this.Package.GetPropertyValueOrDefault<bool?>("HasSymbols");

                // The status text follows the stored flags. HasSymbols true with HasSource true
                // gives "Symbols and source files are available.". HasSymbols true with HasSource
                // false or missing gives "Only symbols are available.". HasSymbols false gives "No
                // symbols...". A missing HasSymbols gives the reindex message. The "[view]" link
                // and the download div also need HasSymbols to be true. Each segment of the
                // download path is URL-encoded, and the includeSymbols query value is the feed's
                // StripSymbolFiles indicator in lowercase.
                this.Controls.Add(
                    new H2("Symbols & Source") { Visible = this.Feed.SymbolServerEnabled_Indicator == YN.Yes },
                    new P(
                        hasSymbols != null ? (hasSymbols == true ? this.Package.GetPropertyValueOrDefault<bool?>("HasSource") == true ? "Symbols and source files are available." : "Only symbols are available." : "No symbols or source files are available.")
                        : "Unknown. The package may need to be reindexed.",
                        new Span(" ", new ModalHyperLink
                        {
                            Text = "[view]",
                            NavigateUrl = PackageSymbolsPage.BuildUrl(this.Feed.Feed_Id, this.Package.Id, this.Package.Version.ToString())
                        }) { Visible = hasSymbols == true }
                    ) { Visible = this.Feed.SymbolServerEnabled_Indicator == YN.Yes },
                    new Div(new A
                    {
                        InnerText = $"Download Package {( this.Feed.StripSymbolFiles_Indicator == "N" ? "without" : "with" )} Symbols",
                        Href = $"/api/v2/package/{HttpUtility.UrlEncode( this.Feed.Feed_Name )}/{HttpUtility.UrlEncode( this.Package.Id )}/{HttpUtility.UrlEncode( this.Package.Version.ToString() )}?includeSymbols={this.Feed.StripSymbolFiles_Indicator.ToLower()}"
                    })
                    {
                        Style = "margin-top: 10px;",
                        Visible = this.Feed.SymbolServerEnabled_Indicator == YN.Yes && hasSymbols == true
                    }
                );
            }
        }
    }
}
