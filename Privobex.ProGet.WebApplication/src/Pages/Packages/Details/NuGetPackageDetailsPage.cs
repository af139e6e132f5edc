/*
 * Builds the details page for one NuGet package in a feed, after the base class has loaded the
 * package and feed. The left column holds the icon, version, source, download and symbol panels
 * plus the delete and statistics buttons. The right column holds the title, description, install
 * steps, project link, release notes, dependencies and other versions. Two nested panels render
 * the package-source and symbols sections from the same Package and Feed that the page passes in.
 * Every cast to NuGetPackage assumes the loaded package is a NuGet package and throws
 * InvalidCastException otherwise.
 */
using Privobex.PrivobexLib;
using Privobex.NuGet.Packages;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Packages;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using System;
using System.Web;
using System.Web.UI;

namespace Privobex.ProGet.WebApplication.Pages.Packages.Details
{
    [SecuredTaskRequired(SecuredTask.Feeds_ViewFeed)]
    internal sealed class NuGetPackageDetailsPage : PackageDetailsPageBase
    {
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // Every control below dereferences Package, so nothing is added when the base class
            // found none.
            if (this.Package == null)
                return;

            // The icon gets a cloud overlay only for packages that are not stored locally, marking
            // them as coming from a connector.
            this.LeftContent.Add(
                new PackageIcon(this.Package.IconUrl, this.Package.IsLocalPackage ? PackageIcon.PackageIconOverlay.None : PackageIcon.PackageIconOverlay.Cloud),
                new PackageVersionInfo(this.Package),
                new PackageSourceInfo { Package = this.Package, FeedId = this.FeedId, FeedName = this.FeedName },
                new DownloadInfo(this.FeedName, this.PackageId, ((NuGetPackage)this.Package).Version, this.Package.DownloadCount),
                new SymbolSourceInfo { Package = this.Package, Feed = this.Feed },
                new P(new OpenModalButtonLink
                {
                    Href = DeletePackagePage.BuildUrl(this.FeedId, ((NuGetPackage)this.Package).Id, ((NuGetPackage)this.Package).Version.ToString()),
                    InnerText = this.Package.IsCached ? "Remove From Cache" : "Delete Package",
                    RefreshOnClose = true,
                    RedirectToOnClose = DetailsPageBase.BuildUrl(this.FeedName, this.PackageId, null),
                    ModalHeight = 275,
                    ModalWidth = 420,
                    Visible = this.Package.IsLocalPackage && WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_DeletePackage, this.FeedId)
                }),
                new P(new OpenModalButtonLink
                {
                    Href = PackageStatisticsPage.BuildUrl(this.FeedName, ((NuGetPackage)this.Package).Id, ((NuGetPackage)this.Package).Version.ToString()),
                    Class = "buttonMinor",
                    InnerText = "Statistics...",
                    ModalHeight = 600,
                    ModalWidth = 800
                })
            );

