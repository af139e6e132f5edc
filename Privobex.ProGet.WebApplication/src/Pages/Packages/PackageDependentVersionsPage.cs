/*
 * Shows, in a modal, the versions of one dependent package that depend on a given package version,
 * each linked to its feed page and shown with its notes. BuildUrl writes the query string whose
 * arguments bind back to the properties. The async base calls CreateChildControlsAsync after
 * initialization. That method loads the feed and the package's dependents, resolves the feeds of
 * dependents held elsewhere, and renders one table row per matching dependent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
    [ModalPage(MinimumHeight = 480, MinimumWidth = 640)]
    [PageTitle("Package Dependents")]
    [CanonicalUrl("/packages/dependents")]
    [SecuredTaskRequired(ProGetSecuredTask.ViewFeedSummary)]
    internal sealed class PackageDependentVersionsPage : ProGetSimpleAsyncPageBase, Security.IScopedByFeed
    {
        /// <summary>
        /// Feed-scoped security reads the feed from here. It is never null, because FeedId is a
        /// required int argument.
        /// </summary>
        int? Security.IScopedByFeed.FeedId => FeedId;

        [QueryStringArgument]
        public int FeedId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Group { get; set; }
        [QueryStringArgument]
        public string Package { get; set; }
        [QueryStringArgument]
        public string Version { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string DependentGroup { get; set; }
        [QueryStringArgument]
        public string DependentPackage { get; set; }

        /// <summary>
        /// Argument names come from nameof on the bound properties, so renaming a property keeps
        /// the URL and the binding in step.
        /// </summary>
        public static string BuildUrl(int feedId, string group, string package, string version, string dependentGroup, string dependentPackage)
        {
            return HttpArgumentProvider.BuildUrl<PackageDependentVersionsPage>(
                Arg(nameof(FeedId), feedId),
                Arg(nameof(Group), group),
                Arg(nameof(Package), package),
                Arg(nameof(Version), version),
                Arg(nameof(DependentGroup), dependentGroup),
                Arg(nameof(DependentPackage), dependentPackage)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            this.Title += ": " + AH.ConcatNE(DependentGroup, " / ") + DependentPackage;

            var context = new Context(false);

            var b = await context.Feeds_GetFeedAsync(FeedId);
            var feed = Feed.GetFeed(b);

            // This returns dependents of every package, not only DependentPackage. Filtering
            // happens when the rows are built, and a dependent may sit in another feed.
            var dependents = await context.PackageDependents_GetPackageDependentsAsync(FeedId, Package, Group, Version);

            // A null Dependent_Feed_Id means the current feed. Only other feeds are loaded, and
            // ones that load as null are dropped. For example, ids null, 5 and 5 with FeedId 3
            // give a dictionary holding only feed 5.
            var dependentFeeds = dependents.Select(d => d.Dependent_Feed_Id ?? FeedId).Distinct().Where(id => id != FeedId).Select(id => Feed.GetFeed(id)).Where(f => f != null).ToDictionary(f => f.FeedId);

            // Rows match DependentGroup without regard to case, with null and empty treated as
            // equal, and likewise DependentPackage. The link falls back to the current feed when
            // the id is FeedId or its feed could not be loaded.
            this.MainContent.Add(
                new StyledTable(
                    new StyledTableHeaderRow("Version", "Notes"),
                    from d in dependents
                    where string.Equals(d.Dependent_Group_Name ?? string.Empty, DependentGroup ?? string.Empty, System.StringComparison.OrdinalIgnoreCase)
                    where string.Equals(d.Dependent_Package_Name, DependentPackage, System.StringComparison.OrdinalIgnoreCase)
                    select new StyledTableRow(
                        new A("/feeds/" + dependentFeeds.GetValueOrDefault(d.Dependent_Feed_Id ?? FeedId, feed).FeedName + "/" + AH.ConcatNE(d.Dependent_Group_Name, "/") + d.Dependent_Package_Name + "/" + d.Dependent_Version_Text, d.Dependent_Version_Text),
                        new MarkdownTextElement(d.Notes_Text)
                    )
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}
