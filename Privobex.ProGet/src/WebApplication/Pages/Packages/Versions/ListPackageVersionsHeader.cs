/*
 * Renders the header block for a package's versions pages. It holds an icon box with connector and
 * virtual badges and an optional background image, plus the title and subtitle. The page-based
 * constructor takes its values from the page's LatestPackageDetails and chains to the primitive
 * constructor. It then appends an "Add Package" button, shown only for Universal feeds, and tabs
 * for the three versions views.
 */
using System.Collections.Generic;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Universal.Packages;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Packages.Versions
{
    internal sealed class ListPackageVersionsHeader : Div
    {
        private readonly Img imgConnectorIcon;
        private readonly Img imgVirtualIcon;
        private readonly Div divSubtitle;

        /// <summary>
        /// Yields the base resources first, then this control's own side-by-side stylesheet.
        /// </summary>
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            foreach (var r in base.GetClientResources())
                yield return r;

            yield return this.GetSideBySideStyleSheetResource();
        }

        public ListPackageVersionsHeader(string feedType, string iconUrl, string title, string subtitle, bool remote, bool isVirtual)
        {
            this.Class = "package-header";

            this.imgConnectorIcon = new Img("/Resources/Images/Icons/package-remote.30.png", "Connector/Remote Repository") { Visible = remote };
            this.imgVirtualIcon = new Img("/Resources/Images/Icons/package-virtual.30.png", "Virtual Package") { Visible = isVirtual };

            // The feed type is lowercased into a CSS class on the icon box.
            var divIcon = new Div(this.imgConnectorIcon, this.imgVirtualIcon) { Class = "icon-container " + feedType.ToLower() };
            // The icon URL goes through PackageHeader.EncodeCssUrl before it is placed inside the
            // single-quoted CSS url().
            if (!string.IsNullOrEmpty(iconUrl))
                divIcon.Style = "background-image: url('" + PackageHeader.EncodeCssUrl(iconUrl) + "');";

            this.divSubtitle = new Div(subtitle) { Class = "sub-title" };
            // A subtitle longer than 100 characters also becomes the tooltip; a null subtitle
            // makes the comparison false, so no tooltip is set.
            if (subtitle?.Length > 100)
                this.divSubtitle.Title = subtitle;

            this.Controls.Add(divIcon,
                new Div(new H1(title), this.divSubtitle) { Class = "heading-container" }
            );
        }

        /// <summary>
        /// Requires LatestPackageDetails to be set. Remote means any state other than Local, so a
        /// Virtual package shows both the connector and the virtual badge.
        /// </summary>
        public ListPackageVersionsHeader(ListPackageVersionsPageBase page) : this(page.PackageFeed.Data.FeedType_Name, page.LatestPackageDetails!.IconUrl, page.LatestPackageDetails.DisplayName, page.LatestPackageDetails.Summary, page.LatestPackageDetails.PackageState != FeedPackageState.Local, page.LatestPackageDetails.PackageState == FeedPackageState.Virtual)
        {
            this.Controls.Add(new MultiButtonLink(
                new A[] { new A(CreateUniversalPackagePage.BuildUrl(page.PackageFeed.FeedId, page.PackageGroup, page.PackageName), "Add Package").ToModalLink(true) }
            ) { Visible = page.PackageFeed.FeedType == FeedType.Universal });

            // The third value of each tab marks it active, chosen by testing the page's runtime
            // type.
            this.Controls.Add(new SolidTabs
            {
                { "Overview", ListPackageVersionsPage.BuildUrl(page.PackageFeed.FeedId, page.PackageGroup, page.PackageName), page is ListPackageVersionsPage },
                { "All Versions", ListPackageAllVersionsPage.BuildUrl(page.PackageFeed.FeedId, page.PackageGroup, page.PackageName), page is ListPackageAllVersionsPage },
                { "Usage & Statistics", ListPackageVersionsUsagePage.BuildUrl(page.PackageFeed.FeedId, page.PackageGroup, page.PackageName), page is ListPackageVersionsUsagePage }
            });
        }
    }
}
