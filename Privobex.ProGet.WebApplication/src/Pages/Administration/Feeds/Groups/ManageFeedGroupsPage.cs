/*
 * Lists every feed group with its member feeds in a table. Each group name links to the
 * create-or-edit modal, each row has a delete button, and a button below opens a modal to create a
 * new group. GetTableRows builds the rows from two reads: all groups, and all feeds indexed by
 * group id.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Groups
{
    [PageTitle("Manage Feed Groups")]
    [CanonicalUrl("/administrations/feeds/feed-groups")]
    [SecuredTaskRequired(ProGetSecuredTask.Inheritable)]
    internal sealed class ManageFeedGroupsPage : ProGetSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ManageFeedGroupsPage>();

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title),
                new ContentContainer(
                    InfoBox.Info("Feed Groups are used to visually group related feeds in UI as well as define permissions that are shared across all feeds in the group."),
                    new AhTable(
                        new AhTableHeaderRow("Name", "Feeds", string.Empty),
                        GetTableRows().DefaultIfEmpty(
                            new AhTableRow(new Td("No feed groups have been created.") { ColumnSpan = 3 })
                        ).ToArray()
                    ),
                    new ActionButtonContainer(
                        new ButtonLink(CreateOrEditFeedGroupPage.BuildUrl(), "Create Feed Group").ToModalLink()
                    )
                )
            );
        }

        /// <summary>
        /// Yields one row per group lazily, so the ToArray at the call site is what runs the
        /// database reads.
        /// </summary>
        private static IEnumerable<AhTableRow> GetTableRows()
        {
            var allGroups = DB.FeedGroups_GetGroups();
            // Only feeds that have a group id are kept, so Value is always present when the lookup
            // is built.
            var groupLookup = DB.Feeds_GetFeeds(true)
                .Where(f => f.FeedGroup_Id != null)
                .ToLookup(f => f.FeedGroup_Id!.Value);

            foreach (var group in allGroups)
            {
                // A lookup returns an empty sequence for a missing key, so a group with no feeds
                // shows "(none)" instead of throwing.
                var feeds = groupLookup[group.FeedGroup_Id];

                // Member names are sorted, so feeds web and api show as "api, web".
                var feedNames = feeds.Any()
                    ? string.Join(", ", feeds.OrderBy(f => f.Feed_Name).Select(f => f.Feed_Name))
                    : "(none)";

                yield return new AhTableRow(
                    new ModalHyperLink(CreateOrEditFeedGroupPage.BuildUrl(group.FeedGroup_Id), group.FeedGroup_Name),
                    feedNames,
                    new ActionButtonContainer(
                        new SmallDeleteButton(DeleteFeedGroupPage.BuildUrl(group.FeedGroup_Id))
                    )
                );
            }
        }
    }
}