            this.RightContent.Add(
                new Div(
                    new H2(Util.CoalesceStr(((NuGetPackage)this.Package).Title, ((NuGetPackage)this.Package).Id), " ", ((NuGetPackage)this.Package).Version)
                ) { Class = "top" },
                new NotLatestVersionInfo { Package = this.Package, FeedName = this.FeedName },
                new P(((NuGetPackage)this.Package).Description),
                new InstallationInfo { Package = this.Package, Feed = this.Feed },
                new H2("Project URL") { Visible = !string.IsNullOrEmpty(this.Package.ProjectUrl) },
                new P(new A(this.Package.ProjectUrl ?? "") { Href = this.Package.ProjectUrl, Target = "_blank" }) { Visible = !string.IsNullOrEmpty(this.Package.ProjectUrl) },
                new ReleaseNotes { Package = this.Package },
                new Dependencies { Package = this.Package, FeedName = this.FeedName },
                new OtherVersions((NuGetPackage)this.Package, this.FeedName)
            );
        }

        /// <summary>
        /// Shows where the package comes from. Exactly one of its two paragraphs is visible, chosen
        /// by IsLocalPackage.
        /// </summary>
        private sealed class PackageSourceInfo : Div
        {
            public ProGetFeedPackage Package { get; set; }
            public int FeedId { get; set; }
            public string FeedName { get; set; }
            protected override void CreateChildControls()
            {
                // A non-local package shows "Remote Connector" with a "Pull to ProGet" button that
                // refreshes the page when closed. A local package shows "Cached from Connector" or
                // "ProGet Hosted", depending on IsCached.
                this.Controls.Add(
                    new H2("Package Source"),
                    new P(
                        new LiteralControl(" Remote Connector" + (this.Package.IsCached ? " <span style=\"font-size: 75%;\">(cached)</span>" : "")),
                        new OpenModalButtonLink
                        {
                            Href = PullFromRepositoryPage.BuildUrl(this.FeedId, ((NuGetPackage)this.Package).Id, ((NuGetPackage)this.Package).Version.ToString()),
                            InnerText = "Pull to ProGet",
                            RefreshOnClose = true
                        }
                    ) { Visible = !this.Package.IsLocalPackage },
                    new P
                    {
                        Controls =
                        {
                            new Img { Src = "/resources/images/icons/package-default.64.png", Style = "width:16px;height:16px;" },
                            new LiteralControl(this.Package.IsCached ? " Cached from Connector" : " ProGet Hosted")
                        },
                        Visible = this.Package.IsLocalPackage
                    }
                );
            }
        }
        /// <summary>
        /// Reports symbol and source availability, but only when the feed has its symbol server
        /// enabled.
        /// </summary>
        private sealed class SymbolSourceInfo : Div
        {
            public Privobex.ProGet.Data.Tables.Feeds Feed { get; set; }
            public ProGetFeedPackage Package { get; set; }
            protected override void CreateChildControls()
            {
                // HasSymbols is nullable: null means the package metadata lacks the property,
                // which produces the reindex message.
                var hasSymbols = ((NuGetPackage)this.Package).GetPropertyValueOrDefault<bool?>("HasSymbols");

                // The message is chosen in order: null gives "Unknown", false gives "No symbols",
                // true with HasSource true gives "Symbols and source", and true otherwise gives
                // "Only symbols". The [view] link appears only when HasSymbols is true.
                this.Controls.Add(
                    new H2("Symbols & Source") { Visible = this.Feed.SymbolServerEnabled_Indicator == YN.Yes },
                    new P(
                        hasSymbols == null ? "Unknown. The package may need to be reindexed." :
                            !hasSymbols ?? false ? "No symbols or source files are available." :
                            ((NuGetPackage)this.Package).GetPropertyValueOrDefault<bool?>("HasSource") ?? false ? "Symbols and source files are available." :
                            "Only symbols are available.",
                        new Span(" ", new ModalHyperLink { Text = "[view]", NavigateUrl = PackageSymbolsPage.BuildUrl(this.Feed.Feed_Id, ((NuGetPackage)this.Package).Id, ((NuGetPackage)this.Package).Version.ToString()) }) { Visible = hasSymbols ?? false }
                    )
                    {
                        // The download link below also requires HasSymbols to be true, not just
                        // the symbol server being enabled.
                        Visible = this.Feed.SymbolServerEnabled_Indicator == YN.Yes
                    },
                    new Div(
                        new A
                        {
                            InnerText = string.Format("Download Package {0} Symbols", this.Feed.StripSymbolFiles_Indicator == "N" ? "without" : "with"),
                            Href = string.Format("/api/v2/package/{0}/{1}/{2}?includeSymbols={3}", HttpUtility.UrlEncode(this.Feed.Feed_Name), HttpUtility.UrlEncode(((NuGetPackage)this.Package).Id), HttpUtility.UrlEncode(((NuGetPackage)this.Package).Version.ToString()), this.Feed.StripSymbolFiles_Indicator.ToLower())
                        }
                    ) { Style = "margin-top: 10px;", Visible = this.Feed.SymbolServerEnabled_Indicator == YN.Yes && (hasSymbols ?? false) }
                );
            }
        }
    }
}
