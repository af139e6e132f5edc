/*
 * Base page for detail views of one feed package, identified by the feed name, package id and
 * version that the page inherits. The package query is wrapped in a Lazy, so it runs at most once,
 * on the first read of Package, and Init, the title and CreateChildControls all reuse that result.
 * During Init, a missing version redirects to a specific version, and a version with no matching
 * package redirects to the feed's browse page. When rendering, a found package gets the inherited
 * layout; otherwise only a not-found box is shown.
 */
using System;
using System.Linq;
using Privobex.ProGet.Packages;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.NuGet.Feeds;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages.Details
{
    internal abstract class PackageDetailsPageBase : DetailsPageBase
    {
        /// <summary>
        /// Holds the deferred single-package lookup; reading Package runs the query on first access
        /// and caches the row, or caches null when nothing matched.
        /// </summary>
        private Lazy<ProGetFeedPackage> getPackage;

        public PackageDetailsPageBase()
        {
            this.getPackage = new Lazy<ProGetFeedPackage>(
                () => PackageContext.GetFeedPackageContext(this.FeedName).Query(
                    new Privobex.NuGet.Packages.PackageQueryOptions
                    {
                        Filter = string.Format("(Id eq '{0}') and (Version eq '{1}')", EscapeFilterValue(this.PackageId), EscapeFilterValue(this.PackageVersion))
                    }
                ).FirstOrDefault()
            );

            this.Init += (s, e) =>
                {
                    // This check comes before any read of Package, so no query runs with an empty
                    // version.
                    if (string.IsNullOrEmpty(this.PackageVersion))
                    {
                        this.RedirectToSpecificVersion(PackageContext.GetFeedPackageContext(this.FeedName));
                        return;
                    }

                    if (this.Package == null)
                    {
                        this.RedirectAndCompleteRequest(BrowseFeedPage.BuildUrl(this.FeedName));
                        return;
                    }

                    Page.Title = this.Package != null ? this.Package.Id + " " + this.Package.Version : "Package Not Found";
                };
        }

        protected ProGetFeedPackage Package { get { return getPackage.Value; } }

        private static string EscapeFilterValue(string value)
        {
            // Doubles each single quote, as the quoted filter literals require; null is returned
            // unchanged and prints as empty text in string.Format.
            return value == null ? null : value.Replace("'", "''");
        }

        protected override void CreateChildControls()
        {
            // Without a package, the base layout is skipped entirely and the not-found box
            // replaces it.
            if (this.Package == null)
            {
                this.CreatePackageNotFoundControls();
                return;
            }

            base.CreateChildControls();
        }

        /// <summary>
        /// Virtual, so a subclass can replace the not-found content.
        /// </summary>
        protected virtual void CreatePackageNotFoundControls()
        {
            this.MainContent.Add(
                new InfoBox(
                    InfoBox.InfoBoxTypes.Error,
                    new H2("Package Not Found"),
                    new P(string.Format("The {0} package was not found in this feed.", this.PackageId)),
                    new ButtonLink { InnerText = "Browse Feed", Href = BrowseFeedPage.BuildUrl(this.FeedName) }
                )
            );
        }
    }
}
