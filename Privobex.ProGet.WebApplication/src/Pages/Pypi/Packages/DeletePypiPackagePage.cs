/*
 * Confirms and deletes a single version of a PyPI package from a feed, taking the feed id, name
 * and version from the query string. The page lists the name and version. The post-back handler
 * parses the version text and asks the feed to delete that package version, then closes the modal
 * with the feed's package list URL. BuildUrl writes the same three arguments the properties read.
 */
using System;
using Privobex.ProGet.Feeds.Pypi;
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

namespace Privobex.ProGet.WebApplication.Pages.Pypi.Packages
{
    [CanonicalUrl("/pypi-packages/delete")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
    [PageTitle("Delete Package")]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
    internal sealed class DeletePypiPackagePage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string Name { get; set; }
        [QueryStringArgument]
        public string Version { get; set; }

        /// <summary>
        /// Explicit interface member returning the required feed id as the nullable int the
        /// interface declares.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Uses nameof for each argument name so the link stays aligned with the bound property
        /// names.
        /// </summary>
        public static string BuildUrl(int feedId, string name, string version)
        {
            return HttpArgumentProvider.BuildUrl<DeletePypiPackagePage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(Name), name),
                Arg(nameof(Version), version)
            );
        }

        protected override void CreateChildControls()
        {
            this.Title = "Delete " + this.Name + " " + this.Version;

            this.MainContent.Add(
                new P(
                    "Are you sure you want to ",
                    new B("permanently delete"),
                    " this package?"
                ),
                new Ul(
                    new Li("Name: ", new B(this.Name)),
                    new Li("Version: ", new B(this.Version))
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Yes, Delete Package",
                        ClickAsync = async () =>
                        {
                            // The feed is opened only when the button posts back, not while the
                            // page is being rendered.
                            using (var feed = PypiFeed.GetPypiFeed(this.FeedId))
                            {
                                // Only the version text is parsed into a PypiVersion; the name is
                                // passed as given, and false is the last argument.
                                await feed.DeletePackageAsync(this.Name, PypiVersion.Parse(this.Version), false);
                                // The modal is closed while the feed is still in scope, so
                                // disposal follows the close call.
                                this.CloseModalWindow(ListPackagesPage.BuildUrl(this.FeedId));
                            }
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
