/*
 * Confirms and deletes one universal package version, where the package may sit under an optional
 * group. A display name is formed as group/name when a group is present, and it is used in both
 * the title and the warning. On post-back the handler parses the version and passes the group, the
 * name and the version to the feed with permanent set to false. A null group is replaced by an
 * empty string. The handler then disposes the feed and closes the modal with the package list URL.
 */
using System;
using System.Web;
using Privobex.ProGet.Feeds.Universal;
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

namespace Privobex.ProGet.WebApplication.Pages.Universal.Packages
{
    [CanonicalUrl("/universal-packages/delete")]
    [ModalPage(Width = 500, Height = 250)]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
    internal sealed class DeletePackagePage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        /// <summary>
        /// Optional group; null and empty are both treated as no group when the display name is
        /// formed.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string GroupName { get; set; }
        [QueryStringArgument]
        public string PackageName { get; set; }
        [QueryStringArgument]
        public string PackageVersion { get; set; }

        /// <summary>
        /// Explicit interface member exposing the required feed id as the nullable int the
        /// interface declares.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Builds the URL from nameof-based argument names so the link and the bound properties
        /// stay in step.
        /// </summary>
        public static string BuildUrl(int feedId, string groupName, string packageName, string packageVersion)
        {
            return HttpArgumentProvider.BuildUrl<DeletePackagePage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(GroupName), groupName),
                Arg(nameof(PackageName), packageName),
                Arg(nameof(PackageVersion), packageVersion)
            );
        }

        protected override void CreateChildControls()
        {
            // For example, group tools and name deploy give tools/deploy; with no group, the name
            // stays deploy.
            var name = this.PackageName;
            if (!string.IsNullOrEmpty(this.GroupName))
                name = this.GroupName + "/" + name;

            // Continuing the example with version 1.2.0, the title reads "Delete tools/deploy
            // (v1.2.0)".
            this.Title = "Delete " + name + " (v" + this.PackageVersion + ")";

            // This button sets its own "button solid red" class, which the other delete pages here
            // do not set.
            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Yes, Delete Package",
                Class = "button solid red",
                ClickAsync = async () =>
                {
                    using (var feed = UniversalFeed.GetUniversalFeed(this.FeedId))
                    {
                        // A null group becomes the empty string before the feed call, and the
                        // plain PackageName is passed, not the joined display name.
                        await feed.DeletePackageAsync(this.GroupName ?? string.Empty, this.PackageName, UniversalPackageVersion.Parse(this.PackageVersion), permanent: false);
                    }

                    // The modal closes after the using block, so the feed has already been
                    // disposed.
                    this.CloseModalWindow(ListPackagesPage.BuildUrl(this.FeedId));
                }
            };

            // The joined name and the version are HTML-encoded because the message is assembled as
            // raw InnerHtml with its own b and br tags.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.WarningHighlighted,
                    new P
                    {
                        InnerHtml = "Are you sure you want to delete <b>" + HttpUtility.HtmlEncode(name) + " " + HttpUtility.HtmlEncode(this.PackageVersion) + "</b>? <br /><br /> This cannot be undone."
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
