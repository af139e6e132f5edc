/*
 * Confirms and deletes one RPM package, identified within a feed by architecture, name and
 * version, all read from the query string. The title joins architecture, name and version with
 * hyphens, while the page body lists only name and version. On post-back the handler opens the
 * feed and passes the three strings unparsed to its delete call, with true as the last argument.
 * It then closes the modal with the feed's package list URL.
 */
using System;
using Privobex.ProGet.Feeds.Rpm;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Rpm.Packages
{
    [CanonicalUrl("/rpm-packages/delete")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
    [PageTitle("Delete Package")]
    [SecuredTaskRequired(ProGetSecuredTask.ManagePackages)]
    internal sealed class DeleteRpmPackagePage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string Arch { get; set; }
        [QueryStringArgument]
        public string Name { get; set; }
        [QueryStringArgument]
        public string Version { get; set; }

        /// <summary>
        /// Explicit interface member exposing the required feed id as the nullable int the
        /// interface declares.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Builds a link carrying all four values, each under its property's name via nameof, so
        /// the page reads back the same arch, name and version it was given.
        /// </summary>
        public static string BuildUrl(int feedId, string arch, string name, string version)
        {
            return HttpArgumentProvider.BuildUrl<DeleteRpmPackagePage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(Arch), arch),
                Arg(nameof(Name), name),
                Arg(nameof(Version), version)
            );
        }

        protected override void CreateChildControls()
        {
            // For example, arch x86_64, name bash and version 5.1 give the title "Delete
            // x86_64-bash-5.1".
            this.Title = "Delete " + this.Arch + "-" + this.Name + "-" + this.Version;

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
                            using (var feed = RpmFeed.GetRpmFeed(this.FeedId))
                            {
                                // Unlike the other formats here, the version goes to the feed as a
                                // plain string rather than a parsed version object, and the final
                                // argument is true.
                                await feed.DeletePackageAsync(this.Arch, this.Name, this.Version, true);
                                // The close call runs inside the using block, before the feed is
                                // disposed.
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
