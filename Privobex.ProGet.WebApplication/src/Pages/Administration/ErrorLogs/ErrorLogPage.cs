/*
 * Builds the diagnostic log page: four dropdowns for count, category, minimum severity and feed, a
 * table of matching log messages, and delete actions. The query-string properties feed
 * CreateTable, which passes them to the database query. The same values preselect the dropdowns,
 * which a SimpleFilter bound to the table registers under the same argument names. Each row links
 * to the single-entry page in a modal and has a delete button wired to DeleteLogMessage, and a
 * separate button calls DeleteAllMessages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data.Tables;
using Privobex.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Handlers;
using Privobex.Diagnostics;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs
{
    [AlternateUrl("/administration/error-log", CopyQueryString = true, RedirectType = RedirectType.Redirect301)]
    [CanonicalUrl("/administration/logs")]
    [PageTitle("Diagnostic Center")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageLogs)]
    internal sealed class ErrorLogPage : ProGetSimplePage
    {
        /// <summary>
        /// Defaults to 25 when the query string leaves Count out.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? Count { get; set; } = 25;
        [QueryStringArgument(IsOptional = true)]
        public int? FeedId { get; set; }
        /// <summary>
        /// The default is the configured minimum log level but never below 20: with a configured
        /// level of 10 the page starts at 20, and with 30 it starts at 30.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? MinimumSeverity { get; set; } = Math.Max(ProGetConfig.Diagnostics.MinimumLogLevel, 20);
        [QueryStringArgument(IsOptional = true)]
        public string Category { get; set; }

        /// <summary>
        /// Each null argument is handed to Arg as is, so callers set only the filters they need;
        /// the tab link calls this with no arguments.
        /// </summary>
        public static string BuildUrl(int? count = null, string category = null, int? feedId = null, int? minimumSeverity = null)
        {
            return HttpArgumentProvider.BuildUrl<ErrorLogPage>(
                Arg("Count", count),
                Arg("Category", category),
                Arg("FeedId", feedId),
                Arg("MinimumSeverity", minimumSeverity)
            );
        }

        private Element CreateTable()
        {
            var eventTable = new StyledTable(new StyledTableHeaderRow("Message", "Category", "Date", ""))
            {
                ID = "tblEvents"
            };
            // Maps a stored level to a block style by exact key: 0 plain, 10 information, 20
            // warning, 30 error.
            var severityMap = new SortedList<int, InfoBlockType>
            {
                {0, InfoBlockType.None},
                {10, InfoBlockType.Information},
                {20, InfoBlockType.Warning},
                {30, InfoBlockType.Error},
            };

            // Set inside the loop so that an empty result, which has no count to check up front,
            // can still be detected after enumeration.
            bool hasAny = false;
            var conn = DB.Context.Default;
            // Category filter: missing or empty means null, so no category limit. The literal
            // "(none)" becomes an empty string, selecting messages without a category name, which
            // is how the dropdown lists those. Any other text is passed unchanged.
            var events = conn.LogMessages_GetMessages
            (
                Count,
                LimitToCategory: (string.IsNullOrEmpty(this.Category) ? null : this.Category == "(none)" ? "" : this.Category),
                MinimumSeverity: this.MinimumSeverity,
                FeedId_Id: this.FeedId
            );

            foreach (var eventEntry in events)
            {
                hasAny = true;

                var innerErrorBlock = new ModalHyperLink($"{ViewErrorLogEntryPage.BuildUrl(eventEntry.LogMessage_Id)}", eventEntry.Message_Text)
                {
                    Style = "color:inherit;"
                };

                eventTable.Rows.Add(new StyledTableRow
                (
                    new InfoBlock(innerErrorBlock) 
                    {
                        Solid = false,
                        BlockType = severityMap[eventEntry.Message_Level],
                        Style = "max-width: 500px; white-space: nowrap; overflow:hidden; text-overflow: ellipsis;"
                    },
                    AH.CoalesceString(eventEntry.Category_Name, "-"),
                    WUtil.FormatUtcDateTime(eventEntry.Logged_Date, DateTimeFormat.Full),
                    new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteLogMessage, eventEntry.LogMessage_Id)) 
                    {
                        UpdateOnClose = eventTable
                    }
                ));
            }

            // The placeholder row spans all four header columns so the table keeps its shape when
            // nothing matches.
            if (!hasAny)
            {
                eventTable.Rows.Add(
                    new StyledTableRow(new StyledTableCell("There are no errors to display.")
                {
                    ColumnSpan = 4
                }));
            }
            return eventTable;
        }

        protected override void CreateChildControls()
        {
            // The set sorts category names and drops ones differing only in case. Adding "Feed
            // Replication" makes that choice appear even before any such message exists, without
            // duplicating it.
            var categoriesList= new SortedSet<string>(DB.LogMessages_GetCategories().Select(c => c.Category_Name), StringComparer.OrdinalIgnoreCase);
            categoriesList.Add("Feed Replication");


            var ddlCount = new Select(
                new Option("25", string.Empty),
                new Option("50"),
                new Option("100"),
                new Option("1000")
            )
            {
                SelectedValue = this.Count?.ToString()
            };

            // The blank-valued "all" entry comes first. A null or empty category name is shown as
            // "(none)", which CreateTable turns back into an empty-string filter.
            var ddlCategory = new Select(
                new Option[] { new Option("all", string.Empty) }.Concat(
                categoriesList.Select(c => new Option(AH.CoalesceString(c, "(none)"))))
            )
            {
                SelectedValue = this.Category
            };

            // An option is shown only when the configured minimum log level is at or below it, so
            // levels that are never logged are not offered; with the configured level at Warning,
            // only Warning and Error appear.
            var ddlSeverity = new Select(
                new Option("Debug", ((int)MessageLevel.Debug).ToString()) { Visible = ProGetConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Debug },
                new Option("Information", ((int)MessageLevel.Information).ToString()) { Visible = ProGetConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Information },
                new Option("Warning", ((int)MessageLevel.Warning).ToString()) { Visible = ProGetConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Warning },
                new Option("Error", ((int)MessageLevel.Error).ToString()) { Visible = ProGetConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Error }
            )
            {
                SelectedValue = this.MinimumSeverity?.ToString()
            };

            var ddlFeed = new Select(
                new Option[] { new Option("all", string.Empty) }.Concat(
                    DB.Feeds_GetFeeds(false).Select(f => new Option(f.Feed_Name, f.Feed_Id.ToString()))
                )
            )
            {
                // A null FeedId turns into an empty string through Nullable.ToString, which
                // matches the blank value of the "all" option.
                SelectedValue = this.FeedId.ToString()
            };

            var table = this.CreateTable();

            // The keys repeat the query-string property names, tying each dropdown to the argument
            // it fills.
            this.HeadContent.Add
            (
                new SimpleFilter(table)
                {
                    { "Count", ddlCount },
                    { "Category", ddlCategory },
                    { "MinimumSeverity", ddlSeverity },
                    { "FeedId", ddlFeed }
                }
            );

            var breadcrumb = new Breadcrumb();
            breadcrumb.Add("Administration", AdministrationOverviewPage.BuildUrl());

            this.MainContent.Add(
                new Banner(
                    new BannerSection(breadcrumb, new H1(this.Title)),
                    new BannerSection("Count:", ddlCount),
                    new BannerSection("Category:", ddlCategory),
                    new BannerSection("Minimum Severity:", ddlSeverity),
                    new BannerSection("Feed:", ddlFeed)
                ),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Log Messages", ErrorLogPage.BuildUrl(), isSelected: true),
                        new Tab("Customer Experience & Improvement", CeipPage.BuildUrl(), isSelected: false)
                    ),
                    table,
                
                    new ActionButtonContainer(
                        new ActionButtonLink(ActionHandlerDirective.Create(DeleteAllMessages), "Delete All Messages")
                        {
                            UpdateOnClose = table,
                            Classes = { "button", "solid", "red" }
                        }
                    )
                )
            );
        }

        /// <summary>
        /// Carries the same secured task as the page and deletes by the given id; each row's button
        /// passes that row's LogMessage_Id.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ManageLogs)]
        private static void DeleteLogMessage(int id)
        {
            DB.LogMessages_DeleteMessages(id);
        }

        /// <summary>
        /// Calls the same delete procedure as DeleteLogMessage, but with no id and none of the
        /// page's filters.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ManageLogs)]
        private static void DeleteAllMessages()
        {
            DB.LogMessages_DeleteMessages();
        }
    }
}
