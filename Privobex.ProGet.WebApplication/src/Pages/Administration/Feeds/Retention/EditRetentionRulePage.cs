/*
 * Builds a modal form that creates or edits one retention rule of a feed, showing only the fields
 * that suit the feed's kind, and saves the result as serialized XML. CreateChildControls loads the
 * feed and, when SequenceNumber matches a stored rule, deserializes that rule so each control can
 * take its starting value from it. Each group of input controls is built in a local function that
 * also appends a handler to one shared list. When Save is clicked, those handlers copy the posted
 * values into a fresh configuration in registration order, and the rule is then created or updated
 * and the modal closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Div = Privobex.Web.Controls.SimpleHtml.Div;
using InfoBox = Privobex.Web.Controls.InfoBox;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Retention
{
    /// <summary>
    /// The page opens as a modal of at least 640 by 480 and requires the ManageFeedSettings task.
    /// The title set here is the "create" title; it is replaced in CreateChildControls only when an
    /// existing rule is found.
    /// </summary>
    [CanonicalUrl("/administration/feeds/retention/edit")]
    [PageTitle("Create Feed Retention Rule")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.ManageFeedSettings)]
    internal sealed class EditRetentionRulePage : ProGetSimplePage, Security.IScopedByFeed
    {
        /// <summary>
        /// This is a required query-string value. An id that matches no feed makes
        /// CreateChildControls throw before any control is built.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }
        /// <summary>
        /// This value is optional. When it is absent, the page creates a new rule, and the same
        /// null is passed to the save call so the database assigns the new rule's number.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? SequenceNumber { get; set; }

        /// <summary>
        /// The explicit interface member widens the int to int?, so the feed-scoped security
        /// interface always sees this page's feed id.
        /// </summary>
        int? Security.IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Leaving sequenceNumber null builds a create URL. For example, BuildUrl(5) opens a new
        /// rule for feed 5, and BuildUrl(5, 2) edits rule 2 of that feed.
        /// </summary>
        public static string BuildUrl(int feedId, int? sequenceNumber = null) => HttpArgumentProvider.BuildUrl<EditRetentionRulePage>(
            Arg("FeedId", feedId),
            Arg("SequenceNumber", sequenceNumber)
            );

        /// <summary>
        /// All controls and the Save callback are built here, once per request. The local functions
        /// below close over feed, rule and editRuleHandlers, so each control's starting value and
        /// its save handler read the same loaded rule.
        /// </summary>
        protected override void CreateChildControls()
        {
            // An unknown FeedId throws ArgumentException with the property name as its message, so
            // the page cannot render without a feed.
            var feed = Feed.GetFeed(this.FeedId) ?? throw new ArgumentException(nameof(FeedId));

            // Rules cannot be edited while retention is enabled for the feed. The user is sent to
            // the page that turns it off, carrying the same rule number, and nothing else is
            // built.
            if (feed.FeedConfig.RetentionRulesEnabled)
            {
                Context.Response.Redirect(DeactivateRetentionRulesPage.BuildUrl(this.FeedId, this.SequenceNumber, true));
                return;
            }

            // Each visible control registers a handler that copies its value into the rule. These
            // handlers are run in order when the rule is saved.
            var editRuleHandlers = new List<Action<FeedRetentionRuleConfiguration>>();
            // When SequenceNumber is null or matches no rule, the page works as "create". Saving
            // then passes a null sequence number.
            var ruleExtended = DB.FeedRetentionRules_GetRules(this.FeedId).FirstOrDefault(r => r.Sequence_Number == this.SequenceNumber);
            // This stays null on the create path. Every control below then uses its own default,
            // such as "10" for kept versions or "90" for recent-download days.
            FeedRetentionRuleConfiguration? rule = null;
            if (ruleExtended != null)
            {
                // The stored XML is turned back into a configuration object. The title is changed
                // only on this branch, so a missing rule number silently falls back to "create".
                rule = Persistence.DeserializeFromPersistedObjectXml<FeedRetentionRuleConfiguration>(ruleExtended.FeedRetention_Configuration);
                this.Title = "Edit Feed Retention Rule";
            }

            // The type name is pluralised by appending "s". This notice is shown on every feed
            // kind that reaches this point.
            this.MainContent.Add(
                InfoBox.Info(
                    feed.PackageTypeName + "s will only be deleted when ",
                    new B("all of the conditions"),
                    " in the rule are met. ",
                    PrivobexDocsLink.RetentionRules("Retention Rules", null),
                    " documentation to learn more."
                )
            );

            // This stays null on container feeds. The version-filter block below is also skipped
            // for those feeds, so its HideIf never sees a null select.
            SimpleHtml.Select? ddlRuleScope = null;
            // Container feeds get neither the scope selector nor the newer-versions selector, so
            // their saved rules keep the defaults for DeleteCached, DeletePrereleaseVersions from
            // scope, and KeepVersionCount.
            if (feed.FeedType != FeedType.Container)
            {
                // The local function assigns the outer ddlRuleScope variable rather than a local
                // copy. That lets the version-filter block further down attach its HideIf to the
                // same select.
                AddRuleScopeSelector();
                void AddRuleScopeSelector()
                {
                    // An existing rule with DeleteCached true starts on "cached". A new rule, or
                    // one with DeleteCached false, starts on "all".
                    ddlRuleScope = new SimpleHtml.Select(
                        new SimpleHtml.Option($"All {feed.PackageTypeName}s (Local and Cached) in Feed", "all"),
                        new SimpleHtml.Option($"Cached {feed.PackageTypeName}s Only (i.e. from connectors)", "cached")
                    )
                    {
                        SelectedValue = rule?.DeleteCached == true ? "cached" : "all"
                    };

                    this.MainContent.Add(new SlimFormField("Rule scope:", ddlRuleScope) { Category = "General" });

                    // The handler reads SelectedValue when Save runs, not now, so it picks up the
                    // value the user posted back.
                    editRuleHandlers.Add(rule => rule.DeleteCached = ddlRuleScope.SelectedValue == "cached");

                    if (feed is DockerFeed)
                    {
                        // Only DockerFeed gets the third option. The select may therefore have
                        // "untagged" chosen only on those feeds, which is what the version-filter
                        // HideIf checks.
                        ddlRuleScope.Items.Add(new SimpleHtml.Option("Untagged Manifests Only", "untagged"));
                        // On Docker feeds the "untagged" scope is stored in
                        // DeletePrereleaseVersions, because the prerelease checkbox is never shown
                        // for them. The setting is read back from that flag here.
                        if (rule?.DeletePrereleaseVersions == true) ddlRuleScope.SelectedValue = "untagged";

                        // This runs after the DeleteCached handler and both read the same select.
                        // Choosing "untagged" leaves DeleteCached false.
                        editRuleHandlers.Add(rule => rule.DeletePrereleaseVersions = ddlRuleScope.SelectedValue == "untagged");
                    }
                }

                // The newer-versions option is shown for all non-Docker feeds, and for Docker
                // feeds only when strict versioning is enabled.
                if (!(feed is DockerFeed docker) || docker.EnableStrictVersioning)
                {
                    // This is declared inside the if, so it exists only for non-Docker feeds and
                    // for DockerFeed instances with strict versioning on. It is called once, just
                    // after its declaration.
                    void AddNewVersionSelector(string packageTypeName)
                    {
                        // A new rule starts on "keep", while an existing rule starts on "keep"
                        // only when it stores a count. For example, a saved rule with
                        // KeepVersionCount 5 shows "keep" and 5, and one with null shows "none".
                        var ddlNewerVersions = new SimpleHtml.Select(
                            new SimpleHtml.Option($"Delete newer versions of {packageTypeName}s", "none"),
                            new SimpleHtml.Option($"Never delete newer versions of {packageTypeName}s...", "keep")
                        )
                        {
                            SelectedValue = (rule == null || rule.KeepVersionCount != null) ? "keep" : "none"
                        };

                        // A new rule shows "10". For an existing rule with no count, ToString on
                        // the empty nullable gives an empty string, not null, so the box starts
                        // empty rather than at "10". The validator demands a value only when
                        // "keep" is chosen.
                        var txtKeepVersionsCount = new AhTextInput
                        {
                            Value = rule?.KeepVersionCount.ToString() ?? "10",
                            Type = ValidationType.Integer,
                            ServerValidateIfNullOrEmpty = true,
                            ServerValidate = val =>
                                string.IsNullOrEmpty(val) && ddlNewerVersions.SelectedValue != "none"
                                    ? new ValidationResults(false, "Required")
                                    : true,
                            Style = "width:30px;padding:0px 4px;"
                        };

                        // The count box is wrapped in a Hideable shown only while the select reads
                        // "keep". The box still exists and posts back when it is hidden.
                        this.MainContent.Add(
                            new SlimFormField(
                                "Newer versions:",
                                ddlNewerVersions,
                                new Hideable(new Div("keep the newest ", txtKeepVersionsCount, " versions")).Add(Hideable.ShowIf(ddlNewerVersions, "keep"))
                            ) { Category = "General" }
                        );

                        // The value is parsed only when "keep" is chosen. It relies on the Integer
                        // validation having passed, because int.Parse throws on anything else.
                        void EditNewVersion(FeedRetentionRuleConfiguration rule) => rule.KeepVersionCount = ddlNewerVersions.SelectedValue == "keep" ? int.Parse(txtKeepVersionsCount.Value!) : null;

                        editRuleHandlers.Add(EditNewVersion);
                    }
                    // The lowered type name is used in the option text, so the labels read, for
                    // example, "Delete newer versions of packages".
                    AddNewVersionSelector(feed.PackageTypeName.ToLower());
                }
            }

            // The download-count group is added for every feed kind, including container feeds.
            DownloadCountChangeApplier();
            void DownloadCountChangeApplier()
            {
                // Docker feeds call their versions "images". Other labels on this page follow the
                // same rule, and asset feeds also use "files" where that applies.
                var versionsType = feed is DockerFeed ? "images" : "versions";
                // An existing rule with a stored count starts on "keep". A new rule starts on
                // "none", unlike the newer-versions and recent-downloads groups.
                var ddlDownloadCount = new SimpleHtml.Select(
                    new SimpleHtml.Option($"Delete {versionsType} regardless of number of downloads", "none"),
                    new SimpleHtml.Option($"Never delete {versionsType} with a number of downloads...", "keep")
                )
                {
                    SelectedValue = rule?.TriggerDownloadCount == null ? "none" : "keep",
                };

                // "3" appears only for a new rule. An existing rule with no count shows an empty
                // box for the same nullable ToString reason as above.
                var txtTriggerDownload = new AhTextInput
                {
                    Value = rule?.TriggerDownloadCount.ToString() ?? "3",
                    Type = ValidationType.Integer,
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = val =>
                        string.IsNullOrEmpty(val) && ddlDownloadCount.SelectedValue != "none"
                            ? new ValidationResults(false, "Required")
                            : true,
                    Style = "width:30px;padding:0px 4px;"
                };

                this.MainContent.Add(new SlimFormField(
                    "Download count:",
                    ddlDownloadCount,
                    new Hideable(new Div($"keep {versionsType} with at least ", txtTriggerDownload, " downloads"))
                        .Add(Hideable.ShowIf(ddlDownloadCount, "keep"))
                )
                { Category = "General" });

#pragma warning disable IDE0037 // Use inferred member name
#pragma warning disable RCS1201 // Use method chaining
                // When "none" is chosen, the count is saved as null whatever the box holds.
                // Parsing relies on the Integer validation having passed.
                editRuleHandlers.Add(rule => rule.TriggerDownloadCount = ddlDownloadCount.SelectedValue == "keep" ? int.Parse(txtTriggerDownload.Value!) : (int?)null);
#pragma warning restore RCS1201 // Use method chaining
#pragma warning restore IDE0037 // Use inferred member name

            }

            // The recent-downloads group is added for every feed kind. Its labels say "images" for
            // DockerFeed, "files" for AssetFeed and "versions" otherwise.
            RecentDownloadsChangeApplier();
            void RecentDownloadsChangeApplier()
            {
                // A new rule starts on "keep", and an existing rule starts on "keep" only when
                // KeepUsedWithinDays is set.
                var ddlRecentDownloads = new SimpleHtml.Select(
                    new SimpleHtml.Option($"Delete {(feed is DockerFeed ? "images" : feed is AssetFeed ? "files" : "versions")} even if downloaded recently", "none"),
                    new SimpleHtml.Option($"Never delete recently downloaded {(feed is DockerFeed ? "images" : feed is AssetFeed ? "files" : "versions")}...", "keep")
                )
                {
                    SelectedValue = rule == null || rule.KeepUsedWithinDays != null ? "keep" : "none"
                };

                // A new rule shows "90" days. An existing rule with no value shows an empty box,
                // which still passes validation while "none" is selected.
                var txtKeepUsedWithinDays = new AhTextInput
                {
                    Value = rule?.KeepUsedWithinDays.ToString() ?? "90",
                    Type = ValidationType.Integer,
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = val =>
                        string.IsNullOrEmpty(val) && ddlRecentDownloads.SelectedValue != "none"
                            ? new ValidationResults(false, "Required")
                            : true,
                    Style = "width:30px;padding:0px 4px;"
                };

                this.MainContent.Add(new SlimFormField(
                    "Recent downloads:",
                    ddlRecentDownloads,
                    new Hideable(new Div($"keep {(feed is DockerFeed ? "images" : feed is AssetFeed ? "files" : "versions")} downloaded in last ", txtKeepUsedWithinDays, " days"))
                        .Add(Hideable.ShowIf(ddlRecentDownloads, "keep"))
                )
                { Category = "General" });

#pragma warning disable IDE0037 // Use inferred member name
#pragma warning disable RCS1201 // Use method chaining
                // When "keep" is chosen, the parsed day count is saved; otherwise null is saved.
                // For example, choosing "keep" with "30" in the box stores 30.
                editRuleHandlers.Add(rule => rule.KeepUsedWithinDays = ddlRecentDownloads.SelectedValue == "keep" ? int.Parse(txtKeepUsedWithinDays.Value!) : (int?)null);
#pragma warning restore RCS1201 // Use method chaining
#pragma warning restore IDE0037 // Use inferred member name
            }

            // The prerelease filter is shown only for feeds whose versions can be prerelease,
            // which excludes container, Docker and asset feeds.
            if (feed.FeedType != FeedType.Container && feed.FeedType != FeedType.Asset && !(feed is DockerFeed))
                AddPrereleaseVersionSelector();
            // The local function is declared after the if that calls it, which C# allows. It runs
            // only for feeds other than container, asset and DockerFeed.
            void AddPrereleaseVersionSelector()
            {
                // An existing rule's prerelease flag pre-checks the box. A new rule starts
                // unchecked.
                var chkDeletePrereleaseVersions = new AhCheckboxInput
                {
                    LabelText = "Only delete \"prerelease\" versions (such as 4.1.0-beta.4)",
                    Checked = rule?.DeletePrereleaseVersions ?? false
                };
                this.MainContent.Add(new SlimFormField("Prerelease versions:", chkDeletePrereleaseVersions) { Category = "Version/Name Filters" });

                // On feeds that show this checkbox, this handler is the only writer of
                // DeletePrereleaseVersions, because the "untagged" handler exists only for
                // DockerFeed.
                editRuleHandlers.Add(rule => rule.DeletePrereleaseVersions = chkDeletePrereleaseVersions.Checked);
            }

            // These labels switch to repository wording for DockerFeed and file wording for
            // AssetFeed. The name-filter group below uses them, and the version-filter group
            // reuses the category.
            var filterType = feed is DockerFeed ? "Repository" : feed is AssetFeed ? "File" : "Package";
            var category = feed is DockerFeed ? "Repository/Tag Filters" : feed is AssetFeed ? "File Name Filters" : "Version/Name Filters";
            var lowerFilterType = filterType.ToLower();

            NameFilterKeepApplier();
            // The name-filter group is added for every feed kind. It writes both DeletePackageIds
            // and KeepPackageIds.
            void NameFilterKeepApplier()
            {
                // The select starts on "filter" when the loaded rule has a delete list or a keep
                // list, and on "none" otherwise, including for a new rule.
                var ddlPackageIdFilter = new SimpleHtml.Select(
                    new SimpleHtml.Option($"Do not filter by {lowerFilterType} name", "none"),
                    new SimpleHtml.Option($"Delete or keep versions based on {lowerFilterType} name", "filter")
                )
                {
                    SelectedValue = string.IsNullOrEmpty(AH.CoalesceString(rule?.DeletePackageIds, rule?.KeepPackageIds)) ? "none" : "filter"
                };

                // The stored comma list is shown one entry per line, the reverse of GetIdString.
                // For example, "a.*,b" is shown as "a.*" and "b" on two lines.
                var txtDeletePackageIdsFilter = new AhTextArea
                {
                    Value = rule?.DeletePackageIds?.Replace(",", "\n"),
                    Placeholder = $"e.g. my.{lowerFilterType}.*"
                };

                var txtKeepPackageIdsFilter = new AhTextArea
                {
                    Value = rule?.KeepPackageIds?.Replace(",", "\n"),
                    Placeholder = "e.g. my.app.*"
                };

                // The select only controls whether the two text areas are visible. The lists that
                // get saved come from the text areas themselves.
                this.MainContent.Add(
                    new SlimFormField($"{filterType} name filter:", ddlPackageIdFilter) { Category = category },
                    new Hideable(
                        new Div(
                            new SlimFormField("Only delete names:", txtDeletePackageIdsFilter) { Category = category },
                            new SlimFormField("Never delete names:", txtKeepPackageIdsFilter) { Category = category }
                        )
                    ).Add(Hideable.ShowIf(ddlPackageIdFilter, "filter"))
                );

                // Each list goes through GetIdString, so an empty text area is saved as null
                // rather than as an empty string.
                editRuleHandlers.Add(rule => rule.DeletePackageIds = GetIdString(txtDeletePackageIdsFilter));
                editRuleHandlers.Add(rule => rule.KeepPackageIds = GetIdString(txtKeepPackageIdsFilter));
            }

            // Each line becomes one comma-separated entry, with blank lines and surrounding spaces
            // removed. For example, "a.*\n\n b " becomes "a.*,b". Empty input is stored as null,
            // not as an empty string.
            static string? GetIdString(AhTextArea textArea) => string.IsNullOrEmpty(textArea.Value) ? null : string.Join(',', textArea.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

            // Container feeds skip this group. On every other feed, ddlRuleScope has been built by
            // this point, so the HideIf below has a select to watch.
            if (feed.FeedType != FeedType.Container)
                VerFilterKeepApplier();
            void VerFilterKeepApplier()
            {
                // DockerFeed wording talks about tags, and every other kind talks about package
                // versions.
                var packageTypeName = feed is DockerFeed ? "Tag name" : "Package version";
                var versionsType = feed is DockerFeed ? "tags" : "versions";
                var lowerPackageType = packageTypeName.ToLower();
                // The starting choice follows the same rule as the name filter: "filter" when
                // either version list is non-empty.
                var ddlPkgVersionFilters = new SimpleHtml.Select(
                    new SimpleHtml.Option($"Do not filter by {lowerPackageType}", "none"),
                    new SimpleHtml.Option($"Delete or keep versions based on {lowerPackageType}", "filter")
                )
                {
                    SelectedValue = string.IsNullOrEmpty(AH.CoalesceString(rule?.DeleteVersions, rule?.KeepVersions)) ? "none" : "filter"
                };

                // The delete and keep version lists use the same comma-to-newline conversion as
                // the name lists.
                var txtDeleteVersionsFilter = new AhTextArea
                {
                    Value = rule?.DeleteVersions?.Replace(",", "\n"),
                    Placeholder = "e.g. *-CI*"
                };

                var txtKeepVersionsFilter = new AhTextArea
                {
                    Value = rule?.KeepVersions?.Replace(",", "\n"),
                    Placeholder = "e.g. 2.0.*"
                };

                // The outer Hideable hides the whole version-filter block while the scope is
                // "untagged", which only DockerFeed offers. The inner Hideable shows the two lists
                // only while "filter" is chosen.
                this.MainContent.Add(new Hideable(
                    new Div(
                        new SlimFormField($"{packageTypeName} filter:", ddlPkgVersionFilters) { Category = category },
                        new Hideable(
                            new Div(
                                new SlimFormField($"Only delete {versionsType}:", txtDeleteVersionsFilter) { Category = category },
                                new SlimFormField($"Never delete {versionsType}:", txtKeepVersionsFilter) { Category = category }
                            )
                        ).Add(Hideable.ShowIf(ddlPkgVersionFilters, "filter"))
                    )
                ).Add(Hideable.HideIf(ddlRuleScope, "untagged")));

                // These handlers save the version lists even when the block is hidden, using the
                // same GetIdString conversion.
                editRuleHandlers.Add(rule => rule.DeleteVersions = GetIdString(txtDeleteVersionsFilter));
                editRuleHandlers.Add(rule => rule.KeepVersions = GetIdString(txtKeepVersionsFilter));
            }

            // Release-usage options are shown only when the feed is set up to be used with
            // projects.
            if (feed.FeedType != FeedType.Container && feed.FeedConfig.UseWithProjects)
            {
                // This group appears only when the feed is not a container and UseWithProjects is
                // set. On any other feed, both release settings are saved at their defaults.
                ReleaseVersionsChangeApplier();
                void ReleaseVersionsChangeApplier()
                {
                    // This select starts on "none" for a new rule, and on "keep" only when
                    // KeepConsumedWithinDays is stored.
                    var ddlReleaseUsage = new SimpleHtml.Select(
                        new SimpleHtml.Option("Delete versions used in recent active release", "none"),
                        new SimpleHtml.Option("Never delete recently active versions...", "keep")
                    )
                    {
                        SelectedValue = rule?.KeepConsumedWithinDays == null ? "none" : "keep"
                    };

                    // No default number is given, so a new rule shows an empty box. Choosing
                    // "keep" then requires the user to enter one before validation passes.
                    var txtKeepConsumedWithinDays = new AhTextInput
                    {
                        Value = rule?.KeepConsumedWithinDays.ToString(),
                        Type = ValidationType.Integer,
                        ServerValidateIfNullOrEmpty = true,
                        ServerValidate = val =>
                            string.IsNullOrEmpty(val) && ddlReleaseUsage.SelectedValue == "keep"
                                ? new ValidationResults(false, "Required")
                                : true,
                        Style = "width:30px;padding:0px 4px;"
                    };

                    // This checkbox is saved on its own, independent of the inactive-release
                    // select.
                    var chkKeepIfActivelyConsumed = new AhCheckboxInput
                    {
                        LabelText = "Never delete packages in active releases.",
                        Checked = rule?.KeepIfActivelyConsumed == true
                    };

                    // Both fields are grouped under the "SCA & Releases" category. The day box is
                    // shown only while "keep" is chosen.
                    this.MainContent.Add(
                        new SlimFormField("Active releases:", chkKeepIfActivelyConsumed) { Category = "SCA & Releases" },
                        new SlimFormField(
                            "Inactive releases:",
                                ddlReleaseUsage,
                                new Hideable(new Div("Keep versions used in active release within last ", txtKeepConsumedWithinDays, " days"))
                                    .Add(Hideable.ShowIf(ddlReleaseUsage, "keep"))
                        ) { Category = "SCA & Releases" }
                    );

#pragma warning disable IDE0037 // Use inferred member name
#pragma warning disable RCS1201 // Use method chaining
                    // The day count is parsed only when "keep" is selected; otherwise null is
                    // stored.
                    editRuleHandlers.Add(rule => rule.KeepConsumedWithinDays = ddlReleaseUsage.SelectedValue == "keep" ? int.Parse(txtKeepConsumedWithinDays.Value!) : (int?)null);
#pragma warning restore RCS1201 // Use method chaining
                    editRuleHandlers.Add(rule => rule.KeepIfActivelyConsumed = chkKeepIfActivelyConsumed.Checked);
#pragma warning restore IDE0037 // Use inferred member name
                }
            }

            // Usage-data retention is offered only for feeds that support usage tracking.
            if (feed.SupportsUsage)
            {
                // This group is offered only where the feed reports usage support. Elsewhere,
                // KeepPackageUsageRemovedDays is saved as null.
                PackageUsageChangeApplier();
                void PackageUsageChangeApplier()
                {
                    // The labels say "Image" and "images" for DockerFeed, and "Package" and
                    // "versions" otherwise.
                    var packageType = feed is DockerFeed ? "Image" : ("Package");
                    var packageTypePlural = feed is DockerFeed ? "images" : ("versions");
                    // The select starts on "keep" only when the loaded rule stores a day count.
                    var ddlPackageUsage = new SimpleHtml.Select(
                        new SimpleHtml.Option($"Delete {packageTypePlural} even if currently in use", "none"),
                        new SimpleHtml.Option($"Never delete recently used {packageTypePlural}...", "keep")
                    )
                    {
                        SelectedValue = rule?.KeepPackageUsageRemovedDays == null ? "none" : "keep"
                    };

                    // The box has no default, so it starts empty for a new rule and for a rule
                    // without a stored value.
                    var txtKeepPackageUsageRemovedDays = new AhTextInput
                    {
                        Value = rule?.KeepPackageUsageRemovedDays.ToString(),
                        Type = ValidationType.Integer,
                        ServerValidateIfNullOrEmpty = true,
                        ServerValidate = val =>
                            string.IsNullOrEmpty(val) && ddlPackageUsage.SelectedValue == "keep"
                                ? new ValidationResults(false, "Required")
                                : true,
                        Style = "width:30px;padding:0px 4px;"
                    };

                    this.MainContent.Add(
                        new SlimFormField(
                            $"{packageType} usage:",
                                ddlPackageUsage,
                                new Hideable(new Div($"Keep {packageTypePlural} with usage data within last ", txtKeepPackageUsageRemovedDays, " days"))
                                    .Add(Hideable.ShowIf(ddlPackageUsage, "keep"))
                        ) { Category = "Usage Data" }
                    );

#pragma warning disable RCS1201 // Use method chaining
                    // When "keep" is chosen, the parsed days are saved; otherwise null is saved.
                    editRuleHandlers.Add(rule => rule.KeepPackageUsageRemovedDays = ddlPackageUsage.SelectedValue == "keep" ? int.Parse(txtKeepPackageUsageRemovedDays.Value!) : (int?)null);
#pragma warning restore RCS1201 // Use method chaining
                }
            }

            // The quota group is added for every feed kind, and it writes both SizeTrigger and
            // SizeExclusive.
            QuotaChangeApplier();
            void QuotaChangeApplier()
            {
                string packages = feed.PackageTypeName.ToLower() + "s";

                // A rule with no size limit starts on "none". With a limit, SizeExclusive true
                // maps to "feed" and false maps to "packages".
                var ddlQuota = new SimpleHtml.Select(
                    new SimpleHtml.Option("None (always delete matching " + packages + ")", "none"),
                    new SimpleHtml.Option("Size of matching " + packages, "packages"),
                    new SimpleHtml.Option("Size of entire feed", "feed")
                )
                {
                    SelectedValue = rule?.SizeTrigger == null ? "none" : rule.SizeExclusive ? "feed" : "packages"
                };

                // The stored kilobytes are shown as megabytes using integer division, so 51200
                // shows as 50 and 1500 shows as 1. The box is required only when the quota is not
                // "none".
                var txtSizeTriggerSize = new AhTextInput
                {
                    Value = rule?.SizeTrigger == null ? null : (rule.SizeTrigger / 1024).ToString(),
                    Type = ValidationType.Integer,
                    Placeholder = "required",
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = v => ddlQuota.SelectedValue == "none" || !string.IsNullOrEmpty(v) ? true : new ValidationResults(false, "Required"),
                };

                // The size box is hidden while "none" is chosen. Each of the two descriptions is
                // shown only for its own quota choice.
                this.MainContent.Add(
                    new SlimFormField(
                        "Quota configuration:",
                        ddlQuota
                    )
                    {
                        Category = "Quota"
                    },
                    new Hideable(
                        new SlimFormField(
                            "Maximum size (mb):",
                            txtSizeTriggerSize
                        )
                        {
                            Category = "Quota"
                        }
                    )
                    .Add(Hideable.HideIf(ddlQuota, "none")),
                    new Hideable(
                        new SlimFormField(
                            "Quota description:",
                            "When the matched packages exceeds the specified size, this rule will delete packages that match the filters defined in this rule. Once the matched packages are below the desired quota, the rule will stop deleting packages, and will not delete again until the quota is exceeded."
                        )
                        {
                            Category ="Quota"
                        }
                    )
                    .Add(Hideable.ShowIf(ddlQuota, "packages")),
                    new Hideable(
                        new SlimFormField(
                            "Quota description:",
                            "When the feed exceeds the specified size, this rule will delete packages that match the filters defined in this rule. Once the feed is below the desired quota, the rule will stop deleting packages, and will not delete again until the quota is exceeded."
                        )
                        {
                            Category ="Quota"
                        }
                    )
                    .Add(Hideable.ShowIf(ddlQuota, "feed"))
                );

#pragma warning disable RCS1201 // Use method chaining
                // The box holds whole megabytes and the rule stores kilobytes, so 50 becomes
                // 51200. The product is computed as int before widening to long, so entries above
                // about 2,097,151 overflow.
                editRuleHandlers.Add(rule => rule.SizeTrigger = ddlQuota.SelectedValue == "none" ? (long?)null : int.Parse(txtSizeTriggerSize.Value!) * 1024);
#pragma warning restore RCS1201 // Use method chaining
                // SizeExclusive is true only for "feed". For both "packages" and "none" it is
                // false.
                editRuleHandlers.Add(rule => rule.SizeExclusive = ddlQuota.SelectedValue == "feed");
            }

            // The Save callback runs on postback. Cancel closes the modal without saving anything.
            this.MainContent.Add(
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Save",
                        () =>
                        {
                            // The rule is rebuilt from scratch on every save rather than patched,
                            // so any setting whose control is not shown for this feed's kind is
                            // saved as its default. Editing a rule on a container feed therefore
                            // never keeps a scope or newer-versions value.
                            var rule = new FeedRetentionRuleConfiguration();
                            // Handlers run in the order the controls were added, and later ones
                            // overwrite earlier ones. On a Docker feed the prerelease selector is
                            // skipped, so DeletePrereleaseVersions comes only from the "untagged"
                            // scope option.
                            foreach (var ruleHandler in editRuleHandlers)
                            {
                                // Each handler sets one or two properties from its own controls.
                                // With no handler for a property, that property keeps the value a
                                // new configuration gives it.
                                ruleHandler(rule);
                            }

                            // The rule is stored as serialized XML. A null sequence number creates
                            // a new rule, and a given one updates that rule.
                            DB.FeedRetentionRules_CreateOrUpdateRule(this.FeedId, Persistence.SerializeToPersistedObjectXml(rule), null, this.SequenceNumber);
                            // The modal closes only after the create-or-update call returns.
                            this.CloseModalWindow();
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
