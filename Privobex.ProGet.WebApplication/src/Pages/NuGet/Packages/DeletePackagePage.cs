/*
 * Confirms and deletes one NuGet package version from a feed, or all of its stored versions that
 * are not marked as cached. The query string supplies the feed id, package id and version, under
 * the same names BuildUrl writes. On post-back the click handler opens the feed and builds the
 * version list, either from the database rows or from the single query-string version. It deletes
 * each version in turn and then closes the modal, passing the feed's package list URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.ProGet.Feeds.NuGet;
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

namespace Privobex.ProGet.WebApplication.Pages.NuGet.Packages
{
    [CanonicalUrl("/packages/delete")]
    [ModalPage(Width = 500, Height = 250)]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
    internal sealed class DeletePackagePage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string PackageId { get; set; }
        [QueryStringArgument]
        public string PackageVersion { get; set; }

        /// <summary>
        /// Explicit interface member exposing the required int feed id as the nullable int the
        /// interface declares.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Builds the URL with nameof-based argument names so the link matches the bound property
        /// names.
        /// </summary>
        public static string BuildUrl(int feedId, string packageId, string packageVersion)
        {
            return HttpArgumentProvider.BuildUrl<DeletePackagePage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(PackageId), packageId),
                Arg(nameof(PackageVersion), packageVersion)
            );
        }

        protected override void CreateChildControls()
        {
            this.Title = $"Delete {this.PackageId} (v{this.PackageVersion})";

            // The button is created before the checkbox, but its handler is attached further down
            // because the lambda reads chkDeleteAllVersions, which must be declared first.
            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Yes, Delete Package"
            };
            var chkDeleteAllVersions = new AhCheckboxInput
            {
                LabelText = "Delete all versions of this package"
            };

            btnDelete.ClickAsync = async () =>
            {
                using (var feed = NuGetFeed.GetNuGetFeed(this.FeedId))
                {
                    IEnumerable<NuGetVersion> versions;
                    // The checkbox is read at post-back time inside the handler.
                    if (chkDeleteAllVersions.Checked)
                    {
                        // Rows with Cached_Indicator set are filtered out, so three rows with one
                        // cached yield two delete calls; the lazy query also parses each version
                        // just before its delete.
                        versions = from p in Data.DB.NuGetPackagesV2_GetPackages(this.FeedId, this.PackageId).Where(p => !p.Cached_Indicator)
                                   select NuGetVersion.Parse(p.Version_Text);
                    }
                    else
                    {
                        // Without the checkbox, only the query-string version is parsed and
                        // deleted.
                        versions = new[] { NuGetVersion.Parse(this.PackageVersion) };
                    }

                    foreach (var ver in versions)
                    {
                        // Versions are deleted sequentially, with false passed as the third
                        // argument on both paths.
                        await feed.DeletePackageAsync(this.PackageId, ver, false);
                    }

                    // The modal is closed inside the using block, so the close call comes before
                    // the feed is disposed.
                    this.CloseModalWindow(ListPackagesPage.BuildUrl(this.FeedId));
                }
            };

            // Id and version are HTML-encoded because the message is built as a raw InnerHtml
            // string with its own b and br tags.
            base.MainContent.Add(
                new InfoBox(
                    InfoBoxType.WarningHighlighted,
                    new P
                    {
                        InnerHtml = "Are you sure you want to delete <b>" + HttpUtility.HtmlEncode(this.PackageId) + " " + HttpUtility.HtmlEncode(this.PackageVersion) + "</b>? <br /><br /> This cannot be undone."
                    },
                    new Div(chkDeleteAllVersions)
                ),
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
