/*
 * Runs a four-step modal wizard for administrators that creates or edits one feed replication
 * configuration, keeping every edit in a draft database row until it is committed. The first
 * request (Step 0) purges stale drafts. It then either starts a blank configuration or copies an
 * existing one into a new draft, remembering the original row's id in ReplacesFeedReplicationId.
 * Each step's setup builds its form and installs UpdateWorkingConfiguration, which copies form
 * values back into WorkingConfiguration; tab links and next buttons run that delegate, save the
 * draft and redirect with both ids and the target step. The summary step validates, then either
 * commits the draft over the original or undoes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Replication
{
    /// <summary>
    /// The page opens as a modal and needs the Administer task; it is reached through BuildUrl and
    /// then redirects to itself between steps.
    /// </summary>
    [CanonicalUrl("/replication/configure/edit")]
    [PageTitle("Configuration Replication")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.Administer)]
    internal class ReplicationWizardPage : ProGetSimplePage
    {
        /// <summary>
        /// Starts as a no-op so that a tab click still works on the summary step, which installs no
        /// delegate. Each earlier step replaces it with a closure over that step's controls.
        /// </summary>
        protected Action UpdateWorkingConfiguration { get; set; } = () => { };

        /// <summary>
        /// Before Step 0 this is the committed row to edit, or null for a new configuration. From
        /// then on it is the id of the draft row.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? FeedReplicationId { get; set; }

        /// <summary>
        /// Id of the committed row the draft will replace. It is null for a new configuration, and
        /// equal to FeedReplicationId once a commit or undo has finished.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ReplacesFeedReplicationId { get; set; }

        /// <summary>
        /// Defaults to 0 when absent; 0 means a fresh start, and 1 to 4 select a wizard step.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int Step { get; set; }

        /// <summary>
        /// Sets only the id, so the wizard always opens on the Step 0 path: null creates a new
        /// configuration and an id edits that row through a draft copy.
        /// </summary>
        public static string BuildUrl(int? feedReplicationId = null) => HttpArgumentProvider.BuildUrl<ReplicationWizardPage>(
            Arg(nameof(FeedReplicationId), feedReplicationId)
        );

        /// <summary>
        /// Set in CreateChildControls before any step setup runs, which is why the step methods use
        /// the null-forgiving operator on it.
        /// </summary>
        protected ReplicationConfiguration? WorkingConfiguration { get; private set; }

        protected override void CreateChildControls()
        {
            // The sorted keys keep the tabs in order 1 to 4, and a key lookup also validates Step.
            // For example, Step=5 fails the lookup below and throws.
            var steps = new SortedList<int, (string text, Action<ReplicationWizardPage> setupControls)>
            {
                [1] = ("Feeds", InitializeStep1SelectFeeds),
                [2] = ("Communication mode", InitializeStep2SelectFeeds),
                [3] = ("Replication mode", InitializeStep3ReplicationMode),
                [4] = ("Summary", InitializeStep4Confirmation)
            };

            if (this.Step == 0)
            {
                // Create new configuration
                var now = DateTime.UtcNow;
                // Calls the draft purge with a cutoff one hour before the current UTC time, once
                // per fresh start of the wizard.
                DB.FeedReplications_PurgeDrafts(now.AddHours(-1));

                if (!this.FeedReplicationId.HasValue)
                {
                    // A new configuration gets no row yet; the first save in
                    // SaveWorkingChangesAndRedirect creates the draft.
                    this.WorkingConfiguration = new ReplicationConfiguration();
                }

                if (this.FeedReplicationId.HasValue)
                {
                    // Editing an existing or new configuration
                    var feedReplication = DB.FeedReplications_GetReplication(this.FeedReplicationId.Value)
                        ?? throw new InvalidOperationException($"Could not find replication configuration (ID={this.FeedReplicationId}).");

                    // A row without a stored configuration starts from an empty one instead of
                    // failing.
                    this.WorkingConfiguration = feedReplication.Configuration ?? new ReplicationConfiguration();
                    // The original id moves to ReplacesFeedReplicationId and FeedReplicationId
                    // becomes the new draft's id. For example, editing row 7 gives Replaces=7 and
                    // FeedReplicationId equal to the draft's id, which the next redirect carries.
                    this.ReplacesFeedReplicationId = this.FeedReplicationId;

                    var blankConfig = Persistence.SerializeToPersistedObjectXml(this.WorkingConfiguration);
                    // The draft starts as a copy of the existing configuration, so edits never
                    // touch the committed row until CommitChanges.
                    this.FeedReplicationId = DB.FeedReplications_CreateOrUpdateReplication(blankConfig, draft: YNIndicator.Yes);
                }

                // Step 1 renders in this same request without a redirect; the ids set above reach
                // the query string with the first next or tab click.
                this.Step = 1;
            }
            else
            {
                // Modifying the working configuration
                if (!steps.TryGetValue(this.Step, out var step))
                    throw new InvalidOperationException($"Step {this.Step} is invalid.");

                // After a commit or undo, ReplacesFeedReplicationId is set equal to
                // FeedReplicationId, and a committed draft is no longer a draft row. A later
                // request carrying equal ids or a committed row's id has already finished, so it
                // is rejected rather than editing a row that is no longer a draft.
                var stored = DB.FeedReplications_GetReplication(this.FeedReplicationId);
                if (this.ReplacesFeedReplicationId == this.FeedReplicationId || stored != null && !stored.Draft_Indicator)
                    throw new InvalidOperationException($"Replication changes have already been committed (ID={this.FeedReplicationId}).");

                // A missing row, or a row without a configuration, stops the wizard. This happens,
                // for example, after undoing a new configuration, because that draft has been
                // deleted.
                this.WorkingConfiguration = stored?.Configuration
                    ?? throw new InvalidOperationException($"Invalid replication configuration (ID={this.FeedReplicationId}).");
            }

            // add tabs
            this.MainContent.Add(
                new UnderlinedTabs(
                    steps.Select(
                        s => new Tab(
                            new PostBackHyperLink(
                                text: s.Value.text,
                                click: () =>
                                {
                                    // Runs at click time, so it uses the delegate installed by the
                                    // current step's setup further down this method, not the
                                    // initial no-op.
                                    this.UpdateWorkingConfiguration();
                                    // The step key is captured per tab, so the click saves the
                                    // current form and jumps straight to that tab's step.
                                    this.SaveWorkingChangesAndRedirect(s.Key);
                                }
                            ),
                            isActive: s.Key == this.Step
                        )
                    )
                )
            );

            // Safe to index directly: Step was either checked with TryGetValue above or set to 1.
            steps[this.Step].setupControls(this);
        }

        /// <summary>
        /// Discards the wizard's changes. In edit mode it deletes the draft and rewrites the
        /// original row as non-draft; in create mode it only deletes the draft.
        /// </summary>
        protected void UndoChanges()
        {
            using (var db = new DB.Context())
            {
                if (this.ReplacesFeedReplicationId.HasValue)
                {
                    db.BeginTransaction();
                    // Deleting the draft and rewriting the original happen inside one transaction.
                    db.FeedReplications_DeleteReplication(this.FeedReplicationId);

                    // restore the existing non-draft
                    var existingConfigXml = db.FeedReplications_GetReplication(this.ReplacesFeedReplicationId.Value).FeedReplication_Configuration;
                    // Reads the original row's raw configuration XML and writes it back under its
                    // own id with the draft flag set to No.
                    db.FeedReplications_CreateOrUpdateReplication(existingConfigXml, draft: YNIndicator.No, replacesId: this.ReplacesFeedReplicationId);

                    db.CommitTransaction();

                    // Equal ids are the finished marker that the step check in CreateChildControls
                    // rejects.
                    this.ReplacesFeedReplicationId = this.FeedReplicationId;
                }
                else
                {
                    // A new configuration has no original, so removing the draft is all that is
                    // needed.
                    db.FeedReplications_DeleteReplication(this.FeedReplicationId);
                }
            }
        }

        /// <summary>
        /// Makes the draft permanent. In edit mode the original row is deleted and the draft row
        /// becomes the live row under the draft's id; in create mode the draft row is simply marked
        /// non-draft.
        /// </summary>
        protected void CommitChanges()
        {
            using (var db = new DB.Context())
            {
                if (this.ReplacesFeedReplicationId.HasValue)
                {
                    // The delete of the original and the promotion of the draft are grouped in one
                    // transaction, so they belong to a single commit.
                    db.BeginTransaction();

                    // remove the previous replication configuration
                    db.FeedReplications_DeleteReplication(this.ReplacesFeedReplicationId);

                    // save the new configuration, removing draft status
                    var configXml = Persistence.SerializeToPersistedObjectXml(this.WorkingConfiguration);
                    // Rewrites the draft row (replacesId is the draft's own id) with the current
                    // configuration and the draft flag set to No.
                    db.FeedReplications_CreateOrUpdateReplication(configXml, draft: YNIndicator.No, replacesId: this.FeedReplicationId);

                    db.CommitTransaction();

                    this.ReplacesFeedReplicationId = this.FeedReplicationId;
                }
                else
                {
                    var rawConfig = Persistence.SerializeToPersistedObjectXml(this.WorkingConfiguration);
                    // Also updates the draft row in place, so a new configuration keeps the id it
                    // was given as a draft.
                    db.FeedReplications_CreateOrUpdateReplication(rawConfig, draft: YNIndicator.No, replacesId: this.FeedReplicationId);
                }
            }
        }

        /// <summary>
        /// Persists WorkingConfiguration to the draft and redirects to the given step. The next
        /// request then reloads the configuration from the database, so state between steps lives
        /// only in the draft row and the query string.
        /// </summary>
        private void SaveWorkingChangesAndRedirect(int toStep)
        {
            if (this.FeedReplicationId == null)
            {
                // creating a new replication configuration
                var rawConfig = Persistence.SerializeToPersistedObjectXml(this.WorkingConfiguration);
                // This happens only for a new configuration, on its first save; the returned id is
                // carried in the redirect from then on.
                this.FeedReplicationId = DB.FeedReplications_CreateOrUpdateReplication(rawConfig, draft: YNIndicator.Yes);
            }
            else
            {
                // updating a draft
                var rawConfig = Persistence.SerializeToPersistedObjectXml(this.WorkingConfiguration);
                // Overwrites the existing draft row with the serialized configuration.
                DB.FeedReplications_CreateOrUpdateReplication(rawConfig, replacesId: this.FeedReplicationId);
            }

            // All three values must go into the query string, because the next request rebuilds
            // the wizard only from them and the stored draft.
            var url = HttpArgumentProvider.BuildUrl<ReplicationWizardPage>(
                Arg(nameof(FeedReplicationId), FeedReplicationId),
                Arg(nameof(ReplacesFeedReplicationId), this.ReplacesFeedReplicationId),
                Arg(nameof(this.Step), toStep)
            );

            Context.Response.Redirect(url);

        }

        /// <summary>
        /// Builds the feed-selection step. The tag box offers every feed the user may view, and the
        /// update delegate turns the chosen names back into feed ids.
        /// </summary>
        private static void InitializeStep1SelectFeeds(ReplicationWizardPage page)
        {
            var allFeeds = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.ViewPackages, false).ToList();

            // Ids not found among the authorized feeds drop out of the preselection. Saving from
            // this step then keeps only the tagged feeds, so those ids are removed from the
            // configuration.
            var existingFeeds = (page.WorkingConfiguration!.FeedIds ?? Enumerable.Empty<int>()).Select(i => allFeeds.FirstOrDefault(f => f.Feed_Id == i)?.Feed_Name).Where(f => f != null);
            // The first argument supplies the selectable names and the second supplies the
            // preselected ones.
            var txtFeeds = new TagTextBox2(allFeeds.Select(f => f.Feed_Name), existingFeeds);

            page.MainContent.Add(
                InfoBox.Info(
                    new P("You can configure a replication with multiple feeds, and you can also configure multiple replications on this instance. However, we generally don't recommend configuring the same feed in different replications.")
                ),
                new SlimFormField("Feeds to replicate:", txtFeeds),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new PostBackButtonLink("Delete Configuration", () =>
                        {
                            // Removes both the draft and the committed original, without running
                            // the update delegate, so the client cleanup below uses the feed ids
                            // as loaded for this request.
                            DB.FeedReplications_DeleteReplication(page.FeedReplicationId);
                            DB.FeedReplications_DeleteReplication(page.ReplacesFeedReplicationId);
                            // A null FeedIds makes this comparison false, so no replication
                            // clients are touched.
                            if (page.WorkingConfiguration!.FeedIds?.Length > 0)
                            {
                                var clients = DB.ReplicationClients_GetClients();
                                foreach (var client in clients)
                                {
                                    // Only clients whose feed belongs to this configuration are
                                    // deleted; clients of other feeds stay.
                                    if (page.WorkingConfiguration.FeedIds.Contains(client.Feed_Id))
                                    {
                                        DB.ReplicationClients_DeleteClient(client.ReplicationClient_Id);
                                    }
                                }
                            }
                            page.CloseModalWindow(true, null);
                        })
                        {
                            Color = ButtonColor.Red,
                            Solid = false
                        }
                    )
                    {
                        // Shown only when editing an existing configuration; a new one has no
                        // committed row to delete.
                        Visible = page.ReplacesFeedReplicationId != null
                    },
                    new ButtonOfTheNext("Communication Mode »")
                )
            );

            page.UpdateWorkingConfiguration = () =>
            {
                // Maps each selected name back to its id. First throws if a tag names no
                // authorized feed, so only names offered by the tag box are expected here.
                page.WorkingConfiguration!.FeedIds = txtFeeds.SelectedTags.Select(t => allFeeds.First(f => f.Feed_Name == t).Feed_Id).ToArray();
            };
        }

        /// <summary>
        /// Builds the communication step. Outgoing needs a remote URL, a credential and optional
        /// remote feed names; incoming needs an authentication mode and an optional sync token.
        /// </summary>
        private static void InitializeStep2SelectFeeds(ReplicationWizardPage page)
        {
            // Requires FeedIds to be set, which step 1 guarantees when it saves; the names are
            // also used for the per-feed rename boxes below.
            var feedNames = page.WorkingConfiguration!.FeedIds.Select(f => FeedCache.GetFeed(f).Feed_Name).ToList();

            // The selection comes from the lowercased enum name. For example, Outgoing gives
            // "outgoing"; a direction without a matching option, such as Internal, preselects none
            // of the listed values.
            var ddlCommunicationType = new Select(
                new Option(),
                new Option("Incoming (allow other ProGet instance to connect to this instance)", value: "incoming"),
                new Option("Outgoing (routinely connect to another ProGet instance)", value: "outgoing")
            )
            {
                SelectedValue = page.WorkingConfiguration.Direction.ToString().ToLowerInvariant()
            };

            var ddlAuthMode = new Select(
                new Option(),
                new Option("Any permitted API Key can connect", value: "key"),
                new Option("Require a specific sync token", value: "token")
            );

            if (page.WorkingConfiguration.Direction == ReplicationDirection.Incoming)
            {
                // An empty or missing token means any permitted API key is accepted, so "key" is
                // preselected; otherwise "token" is.
                ddlAuthMode.SelectedValue = string.IsNullOrEmpty(page.WorkingConfiguration.SyncToken) ? "key" : "token";
            }

            var txtSyncToken = new AhTextInput
            {
                ID = "txtSyncToken",
                MaxLength = 50,
                Value = page.WorkingConfiguration.SyncToken,
                Placeholder = "share this with the other instance"
            };
            
            // Clicking this link fetches a value from GenerateToken through Ajax and places it in
            // the sync token box.
            var ctlGenerateToken = new A("#", "generate")
            {
                ID = "ctlGenerateToken"
            };
            // The fixed textbox ID is passed so the client function can find the box it must fill.
            ctlGenerateToken.Attributes["onclick"] = $"ReplicationWizardPage.getToken('{Ajax.GetUrl(GenerateToken)}', '{txtSyncToken.ID}');";

            var txtOtherUrl = new AhTextInput
            {
                Placeholder = "e.g., https://other-proget.corp.local/",
                Value = page.WorkingConfiguration.RemoteUrl
            };

            // SyncToken serves both directions: for Outgoing it holds the credential for the other
            // instance, so only then is it shown here.
            var txtAuthorization = new AhTextInput
            {
                Placeholder = "API Key or sync token from other instance",
                ServerValidateIfNullOrEmpty = true,
                Value = page.WorkingConfiguration.Direction == ReplicationDirection.Outgoing ? page.WorkingConfiguration.SyncToken : null,
            };

            // A null RemoteFeedNames means the remote names match the local ones, so the box
            // starts checked.
            var chkSameFeedNames = new AhCheckboxInput
            {
                LabelText = "Feed names are the same on both instances",
                Checked = page.WorkingConfiguration.RemoteFeedNames == null
            };

            var txtFeedNames = new List<AhTextInput>();
            // One box per selected feed, in FeedIds order. The remote names are matched by
            // position, and ElementAtOrDefault leaves a box empty when the stored array is
            // shorter.
            for (int i = 0; i < feedNames.Count; i++)
            {
                txtFeedNames.Add(
                    new AhTextInput
                    {
                        Placeholder = "other instance has same feed name (" + feedNames[i] + ")",
                        Value = page.WorkingConfiguration.RemoteFeedNames?.ElementAtOrDefault(i),
                    }
                );
            }

            // The protocol checkbox's field is only visible when at least one selected feed has
            // the Docker feed type.
            var chkUseNewDockerReplication = new AhCheckboxInput
            {
                LabelText = "Use new Docker replication protocol",
                Checked = page.WorkingConfiguration.UseNewDockerReplication
            };

            // The outgoing fields appear only when "outgoing" is selected, and the auth fields
            // only for "incoming". The per-feed name boxes hide while the same-names box is
            // checked.
            page.MainContent.Add(
                InfoBox.Info(new P("To replicate, at least one instance must be configured with \"outgoing\" communication (similar to how a web browser accesses a web server), and the other with \"incoming\" communication (like how a web server responds to a web browser).")),

                new SlimFormField("Communication type:", ddlCommunicationType),
                new Hideable(
                    new Div(
                        new SlimFormField("Other instance base url:", txtOtherUrl),
                        new SlimFormField("Authorization:", txtAuthorization),
                        new SlimFormField("Other feed names:", chkSameFeedNames),
                        new Hideable(new Div(feedNames.Select((f, i) => new SlimFormField($"Name for {f}:", txtFeedNames[i])))) { Hideable.HideIfChecked(chkSameFeedNames) },
                        new SlimFormField("Protocol version:", chkUseNewDockerReplication)
                        {
                            HelpText = "When checked, a new system of replication is used for Docker feeds in this configuration.",
                            Visible = feedNames.Select(FeedCache.GetFeed).Any(f => f.FeedType_Name == "Docker")
                        }
                    )
                ) { Hideable.ShowIf(ddlCommunicationType, "outgoing") },
                new Hideable(
                    new Div(
                        new SlimFormField("Authentication mode:", ddlAuthMode),
                        new Hideable(new SlimFormField("Sync token:", txtSyncToken, ctlGenerateToken)) { Hideable.ShowIf(ddlAuthMode, "token") }
                    )
                ) { Hideable.ShowIf(ddlCommunicationType, "incoming") },
                new ActionButtonContainer(
                    new ButtonOfTheNext("Replication Mode »")
                )
            );

            page.UpdateWorkingConfiguration = () =>
            {
                // The blank option, or any unrecognized value, becomes Internal.
                if (!Enum.TryParse(ddlCommunicationType.SelectedValue, ignoreCase: true, out ReplicationDirection newDirection))
                    newDirection = ReplicationDirection.Internal;

                // For example, outgoing with "abc" typed in Authorization stores "abc"; incoming
                // with mode "key" stores null; Internal stores null.
                page.WorkingConfiguration!.SyncToken =
                    newDirection == ReplicationDirection.Outgoing ? txtAuthorization.Value :
                    newDirection == ReplicationDirection.Incoming && ddlAuthMode.SelectedValue == "token" ? txtSyncToken.Value :
                    null;

                page.WorkingConfiguration.Direction = newDirection;

                // Trimmed, and an empty result becomes null; the URL is stored whatever the
                // direction.
                page.WorkingConfiguration.RemoteUrl = AH.NullIf(txtOtherUrl.Value.Trim(), string.Empty);

                // Remote names are kept only for outgoing with differing names, as one entry per
                // feed in FeedIds order; every other case clears them.
                if (newDirection == ReplicationDirection.Outgoing && !chkSameFeedNames.Checked)
                {
                    page.WorkingConfiguration.RemoteFeedNames = txtFeedNames.Select(f => f.Value).ToArray();
                }
                else
                {
                    page.WorkingConfiguration.RemoteFeedNames = null;
                }

                page.WorkingConfiguration.UseNewDockerReplication = chkUseNewDockerReplication.Checked;
            };
        }

        /// <summary>
        /// Returns 16 bytes from the platform cryptographic random generator, written as hex, for
        /// use as a sync token.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void GenerateToken(AhHttpContext context)
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                var secretValue = new byte[16];
                rng.GetBytes(secretValue);
                context.Response.Write(AH.FormatHex(secretValue, false));
            }
        }

        private static void InitializeStep3ReplicationMode(ReplicationWizardPage page)
        {
            var allFeeds = FeedCache.GetAuthorizedFeeds(ProGetSecuredTask.ViewPackages, false).Select(f => f.Feed_Name).ToList();

            // Mirror, Pull and Push map to their option values; any other mode uses its enum name,
            // so Custom selects "Custom" and None gives "None", which is not among the option
            // values.
            var ddlReplicationMode = new Select(
                new Option(),
                new Option("Mirror Content", value: "MirrorContent"),
                new Option("Pull Content from Other Instance", value: "PullContent"),
                new Option("Push Content to Other Instance", value: "PushContent"),
                new Option("Custom / Advanced", value: "Custom")
            )
            {
                SelectedValue = page.WorkingConfiguration!.GetMode() switch
                {
                    ReplicationMode.Mirror => "MirrorContent",
                    ReplicationMode.Pull => "PullContent",
                    ReplicationMode.Push => "PushContent",
                    var m => m.ToString()
                }
            };

            // The mode decides the checkbox defaults below.
            var repMode = page.WorkingConfiguration!.GetMode();

            // An empty filter selects no filter. Otherwise the exclude flag picks between the
            // "excluse" and "incluse" values, which the update delegate compares against as
            // written.
            var ddlPackageFilterType = new Select(
                new Option("No filter configured (all packages)", value: ""),
                new Option("All packages except...", value: "excluse"),
                new Option("Only include packages...", value: "incluse")
            )
            {
                SelectedValue =
                    string.IsNullOrEmpty(page.WorkingConfiguration?.ContentFilter) ? "" :
                    (page.WorkingConfiguration?.ContentFilterExclude ?? false) ? "excluse" :
                    "incluse"
            };
            var txtPackageFilter = new AhTextArea
            {
                Placeholder = "e.g. MyCorpRepos*"
              , Value = AH.NullIf( page.WorkingConfiguration?.ContentFilter,string.Empty)
            } ;

            // A configuration whose mode is None starts with all four checkboxes checked. For
            // example, choosing Custom on a new configuration begins with every push and pull
            // option on.
            var chkPullMissingContent = new AhCheckboxInput { LabelText = "Download new content from other instance", Checked = (repMode == ReplicationMode.None || page.WorkingConfiguration.PullContent) };
            var chkProcessDeletes = new AhCheckboxInput { LabelText = "Delete content on this instance when deleted on the other", Checked = (repMode == ReplicationMode.None || page.WorkingConfiguration.PullDeletes) };
            var chkPushMissingContent = new AhCheckboxInput { LabelText = "Upload new content to other instance", Checked = (repMode == ReplicationMode.None || page.WorkingConfiguration.PushContent) };
            var chkPushDeletes = new AhCheckboxInput { LabelText = "Delete content on the other instance when deleted on this instance", Checked = (repMode == ReplicationMode.None || page.WorkingConfiguration.PushDeletes) };

            // The custom options are shown only when "Custom" is chosen. The filter fields are
            // visible only for outgoing configurations, and the name filter hides when the filter
            // type is blank.
            page.MainContent.Add(
                InfoBox.Info(
                    new P("The replication mode determines how content (packages, containers, and assets) are synchronized with the other ProGet instance.")
                ),
                new SlimFormField("Replication mode:", ddlReplicationMode),
                new Hideable(new SlimFormField("Description:", "Push and pull packages so that the feed is in sync. The other instance should be configured to Mirror Content.")) { Hideable.ShowIf(ddlReplicationMode, "MirrorContent") },
                new Hideable(new SlimFormField("Description:", "Download missing content from the other instance and delete content that was deleted from that instance. The other instance should be configured to Push Content.")) { Hideable.ShowIf(ddlReplicationMode, "PullContent") },
                new Hideable(new SlimFormField("Description:", "Upload missing content to the other instance and delete content on that instance that was deleted on this instance. The other instance should be configured to Pull Content.")) { Hideable.ShowIf(ddlReplicationMode, "PushContent") },
                new Hideable(
                    new Div(
                        new SlimFormField("Pull options:",
                            new Div(chkPullMissingContent),
                            new Div(chkProcessDeletes)
                        ),
                        new SlimFormField("Push options:",
                            new Div(chkPushMissingContent),
                            new Div(chkPushDeletes)
                        ),
                        new SlimFormField("Filter options:", ddlPackageFilterType)
                        {
                            Visible = page.WorkingConfiguration.Direction == ReplicationDirection.Outgoing
                        },
                        new Hideable(
                            new SlimFormField("Name filter:", txtPackageFilter)
                            {
                                Visible = page.WorkingConfiguration.Direction == ReplicationDirection.Outgoing,
                                HelpText = "Comma separated wildcard filter of Docker repositories to include in replication. When this is blank, all repositories are replicated."
                            }
                        ) { Hideable.HideIf(ddlPackageFilterType, "") }
                    )
                ) { Hideable.ShowIf(ddlReplicationMode, "Custom") },

                new ActionButtonContainer(
                    new ButtonOfTheNext("Summary »")
                )
            );

            // Applies the chosen mode. Each preset sets all four flags and clears the filter;
            // Custom copies the checkboxes and filter. A value not matched by any case leaves the
            // configuration unchanged.
            page.UpdateWorkingConfiguration = () =>
            {
                var cfg = page.WorkingConfiguration!;

                switch (ddlReplicationMode.SelectedValue)
                {
                    case "MirrorContent":
                        // Mirror turns on all four flags, pushing and pulling both content and
                        // deletes.
                        cfg.PullContent = cfg.PullDeletes = cfg.PushContent = cfg.PushDeletes = true;
                        cfg.ContentFilter = null;
                        cfg.ContentFilterExclude = false;
                        break;

                    case "PullContent":
                        cfg.PullContent = cfg.PullDeletes = true;
                        cfg.PushContent = cfg.PushDeletes = false;
                        cfg.ContentFilter = null;
                        cfg.ContentFilterExclude = false;
                        break;

                    case "PushContent":
                        cfg.PullContent = cfg.PullDeletes = false;
                        cfg.PushContent = cfg.PushDeletes = true;
                        cfg.ContentFilter = null;
                        cfg.ContentFilterExclude = false;
                        break;

                    // Only Custom reads the checkboxes and the filter text; the presets above
                    // ignore them.
                    case "Custom":
                        cfg.PullContent = chkPullMissingContent.Checked;
                        cfg.PullDeletes = chkProcessDeletes.Checked;
                        cfg.PushContent = chkPushMissingContent.Checked;
                        cfg.PushDeletes = chkPushDeletes.Checked;
                        // For example, "  MyCorp*  " is stored as "MyCorp*", and blank text
                        // becomes null.
                        cfg.ContentFilter = AH.NullIf(txtPackageFilter.Value?.Trim(), string.Empty);
                        // Exclusion holds only when a filter exists and "excluse" is chosen, so an
                        // empty filter is never stored as an exclusion.
                        cfg.ContentFilterExclude = (cfg.ContentFilter != null && ddlPackageFilterType.SelectedValue == "excluse");
                        break;
                }
            };
        }

        /// <summary>
        /// Builds the summary: feeds, direction, authorization kind and mode, plus an error box
        /// when validation fails. Save commits and Cancel undoes; both then close the modal.
        /// </summary>
        private static void InitializeStep4Confirmation(ReplicationWizardPage page)
        {
            var container = new Div();

            // Requires FeedIds to be non-null; each id is shown as a link to its feed.
            foreach (var feedId in page.WorkingConfiguration!.FeedIds)
            {
                container.Controls.Add(
                    new Div(
                        new FeedLink((FeedId)feedId)
                    )
                );
            }

            // Modes without their own label, such as None, are shown as "Not set".
            var modeDescription = page.WorkingConfiguration!.GetMode() switch
            {
                ReplicationMode.Mirror => "Mirror Content",
                ReplicationMode.Pull => "Pull Content from Other Instance",
                ReplicationMode.Push => "Push Content to Other Instance",
                ReplicationMode.Custom => "Custom",
                _ => "Not set"
            };

            // Validates once while the step is built; both the error box and the Save handler use
            // this result.
            var valid = page.WorkingConfiguration.Validate();

            // Authorization reads "sync token" whenever SyncToken is set, which for outgoing is
            // the credential entered for the other instance.
            page.MainContent.Add(
                new InfoBox(InfoBoxType.Error,
                    new H2("Invalid Replication Configuration"),
                    new P("The replication configuration cannot be saved: " + valid.Message)
                )
                {
                    Visible = !valid.IsValid
                },

                new SlimFormField("Feeds:", container),
                new SlimFormField("Direction:", page.WorkingConfiguration.Direction),
                new SlimFormField("Authorization:", page.WorkingConfiguration.SyncToken != null ? "sync token" : "API key"),
                new SlimFormField("Replication mode:", modeDescription),

                new ActionButtonContainer(
                    new PostBackButtonLink(
                        text: page.ReplacesFeedReplicationId.HasValue ? " Save Changes" : "Add New Replication",
                        click: () =>
                        {
                            // Relies on the validation result converting to bool. An invalid
                            // configuration is neither committed nor closed, so the error box
                            // stays visible.
                            if (!valid)
                                return;

                            // The commit reads WorkingConfiguration as loaded from the draft,
                            // since the summary step has no form fields to copy back.
                            page.CommitChanges();
                            page.CloseModalWindow(true, null);
                        }
                    ),
                    new PostBackButtonLink(
                        text: "Cancel",
                        click: () =>
                        {
                            // Cancel discards the draft in both modes, restoring the original row
                            // when one exists.
                            page.UndoChanges();
                            page.CloseModalWindow(true, null);
                        }
                    )
                    {
                        Color = ButtonColor.Gray,
                        Solid = false
                    }
                )
            );
        }

        /// <summary>
        /// The "next" button for steps 1 to 3. It runs the current step's update delegate, saves
        /// the draft and redirects to Step + 1. The summary adds none, so Step never passes 4
        /// through it.
        /// </summary>
        private sealed class ButtonOfTheNext : PostBackButtonLink
        {
            public ButtonOfTheNext(string text)
            {
                this.InnerText = text;
                this.Click = () =>
                {
                    // The cast assumes the button sits on this wizard page, which is the only
                    // place it is created.
                    var page = (ReplicationWizardPage)this.Page;
                    page.UpdateWorkingConfiguration();
                    page.SaveWorkingChangesAndRedirect(page.Step + 1);
                };
            }
        }

        /// <summary>
        /// Loads the stylesheet and script beside the page; this is the only script this class
        /// includes, and the generate link's getToken call depends on it.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/replication/replicationwizardpage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/replication/replicationwizardpage.cs.js"));
        }
    }
}
