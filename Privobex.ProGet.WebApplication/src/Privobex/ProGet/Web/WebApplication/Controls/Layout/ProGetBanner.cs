/*
 * Builds the page banner: a banner whose first section holds a breadcrumb and an H1 title,
 * followed by any extra sections and an optional description. When a feed is given, the breadcrumb
 * gets a Feeds link and then a link to that feed. Callers can append further breadcrumb entries
 * with the Add overloads, including through collection initializer syntax.
 */
using System.Collections;
using System.Collections.Generic;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.WebApplication.Pages.Docker;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.Web.WebApplication.Controls.Layout
{
    /// <summary>
    /// IEnumerable is implemented so that C# collection initializers, which require it, can call
    /// the Add overloads. The enumerator itself is not used for that.
    /// </summary>
    internal sealed class ProGetBanner : SimplePageControl, IEnumerable
    {
        private readonly Breadcrumb ctlBreadcrumb;

        public ProGetBanner(object bannerTitle, params BannerSection[] bannerSections)
            : this(default, false, bannerTitle, null, bannerSections)
        {
        }
        public ProGetBanner(object bannerTitle, object description, params BannerSection[] bannerSections)
            : this(default, false, bannerTitle, description, bannerSections)
        {
        }
        public ProGetBanner(FeedId feedId, object bannerTitle, params BannerSection[] bannerSections)
            : this(feedId, false, bannerTitle, null, bannerSections)
        {
        }

        private ProGetBanner(FeedId feedId, bool includeAdmin, object bannerTitle, object description, params BannerSection[] bannerSections)
        {
            this.ctlBreadcrumb = new Breadcrumb();
            var banner = new Banner(
                new BannerSection(
                    this.ctlBreadcrumb,
                    new H1(bannerTitle)
                )
            );

            if (bannerSections != null)
                banner.Controls.Add(bannerSections);

            // The description gets its own element, and its text is repeated in the title
            // attribute so the full text also appears as a tooltip.
            if (description != null)
            {
                banner.Controls.Add(
                    new Element("description", description)
                    {
                        Classes = { "content", "banner-description" },
                        Title = description.ToString()
                    }
                );
            }

            this.Controls.Add(banner);

            if (includeAdmin)
            {
                this.ctlBreadcrumb.Add("Administration", AdministrationOverviewPage.BuildUrl());
            }

            // Feed crumbs are added only for a positive feed ID. The feed is looked up through
            // FeedCache to get its name and type.
            if (feedId.Id > 0)
            {
                var feed = FeedCache.GetFeed(feedId);
                this.ctlBreadcrumb.Add("Feeds", ListFeedsPage.BuildUrl(null));

                // Docker feeds link to their repository list; other feed types link to their
                // package list.
                if (feed.FeedType_Name == "Docker")
                    this.ctlBreadcrumb.Add(feed.Feed_Name, ListRepositoriesPage.BuildUrl(feedId));
                else
                    this.ctlBreadcrumb.Add(feed.Feed_Name, ListPackagesPage.BuildUrl(feedId));
            }
        }
        public void Add(string name, string href)
        {
            this.ctlBreadcrumb.Add(name, href);
        }
        /// <summary>
        /// Unlike the string overload, this builds the list item and link directly in the
        /// breadcrumb's controls, writing the localized name into a new link.
        /// </summary>
        public void Add(LocalizedString name, string href)
        {
            this.ctlBreadcrumb.Controls.Add(new Li(new A(name) { Href = href }));
        }

        IEnumerator IEnumerable.GetEnumerator() => null;
    }
}
