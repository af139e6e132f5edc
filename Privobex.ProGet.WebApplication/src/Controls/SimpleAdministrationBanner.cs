/*
 * Builds an administration page banner whose first section holds an H1 title and a breadcrumb
 * rooted at the administration overview. Any extra sections passed in follow that first section.
 * Implementing IEnumerable alongside the Add overloads lets callers append breadcrumb entries with
 * collection-initializer syntax.
 */
using System.Collections;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class SimpleAdministrationBanner : SimplePageControl, IEnumerable
    {
        private readonly Breadcrumb ctlBreadcrumb;

        public SimpleAdministrationBanner(string bannerTitle, params BannerSection[] bannerSections)
        {
            this.ctlBreadcrumb = new Breadcrumb();
            this.ctlBreadcrumb.Add("Administration", Privobex.ProGet.WebApplication.Pages.Administration.AdministrationOverviewPage.BuildUrl());

            this.Banner = new Banner(
                new BannerSection(
                    this.ctlBreadcrumb,
                    new H1(bannerTitle)
                )
            );

            // If null is passed explicitly for the params array, no extra sections are added.
            if (bannerSections != null)
                this.Banner.Controls.AddFluent(bannerSections);

            this.Controls.Add(this.Banner);
        }

        public Banner Banner { get; }

        public void Add(string name, string href) => this.ctlBreadcrumb.Add(name, href);
        /// <summary>
        /// LocalizedString names bypass Breadcrumb.Add and are wrapped directly in a list item with
        /// a link.
        /// </summary>
        public void Add(LocalizedString name, string href) => this.ctlBreadcrumb.Controls.Add(new Li(new A(name) { Href = href }));

        IEnumerator IEnumerable.GetEnumerator()
        {
            return null;
        }
    }
}
