/*
 * Shows a modal confirmation for removing an npm package version from a feed, with an option to
 * remove every version of that package. The feed id, package name and version come from the query
 * string, and BuildUrl produces a link carrying the same three values. When the delete button
 * posts back, the name is parsed into an npm id. The versions to remove are then gathered either
 * from the database record for the package or from the single requested version. Each one is
 * passed to the feed's delete call in turn, and the modal is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Feeds.Npm;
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

namespace Privobex.ProGet.WebApplication.Pages.Npm.Packages
{
    [CanonicalUrl("/npm-packages/delete-package")]
    [ModalPage(Width = 640, Height = 250)]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
    internal sealed class DeleteNpmPackagePage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string PackageName { get; set; }
        [QueryStringArgument]
        public string PackageVersion { get; set; }

        /// <summary>
        /// Explicit interface member that widens the required int query argument to the nullable
        /// int the interface declares, so on this page it always has a value.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Builds the page URL under the same argument names the properties bind to, using nameof
        /// so a renamed property keeps the link and the binding in step.
        /// </summary>
        public static string BuildUrl(int feedId, string packageName, string packageVersion)
        {
            return HttpArgumentProvider.BuildUrl<DeleteNpmPackagePage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(PackageName), packageName),
                Arg(nameof(PackageVersion), packageVersion)
            );
        }

        protected override void CreateChildControls()
        {
            this.Title = "Delete " + this.PackageName + " " + this.PackageVersion;

            var chkDeleteAllVersions = new AhCheckboxInput
            {
                LabelText = "Delete all versions of this package"
            };

            var btnDelete = new PostBackButtonLink
            {
                InnerText = "Yes, Delete " + this.PackageName,
                ClickAsync = async () =>
                {
                    // The raw name is parsed once so its Name and Scope parts can go separately to
                    // the database lookup and the whole id to the feed's delete call.
                    var name = NpmPackageId.Parse(this.PackageName);

                    // The feed is disposed only after the loop, so every deletion has been awaited
                    // before CloseModalWindow runs.
                    using (var feed = NpmFeed.GetNpmFeed(this.FeedId))
                    {
                        IEnumerable<NpmVersion> versions;

                        // The checkbox is read inside the click handler, so its posted-back state
                        // decides the branch, not its state when the controls were built.
                        if (chkDeleteAllVersions.Checked)
                        {
                            var package = await Data.DB.NpmPackages_GetPackageAsync(this.FeedId, name.Name, name.Scope);
                            // The query is lazy: each stored version text is parsed only as the
                            // foreach reaches it, so if a parse throws, versions earlier in the
                            // sequence have already been deleted.
                            versions = from v in package.NpmPackageVersions
                                       select NpmVersion.Parse(v.Version_Text);
                        }
                        else
                        {
                            // With the box unchecked, only the version named on the query string
                            // is deleted.
                            versions = new[] { NpmVersion.Parse(this.PackageVersion) };
                        }

                        foreach (var version in versions)
                        {
                            // Deletions run one after another, never concurrently, and permanent
                            // is false for every call.
                            await feed.DeletePackageAsync(name, version, permanent: false);
                        }
                    }

                    // Unlike the other delete pages here, no list-page URL is passed; the argument
                    // is simply true.
                    this.CloseModalWindow(true);
                }
            };

            // Name and version are wrapped in B elements as text content rather than concatenated
            // into an HTML string.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.WarningHighlighted,
                    new P("Are you sure you want to delete version ", new B(this.PackageVersion), " of the ", new B(this.PackageName), " package? This cannot be undone."),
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
