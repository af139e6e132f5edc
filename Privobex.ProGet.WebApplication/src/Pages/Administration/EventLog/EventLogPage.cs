/*
 * Event log page listing recent event occurrences, filtered by count, feed and user taken from
 * optional query-string arguments. Administrators are allowed in, and so is anyone authorized to
 * view details of at least one feed. Non-administrators see only events tied to such feeds. A
 * single lazily loaded feed list is shared by privilege validation, the feed select and the
 * feed-name lookup in each row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.EventLog
{
	[PageTitle("ProGet Event Log")]
	[CanonicalUrl("/administration/event-log")]
	internal sealed class EventLogPage : ProGetSimplePage, IPrivilegesValidator
	{
		/// <summary>
		/// Holds feeds from Feeds_GetFeeds(false), keyed by feed id. Lazy runs the query at most
		/// once per page instance, even though three methods read it.
		/// </summary>
		private readonly Lazy<SortedList<int, Data.Tables.Feeds>> feeds = new(() => Data.DB.Feeds_GetFeeds(false).ToSortedList(f => f.Feed_Id));

		[QueryStringArgument(IsOptional = true)]
		public int? Count { get; set; } = 25;
		[QueryStringArgument(IsOptional = true)]
		public string UserName { get; set; }
		[QueryStringArgument(IsOptional = true)]
		public int? FeedId { get; set; }

		public static string BuildUrl() => HttpArgumentProvider.BuildUrl<EventLogPage>();

		private Element CreateTable()
		{
			var admin = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Administration, null);
			// Ids of feeds the user may view details for. Only rows for non-administrators are
			// checked against this set.
			var availableFeeds = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.ViewFeedDetails).Select(f => f.Feed_Id).ToSortedSet();

			var eventTypes = Data.DB.EventTypes_GetEventTypes().ToDictionary(f => f.Event_Code, f => f.Event_Description, StringComparer.OrdinalIgnoreCase);

			var rows = Data.DB.EventOccurrences_GetOccurrences(this.FeedId, this.UserName, this.Count ?? 25)
				.Where(e => admin || (e.Feed_Id != null && availableFeeds.Contains(e.Feed_Id.GetValueOrDefault())))
				.Select(e => new StyledTableRow(
					new ModalHyperLink(EventDetailsPage.BuildUrl(e.EventOccurrence_Id), eventTypes[e.Event_Code]),
					e.Feed_Id == null ? "-" : feeds.Value.GetValueOrDefault(e.Feed_Id.Value)?.Feed_Name ?? "{unknown}",
					e.User_Name,
					e.Occurrence_Date.ToLocalTime().ToString()
				)
			).ToList();

			// An empty result gets one placeholder row spanning all four columns.
			if (rows.Count == 0)
			{
				rows.Add(new StyledTableRow(
					new StyledTableCell("There are no events to display.")
					{
						ColumnSpan = 4
					}
				));
			}

			return new StyledTable(
				new StyledTableHeaderRow("Event", "Feed", "User", "Date"),
				rows
			)
			{
				ID = "tblEvents"
			};
		}

		protected override void CreateChildControls()
		{
			var count = new Select(new Option("25", ""), new Option("50"), new Option("100"), new Option("1000"));
			// Lists every feed from the cached list, including feeds the current user may not
			// view.
			var feedId = new Select(
				new Option("all feeds", ""),
				from f in feeds.Value.Values
				select new Option(f.Feed_Name, f.Feed_Id.ToString())
			);

			var userName = new Select(
				new Option("any user", ""),
				from u in Data.DB.EventOccurrences_GetUsers()
				select new Option(u.User_Name)
			);

			var table = this.CreateTable();

			this.HeadContent.Add(
				new SimpleFilter(table)
				{
					{ nameof(this.Count), count },
					{ nameof(this.FeedId), feedId },
					{ nameof(this.UserName), userName }
				}
			);

			AhControls.Add(
				this.MainContent,
				new Banner(
					new BannerSection(
						new Breadcrumb
						{
							{"Administration", AdministrationOverviewPage.BuildUrl()}
						},
						new H1(this.Title)
					),
					new BannerSection("Count:", count),
					new BannerSection("Feed:", feedId),
					new BannerSection("User:", userName)
				),
				new ContentContainer(table)
			);
		}
		/// <summary>
		/// The user passes as an administrator, or with ViewFeedDetails on any loaded feed.
		/// </summary>
		void IPrivilegesValidator.ValidatePrivileges()
		{
			if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Administration))
				return;

			if (this.feeds.Value.Keys.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewFeedDetails, f)))
				return;

			// Reached only when both checks fail. It validates against Administration, so that
			// requirement decides the outcome.
			WebUserContext.ValidatePrivileges(ProGetSecuredTask.Administration, null);
		}
	}
}
