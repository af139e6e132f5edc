/*
 * Builds a modal form for creating or editing one retention rule of a feed, choosing its sections
 * by the feed's type (Docker, Asset or other) and its features. Each section creates its inputs
 * and also adds a closure to a shared handler list; the closures read their inputs only when Save
 * runs, after the postback has filled them in. Save applies every handler in the order it was
 * added to a new rule object, serializes it to XML and stores it under the feed and the
 * query-string sequence number. JoinLines turns the text areas' one-name-per-line entries back
 * into the comma-separated form used in the stored rule.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Retention
{
    /// <summary>
    /// Only users allowed to manage feeds can open this page, and it is shown as a modal window;
    /// its title changes to "Edit" when an existing rule is loaded.
    /// </summary>
    [CanonicalUrl("/administration/feeds/retention/edit")]
    [PageTitle("Create Feed Retention Rule")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeed)]
    internal sealed class EditRetentionRulePage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Optional, so a link without it opens an empty form; when set, it selects which of the
        /// feed's stored rules to load and is passed again when saving.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? SequenceNumber { get; set; }
        /// <summary>
        /// Required; every lookup and the final save are scoped to this feed.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// Exposes the required FeedId through the interface's nullable property, so this page
        /// always reports a feed scope.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        /// <summary>
        /// Builds this page's link from the same property names that the query-string binding
        /// reads; with no sequence number the page opens in create mode.
        /// </summary>
        public static string BuildUrl(int feedId, int? sequenceNumber = null) => HttpArgumentProvider.BuildUrl<EditRetentionRulePage>(Arg(nameof(FeedId), feedId), Arg(nameof(SequenceNumber), sequenceNumber));

        /// <summary>
        /// Builds the whole form in one pass; the later sections depend on local variables declared
        /// in earlier ones, such as the feed, the loaded rule and the scope dropdown.
        /// </summary>
        protected override void CreateChildControls()
        {
            var feed = Feed.GetFeed(this.FeedId);
            
            if (feed.FeedConfig.RetentionRulesEnabled)
            {
                // When the feed already has retention rules enabled, no form is built: the request
                // goes to the deactivation page with the same feed and sequence number, and the
                // return stops the rest of the setup.
                this.Context.Response.Redirect(DeactivateRetentionRulesPage.BuildUrl(this.FeedId, this.SequenceNumber, true));
                return;
            }

            // Each section adds one or more setters here; Save runs them in this order on a fresh
            // rule, so a later handler that writes the same property wins.
            var editRuleHandlers = new List<Action<FeedRetentionRuleConfiguration>>();

            // If no stored rule has this sequence number, including when none was given,
            // existingRule is null and every input keeps its create-mode default.
            var existingRule = DB.FeedRetentionRules_GetRules(this.FeedId).FirstOrDefault(r => r.Sequence_Number == this.SequenceNumber);
            FeedRetentionRuleConfiguration? rule = null;

            if (existingRule != null)
            {
                // Rebuilds the saved configuration from its XML so its values can seed the inputs
                // below.
                rule = Persistence.DeserializeFromPersistedObjectXml<FeedRetentionRuleConfiguration>(existingRule.FeedRetention_Configuration, true);
                this.Title = "Edit Feed Retention Rule";
            }

            this.MainContent.Add(
                InfoBox.Info($"{feed.TypeInfo.PackageTypeName}s will only be deleted when ", new B("all of the conditions"), " in the rule are met. ", PrivobexDocsLink.RetentionRules("Retention Rules"), " documentation to learn more.")
            );

            // Stays null for Asset feeds; later code that uses it with the null-forgiving operator
            // runs only inside the non-Asset branch, where it is always assigned.
            Select? ddlRuleScope = null;

            // Asset feeds have no cached/local split, no versions and no tags, so the scope and
            // newer-version sections are skipped for them.
            if (feed.FeedType != FeedType.Asset)
            {
                //
                // scope
                //
                this.MainContent.Add(
                    new SlimFormField("Rule scope:", ddlRuleScope = new([
                        new Option($"All {feed.TypeInfo.PackageTypeName}s (Local and Cached) in Feed", "all"),
                        new Option($"Cached {feed.TypeInfo.PackageTypeName}s Only (i.e. from connectors)", "cached"),
                    ])
                    {
                        SelectedValue = rule?.DeleteCached == true ? "cached" : "all",
                    })
                    { Category = "General" }
                );
                // One dropdown drives two flags: "cached" sets DeleteCached, and on Docker feeds
                // "untagged" sets DeletePrereleaseVersions. For example, choosing "untagged" saves
                // DeleteCached as false and DeletePrereleaseVersions as true.
                editRuleHandlers.Add(rule => rule.DeleteCached = ddlRuleScope.SelectedValue == "cached");

                if (feed is DockerFeed)
                {
                    // Added after the initial selection was set, so a stored
                    // DeletePrereleaseVersions value has to override that selection on the next
                    // line.
                    ddlRuleScope.Items.Add(new Option("Untagged Manifests Only", "untagged"));
                    if (rule?.DeletePrereleaseVersions == true)
                        ddlRuleScope.SelectedValue = "untagged";

                    // On Docker feeds the "untagged" choice is stored in DeletePrereleaseVersions,
                    // because the prerelease checkbox further down is never shown for Docker.
                    editRuleHandlers.Add(rule => rule.DeletePrereleaseVersions = ddlRuleScope.SelectedValue == "untagged");
                }
                // END: scope

                var dockerFeed = feed as DockerFeed;

                // Non-Docker feeds, and Docker feeds with strict versioning, count versions; the
                // next block covers Docker feeds without it. Exactly one of the two blocks runs
                // for any non-Asset feed.
                if (dockerFeed is null || dockerFeed.EnableStrictVersioning)
                {
                    //
                    // newer versions

                    string pkgTypeName = feed.TypeInfo.PackageTypeName.ToLower();
                    // A new rule starts with "keep"; an existing rule starts with "keep" only if
                    // it stored a count.
                    var ddlNewerVersions = new Select([
                            new Option($"Delete newer versions of {pkgTypeName}s", "none"),
                            new Option($"Never delete newer versions of {pkgTypeName}s...", "keep"),
                        ])
                    {
                        SelectedValue = rule is null || rule.KeepVersionCount.HasValue ? "keep" : "none"
                    };
                    // When there is no rule, the default is "10". When a rule exists but has no
                    // count, the null int? gives "" from ToString rather than null, so the `??`
                    // does not apply and the box starts empty.
                    var txtKeepVersionsCount = new AhTextInput
                    {
                        Value = rule?.KeepVersionCount.ToString() ?? "10",
                        Type = ValidationType.Number,
                        ServerValidateIfNullOrEmpty = true,
                        ServerValidate = val => string.IsNullOrEmpty(val) && ddlNewerVersions.SelectedValue != "none" ? new ValidationResults(false, "Required") : true,
                        Style = "width:30px;padding:0px 4px;"
                    };
                    this.MainContent.Add(
                        new SlimFormField("Newer versions:"
                            , ddlNewerVersions
                            , new Hideable(new Div([
                                "keep the newest ",
                                txtKeepVersionsCount,
                                " versions",
                            ]))
                            { Hideable.ShowIf(ddlNewerVersions, "keep") }
                        )
                        { Category = "General" }
                        );
                    // Parsed only when "keep" is selected; the validator above rejects an empty
                    // box in that case.
                    editRuleHandlers.Add(rule => rule.KeepVersionCount = ddlNewerVersions.SelectedValue == "keep" ? int.Parse(txtKeepVersionsCount.Value) : null);
                    // END: newer versions
                }

                // Docker feeds without strict versioning limit how many old images are kept
                // instead of how many versions.
                if (dockerFeed is not null && !dockerFeed.EnableStrictVersioning)
                {
                    // Starts at "keep" for a new rule, or for an existing rule that stored
                    // KeepOldImageCount; otherwise it starts at "none".
                    var ddlNewerImages = new Select([
                            new Option("Delete newer images", "none"),
                            new Option("Never delete newer images...", "keep"),
                        ])
                    {
                        SelectedValue = rule is null || rule.KeepOldImageCount.HasValue ? "keep" : "none"
                    };
                    // Same seeding as the version count: "10" with no rule, and empty for a rule
                    // that has no image count.
                    var txtKeepImagesCount = new AhTextInput
                    {
                        Value = rule?.KeepOldImageCount.ToString() ?? "10",
                        Type = ValidationType.Number,
                        ServerValidateIfNullOrEmpty = true,
                        ServerValidate = val => string.IsNullOrEmpty(val) && ddlNewerImages.SelectedValue != "none" ? new ValidationResults(false, "Required") : true,
                        Style = "width:30px;padding:0px 4px;"
                    };
                    this.MainContent.Add(
                        new SlimFormField("Newer versions:"
                            , ddlNewerImages
                            , new Hideable(new Div([
                                    "keep the newest ",
                                    txtKeepImagesCount,
                                    " images",
                                ]))
                            { Hideable.ShowIf(ddlNewerImages, "keep") }
                            )
                        { Category = "General" }
                        );
                    // Null when "none" is chosen, so the saved rule then has no image-count limit.
                    editRuleHandlers.Add(rule => rule.KeepOldImageCount = ddlNewerImages.SelectedValue == "keep" ? int.Parse(txtKeepImagesCount.Value) : null);
                }
            }

            //
            // download count

            string lowerPkgTypeName = (feed is DockerFeed ? "images" : "versions");
            // Unlike most sections, a new rule starts at "none" here, so the default of 3 only
            // appears if the user switches to "keep".
            var ddlDownloadCount = new Select([
                    new Option($"Delete {lowerPkgTypeName} regardless of number of downloads", "none"),
                    new Option($"Never delete {lowerPkgTypeName} with a number of downloads...", "keep"),
                ])
            {
                SelectedValue = rule?.TriggerDownloadCount != null ? "keep" : "none"
            };
            // An empty box passes validation while "none" is selected and fails with "Required"
            // otherwise.
            var txtTriggerDownload = new AhTextInput
            {
                Value = rule?.TriggerDownloadCount.ToString() ?? "3",
                Type = ValidationType.Number,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => string.IsNullOrEmpty(val) && ddlDownloadCount.SelectedValue != "none" ? new ValidationResults(false, "Required") : true,
                Style = "width:30px;padding:0px 4px;"
            };
            this.MainContent.Add(
                new SlimFormField("Download count:"
                    , ddlDownloadCount
                    , new Hideable(new Div([
                            $"keep {lowerPkgTypeName} with at least ",
                            txtTriggerDownload,
                            " downloads",
                        ]))
                    { Hideable.ShowIf(ddlDownloadCount, "keep") }
                )
                { Category = "General" }
                );

            // Saves null under "none"; otherwise the parsed minimum download count.
            editRuleHandlers.Add((rule) => rule.TriggerDownloadCount = ddlDownloadCount.SelectedValue == "keep" ? int.Parse(txtTriggerDownload.Value) : null);
            // END: download count

            //
            // keep recent
            string recentTypeName = feed is DockerFeed ? "images" : (feed is AssetFeed ? "files" : "versions");
            // A new rule defaults to keeping items downloaded in the last 90 days.
            var ddlRecentDownloads = new Select([
                    new Option($"Delete {recentTypeName} even if downloaded recently", "none"),
                    new Option($"Never delete recently downloaded {recentTypeName}...", "keep"),
                ])
            {
                SelectedValue = rule is null || rule.KeepUsedWithinDays.HasValue ? "keep" : "none"
            };
            // The value "90" appears only when no rule is loaded; a loaded rule without this limit
            // shows an empty box.
            var txtKeepUsedWithinDays = new AhTextInput
            {
                Value = rule?.KeepUsedWithinDays.ToString() ?? "90",
                Type = ValidationType.Number,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => string.IsNullOrEmpty(val) && ddlRecentDownloads.SelectedValue != "none" ? new ValidationResults(false, "Required") : true,
                Style = "width:30px;padding:0px 4px;"
            };
            this.MainContent.Add(
                new SlimFormField("Recent downloads:"
                    , ddlRecentDownloads
                    , new Hideable(new Div([
                            $"keep {recentTypeName} downloaded in last ",
                            txtKeepUsedWithinDays,
                            " days",
                        ]))
                    { Hideable.ShowIf(ddlRecentDownloads, "keep") }
                )
                { Category = "General" }
                );

            // The parse runs only for "keep", where the validator has required a value.
            editRuleHandlers.Add(rule => rule.KeepUsedWithinDays = ddlRecentDownloads.SelectedValue == "keep" ? int.Parse(txtKeepUsedWithinDays.Value) : null);
            // END: keep recent

            if (feed.FeedType != FeedType.Asset && feed.FeedType != FeedType.Docker)
            {
                //
                // keep prerelease versions
                //
                var chkDeletePrereleaseVersions = new AhCheckboxInput
                {
                    LabelText = "Only delete \"prerelease\" versions (such as 4.1.0-beta.4)",
                    Checked = rule?.DeletePrereleaseVersions == true,
                };

                this.MainContent.Add(
                    new SlimFormField("Prerelease versions:", chkDeletePrereleaseVersions)
                    { Category = "Version/Name Filters" }
                );

                // Writes DeletePrereleaseVersions; for Docker the scope handler writes it instead,
                // and the two never both run.
                editRuleHandlers.Add(rule => rule.DeletePrereleaseVersions = chkDeletePrereleaseVersions.Checked);

                // END: keep prerelease versions
            }

            //
            // name filter
            //

            string packageTypeName = feed is DockerFeed ? "Repository" : (feed is AssetFeed ? "File" : "Package");
            // Labels and grouping follow the feed type: repositories for Docker, files for Asset
            // feeds, and packages otherwise.
            string categoryName = feed is DockerFeed ? "Repository/Tag Filters" : (feed is AssetFeed ? "File Name Filters" : "Version/Name Filters");
            string lowerTypeName = packageTypeName.ToLower();
            // The dropdown starts at "filter" when the stored delete and keep name lists produce a
            // non-empty value, so saved filters are visible when editing.
            var ddlDeleteVersionFilter = new Select([
                                        new Option($"Do not filter by {lowerTypeName} name", "none"),
                                        new Option($"Delete or keep versions based on {lowerTypeName} name", "filter"),
                                    ]) { SelectedValue = string.IsNullOrEmpty(AH.CoalesceString(rule?.DeletePackageIds, rule?.KeepPackageIds)) ? "none" : "filter" };
            // Stored lists are comma-separated; they are shown one entry per line, and JoinLines
            // reverses this on save.
            var txtDeletePackageIdsFilter = new AhTextArea
            {
                Value = rule?.DeletePackageIds?.Replace(",", "\n"),
                Placeholder = $"e.g. my.{lowerTypeName}.*",
            };
            var txtKeepPackageIdsFilter = new AhTextArea
            {
                Value = rule?.KeepPackageIds?.Replace(",", "\n"),
                Placeholder = "e.g. my.app.*",
            };

            // Both text areas sit in one hideable block that is shown only while the dropdown is
            // at "filter".
            this.MainContent.Add(
                new SlimFormField($"{packageTypeName} name filter:", ddlDeleteVersionFilter) { Category = categoryName },
                new Hideable(new Div([
                    new SlimFormField("Only delete names:", txtDeletePackageIdsFilter) { Category = categoryName },
                    new SlimFormField("Never delete names:", txtKeepPackageIdsFilter) { Category = categoryName },
                ]))
                { Hideable.ShowIf(ddlDeleteVersionFilter, "filter") }
            );

            // Delete and keep name lists are saved through JoinLines, which gives null for an
            // empty box.
            editRuleHandlers.Add(rule => rule.DeletePackageIds = JoinLines(txtDeletePackageIdsFilter));
            editRuleHandlers.Add(rule => rule.KeepPackageIds = JoinLines(txtKeepPackageIdsFilter));
            // END: name filter

            if (feed.FeedType == FeedType.Asset)
            {
                //
                // delete empty folders

                var chkDeleteEmptyFolders = new AhCheckboxInput
                {
                    LabelText = "Delete empty folders (or folders containing only empty folders)",
                    Checked = rule?.DeleteEmptyFolders == true,
                };

                // Only for Asset feeds, whose stored files can leave empty folders behind.
                this.MainContent.Add(
                    new SlimFormField("Empty folders:", chkDeleteEmptyFolders)
                    { Category = "General" }
                );

                editRuleHandlers.Add(rule => rule.DeleteEmptyFolders = chkDeleteEmptyFolders.Checked);

                // END: delete empty folders
            }

            // Version and tag filters, and build usage, apply only to feeds with versions or tags.
            if (feed.FeedType != FeedType.Asset)
            {
                //
                // delete or keep version (package version or docker tag)

                string packageOrVersionLabel = feed is DockerFeed ? "Tag name" : "Package version";
                string pluralPackageVersionLabel = feed is DockerFeed ? "tags" : "versions";
                string lowerPackageOrVersionLabel = packageOrVersionLabel.ToLower();
                // Uses the same category names as the name-filter section so both filters are
                // grouped together.
                string dockerFilterFilterCategory2 = feed is DockerFeed ? "Repository/Tag Filters" : (feed is AssetFeed ? "File Name Filters" : "Version/Name Filters");
                // Starts at "filter" when either stored version list is non-empty, so saved
                // version filters are visible when editing.
                var ddlDeleteVersionFilter2 = new Select([
                                        new Option($"Do not filter by {lowerPackageOrVersionLabel}", "none"),
                                        new Option($"Delete or keep versions based on {lowerPackageOrVersionLabel}", "filter"),
                                    ]) { SelectedValue = string.IsNullOrEmpty(AH.CoalesceString(rule?.DeleteVersions, rule?.KeepVersions)) ? "none" : "filter" };
                var txtDeleteVersionsFilter = new AhTextArea
                {
                    Value = rule?.DeleteVersions?.Replace(",", "\n"),
                    Placeholder = "e.g. *-CI*",
                };
                var txtKeepVersionsFilter = new AhTextArea
                {
                    Value = rule?.KeepVersions?.Replace(",", "\n"),
                    Placeholder = "e.g. 2.0.*",
                };

                // The outer Hideable hides the whole version/tag filter when the scope is
                // "untagged". ddlRuleScope is non-null here because this branch and its assignment
                // both require a non-Asset feed.
                this.MainContent.Add(
                    new Hideable(new Div([
                        new SlimFormField($"{packageOrVersionLabel} filter:", ddlDeleteVersionFilter2) { Category = dockerFilterFilterCategory2 },
                        new Hideable(new Div([
                                        new SlimFormField($"Only delete {pluralPackageVersionLabel}:", txtDeleteVersionsFilter) { Category = dockerFilterFilterCategory2 },
                                        new SlimFormField($"Never delete {pluralPackageVersionLabel}:", txtKeepVersionsFilter) { Category = dockerFilterFilterCategory2 },
                                    ]))
                        { Hideable.ShowIf(ddlDeleteVersionFilter2, "filter") }
                    ]))
                    { Hideable.HideIf(ddlRuleScope!, "untagged") }
                    );

                // Delete and keep version lists are stored comma-separated, in the same format as
                // the name lists.
                editRuleHandlers.Add(rule => rule.DeleteVersions = JoinLines(txtDeleteVersionsFilter));
                editRuleHandlers.Add(rule => rule.KeepVersions = JoinLines(txtKeepVersionsFilter));
                // END: delete or keep version

                if (feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.ProjectsAndBuilds))
                {
                    //
                    // keep recently consumed packages

                    var ddlReleaseUsage = new Select([
                                            new Option("Delete versions used in recent active build", "none"),
                                            new Option("Never delete recently active versions...", "keep"),
                                        ]) { SelectedValue = rule?.KeepConsumedWithinDays is null ? "none" : "keep" };
                    // Has no default, so a new rule that switches to "keep" must enter a number
                    // before validation passes.
                    var txtKeepConsumedWithinDays = new AhTextInput
                    {
                        Value = rule?.KeepConsumedWithinDays.ToString(),
                        Type = ValidationType.Number,
                        ServerValidateIfNullOrEmpty = true,
                        ServerValidate = val => string.IsNullOrEmpty(val) && ddlReleaseUsage.SelectedValue == "keep" ? new ValidationResults(false, "Required") : true,
                        Style = "width:30px;padding:0px 4px;"
                    };
                    var chkKeepIfActivelyConsumed = new AhCheckboxInput
                    {
                        LabelText = "Never delete packages in active build.",
                        Checked = rule?.KeepIfActivelyConsumed == true,
                    };

                    // Both build options go under the "SCA & Builds" category; the day count is
                    // shown only when "keep" is selected.
                    this.MainContent.Add(
                        new SlimFormField("Active builds:", chkKeepIfActivelyConsumed) { Category = "SCA & Builds" },
                        new SlimFormField("Inactive builds:",
                            ddlReleaseUsage,
                            new Hideable(new Div([
                                "Keep versions used in active build within last ",
                                txtKeepConsumedWithinDays,
                                " days"
                            ]))
                            { Hideable.ShowIf(ddlReleaseUsage, "keep") }
                        )
                        { Category = "SCA & Builds" }
                    );

                    // Saves null under "none"; otherwise the number of days.
                    editRuleHandlers.Add(rule => rule.KeepConsumedWithinDays = ddlReleaseUsage.SelectedValue == "keep" ? int.Parse(txtKeepConsumedWithinDays.Value) : null);
                    // Saved from the checkbox whatever the dropdown above is set to.
                    editRuleHandlers.Add(rule => rule.KeepIfActivelyConsumed = chkKeepIfActivelyConsumed.Checked);
                    // END: keep recently consumed packages
                }
            }

            //
            // quota
            //
            {
                var packageTypeNames = $"{feed.TypeInfo.PackageTypeName.ToLower()}s";
                // "packages" maps to SizeExclusive = true and "feed" to false; "none" means
                // SizeTrigger is null, whatever SizeExclusive holds.
                var ddlQuota = new Select([
                    new Option($"None (always delete matching {packageTypeNames})","none"),
                    new Option($"Size of matching {packageTypeNames}", "packages"),
                    new Option("Size of entire feed", "feed"),
                ])
                {
                    SelectedValue = rule?.SizeTrigger is null ? "none" : (rule.SizeExclusive ? "packages" : "feed")
                };
                // The stored size is divided by 1024 for display, and the save handler multiplies
                // by 1024. For example, entering 500 saves 512000, which shows as 500 again.
                // Integer division truncates any stored value that is not a multiple of 1024.
                var txtSizeTriggerSize = new AhTextInput
                {
                    Value = rule?.SizeTrigger is null ? null : (rule.SizeTrigger / (1024 * 1)).ToString(),
                    Type = ValidationType.Number,
                    Placeholder = "required",
                    ServerValidateIfNullOrEmpty = true,
                    ServerValidate = v => ddlQuota.SelectedValue == "none" || !string.IsNullOrEmpty(v) ? true : new ValidationResults(false, "Required"),
                };

                // The size box is hidden under "none", and only the description that matches the
                // chosen quota mode is shown.
                this.MainContent.Add(
                    new SlimFormField("Quota configuration:", ddlQuota) { Category = "Quota" },
                    new Hideable(new SlimFormField("Maximum size (mb):", txtSizeTriggerSize) { Category = "Quota" }) { Hideable.HideIf(ddlQuota, "none") },
                    new Hideable(new SlimFormField("Quota description:", "When the matched packages exceeds the specified size, this rule will delete packages that match the filters defined in this rule. Once the matched packages are below the desired quota, the rule will stop deleting packages, and will not delete again until the quota is exceeded.") { Category = "Quota" }) { Hideable.ShowIf(ddlQuota, "packages") },
                    new Hideable(new SlimFormField("Quota description:", "When the feed exceeds the specified size, this rule will delete packages that match the filters defined in this rule. Once the feed is below the desired quota, the rule will stop deleting packages, and will not delete again until the quota is exceeded.") { Category = "Quota" }) { Hideable.ShowIf(ddlQuota, "feed") }
                );

                // long.Parse runs only when a quota is chosen, and the validator requires a value
                // in that case.
                editRuleHandlers.Add(rule => rule.SizeTrigger = ddlQuota.SelectedValue == "none" ? null : long.Parse(txtSizeTriggerSize.Value) * 1024);

                // Written on every save, even when no quota is set.
                editRuleHandlers.Add(rule => rule.SizeExclusive = ddlQuota.SelectedValue == "packages");
            }
            // END: quota


            this.MainContent.Add(
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // A fresh object is filled on each save rather than the loaded one, so any
                        // rule property with no handler on this page is not carried over from the
                        // stored rule.
                        var rule = new FeedRetentionRuleConfiguration();

                        // Each closure now reads its control's posted value and sets its property
                        // on the new rule.
                        foreach (var ruleHandler in editRuleHandlers)
                            ruleHandler(rule);

                        // Passes the query-string sequence number unchanged, so a save targets the
                        // same slot the page was opened for.
                        DB.FeedRetentionRules_CreateOrUpdateRule(this.FeedId, Persistence.SerializeToPersistedObjectXml(rule), null, this.SequenceNumber);

                        // Runs only after the database call returns.
                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Joins a text area's lines into a comma-separated list. For example, "a.*\r\n\r\n b \n"
        /// splits on '\n', each entry is trimmed (which also drops '\r'), empty ones are removed,
        /// and the result is "a.*,b". An empty value gives null, while a value of only blank lines
        /// gives an empty string.
        /// </summary>
        internal static string? JoinLines(AhTextArea textArea)
        {
            if (string.IsNullOrEmpty(textArea.Value))
                return null;

            return string.Join(',', textArea.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
    }
}
