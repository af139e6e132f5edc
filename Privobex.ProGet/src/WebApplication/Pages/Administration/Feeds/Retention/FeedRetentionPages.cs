/*
 * Three modal admin pages manage a feed's retention rules: one turns them on, one turns them off
 * and one deletes a single rule. The activate and deactivate pages load the feed, flip
 * RetentionRulesEnabled on its config, save the serialized config back to the feed and then
 * invalidate the feed cache. The delete page only works while rules are inactive. If they are
 * active, it redirects to the deactivate page with redirectToEdit set, so after deactivating, the
 * user lands on the edit page for that same rule, not back on delete. Each page takes its feed id
 * from the query string and needs feed-management rights.
 */
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.HttpArgs;
using Privobex.ProGet.Feeds;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Executions;
using Privobex.ProGet.WebApplication.Pages.Executions;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Retention;

[ModalPage]
[PageTitle("Activate Feed Retention Rules")]
[CanonicalUrl("/administration/feeds/retention/activate")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal sealed class ActivateRetentionRulesPage : ProGetSimplePage, IScopedByFeed
{
	[QueryStringArgument]
	public int FeedId { get; set; }

	int? IScopedByFeed.FeedId => this.FeedId;

	/// <summary>
	/// The argument name matches the QueryStringArgument property, so the built URL binds back to
	/// FeedId when the page loads.
	/// </summary>
	public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<ActivateRetentionRulesPage>(Arg("FeedId", feedId));

	protected override void CreateChildControls()
	{
		// The feed is not disposed here. The button handlers capture it, and postback handlers run
		// after this method returns.
		var feed = Feed.GetFeed(this.FeedId);

		this.MainContent.Add(
			InfoBox.Warning(
				new H2("Do you want to activate retention rules on this feed?"),
				new P($"Retention rules are currently inactive on this feed, so {feed.TypeInfo.PackageTypeName}s will not be deleted, but the retention rules will still be executed in dry run mode."),
				new P("Before activating retention rules, consider testing the rules by executing them now in dry run mode and inspecting the logs to make sure there are no unexpected deletes."),
				new ActionButtonContainer(new PostBackButtonLink("Execute Dry Run Now", () =>
				{
					// The dry run is not executed here; it is saved as a new execution record, and
					// the user is sent to its progress page.
					var date = DateTime.UtcNow;
					var timeZone = "O";
					var summary = $"{feed.FeedName} retention dry run";

					// DryRun = true lets the rules run without deleting anything, which is what
					// the first info box promises.
					var execution = new RunRetentionRulesExecution { FeedId = this.FeedId, DryRun = true };
					var serialized = Serialization.Persistence.SerializeToPersistedObjectXml(execution);

					// The returned id is unwrapped with .Value and becomes the key for the
					// progress page URL.
					var executionId = DB.Executions_CreateExecution(date, timeZone, null, summary, serialized, null, this.FeedId).Value;

					this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
				}))
			),
			new ActionButtonContainer(
				new PostBackButtonLink("Yes, Activate Retention Rules", () =>
				{
					// This changes the loaded feed's config in memory; it only takes effect once
					// the config is serialized back and the cache is invalidated below.
					feed.FeedConfig.RetentionRulesEnabled = true;

					DB.Feeds_SetFeedProperty(this.FeedId, feedConfig: Serialization.Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
					FeedCache.Invalidate();

					this.CloseModalWindow(true);
				}),
				new CloseModalButtonLink()
			)
		);
	}
}

[ModalPage]
[PageTitle("Deactivate Feed Retention Rules")]
[CanonicalUrl("/administration/feeds/retention/deactivate")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal sealed class DeactivateRetentionRulesPage : ProGetSimplePage, IScopedByFeed
{
	[QueryStringArgument]
	public int FeedId { get; set; }

	[QueryStringArgument(IsOptional = true)]
	public int? SequenceNumber { get; set; }

	[QueryStringArgument(IsOptional = true)]
	public bool RedirectToEdit { get; set; }

	int? IScopedByFeed.FeedId => this.FeedId;

	/// <summary>
	/// Both optional arguments only matter when redirectToEdit is true, because the deactivate
	/// handler then forwards SequenceNumber to the edit page.
	/// </summary>
	public static string BuildUrl(int feedId, int? sequenceNumber = null, bool? redirectToEdit = null) => HttpArgumentProvider.BuildUrl<DeactivateRetentionRulesPage>(Arg("FeedId", feedId), Arg("SequenceNumber", sequenceNumber), Arg("RedirectToEdit", redirectToEdit));

	protected override void CreateChildControls()
	{
		var feed = Feed.GetFeed(this.FeedId);

		this.MainContent.Add(
			InfoBox.Warning(
				new H2("Deactivate Retention Rules"),
				new P($"Retention Rules are currently activate on this feed, which means that {feed.TypeInfo.PackageTypeName}s will be deleted during feed clean-up."),
				new P("Before editing retention rules, you'll need to deactivate retention rules on this feed, so they won't run. You can activate them after editing.")
			),
			new ActionButtonContainer(
				new PostBackButtonLink("Deactivate Retention Rules", () =>
				{
					feed.FeedConfig.RetentionRulesEnabled = false;

					DB.Feeds_SetFeedProperty(this.FeedId, feedConfig: Serialization.Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
					FeedCache.Invalidate();

					// With RedirectToEdit, the modal moves on to editing the rule at
					// SequenceNumber (which may be null); otherwise it closes and refreshes the
					// parent.
					if (RedirectToEdit)
						this.Context.Response.Redirect(EditRetentionRulePage.BuildUrl(this.FeedId, this.SequenceNumber));
					else
						this.CloseModalWindow(true);
				}),
				new CloseModalButtonLink()
			)
		);
	}
}

[ModalPage]
[PageTitle("Delete Feed Retention Rule")]
[CanonicalUrl("/administration/feeds/retention/delete-rule")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
internal sealed class DeleteRetentionRulePage : ProGetSimplePage, IScopedByFeed
{
	[QueryStringArgument]
	public int FeedId { get; set; }

	[QueryStringArgument]
	public int SequenceNumber { get; set; }

	int? IScopedByFeed.FeedId => this.FeedId;

	public static string BuildUrl(int feedId, int sequenceNumber) => HttpArgumentProvider.BuildUrl<DeleteRetentionRulePage>(Arg("FeedId", feedId), Arg("SequenceNumber", sequenceNumber));

	protected override void CreateChildControls()
	{
		var feed = Feed.GetFeed(this.FeedId);
		// A rule can't be deleted while retention rules are active, so the user must deactivate
		// them first.
		if (feed.FeedConfig.RetentionRulesEnabled)
		{
			// The return stops the page from building the delete form after the redirect.
			this.Context.Response.Redirect(DeactivateRetentionRulesPage.BuildUrl(this.FeedId, this.SequenceNumber, redirectToEdit: true));
			return;
		}

		var deleteButton = new PostBackButtonLink("Delete Rule", () =>
		{
			// The rule is found by feed id and sequence number together, so a sequence number on
			// its own does not identify a rule.
			DB.FeedRetentionRules_DeleteRule(this.FeedId, this.SequenceNumber);
			// The parent is refreshed, so its list no longer shows the deleted rule.
			this.CloseModalWindow(true);
		});

		this.MainContent.Add(
			new P("Are you sure you want to delete this rule?"),
			new ActionButtonContainer(deleteButton, new CloseModalButtonLink())
		);
	}
}
