/*
 * Confirms and deletes one VSIX package version from a feed, using the package id and version on
 * the query string. The handler parses the version text into a VsixVersion and has the feed delete
 * that version with permanent set to false. It then disposes the feed and closes the modal with
 * the feed's package list URL. BuildUrl produces a link carrying the three values this page reads.
 */
using System;
using System.Web;
using Privobex.ProGet.Feeds.Vsix;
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

namespace Privobex.ProGet.WebApplication.Pages.Vsix.Packages
{
    [CanonicalUrl("/vsix-packages/delete")]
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
        /// Explicit interface member exposing the required feed id as the nullable int the
        /// interface declares.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Uses nameof for each argument name so the link matches the properties the page binds.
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
            // The title is built from the raw query values, joined with spaces.
            Title = "Delete " + this.PackageId + " " + this.PackageVersion;

            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Delete Package",
                ClickAsync = async () =>
                {
                    // The feed is opened only when the delete button posts back.
                    using (var feed = VsixFeed.GetVsixFeed(this.FeedId))
                    {
                        // The version text is parsed before the call, so only the id is passed
                        // through as given.
                        await feed.DeletePackageAsync(this.PackageId, VsixVersion.Parse(this.PackageVersion), permanent: false);
                    }

                    // The close call runs after the using block, once the feed has been disposed.
                    this.CloseModalWindow(ListPackagesPage.BuildUrl(this.FeedId));
                }
            };

            // Id and version are HTML-encoded because the warning is assembled as raw InnerHtml
            // with its own b and br tags.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.WarningHighlighted,
                    new P
                    {
                        InnerHtml = "Are you sure you want to delete <b>" + HttpUtility.HtmlEncode(this.PackageId) + " " + HttpUtility.HtmlEncode(this.PackageVersion) + "</b>? <br /><br /> This cannot be undone."
                    }
                ),
                new ActionButtonContainer(
                    btnDelete,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
