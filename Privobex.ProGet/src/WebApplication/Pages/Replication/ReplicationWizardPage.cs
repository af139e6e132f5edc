/*
 * Runs a modal four-step wizard that edits a feed replication configuration by saving it to a
 * draft database row between requests. Each request loads the working ReplicationConfiguration
 * from the row named by FeedReplicationId, or starts fresh when Step is 0, then renders tabs and
 * the current step's controls. Each step installs an UpdateWorkingConfiguration delegate that
 * copies its controls back into the configuration. Next buttons and tab links run that delegate,
 * save the draft, and redirect with FeedReplicationId, ReplacesFeedReplicationId and Step in the
 * query string. Editing an existing configuration works on a copy, and the summary step either
 * commits that draft over the original or undoes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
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
using A = Privobex.Web.Controls.SimpleHtml.A;

namespace Privobex.ProGet.WebApplication.Pages.Replication;

/// <summary>
/// Shown as a modal and gated on the ManageReplication task; the step handlers end the wizard by
/// calling CloseModalWindow rather than navigating away.
/// </summary>
[ModalPage]
[CanonicalUrl("/replication/configure/edit")]
[PageTitle("Configuration Replication")]
[SecuredTaskRequired(SecuredTasks.ManageReplication)]
internal class ReplicationWizardPage : ProGetSimplePage
{
    /// <summary>
    /// On a fresh start this names the saved configuration to edit, or is null for a new one; after
    /// that it names the draft row the wizard is working on.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? FeedReplicationId { get; set; }
    /// <summary>
    /// ID of the committed configuration that the draft will overwrite, or null when adding a new
    /// replication; once it equals FeedReplicationId the wizard counts as finished.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? ReplacesFeedReplicationId { get; set; }
    /// <summary>
    /// Zero means no step was requested and a new wizard session begins; 1 to 4 select an entry in
    /// the steps list built in CreateChildControls.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Step { get; set; }
    /// <summary>
    /// Leaves Step out, so the link lands on Step 0 and starts a new draft session rather than
    /// resuming one.
    /// </summary>
    public static string BuildUrl(int? feedReplicationId = null) => HttpArgumentProvider.BuildUrl<ReplicationWizardPage>(Arg("FeedReplicationId", feedReplicationId));

    /// <summary>
    /// The current step's initializer replaces this; the no-op default means the summary step,
    /// which installs none, saves the configuration unchanged when a tab is clicked.
    /// </summary>
    protected Action UpdateWorkingConfiguration { get; set; } = () => { };
    /// <summary>
    /// Filled once per request in CreateChildControls; step initializers read it to prefill
    /// controls and their delegates write back into it before it is saved.
    /// </summary>
    protected ReplicationConfiguration WorkingConfiguration { get; private set; }

    protected override void CreateChildControls()
    {
        // Keys are the step numbers; the SortedList keeps the tabs in key order, and Step + 1 from
        // a Next button lands on the following entry.
        SortedList<int, (string Name, Action<ReplicationWizardPage> PageContentCreator)> steps = new()
        {
            [1] = ("Feeds", InitializeStep1SelectFeeds),
            [2] = ("Communication mode", InitializeStep2SelectFeeds),
            [3] = ("Replication mode", InitializeStep3ReplicationMode),
            [4] = ("Summary", InitializeStep4Confirmation)
        };

        if (this.Step == 0)
        {
            // no step requested; create/get FeedReplicationId and start at the first step
            var recentDrafts = DateTime.UtcNow;
            // Purges drafts using a cutoff of the current UTC time minus one hour, before this
            // session creates its own draft.
            DB.FeedReplications_PurgeDrafts(recentDrafts.AddHours(-1));

            // A new replication gets no row yet; FeedReplicationId stays null until the first save
            // in SaveWorkingChangesAndRedirect creates the draft.
            if (this.FeedReplicationId == null)
            {
                this.WorkingConfiguration = new ReplicationConfiguration();
            }

            if (this.FeedReplicationId != null)
            {
                // edit existing config
                var existingConfig = DB.FeedReplications_GetReplication(this.FeedReplicationId);
                if (existingConfig == null)
                    throw new InvalidOperationException($"Could not find replication configuration (ID={this.FeedReplicationId}).");

                // A stored row with no configuration starts the edit from an empty one.
                this.WorkingConfiguration = existingConfig.Configuration ?? new ReplicationConfiguration();
                // The original ID is kept here before FeedReplicationId is overwritten with the
                // draft's ID below.
                this.ReplacesFeedReplicationId = this.FeedReplicationId;

                // The original is copied into a new draft row so edits never touch the live
                // configuration before commit; for example, editing ID 7 might create draft 12,
                // and later URLs then carry FeedReplicationId=12 and ReplacesFeedReplicationId=7.
                var workingXml = this.WorkingConfiguration.SerializeToPersistedObjectXml();
                this.FeedReplicationId = DB.FeedReplications_CreateOrUpdateReplication(workingXml, Draft_Indicator: true);
            }

            // Setting Step here makes the tab strip mark the first tab and makes the final lookup
            // run the first step's initializer.
            this.Step = 1;
        }
        else
        {
            // Rejects any step outside the list, such as 0 passed through a tampered URL path, 5,
            // or a negative number.
            if (!steps.TryGetValue(this.Step, out var step))
                throw new InvalidOperationException($"Step {this.Step} is invalid.");

            // Equal IDs mark a wizard whose draft has already been committed or discarded, and a
            // committed draft is no longer a draft row, so a stale step URL cannot edit it again.
            var stored = DB.FeedReplications_GetReplication(this.FeedReplicationId);
            if (this.ReplacesFeedReplicationId == this.FeedReplicationId || stored != null && !stored.Draft_Indicator)
                throw new InvalidOperationException($"Replication changes have already been committed (ID={this.FeedReplicationId}).");

            // The && above binds tighter than ||, so a missing row passes that check and is caught
            // here instead, because stored?.Configuration is then null.
            this.WorkingConfiguration = stored?.Configuration;
            if (this.WorkingConfiguration == null)
            {
                throw new InvalidOperationException($"Invalid replication configuration (ID={this.FeedReplicationId}).");
            }
        }

        // Each tab link saves the current step's edits and redirects to that tab's step, so
        // jumping between tabs keeps what was entered; each lambda captures its own s from the
        // query.
        this.MainContent.Add(
            new UnderlinedTabs(
                from s in steps
                select new Tab(
                    new PostBackHyperLink(
                        s.Value.Name, 
                        () =>
                        {
                            this.UpdateWorkingConfiguration();
                            this.SaveWorkingChangesAndRedirect(s.Key);
                        }
                    ),
                    selected: s.Key == this.Step
                )
            )
        );

        // The indexer cannot fail here, because Step was either set to 1 or checked with
        // TryGetValue above.
        steps[this.Step].PageContentCreator(this);
    }

    /// <summary>
    /// Discards the draft; when editing, the draft's removal and the rewrite of the original happen
    /// in one transaction, so both apply or neither does.
    /// </summary>
    protected void UndoChanges()
    {
        using var context = new DB.Context();

        if (this.ReplacesFeedReplicationId != null)
        {
            // replacing existing config
            context.BeginTransaction();
            context.FeedReplications_DeleteReplication(this.FeedReplicationId);
            // Reads the original's stored XML and writes it back under its own ID as a non-draft
            // row.
            context.FeedReplications_CreateOrUpdateReplication(
                FeedReplication_Configuration: context.FeedReplications_GetReplication(this.ReplacesFeedReplicationId).FeedReplication_Configuration,
                Draft_Indicator: false,
                FeedReplication_Id: this.ReplacesFeedReplicationId
            );
            context.CommitTransaction();

            // Marks the wizard finished in the same way CommitChanges does, so the ID check in
            // CreateChildControls rejects this session afterwards.
            this.ReplacesFeedReplicationId = this.FeedReplicationId;
        }
        else
        {
            context.FeedReplications_DeleteReplication(this.FeedReplicationId);
        }
    }
    /// <summary>
    /// Saves the working configuration as a live row under the draft's ID; when replacing, the
    /// original row is deleted, so after editing ID 7 through draft 12 the live configuration is
    /// row 12.
    /// </summary>
    protected void CommitChanges()
    {
        using var context = new DB.Context();

        if (this.ReplacesFeedReplicationId != null)
        {
            // replacing existing config
            context.BeginTransaction();
            // Deleting the original and promoting the draft share one transaction, so a failure
            // between the two steps leaves the original in place.
            context.FeedReplications_DeleteReplication(this.ReplacesFeedReplicationId);
            context.FeedReplications_CreateOrUpdateReplication(
                FeedReplication_Configuration: this.WorkingConfiguration.SerializeToPersistedObjectXml(),
                Draft_Indicator: false,
                FeedReplication_Id: this.FeedReplicationId
            );
            context.CommitTransaction();

            // Marks this wizard as committed. A later request from an old step URL finds the row
            // no longer a draft and fails the check in CreateChildControls.
            this.ReplacesFeedReplicationId = this.FeedReplicationId;
        }
        else
        {
            // A new replication simply turns its draft row into a non-draft row holding the latest
            // configuration.
            context.FeedReplications_CreateOrUpdateReplication(
                FeedReplication_Configuration: this.WorkingConfiguration.SerializeToPersistedObjectXml(),
                Draft_Indicator: false,
                FeedReplication_Id: this.FeedReplicationId
            );
        }
    }
    /// <summary>
    /// Persists WorkingConfiguration and moves the browser to toStep; the next GET rebuilds the
    /// page from the saved row, so nothing but the query string carries state between steps.
    /// </summary>
    private void SaveWorkingChangesAndRedirect(int toStep)
    {
        // Only a new replication reaches this branch on its first save; the returned ID is
        // captured so later saves update that same draft.
        if (this.FeedReplicationId == null)
        {
            this.FeedReplicationId = DB.FeedReplications_CreateOrUpdateReplication(
                feedReplication_configuration: this.WorkingConfiguration.SerializeToPersistedObjectXml(),
                Draft_Indicator: true
            );
        }
        else
        {
            DB.FeedReplications_CreateOrUpdateReplication(
                feedReplication_configuration: this.WorkingConfiguration.SerializeToPersistedObjectXml(),
                feedReplicationId: this.FeedReplicationId
            );
        }

        // All three values are carried forward so the next request can reload the draft and run
        // the committed-or-discarded check.
        var redirectUrl = HttpArgumentProvider.BuildUrl<ReplicationWizardPage>(
            Arg("FeedReplicationId", this.FeedReplicationId),
            Arg("ReplacesFeedReplicationId", this.ReplacesFeedReplicationId),
            Arg("Step", toStep)
        );
        this.Context.Response.Redirect(redirectUrl);
    }

    /// <summary>
    /// Builds the feed picker for step 1 and the Delete Configuration button, which is shown only
    /// when an existing replication is being edited.
    /// </summary>
    private static void InitializeStep1SelectFeeds(ReplicationWizardPage page)
    {
        // Only feeds the user may view are offered and matched, so names are resolved against this
        // list both when filling the picker and when saving.
        var allFeeds = FeedCache.GetAuthorizedFeeds(SecuredTasks.ViewFeedDetails).ToList();

        // Configured IDs with no match in the authorized list are skipped, so such feeds are not
        // shown and drop out of FeedIds on the next save.
        var selectedFeedNames = (
            from i in page.WorkingConfiguration.FeedIds ?? Enumerable.Empty<int>()
            let f = allFeeds.FirstOrDefault(f => f.Feed_Id == i)?.Feed_Name
            where f != null
            select f
        );

        var txtFeeds = new TagTextBox2(allFeeds.Select(f => f.Feed_Name), selectedFeedNames);

        page.MainContent.Add(
            InfoBox.Info(
                new P("You can configure a replication with multiple feeds, and you can also configure multiple replications on this instance. However, we generally don't recommend configuring the same feed in different replications.")
            ),
            new SlimFormField("Feeds to replicate:", txtFeeds),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(new PostBackButtonLink(
                    "Delete Configuration",
                    () =>
                    {
                        // Removes both the draft and the original row, so the configuration is
                        // gone regardless of which one the wizard was on.
                        DB.FeedReplications_DeleteReplication(page.FeedReplicationId);
                        DB.FeedReplications_DeleteReplication(page.ReplacesFeedReplicationId);

                        // find any replication clients that match the configured feeds and delete them
                        if (page.WorkingConfiguration.FeedIds is [_, ..])
                        {
                            var clients = DB.ReplicationClients_GetClients();
                            foreach (var client in clients)
                            {
                                // Deletes each replication client whose feed is one of the
                                // configured feeds, even when that feed also appears in other
                                // replications.
                                if (page.WorkingConfiguration.FeedIds!.Contains(client.Feed_Id))
                                    DB.ReplicationClients_DeleteClient((int?)client.ReplicationClient_Id);
                            }
                        }

                        page.CloseModalWindow(true, null, null);
                    }
                )
                {
                    Color = ButtonColor.Red,
                    Solid = false
                })
                {
                    Visible = page.ReplacesFeedReplicationId != null
                },
                new ButtonOfTheNext("Communication Mode »")
            )
        );

        // Converts the selected tag names back to feed IDs in tag order; each tag must match an
        // authorized feed name, since First throws otherwise.
        page.UpdateWorkingConfiguration = () =>
        {
            // save tag text feed names as feed IDs
            page.WorkingConfiguration.FeedIds = [.. from t in txtFeeds.SelectedTags select allFeeds.First(f => f.Feed_Name == t).Feed_Id];
        };
    }
    /// <summary>
    /// Builds step 2, choosing the direction and how this instance authenticates or is
    /// authenticated, plus per-feed remote names and protocol flags for outgoing mode.
    /// </summary>
    private static void InitializeStep2SelectFeeds(ReplicationWizardPage page)
    {
        // FeedIds must already be set by step 1; the names stay in FeedIds order, so index i here
        // lines up with RemoteFeedNames[i].
        var feedNames = page.WorkingConfiguration.FeedIds.Select(f => FeedCache.GetFeed(f).Feed_Name).ToList();

        // The enum name is lowercased to match the option values, so Outgoing selects "outgoing";
        // None becomes "none", which matches neither named option.
        var ddlCommunicationType = new Select(
            new Option(),
            new Option("Incoming (allow other ProGet instance to connect to this instance)", "incoming"),
            new Option("Outgoing (routinely connect to another ProGet instance)", "outgoing")
        ) { SelectedValue = page.WorkingConfiguration.Direction.ToString().ToLowerInvariant() };

        var ddlAuthMode = new Select(
            new Option(),
            new Option("Any permitted API Key can connect", "key"),
            new Option("Require a specific sync token", "token")
        );

        // The auth mode is prefilled only for incoming configurations: an empty token means any
        // permitted API key, otherwise a specific token is required.
        if (page.WorkingConfiguration.Direction == ReplicationDirection.Incoming)
        {
            ddlAuthMode.SelectedValue = string.IsNullOrEmpty(page.WorkingConfiguration.SyncToken) ? "key" : "token";
        }

        // SyncToken is a shared field: for incoming it is the token other instances must present,
        // and for outgoing it holds the credential sent to the other instance.
        var txtSyncToken = new AhTextInput
        {
            ID = "txtSyncToken",
            MaxLength = 50,
            Value = page.WorkingConfiguration.SyncToken,
            Placeholder = "share this with the other instance"
        };

        var cmdGenerateToken = new A("#", "generate") { ID = "ctlGenerateToken" };
        // Passes the AJAX URL of GenerateToken together with the token input's ID to the page's
        // client script.
        cmdGenerateToken.Attributes["onclick"] = $"ReplicationWizardPage.getToken('{Ajax.GetUrl(GenerateToken)}', '{txtSyncToken.ID}');";

        var txtOtherUrl = new AhTextInput
        {
            Placeholder = "e.g., https://other-proget.corp.local/",
            Value = page.WorkingConfiguration.RemoteUrl
        };

        var txtAuthorization = new AhTextInput
        {
            Placeholder = "API Key or sync token from other instance",
            ServerValidateIfNullOrEmpty = true,
            Value = page.WorkingConfiguration.Direction == ReplicationDirection.Outgoing ? page.WorkingConfiguration.SyncToken : null
        };

        var chkSameFeedNames = new AhCheckboxInput
        {
            LabelText = "Feed names are the same on both instances",
            Checked = page.WorkingConfiguration.RemoteFeedNames == null
        };

        var txtFeedNames = new List<AhTextInput>();
        // Builds one input per local feed, each filled from the stored name at the same position
        // when the array is long enough; with 3 feeds and 2 stored names, the third input starts
        // blank.
        for (int i = 0; i < feedNames.Count; i++)
        {
            txtFeedNames.Add(new AhTextInput
            {
                Placeholder = "other instance has same feed name (" + feedNames[i] + ")",
                Value = page.WorkingConfiguration.RemoteFeedNames?.Length > i ? page.WorkingConfiguration.RemoteFeedNames[i] : null
            });
        }

        var chkUseNewDockerReplication = new AhCheckboxInput
        {
            LabelText = "Use new Docker replication protocol",
            Checked = page.WorkingConfiguration.UseNewDockerReplication
        };

        var chkUseNewPackageReplication = new AhCheckboxInput()
        {
            LabelText = "Use the V3 package replication protocol",
            Checked = page.WorkingConfiguration.UseNewPackageReplication
        };

        page.MainContent.Add(
            InfoBox.Info(
                new P("To replicate, at least one instance must be configured with \"outgoing\" " +
                "communication (similar to how a web browser accesses a web server), and the other with " +
                "\"incoming\" communication (like how a web server responds to a web browser).")
            ),
            new SlimFormField("Communication type:", ddlCommunicationType),
            new Hideable(
                new Div(
                    new SlimFormField("Other instance base url:", txtOtherUrl),
                    new SlimFormField("Authorization:", txtAuthorization),
                    new SlimFormField("Other feed names:", chkSameFeedNames),
                    new Hideable(
                        new Div(
                            from f in feedNames.Select((f, i) => new { Feed = f, Index = i })
                            select new SlimFormField("Name for " + f.Feed + ":", txtFeedNames[f.Index])
                        )
                    ).Add(Hideable.HideIfChecked(chkSameFeedNames)),
                    new SlimFormField(
                        "Protocol version:",
                        new Div(chkUseNewDockerReplication) {
                            Visible = feedNames.Select(FeedCache.GetFeed).Any(f => f.FeedType_Name == "Docker")
                        },
                        new Div(chkUseNewPackageReplication) {
                            Visible = feedNames.Select(FeedCache.GetFeed).Any(f => f.FeedType_Name != "Docker" && f.FeedType_Name != "Asset")
                        }
                    ) {
                        // Hidden when every feed is an Asset feed, and also for zero feeds because
                        // All is true on an empty list; with one Docker feed and one Asset feed
                        // the field shows only the Docker checkbox.
                        Visible = !feedNames.Select(FeedCache.GetFeed).All(f => f.FeedType_Name == "Asset"),
                        HelpText = "When checked, a new system of replication is used for Docker feeds in this configuration."
                    }
                )
            ).Add(Hideable.ShowIf(ddlCommunicationType, "outgoing")),
            new Hideable(
                new Div(
                    new SlimFormField("Authentication mode:", ddlAuthMode),
                    new Hideable(
                        new SlimFormField(
                            "Sync token:",
                            txtSyncToken,
                            cmdGenerateToken
                        )
                    ).Add(Hideable.ShowIf(ddlAuthMode, "token"))
                )
            ).Add(Hideable.ShowIf(ddlCommunicationType, "incoming")),
            new ActionButtonContainer(
                new ButtonOfTheNext("Replication Mode »")
            )
        );

        // Reads step 2's controls back into the configuration when Next or a tab is clicked.
        page.UpdateWorkingConfiguration = () =>
        {
            // Parsing ignores case, so "outgoing" gives Outgoing; the blank option fails to parse
            // and becomes None.
            if (!Enum.TryParse(ddlCommunicationType.SelectedValue, true, out ReplicationDirection direction))
                direction = ReplicationDirection.None;

            // Outgoing takes the authorization box, incoming with token mode takes the sync token,
            // and anything else clears SyncToken, so incoming with key mode drops any previously
            // stored token.
            page.WorkingConfiguration.SyncToken = direction == ReplicationDirection.Outgoing
                ? txtAuthorization.Value
                : direction == ReplicationDirection.Incoming && ddlAuthMode.SelectedValue == "token"
                ? txtSyncToken.Value
                : null;

            page.WorkingConfiguration.Direction = direction;
            // Blank or whitespace-only input is stored as null; the URL is saved whatever the
            // direction.
            page.WorkingConfiguration.RemoteUrl = txtOtherUrl.Value.Trim().NullIf(string.Empty);

            // Remote names are kept only for outgoing mode with the same-names box cleared, one
            // entry per feed in FeedIds order and possibly blank.
            if (direction == ReplicationDirection.Outgoing && !chkSameFeedNames.Checked)
                page.WorkingConfiguration.RemoteFeedNames = txtFeedNames.Select(f => f.Value).ToArray();
            else
                page.WorkingConfiguration.RemoteFeedNames = null;

            // Both protocol checkboxes are saved even when they were hidden for the current feed
            // types.
            page.WorkingConfiguration.UseNewDockerReplication = chkUseNewDockerReplication.Checked;
            page.WorkingConfiguration.UseNewPackageReplication = chkUseNewPackageReplication.Checked;
        };
    }

    [AjaxMethod]
    [ForceManualTaskValidation]
    private static void GenerateToken(AhHttpContext context)
    {
        const int TOKEN_LENGTH = 16; // bytes; 2^128

        // Uses the cryptographic random number generator, not System.Random, because the value
        // serves as a shared secret.
        using var pg = System.Security.Cryptography.RandomNumberGenerator.Create();
        byte[] token = new byte[TOKEN_LENGTH];
        pg.GetBytes(token);
        context.Response.Write(token.FormatHex(false));
    }

    /// <summary>
    /// Builds step 3: a preset replication mode, or custom pull and push flags with an optional
    /// name filter that applies only to outgoing replication.
    /// </summary>
    private static void InitializeStep3ReplicationMode(ReplicationWizardPage page)
    {
        // GetMode derives the mode from the stored flags; a new configuration gives Unspecified,
        // which pre-checks all four custom checkboxes below.
        var currentMode = page.WorkingConfiguration.GetMode();

        var ddlReplicationMode = new Select(
            new Option(),
            new Option("Mirror Content", ReplicationMode.MirrorContent.ToString()),
            new Option("Pull Content from Other Instance", ReplicationMode.PullContent.ToString()),
            new Option("Push Content to Other Instance", ReplicationMode.PushContent.ToString()),
            new Option("Custom / Advanced", ReplicationMode.Custom.ToString())
        )
        {
            SelectedValue = page.WorkingConfiguration.GetMode().ToString()
        };

        // An empty filter selects the no-filter option; otherwise ContentFilterExclude chooses
        // between the "excluse" and "incluse" values, which the save delegate compares against.
        var ddlPackageFilterType = new Select(
            new Option("No filter configured (all packages)", ""),
            new Option("All packages except...", "excluse"),
            new Option("Only include packages...", "incluse")
        )
        {
            SelectedValue = string.IsNullOrEmpty(page.WorkingConfiguration?.ContentFilter)
            ? ""
            : page.WorkingConfiguration?.ContentFilterExclude ?? false
            ? "excluse"
            : "incluse"
        };
        var txtPackageFilter = new AhTextArea
        {
            Placeholder = "e.g. MyCorpRepos*",
            Value = page.WorkingConfiguration?.ContentFilter.NullIf(string.Empty)
        };

        var chkPullMissingContent = new AhCheckboxInput
        {
            LabelText = "Download new content from other instance",
            Checked = currentMode == ReplicationMode.Unspecified || page.WorkingConfiguration.PullContent
        };
        var chkProcessDeletes = new AhCheckboxInput
        {
            LabelText = "Delete content on this instance when deleted on the other",
            Checked = currentMode == ReplicationMode.Unspecified || page.WorkingConfiguration.PullDeletes
        };
        var chkPushMissingContent = new AhCheckboxInput
        {
            LabelText = "Upload new content to other instance",
            Checked = currentMode == ReplicationMode.Unspecified || page.WorkingConfiguration.PushContent
        };
        var chkPushDeletes = new AhCheckboxInput
        {
            LabelText = "Delete content on the other instance when deleted on this instance",
            Checked = currentMode == ReplicationMode.Unspecified || page.WorkingConfiguration.PushDeletes
        };

        page.MainContent.Add(
            InfoBox.Info(
                new P("The replication mode determines how content (packages, containers, and assets) are synchronized with the other ProGet instance.")
            ),
            new SlimFormField("Replication mode:", ddlReplicationMode),
            new Hideable(
                new SlimFormField("Description:", "Push and pull packages so that the feed is in sync. The other instance should be configured to Mirror Content.")
            ).Add(Hideable.ShowIf(ddlReplicationMode, nameof(ReplicationMode.MirrorContent))),
            new Hideable(
                new SlimFormField("Description:", "Download missing content from the other instance and delete content that was deleted from that instance. The other instance should be configured to Push Content.")
            ).Add(Hideable.ShowIf(ddlReplicationMode, nameof(ReplicationMode.PullContent))),
            new Hideable(
                new SlimFormField("Description:", "Upload missing content to the other instance and delete content on that instance that was deleted on this instance. The other instance should be configured to Pull Content.")
            ).Add(Hideable.ShowIf(ddlReplicationMode, nameof(ReplicationMode.PushContent))),
            new Hideable(
                new Div(
                    new SlimFormField("Pull options:", new Div(chkPullMissingContent), new Div(chkProcessDeletes)),
                    new SlimFormField("Push options:", new Div(chkPushMissingContent), new Div(chkPushDeletes)),
                    new SlimFormField(
                        "Filter options:",
                        ddlPackageFilterType
                    )
                    {
                        Visible = page.WorkingConfiguration.Direction == ReplicationDirection.Outgoing
                    },
                    new Hideable(
                        new SlimFormField(
                            "Name filter:",
                            txtPackageFilter
                        )
                        {
                            Visible = page.WorkingConfiguration.Direction == ReplicationDirection.Outgoing,
                            HelpText = "Comma separated wildcard filter of Docker repositories to include in replication. When this is blank, all repositories are replicated."
                        }
                    ).Add(Hideable.HideIf(ddlPackageFilterType, string.Empty))
                )
            ).Add(Hideable.ShowIf(ddlReplicationMode, nameof(ReplicationMode.Custom))),
            new ActionButtonContainer(
                new ButtonOfTheNext("Summary »")
            )
        );

        page.UpdateWorkingConfiguration = () =>
        {
            // Each preset sets all four flags and clears the filter; the blank option falls
            // through to default and leaves the configuration as it was.
            switch (ddlReplicationMode.SelectedValue)
            {
                default:
                    break;

                case nameof(ReplicationMode.MirrorContent):
                    page.WorkingConfiguration.PullContent = true;
                    page.WorkingConfiguration.PullDeletes = true;
                    page.WorkingConfiguration.PushContent = true;
                    page.WorkingConfiguration.PushDeletes = true;
                    page.WorkingConfiguration.ContentFilter = null;
                    page.WorkingConfiguration.ContentFilterExclude = false;
                    break;
                case nameof(ReplicationMode.PullContent):
                    page.WorkingConfiguration.PullContent = true;
                    page.WorkingConfiguration.PullDeletes = true;
                    page.WorkingConfiguration.PushContent = false;
                    page.WorkingConfiguration.PushDeletes = false;
                    page.WorkingConfiguration.ContentFilter = null;
                    page.WorkingConfiguration.ContentFilterExclude = false;
                    break;
                case nameof(ReplicationMode.PushContent):
                    page.WorkingConfiguration.PullContent = false;
                    page.WorkingConfiguration.PullDeletes = false;
                    page.WorkingConfiguration.PushContent = true;
                    page.WorkingConfiguration.PushDeletes = true;
                    page.WorkingConfiguration.ContentFilter = null;
                    page.WorkingConfiguration.ContentFilterExclude = false;
                    break;
                case nameof(ReplicationMode.Custom):
                    page.WorkingConfiguration.PullContent = chkPullMissingContent.Checked;
                    page.WorkingConfiguration.PullDeletes = chkProcessDeletes.Checked;
                    page.WorkingConfiguration.PushContent = chkPushMissingContent.Checked;
                    page.WorkingConfiguration.PushDeletes = chkPushDeletes.Checked;
                    // A blank filter is stored as null, and exclusion is set only when a filter
                    // exists and "excluse" was chosen; "incluse" or an empty filter gives
                    // inclusion.
                    page.WorkingConfiguration.ContentFilter = txtPackageFilter.Value?.Trim().NullIf(string.Empty);
                    page.WorkingConfiguration.ContentFilterExclude = page.WorkingConfiguration.ContentFilter != null && ddlPackageFilterType.SelectedValue == "excluse";
                    break;
            }
        };
    }
    /// <summary>
    /// Shows a read-only summary and the buttons that end the wizard, either committing the draft
    /// or undoing it.
    /// </summary>
    private static void InitializeStep4Confirmation(ReplicationWizardPage page)
    {
        var divFeeds = new Div();
        // Assumes step 1 has set FeedIds, as step 2 also does.
        foreach (var f in page.WorkingConfiguration.FeedIds!)
            divFeeds.Controls.Add(new Div(new FeedLink(f)));

        var mode = page.WorkingConfiguration.GetMode() switch
        {
            ReplicationMode.MirrorContent => "Mirror Content",
            ReplicationMode.PullContent => "Pull Content from Other Instance",
            ReplicationMode.PushContent => "Push Content to Other Instance",
            ReplicationMode.Custom => "Custom",
            _ => "Not set"
        };

        // The result is used three ways: IsValid controls the error box, Message fills it, and the
        // implicit bool conversion guards the commit button.
        var valid = page.WorkingConfiguration.Validate();

        page.MainContent.Add(
            new InfoBox(InfoBoxType.Error, new H2("Invalid Replication Configuration"), new P($"The replication configuration cannot be saved: {valid.Message}")) { Visible = !valid.IsValid },
            new SlimFormField("Feeds:", divFeeds),
            new SlimFormField("Direction:", page.WorkingConfiguration.Direction),
            new SlimFormField("Authorization:", page.WorkingConfiguration.SyncToken != null ? "sync token" : "API key"),
            new SlimFormField("Replication mode:", mode),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    page.ReplacesFeedReplicationId != null ? " Save Changes" : "Add New Replication",
                    () =>
                    {
                        // The commit button is rendered even for an invalid configuration, so this
                        // check makes a click do nothing in that case.
                        if (!valid)
                            return;

                        page.CommitChanges();
                        page.CloseModalWindow(true, null, null);
                    }
                ),
                new PostBackButtonLink(
                    "Cancel",
                    () =>
                    {
                        // Cancel restores the original (or deletes a new draft) before closing, so
                        // no draft row is left behind by this path.
                        page.UndoChanges();
                        page.CloseModalWindow(true, null, null);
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
    /// Shared Next button for steps 1 to 3: it saves the current step through the page's delegate
    /// and redirects to Step + 1.
    /// </summary>
    private sealed class ButtonOfTheNext : PostBackButtonLink
    {
        public ButtonOfTheNext(string text)
        {
            this.InnerText = text;
            this.Click = () =>
            {
                // The page is read from this.Page when clicked, because the button is constructed
                // before it is added to a page.
                var page = (ReplicationWizardPage)this.Page;
                page.UpdateWorkingConfiguration();
                page.SaveWorkingChangesAndRedirect(page.Step + 1);
            };
        }
    }

    /// <summary>
    /// Adds the page's stylesheet and script resources alongside the page.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("replicationwizardpage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("replicationwizardpage.cs.js"));
    }
}
