/*
 * Shows a modal confirmation for deleting one version of a Helm chart, or every non-cached version
 * of it, with the feed, name and version taken from the query string. BuildUrl produces the link
 * that fills those properties. CreateChildControls lays out the prompt and a postback button. The
 * button's handler opens the feed, gathers the versions to remove, deletes them one by one, and
 * then closes the modal, sending the user to the feed's package list.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.Feeds.Helm;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.Pages.Helm.Charts
{
    [ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
    [PageTitle("Delete Chart")]
    [SecuredTaskRequired(ProGetSecuredTask.FeedPromote)]
    [CanonicalUrl("/helm-charts/delete")]
    internal sealed class DeleteHelmChartPage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument]
        public string Name { get; set; }
        [QueryStringArgument]
        public string Version { get; set; }

        /// <summary>
        /// Explicit interface member that hands the feed ID to feed-scoped code as a nullable
        /// value; on this page it is never null.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId, string name, string version)
        {
            return HttpArgumentProvider.BuildUrl<DeleteHelmChartPage>(
                Arg("FeedId", feedId),
                Arg("Name", name),
                Arg("Version", version)
            );
        }

        protected override void CreateChildControls()
        {
            // Built from the raw query-string values, so a missing name or version leaves a blank
            // in the title.
            this.Title = "Delete " + this.Name + " " + this.Version;

            var chkDeleteAllVersions = new AhCheckboxInput
            {
                LabelText = "Delete all versions of this chart?"
            };

            this.MainContent.Add(
                new P("Are you sure you want to ", new B("permanently delete"), " this chart?"),
                new Ul
                {
                    new Li("Name: ", new B(Name)),
                    new Li("Version: ", new B(Version))
                },
                new Div(chkDeleteAllVersions),
                new ActionButtonContainer(
                    new PostBackButtonLink()
                    {
                        InnerText = "Yes, Delete Chart",
                        ClickAsync = async () =>
                        {
                            // The using declaration disposes the feed when the handler exits,
                            // whether the deletes finish or one of them throws.
                            using var feed = HelmFeed.GetHelmFeed(this.FeedId);

                            // When the box is checked, versions come from the database list for
                            // this chart, and rows whose Cached_Indicator is true are dropped
                            // (null counts as not cached). For example, with 1.0.0, 1.1.0 cached
                            // and 2.0.0, the versions deleted are 1.0.0 and 2.0.0. Otherwise only
                            // the query-string Version is parsed.
                            var versions = chkDeleteAllVersions.Checked
                                ? DB.HelmCharts_GetCharts(this.FeedId, this.Name).Where(c => c.Cached_Indicator != true).Select(c => SemanticVersion2.Parse(c.Version_Text)).ToList()
                                : new List<SemanticVersion2> { SemanticVersion2.Parse(Version) };

                            // Deletes run one after another; if one throws, the later versions are
                            // not deleted and the modal stays open.
                            foreach (var version in versions)
                            {
                                await feed.DeletePackageAsync(Name, version);
                            }

                            // Reached only after every selected version has been deleted.
                            this.CloseModalWindow(ListPackagesPage.BuildUrl(this.FeedId));
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
