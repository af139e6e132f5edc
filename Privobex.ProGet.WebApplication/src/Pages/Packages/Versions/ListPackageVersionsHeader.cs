/*
 * Builds the header block for package version pages, with an icon area, a title and a subtitle.
 * The first constructor takes plain values. The second constructor fills them from the latest
 * package details of a versions page and adds a tab strip. In that strip, the tab for the current
 * page type is marked active.
 */
using System;
using System.Collections.Generic;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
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
        /// Yields the base class's resources first, then adds this control's own side-by-side
        /// stylesheet.
        /// </summary>
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            foreach (var resource in base.GetClientResources())
                yield return resource;

            yield return this.GetSideBySideStyleSheetResource();
        }

        public ListPackageVersionsHeader(string feedType, string iconUrl, string title, string subtitle, bool remote, bool isVirtual)
        {
            this.Class = "package-header";

            // The remote and virtual badges are always created but shown only when their flag is
            // set.
            imgConnectorIcon = new Img("/Resources/Images/Icons/package-remote.30.png", "Connector/Remote Repository") { Visible = remote };
            imgVirtualIcon = new Img("/Resources/Images/Icons/package-virtual.30.png", "Virtual Package") { Visible = isVirtual };

            var divIconContainer = new Div(imgConnectorIcon, imgVirtualIcon) { Class = "icon-container " + feedType.ToLower() };
            // The package icon is set as a CSS background only when a URL is given, leaving the
            // default styling otherwise.
            if (!string.IsNullOrEmpty(iconUrl))
                divIconContainer.Style = "background-image: url('" + iconUrl + "');";
            
            divSubtitle = new Div(subtitle) { Class = "sub-title" };
            // A subtitle longer than 100 characters also gets its full text as a tooltip, and a
            // null subtitle skips this because the lifted comparison is false.
            if (subtitle?.Length > 100)
                divSubtitle.Title = subtitle;

            AhControls.Add(
                this.Controls,
                divIconContainer,
                new Div(new H1(title), divSubtitle) { Class = "heading-container" }
            );
        }
        /// <summary>
        /// The title is PackageTitle when it's set; otherwise it's GroupAndTitle or GroupAndName,
        /// depending on ShowTitleInsteadOfName. Non-local packages get the remote badge.
        /// </summary>
        public ListPackageVersionsHeader(ListPackageVersionsPageBase page) : this(
            page.Feed.FeedTypeName,
            page.LatestPackageDetails.IconUrl,
            page.LatestPackageDetails.PackageTitle ?? (page.LatestPackageDetails.ShowTitleInsteadOfName ? page.LatestPackageDetails.GroupAndTitle : page.LatestPackageDetails.GroupAndName),
            page.LatestPackageDetails.Summary?.Text,
            !page.LatestPackageDetails.IsLocal,
            page.LatestPackageDetails.IsVirtual
        )
        {
            // The third argument of each Add marks a tab active when the page is of that tab's
            // type.
            var tabs = new SolidTabs();
            tabs.Add("Overview", ListPackageVersionsPage.BuildUrl(page.Feed.FeedId, page.PackageGroup, page.PackageName), page is ListPackageVersionsPage);
            tabs.Add("All Versions", ListPackageAllVersionsPage.BuildUrl(page.Feed.FeedId, page.PackageGroup, page.PackageName), page is ListPackageAllVersionsPage);
            // The Vulnerabilities tab is added only for feeds that support vulnerabilities.
            if (page.Feed.SupportsVulnerabilities)
                tabs.Add("Vulnerabilities", ListPackageVersionsVulnerabilityPage.BuildUrl(page.Feed.FeedId, page.PackageGroup, page.PackageName), page is ListPackageVersionsVulnerabilityPage);
            tabs.Add("Usage & Statistics", ListPackageVersionsUsagePage.BuildUrl(page.Feed.FeedId, page.PackageGroup, page.PackageName), page is ListPackageVersionsUsagePage);

            this.Controls.Add(tabs);
        }
    }
}
