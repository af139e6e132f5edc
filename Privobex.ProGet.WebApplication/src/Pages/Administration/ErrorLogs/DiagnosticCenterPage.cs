/*
 * Administration page that lists recently logged diagnostic messages, filtered by count, category,
 * minimum severity and connector taken from optional query-string arguments. CreateChildControls
 * builds one select per filter and calls CreateErrorList, which queries LogMessages_GetMessages
 * with the current values. It then registers the selects with a SimpleFilter in the head and shows
 * them in the banner. Both delete actions name the table as their UpdateOnClose target. The two
 * delete handlers are AJAX methods that carry their own Administration requirement. A nested page
 * throws while rendering so that a demo error can be logged.
 */
using System;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ErrorLogs
{
	[PageTitle("Diagnostic Center")]
	[CanonicalUrl("/administration/logs")]
	[AlternateUrl("/administration/error-log", CopyQueryString = true, RedirectType = RedirectType.Permanent)]
	[SecuredTaskRequired(ProGetSecuredTask.Administration)]
	internal sealed class DiagnosticCenterPage : ProGetSimplePage
	{
		[QueryStringArgument(IsOptional = true)]
		public int? Count { get; set; } = 25;
		[QueryStringArgument(IsOptional = true)]
		public int? MinimumSeverity { get; set; } = Math.Max(ProGetConfig.Diagnostics.MinimumLogLevel, 20);
		[QueryStringArgument(IsOptional = true)]
		public string Category { get; set; }
		[QueryStringArgument(IsOptional = true)]
		public int? ConnectorId { get; set; }

		/// <summary>
		/// Callers can preset only Category and ConnectorId. Count and MinimumSeverity keep their
		/// property defaults.
		/// </summary>
		public static string BuildUrl(string category = null, int? connectorId = null) => HttpArgumentProvider.BuildUrl<DiagnosticCenterPage>(Arg(nameof(Category), category), Arg(nameof(ConnectorId), connectorId));

		private Element CreateErrorList()
		{
			var table = new AhTable(
				new AhTableHeaderRow("Message", "Category", "Date", ""),
				Array.Empty<AhTableRow>()
			);

			// A null or empty value means no category filter and is passed as null. The literal
			// "(none)" selects messages whose category is the empty string. Any other text is
			// passed through unchanged. "(none)" is the label the category select gives to
			// categories without a name.
			var category = string.IsNullOrEmpty(this.Category) ? null : this.Category == "(none)" ? string.Empty : this.Category;

			// Count, MinimumSeverity and ConnectorId are passed exactly as bound from the query
			// string, including null when a value is absent.
			foreach (var message in Data.DB.Context.Default.LogMessages_GetMessages(this.Count, null, category, this.MinimumSeverity, null, this.ConnectorId))
			{
				table.AddRow(
					new AhTableRow(
						new InfoBlock(new ModalHyperLink(ViewLogMessagePage.BuildUrl(message.LogMessage_Id), message.Message_Text) { Style = "color:inherit;" }) { Solid = false, BlockType = GetInfoBlockType(message.Message_Level), Style = "max-width: 500px; white-space: nowrap; overflow:hidden; text-overflow: ellipsis;" },
						AH.CoalesceString(message.Category_Name, "-"),
						WUtil.FormatUtcDateTime(message.Logged_Date, DateTimeFormat.Full),
						new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteLogMessage, message.LogMessage_Id)){ UpdateOnClose = table }
					)
				);
			}

			// When no message matches, a single placeholder cell spans all four header columns.
			if (table.Body.Rows.Count == 0)
				table.AddRow(new AhTableRow(new AhTableCell("There are no errors to display."){ ColumnSpan = 4 }));

			return table;
		}

		protected override void CreateChildControls()
		{
			var count = new Select(new Option("25", ""), new Option("50"), new Option("100"), new Option("1000")){ SelectedValue = this.Count?.ToString() };
			// Each category option uses its name as both label and value, with unnamed categories
			// shown as "(none)". The leading "all" option has an empty value, which
			// CreateErrorList treats as no filter.
			var category = new Select(
				new[] { new Option("all", "") }.Concat(
					from c in DB.LogMessages_GetCategories()
					select new Option(AH.CoalesceString(c.Category_Name, "(none)"))
				)
			)
			{
				SelectedValue = this.Category
			};
			var minimumSeverity = new Select(
				new Option("Debug", ((int)MessageLevel.Debug).ToString()){ Visible = ProGetConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Debug},
				new Option("Information", ((int)MessageLevel.Information).ToString()){ Visible = ProGetConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Information },
				new Option("Warning", ((int)MessageLevel.Warning).ToString()){ Visible = ProGetConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Warning },
				new Option("Error", ((int)MessageLevel.Error).ToString()){ Visible = ProGetConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Error }
			)
			{
				SelectedValue = this.MinimumSeverity?.ToString()
			};
			var connector = new Select(
				new[] { new Option("all", "") }.Concat(
					from c in DB.Connectors_GetConnectors()
					select new Option(c.Connector_Name, c.Connector_Id.ToString())
				)
			)
			{
				// ToString on a null ConnectorId yields an empty string, which matches the value
				// of the "all" option.
				SelectedValue = this.ConnectorId.ToString()
			};

			var table = this.CreateErrorList();

			// Each select is keyed by the name of the query-string property it sets, and the
			// filter is tied to the table built above.
			this.HeadContent.Add(
				new SimpleFilter(table)
				{
					{ nameof(this.Count), count },
					{ nameof(this.Category), category },
					{ nameof(this.MinimumSeverity), minimumSeverity },
					{ nameof(this.ConnectorId), connector }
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
					new BannerSection("Category:", category),
					new BannerSection("Minimum Severity:", minimumSeverity),
					new BannerSection("Connector:", connector)
				),
				new ContentContainer(
					new CuteInfoBox("What is the Diagnostic Center?",
						new SimplePageControl(
							new P("The messages below are intended to help you troubleshoot a recent problem you encountered. They also contain \ndiagnostic information that may be useful for our support engineers. This page is not intended for proactive health monitoring. If you see \"error\" or \"warning\" messages \nbelow, it doesn't necessarily mean there's a problem or anything to worry about."),
							new ActionButtonContainer(
								new MultiButtonLink(
									new ActionHyperLink(ActionHandlerDirective.Create(DeleteAllMessages), "Delete All Logged Messages") { ConfirmationMessage = "Are you sure you want to delete all messages?\n\nThis will also delete messages that you may filtered from view.", UpdateOnClose = table },
									new A(DiagnosticCenterPage.FakeErrorPage.BuildUrl(), "Generate an Error (Demo)") { Attributes = { { "onclick", "alert('This will navigate you to a page that generates a \"500 (Server Error)\" message; once you return and refresh this page, the error should show in the logs below with a stack trace.');" } } },
									new A(ConfigureLogCollectionPage.BuildUrl(), "Configure Log Collection").ToModalLink()
								)
							)
						),
						"issues-hold.svg"
					),
					table,
					new ActionButtonContainer(
						new ActionButtonLink(ActionHandlerDirective.Create(DeleteAllMessages), "Delete All Messages") { UpdateOnClose = table, Classes = { "button", "solid", "red" } }
					)
				)
			);
		}

		/// <summary>
		/// An AJAX endpoint that repeats the Administration requirement on itself instead of
		/// depending on the page's attribute.
		/// </summary>
		[AjaxMethod]
		[SecuredTaskRequired(ProGetSecuredTask.Administration)]
		private static void DeleteLogMessage(int id)
		{
			// Deletes the message with this id, leaving the second argument null.
			DB.LogMessages_DeleteMessages(id, null);
		}
		[AjaxMethod]
		[SecuredTaskRequired(ProGetSecuredTask.Administration)]
		private static void DeleteAllMessages()
		{
			// Both delete-all buttons call this with two null arguments. The confirmation text on
			// the link warns that this also removes messages hidden by the current filters.
			DB.LogMessages_DeleteMessages(null, null);
		}

		internal static InfoBlockType GetInfoBlockType(int messageLevel)
		{
			// Debug and any unlisted level fall through to default(InfoBlockType).
			return (MessageLevel)messageLevel switch
			{
				MessageLevel.Information => InfoBlockType.Info,
				MessageLevel.Warning => InfoBlockType.Warning,
				MessageLevel.Error => InfoBlockType.Error,
				_ => default
			};
		}

		[PageTitle("Fake Error Page")]
		[CanonicalUrl("/administration/fake-error")]
		[SecuredTaskRequired(ProGetSecuredTask.Administration)]
		internal sealed class FakeErrorPage : ProGetSimplePage
		{
			public static string BuildUrl() => HttpArgumentProvider.BuildUrl<FakeErrorPage>();

			/// <summary>
			/// Throwing while building controls makes every request to this page fail. The demo
			/// link relies on this so that an error with a stack trace shows up in the log list.
			/// </summary>
			protected override void CreateChildControls() => throw new InvalidOperationException("A fake exception for demo purposes");
		}
	}

}
