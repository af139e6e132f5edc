/*
 * Renders the management page for a single feed and handles the AJAX actions its buttons trigger.
 * AddContentControlsAsync first adds at most one feed-type banner, because the checks form an
 * else-if chain. It then lays out two columns: property tables built by BuildPropertiesTables on
 * the left, and usage instructions, install instructions and a notifier summary on the right.
 * Every property row goes through AddPropertyRow, which points modal links at the row's table so
 * that table refreshes when the modal closes. The static AJAX handlers reload the feed, change its
 * FeedConfig or feed record, and write it back through DB. The hidden-instruction ID arrays in
 * FeedConfig are read when the tables are built and written by the Hide/Show handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.HealthCheck;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.DockerProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.Maven2Properties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NpmProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.RubyGemsProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.UniversalProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Notifiers;
using Privobex.ProGet.WebApplication.Pages.Apk.Feeds;
using Privobex.ProGet.WebApplication.Pages.Debian.Feeds;
using Privobex.ProGet.WebApplication.Pages.Debian2.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages;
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
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Data;
using Privobex.Security;
using Management = Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

/// <summary>
/// Management page for one feed; viewing needs the FeedProperties task, while the state-changing
/// handlers below separately require FeedEdit.
/// </summary>
[CanonicalUrl("/feed/manage")]
[SecuredTaskRequired(ProGetSecuredTask.FeedProperties)]
internal sealed class ManageFeedPropertiesPage : ManageFeedPageBase
{
    /// <summary>
    /// Carries the feed ID as the FeedId URL argument; the links and action buttons on this page
    /// also rebuild their targets from that same ID.
    /// </summary>
    public static string BuildUrl(FeedId feedId)
    {
        return HttpArgumentProvider.BuildUrl<ManageFeedPropertiesPage>(Arg("FeedId", feedId));
    }

    /// <summary>
    /// Banners come first, then the two-column layout, so a warning always sits above the property
    /// tables. The type checks are exclusive: a Debian feed never also gets a Maven banner, and the
    /// Maven2 branch is only tested when the earlier types did not match.
    /// </summary>
    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        var feed = this.Feed;
        this.Title = "Manage " + feed.FeedName + " Feed";

        if (feed is NuGetFeed nuGetFeed)
        {
            // A missing or differently typed config becomes a fresh NuGetFeedConfig rather than
            // null, so the flag checks below cannot throw; the banner then depends on that
            // object's default flag values.
            var config = feed.FeedConfig as NuGetFeedConfig ?? new NuGetFeedConfig();
            // The warning shows only while queries have been flagged and the user has not chosen
            // to hide it permanently; both flags must line up, e.g. used=true, hide=false shows
            // it.
            if (!config.HideV2DeprecatedQueriesUsedMessage && config.V2DeprecatedQueriesUsed)
            {
                // Both buttons pass the feed ID to a static handler and reload the page on close
                // so the banner reflects the new flags. "Never Show Again" sets the hide flag,
                // while "Hide Until Next Error" only clears the used flag so a later refused query
                // can bring it back.
                content.Controls.Add(
                    new InfoBox(
                        new H2("OData (V2) Deprecated Queries Used"),
                        new P("Queries made to this feed are no longer supported by NuGet.org, and a connector on this feed refused to process the query. Please see ",
                            PrivobexDotComLinks.NuGetDeprecationKb1800("KB#1800 Problems With My NuGet.org Connectors"),
                            " to learn what this means, and how to address it."
                        ),
                        new ActionButtonContainer(
                            new ActionButtonLink(ActionHandlerDirective.Create<int>(SetHideV2DeprecatedMessage, feed.FeedId), "Never Show Again")
                            {
                                RefreshOnClose = true,
                                ConfirmationMessage = "Are you sure you want to hide this warning permanently?"
                            },
                            new ActionButtonLink(ActionHandlerDirective.Create<int>(ResetV2DeprecatedMessage, feed.FeedId), "Hide Until Next Error")
                            {
                                RefreshOnClose = true,
                                Class = "button solid grey"
                            }
                        )
                    ) { BoxType = InfoBoxType.Warning }
                );
            }
        }
        else if (feed is DebianFeed debFeed)
        {
            // Every DebianFeed gets this banner unconditionally; the button opens the migration
            // page as a modal for this feed.
            content.Controls.Add(
                new InfoBox(
                    new H2("This is a \"Legacy\" Debian Feed"),
                    new P("We ", new PrivobexDotComLinks("https://blog.example/new-debian-feeds", "recently created a new Debian feed type"), " that no longer ties distribution to the feed, supports connectors, and improves performance and feed signing. You can migrate packages in this (and other) Debian feeds to the new  feed type. Debian (Legacy) feeds will be removed in a future version."),
                    new ActionButtonContainer(
                        new ButtonLink(MigrateDebianLegacyFeedsPage.BuildUrl(feed.FeedId), "Migrate Packages to Debian Feed").ToModalLink()
                    )
                ) { BoxType = InfoBoxType.Warning }
            );
        }
        else if (feed is MavenFeed mavenFeed)
        {
            // Shown for every MavenFeed; the migrate button opens the conversion page as a modal
            // keyed by this page's FeedId.
            content.Controls.Add(
                InfoBox.Info(
                    new H2("This is a Maven (Classic) Feed"),
                    new P("In ProGet 2024.14, we created a new Maven feed type called \"Maven (New)\" feeds and called the old feeds \"Maven (Classic)\". In ProGet 2025, the old feeds will be called \"Maven (Legacy)\" and the new will be simply \"Maven\"."),
                    new P("ProGet can automatically convert this to a \"Maven (New)\" feed by migrating the artifact metadata to the new indexing system. This will not impact any artifacts stored on disk and you will be able to revert the feed if there are problems. To learn more, see our ", 
                        PrivobexDocsLink.MavenClassicFeeds("Maven (Classic) Feed Types"), " documentation."), 
                    new ActionButtonContainer(
                        new ButtonLink(MigrateMavenLegacyFeedPage.BuildUrl(this.FeedId), "Migrate to new Maven Feed").ToModalLink()
                    )
                )
            );
        }
        else if (feed is Maven2Feed maven2Feed
            && DB.Context.Default.MavenArtifacts_GetArtifacts(this.FeedId, null, null).Any()
        )
        {
            // Reached only for a Maven2Feed that still has at least one row from
            // MavenArtifacts_GetArtifacts, meaning legacy metadata remains after a migration. The
            // same migration page is linked here to go back the other way.
            content.Controls.Add(
                InfoBox.Success(
                    new P("This feed was migrated from a \"Maven (Classic)\" feed. If you are experiencing any issues with the feed, you can ",
                        new A(MigrateMavenLegacyFeedPage.BuildUrl(this.FeedId), "revert to a Maven (\"Classic\") feed").ToModalLink(),
                        ". Otherwise, we recommend removing the legacy metadata. See our ",
                        PrivobexDocsLink.MavenClassicFeeds("Maven (Classic) Feed Types"),
                        " documentation to learn more."
                    ),
                    new ActionButtonContainer(
                        new PostBackButtonLink("Purge Maven (Classic) Metadata", () => {
                            // Deletes all legacy artifact rows for this feed, then redirects to
                            // the same raw URL so the page renders again; with no rows left, the
                            // Any() check fails and this banner disappears.
                            DB.MavenArtifacts_DeleteAll(this.FeedId);
                            this.Context.Response.Redirect(this.Context.Request.RawUrl);
                        })
                    )
                )
            );
        }

        // Built before the notifier query, and passed as the left column of the layout below.
        var propsCollection = BuildPropertiesTables(feed);

        // Counts active and inactive notifiers that are either global (no feed ID) or bound to
        // this feed. For example, 2 global, 1 for this feed and 1 for another feed gives 3.
        var notifiersCount = Notifiers.NotifierMan.GetAllNotifiers(activeOnly: false)
            .Where(n => !n.Feed_Id.HasValue || (FeedId)n.Feed_Id == this.FeedId)
            .Count();

        // The right-hand column is a fixed flex share holding three containers; the
        // usage-instructions container is hidden for asset feeds, but its table is still built.
        content.Controls.Add(
            new TwoColumnContainer(propsCollection,
                new Div(
                    new TitledContainer(
                        new TitledContainerHeading("Feed Usage Instructions", new ModalHyperLink(CreateOrUpdateFeedUsageInstructionsPage.BuildUrl(this.FeedId), "create")),
                        await this.BuildFeedUsageInstructionsTableAsync()
                    ) { Visible = feed is not AssetFeed },

                    new TitledContainer(
                        new TitledContainerHeading(feed.PackageTypeName + " Installation Instructions", new ModalHyperLink(CreateOrUpdatePackageInstallationInstructionsPage.BuildUrl(this.FeedId), "create")),
                        this.BuildPackageInstallInstructionsTable()
                    ),

                    new TitledContainer(
                        "Notifiers & Webhooks",
                        new InfoBox(
                            InfoBoxType.Info,
                            new A(ListNotifiersPage.BuildUrl(), "Configure a notifier"),
                            " to be alerted by email, Slack, Teams, or a webhook when new vulnerabilities are detected, a noncompliant package is discovered, and when other package-related events occur."
                        )
                        {
                            // This box and the success box below use complementary conditions on
                            // the same count, so exactly one of the two is visible.
                            Visible = notifiersCount == 0
                        },
                        new InfoBox(
                            InfoBoxType.Success,
                            new A(ListNotifiersPage.BuildUrl(), $"{notifiersCount} notifier(s)"),
                            " are configured to sent alerts when package-related events occur. See these under Admin > ",
                            new A(ListNotifiersPage.BuildUrl(), "Notifiers & Webhooks"),
                            "."
                        )
                        {
                            Visible = notifiersCount > 0
                        }
                    )
                )
                {
                    Style = "flex: 30%"
                }
            )
        );
    }

    /// <summary>
    /// Streams the feed's usage instructions and adds one row per item: an edit link plus
    /// Show/Hide/Delete buttons. Show appears only for hidden items, Hide only for visible ones,
    /// and Delete only for custom items that are already hidden, so a custom instruction must be
    /// hidden before it can be deleted. Built-in entries get a " (built-in)" suffix.
    /// </summary>
    private async ValueTask<AhTable> BuildFeedUsageInstructionsTableAsync()
    {
        var insTable = new AhTable { Classes = { "instructions-list" } };
        var any = false;

        await foreach (var i in FeedUrlProvider.GetFeedUsageInstructionsAsync(Feed))
        {
            // A null hidden-names array counts as "nothing hidden"; the null-conditional makes the
            // result a nullable bool, and comparing it to true maps null to false.
            var isHidden = Feed.FeedConfig.HiddenUsageInstructionNames?.Contains(i.Id) == true;

            // The delete handler takes an int, so the string ID is parsed first: "12" passes 12,
            // while a non-numeric ID passes 0.
            insTable.AddRow(
                new AhTableRow(
                    new ModalHyperLink(CreateOrUpdateFeedUsageInstructionsPage.BuildUrl(this.FeedId, i.Id), i.Name + (i.IsCustom ? string.Empty : " (built-in)")) { Classes = { isHidden ? "hidden" : string.Empty } },
                    new AhTableCell(
                        new SmallRedoActionButton(ActionHandlerDirective.Create<int, string>(ShowUsageInstruction, this.Feed.FeedId, i.Id)) { RefreshOnClose = true, Visible = isHidden, Title = "Show" },
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int, string>(HideUsageInstruction, this.Feed.FeedId, i.Id)) { RefreshOnClose = true, Visible = !isHidden, Title = "Hide" },
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteUsageInstruction, int.TryParse(i.Id, out var idAsInt) ? idAsInt : 0), "Are you sure you would like to delete this usage instruction?") { RefreshOnClose = true, Visible = isHidden && i.IsCustom, Title = "Delete" }
                    )
                )
            );
            // The async stream has no count, so this flag records whether the loop ran at least
            // once, for the placeholder row below.
            any = true;
        }

        // The placeholder row is always added and only made visible when the stream yielded
        // nothing; it spans both columns.
        insTable.AddRow(
            new AhTableRow(new AhTableCell("No feed usage instructions") { ColumnSpan = 2 })
            {
                Visible = !any
            }
        );

        return insTable;
    }
    /// <summary>
    /// Same row layout and Show/Hide/Delete rules as the usage table, but for package install
    /// instructions. The source is synchronous and is materialized into a list so its Count can
    /// drive the placeholder row.
    /// </summary>
    private AhTable BuildPackageInstallInstructionsTable()
    {
        var insTable = new AhTable { Classes = { "instructions-list" } };

        var instructions = FeedUrlProvider.GetPackageInstallInstructionsByFeed(this.Feed).ToList();
        foreach (var i in instructions)
        {
            // Hidden state comes from a separate config array from the usage instructions; a null
            // array means nothing is hidden.
            var isHidden = Feed.FeedConfig.HiddenPackageInstallInstructionNames?.Contains(i.Id) == true;

            insTable.AddRow(
                new AhTableRow(
                    new ModalHyperLink(CreateOrUpdatePackageInstallationInstructionsPage.BuildUrl(this.FeedId, i.Id), i.Name + (i.IsCustom ? string.Empty : " (built-in)")) { Classes = { isHidden ? "hidden" : string.Empty } },
                    new AhTableCell(
                        new SmallRedoActionButton(ActionHandlerDirective.Create<int, string>(ShowPackageInstallInstruction, this.Feed.FeedId, i.Id)) { RefreshOnClose = true, Visible = isHidden, Title = "Show" },
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int, string>(HidePackageInstallInstruction, this.Feed.FeedId, i.Id)) { RefreshOnClose = true, Visible = !isHidden, Title = "Hide" },
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeletePackageInstallInstruction, int.TryParse(i.Id, out var idAsInt) ? idAsInt : default), "Are you sure you would like to delete this package installation instruction?") { RefreshOnClose = true, Visible = isHidden && i.IsCustom, Title = "Delete" }
                    )
                )
            );
        }

        insTable.AddRow(
            new AhTableRow(new AhTableCell("No package installation instructions") { ColumnSpan = 2 })
            {
                // Count can never be negative, so this is true only for an empty list.
                Visible = instructions.Count <= 0
            }
        );

        return insTable;
    }
    /// <summary>
    /// Builds the left column: a general "Feed Properties" table, at most one type-specific
    /// settings table, and an "Other settings" table, all inside one container. Modal links are
    /// created with UpdateOnClose set to that container, but for ModalHyperLink instances
    /// AddPropertyRow then reassigns it to the row's own table.
    /// </summary>
    private ContentContainer BuildPropertiesTables(Feed feed)
    {
        // Wraps the given parts in a non-solid InfoBlock of the chosen type; used for coloured
        // status values throughout.
        static object info(InfoBlockType type, params object[] pv) => new InfoBlock(pv) { BlockType = type, Solid = false };
        // Formats tags as bracketed items, prefixing each one after the first with a comma. For
        // example, ["latest","dev"] yields "[latest]" and ", [dev]".
        static object tagList(IEnumerable<string> tags) => tags.Select((sb, ud) => (ud > 0 ? ", [" : "[") + sb + "]");

        var outerContainer = new ContentContainer { Classes = { "feed-properties" } };
        {
            var feedPropsTable = new AhTable();
            outerContainer.Controls.Add(new TitledContainer("Feed Properties", feedPropsTable));

            var type = FeedTypeInfo.GetFeedTypes().FirstOrDefault(f => f.Type == feed.FeedType);

            // Adds a type-specific second link to the Type row, such as key management for Debian
            // and APK or changing the type for NuGet; other feed types get null, so the row shows
            // no extra link.
            ModalHyperLink? typePropsLink = feed switch
            {
                DebianFeed => new ModalHyperLink(ConfigureDebianRepositoryPage.BuildUrl(feed.FeedId), "manage keys"),
                NuGetFeed => new ModalHyperLink(SetFeedTypePage.BuildUrl(feed.FeedId), "change") { UpdateOnClose = outerContainer },
                Debian2Feed => new ModalHyperLink(ConfigureFeedSigningKeyPage.BuildUrl(feed.FeedId), "signing key"),
                ApkFeed => new ModalHyperLink(ConfigureFeedRsaKeyPage.BuildUrl(feed.FeedId), "manage key"),
                _ => null
            };

            AddPropertyRow(feedPropsTable, "Type", new Span(new FeedIcon(feed.FeedType), " ", Domains.FeedTypes.GetName(feed.FeedTypeName)), typePropsLink);

            AddPropertyRow(feedPropsTable, "Name", feed.FeedName, new ModalHyperLink(RenameFeedPage.BuildUrl(FeedId.Id), "rename") { UpdateOnClose = outerContainer });

            // The Integrity row appears only when the feed supports health checks and health
            // checks are enabled in the global configuration.
            if (feed is IHealthCheckFeed && ProGetConfig.Feeds.RunHealthChecks)
            {
                var status = DB.Feeds_GetHealth(this.Feed.FeedId).FirstOrDefault();
                // No stored status or an invalid report shows Unknown. Otherwise errors take
                // precedence over warnings: a report with both errors and warnings shows "Errors
                // Detected", and only a report with neither shows Success.
                var integrityValue = status != null && status.Report_Xml.IsValid
                    ? !status.Report_Xml.Value.ErrorsDetected ? !status.Report_Xml.Value.WarningsDetected ? new InfoBlock(InfoBlockType.Success, "No Issues Detected") : new InfoBlock(InfoBlockType.Warning, "Warnings Detected") : new InfoBlock(InfoBlockType.Error, "Errors Detected")
                    : new InfoBlock(InfoBlockType.Unknown, "Unknown (Not Run)");

                // Set after construction because the InfoBlock constructor used above takes no
                // Solid argument; this keeps it consistent with blocks built by the info helper.
                integrityValue.Solid = false;

                AddPropertyRow(feedPropsTable, "Integrity", integrityValue, new A(FeedHealthReportPage.BuildUrl(FeedId), "details"));
            }

            // Loads all groups and matches on ID; a feed with no group ID, or an ID that matches
            // no group, shows "(none)".
            var group = DB.FeedGroups_GetGroups().FirstOrDefault(g => g.FeedGroup_Id == feed.FeedGroupId);
            AddPropertyRow(feedPropsTable, "Feed Group", group?.FeedGroup_Name ?? "(none)", new ModalHyperLink(SetFeedGroupPage.BuildUrl(FeedId.Id), "configure") { UpdateOnClose = outerContainer });

            // A null or empty description shows an italic "none"; anything else is rendered as
            // Markdown.
            AddPropertyRow(feedPropsTable, "Description", !string.IsNullOrEmpty(feed.FeedDescription) ? new MarkdownTextElement(feed.FeedDescription) : new I("none"), new ModalHyperLink(SetFeedDescriptionPage.BuildUrl(feed.FeedId), "edit") { UpdateOnClose = outerContainer });

            if (feed is NuGetFeed nuGetFeed)
            {
                var feedTable = new AhTable();
                outerContainer.Controls.Add(new TitledContainer("NuGet Settings", feedTable));

                var config = feed.FeedConfig as NuGetFeedConfig ?? new NuGetFeedConfig();
                // v2 is listed unless explicitly disabled, and v3 only when enabled. Both gives
                // "v2 and v3", one gives just that version, and neither yields an empty string.
                var supportedVersions = new List<string>(2);
                if (!config.DisableApiV2)
                    supportedVersions.Add("v2");
                if (config.UseApiV3)
                    supportedVersions.Add("v3");

                AddPropertyRow(feedTable, "Supported API", string.Join(" and ", supportedVersions), new ModalHyperLink(SetSupportedNuGetApiPage.BuildUrl(feed.FeedId), "change") { UpdateOnClose = outerContainer });
                // Each NuGet option shows a coloured status, with Warning on the non-default
                // choice that the text describes as costly, and a modal link to the page that
                // changes it.
                AddPropertyRow(feedTable, "De-listed packages", nuGetFeed.ExcludeAllDelistedPackages ? info(InfoBlockType.Warning, "aggressive filtering (may impact performance)") : info(InfoBlockType.Unknown, "standard filtering (recommended)"), new ModalHyperLink(SetDelistedPackageOptionsPage.BuildUrl(feed.FeedId), "change") { UpdateOnClose = outerContainer });
                AddPropertyRow(feedTable, "Proxy icons", nuGetFeed.ProxyIcons ? info(InfoBlockType.Warning, "icon requests are proxied through ProGet (may impact performance)") : info(InfoBlockType.Unknown, "icon proxy disabled (recommended)"), new ModalHyperLink(SetProxyIconsPage.BuildUrl(feed.FeedId), "change") { UpdateOnClose = outerContainer });
                AddPropertyRow(feedTable, "Invalid API Keys", nuGetFeed.IgnoreInvalidApiKeys ? info(InfoBlockType.Warning, "Ignore invalid API keys if already authenticated") : info(InfoBlockType.Success, "Reject Requests with invalid API keys"), new ModalHyperLink(SetInvalidApiKeysPage.BuildUrl(feed.FeedId), "change") { UpdateOnClose = outerContainer });
            }

            if (feed is DockerFeed dockerFeed)
            {
                var feedTable = new AhTable();
                outerContainer.Controls.Add(new TitledContainer("Docker Settings", feedTable));

                // Three states: loose (strict off), strict with no permitted informational tags,
                // or mixed. For example, strict with ["latest"] renders "Mixed (SemVer2 and
                // [latest] allowed)".
                AddPropertyRow(feedTable, "Tag Versioning", dockerFeed.EnableStrictVersioning ? dockerFeed.PermittedInformationalTags.Count == 0 ? info(InfoBlockType.Success, "Strict (SemVer2 Required)") : info(InfoBlockType.Unknown, "Mixed (SemVer2 and ", tagList(dockerFeed.PermittedInformationalTags), " allowed)") : info(InfoBlockType.Warning, "Loose (any tags allowed)"), new ModalHyperLink(ConfigureVersioningPage.BuildUrl(FeedId.Id), "configure") { UpdateOnClose = outerContainer });
                AddPropertyRow(feedTable, "External Layers", dockerFeed.FeedConfig.BlockExternalLayers ? "blocked" : "allowed", new ModalHyperLink(ConfigureExternalLayersPage.BuildUrl(FeedId.Id), "configure") { UpdateOnClose = outerContainer });
                AddPropertyRow(feedTable, "Layer Scanning", dockerFeed.FeedConfig.EnableLayerScanning ? "enabled" : "disabled", new ModalHyperLink(ConfigureLayerScanningPage.BuildUrl(FeedId.Id), "configure") { UpdateOnClose = outerContainer });
            }

            if (feed is NpmFeed npmFeed)
            {
                var feedTable = new AhTable();
                outerContainer.Controls.Add(new TitledContainer("npm Settings", feedTable));
                // Disabled takes precedence over everything. Otherwise an empty proxy URL means
                // audits are answered locally, and any other value is shown as the proxy target.
                AddPropertyRow(feedTable, "npm Audit", npmFeed.FeedConfig.DisableAuditRequests ? "disabled (raise an error)" : string.IsNullOrEmpty(npmFeed.FeedConfig.AuditRequestProxyUrl) ? "enabled (use ProGet's vulnerabilities and assessments)" : "proxy to " + npmFeed.FeedConfig.AuditRequestProxyUrl, new ModalHyperLink(SetAuditSettingsPage.BuildUrl(FeedId.Id), "configure") { UpdateOnClose = outerContainer });
            }

            if (feed is RubyGemsFeed rubyGemsFeed)
            {
                var feedTable = new AhTable();
                outerContainer.Controls.Add(new TitledContainer("RubyGems Settings", feedTable));
                AddPropertyRow(feedTable, "Dependencies API (deprecated)", rubyGemsFeed.FeedConfig.EnableDependenciesApi ? "enabled" : "disabled (default)", new ModalHyperLink(SetDependenciesApiEnabledPage.BuildUrl(FeedId.Id), "configure") { UpdateOnClose = outerContainer });
            }

            if (feed is Maven2Feed maven2Feed)
            {
                var feedTable = new AhTable();
                outerContainer.Controls.Add(new TitledContainer("Maven Settings", feedTable));
                // These flags are compared with == true, so a null value reads the same as false:
                // blocked, or server-managed for the release version.
                AddPropertyRow(feedTable, "Invalid Versions", maven2Feed.FeedConfig.AllowInvalidVersions == true ? info(InfoBlockType.Warning, "Not Blocked (allow deployment to feed)") : info(InfoBlockType.Success, "Blocked (prevent deployment to feed)"), new ModalHyperLink(SetInvalidVersionsPage.BuildUrl(FeedId.Id), "configure") { UpdateOnClose = outerContainer });
                AddPropertyRow(feedTable, "Nonstandard Files", maven2Feed.FeedConfig.AllowNonStandardFiles == true ? info(InfoBlockType.Warning, "Not Blocked (allow deployment to feed)") : info(InfoBlockType.Success, "Blocked (prevent deployment to feed)"), new ModalHyperLink(SetNonstandardFilesPage.BuildUrl(FeedId.Id), "configure") { UpdateOnClose = outerContainer });
                AddPropertyRow(feedTable, "Latest Release", maven2Feed.FeedConfig.UseClientManagedReleaseVersion == true ? "Client-Managed (user can set version)" : "ProGet-Managed (recommended)", new ModalHyperLink(SetClientManagedVersionsPage.BuildUrl(FeedId.Id), "configure") { UpdateOnClose = outerContainer });
            }

            if (feed is AssetFeed assetFeed)
            {
                var feedTable = new AhTable();
                outerContainer.Controls.Add(new TitledContainer("Asset Directory Settings", feedTable));
                // The stored flag is inverted for display: CaseInsensitiveMode=true shows
                // sensitivity as "disabled".
                AddPropertyRow(feedTable, "Case Sensitivity", !assetFeed.CaseInsensitiveMode ? "enabled" : "disabled", new ModalHyperLink(Management.AssetProperties.SetCaseSensitivityModePage.BuildUrl(FeedId.Id), "configure") { UpdateOnClose = outerContainer });
                AddPropertyRow(feedTable, "Versioning", assetFeed.VersioningEnabled ? "enabled" : "disabled", new ModalHyperLink(Management.AssetProperties.ConfigureVersioningPage.BuildUrl(FeedId.Id), "configure") { UpdateOnClose = outerContainer });
            }

            if (feed is UPackFeed uPackFeed)
            {
                var feedTable = new AhTable();
                outerContainer.Controls.Add(new TitledContainer("Universal Feed Settings", feedTable));
                // Unlike the other rows, this link is a plain A turned into a modal link with
                // outerContainer as its refresh target.
                AddPropertyRow(feedTable, "Virtual Packages", uPackFeed.FeedConfig.CacheConstructedVirtualPackages ? "Stored (cached) after first construction" : "Constructed on demand (not stored)", new A(SetVirtualPackageConstructionPage.BuildUrl(FeedId.Id), "configure").ToModalLink(outerContainer));
            }

            var featuresTable = new AhTable();
            outerContainer.Controls.Add(new TitledContainer("Other settings", featuresTable));

            // Lists the feature switches as stacked blocks. Statistics has three texts (disabled,
            // enabled, or enabled for admins only), and the license and vulnerability lines are
            // hidden when the feed type does not support them.
            AddPropertyRow(featuresTable, "Feed Features", new SimplePageControl(
                new Div(info(this.Feed.FeedConfig.PackageStatisticsEnabled ? InfoBlockType.Success : InfoBlockType.Unknown, "Download statistics ", this.Feed.FeedConfig.PackageStatisticsEnabled ? this.Feed.FeedConfig.RestrictPackageStatistics ? "enabled (only admins can view)" : "enabled" : "disabled")),
                new Div(info(this.Feed.FeedConfig.DeploymentRecordsEnabled ? InfoBlockType.Success : InfoBlockType.Unknown, "Deployment records ", this.Feed.FeedConfig.DeploymentRecordsEnabled ? "enabled" : "disabled")),
                new Div(info(this.Feed.FeedConfig.UsageRecordsEnabled ? InfoBlockType.Success : InfoBlockType.Unknown, "Active usage records ", this.Feed.FeedConfig.UsageRecordsEnabled ? "enabled" : "disabled")),
                new Div(info(this.Feed.FeedConfig.LicensesEnabled ? InfoBlockType.Success : InfoBlockType.Unknown, "License detection ", this.Feed.FeedConfig.LicensesEnabled ? "enabled" : "disabled")) { Visible = feed.SupportsLicenses },
                new Div(info(this.Feed.FeedConfig.VulnerabilitiesEnabled ? InfoBlockType.Success : InfoBlockType.Unknown, "Vulnerability detection ", this.Feed.FeedConfig.VulnerabilitiesEnabled ? "enabled" : "disabled")) { Visible = feed.SupportsVulnerabilities }
            ), new ModalHyperLink(SetFeedFeaturesPage.BuildUrl(feed.FeedId), "change") { UpdateOnClose = outerContainer });

            // The count includes this feed, so promotion is only configurable when at least one
            // other feed of the same type exists. For example, two NuGet feeds give a count of 2.
            if (FeedCache.GetFeeds().Where(f => Domains.FeedTypes.FromFeedType(feed.FeedType) == f.FeedType_Name).Count() > 1)
            {
                // A positive ID names a target feed; if loading it throws, an error block is shown
                // instead of failing the whole page.
                if (feed.FeedConfig.PromoteToFeedId != null && feed.FeedConfig.PromoteToFeedId > 0)
                {
                    try
                    {
                        AddPropertyRow(featuresTable, "Promote To Feed", new Span(new FeedIcon(feed.FeedType), " ", Privobex.ProGet.Feeds.Feed.GetFeed((FeedId)feed.FeedConfig.PromoteToFeedId!).FeedName), new ModalHyperLink(Management.FeedProperties.ConfigurePromoteToFeedPage.BuildUrl(this.Feed.FeedId), "change") { UpdateOnClose = outerContainer });
                    }
                    catch (Exception)
                    {
                        AddPropertyRow(featuresTable, "Promote To Feed", new InfoBlock("Could not load promote to feed") { BlockType = InfoBlockType.Error }, new ModalHyperLink(Management.FeedProperties.ConfigurePromoteToFeedPage.BuildUrl(this.Feed.FeedId), "change") { UpdateOnClose = outerContainer });
                    }
                }
                else if (feed.FeedConfig.PromoteToFeedId != null && feed.FeedConfig.PromoteToFeedId == -1)
                {
                    AddPropertyRow(featuresTable, "Promote To Feed", new InfoBlock("Disabled (block promotion from this feed)") { BlockType = InfoBlockType.Warning }, new ModalHyperLink(Management.FeedProperties.ConfigurePromoteToFeedPage.BuildUrl(this.Feed.FeedId), "change") { UpdateOnClose = outerContainer });
                }
                else
                {
                    // Null, 0 and negative values other than -1 all fall through to "promote to
                    // any feed of this type".
                    AddPropertyRow(featuresTable, "Promote To Feed", new Span($"promote to any {feed.FeedType} feed"), new ModalHyperLink(Management.FeedProperties.ConfigurePromoteToFeedPage.BuildUrl(this.Feed.FeedId), "change") { UpdateOnClose = outerContainer });
                }
            }
            else
            {
                AddPropertyRow(featuresTable, "Promote To Feed", new I($"there are no other {feed.FeedType} feeds"));
            }

            // Docker and asset feeds get no layout row.
            if (feed is not (DockerFeed or AssetFeed))
            {
                // Tile layout only when UseTileLayout is exactly true; the shown package count
                // falls back to 50 when no count is stored.
                object? layoutValue = feed.FeedConfig?.LayoutConfig?.UseTileLayout == true ? new Span($"tile view (show up to {feed.FeedConfig?.LayoutConfig?.PackageCount ?? 50} packages)") : new I("list view (default)");
                AddPropertyRow(featuresTable, "Feed Page Layout", layoutValue, new ModalHyperLink(ConfigureFeedLayoutPage.BuildUrl(this.FeedId), "change"));
            }

            // The toggle passes !IsActive, so clicking it flips the current state after
            // confirmation. It is given as the second link, so AddPropertyRow puts it before
            // "delete".
            AddPropertyRow(featuresTable, "Feed Status", feed.IsActive ? info(InfoBlockType.Success, "Active") : info(InfoBlockType.Error, "Deactivated"), new ModalHyperLink(Management.DeleteFeedPage.BuildUrl(this.FeedId.Id), "delete"), new ActionHyperLink() { ActionHandler = ActionHandlerDirective.CreateAsync<int, bool>(ToggleActiveIndicatorAsync, this.FeedId.Id, !feed.IsActive), InnerText = feed.IsActive ? "deactivate" : "activate", ConfirmationMessage = "Are you sure you want to " + (feed.IsActive ? "deactivate" : "activate") + " this feed?", UpdateOnClose = outerContainer });
        }

        return outerContainer;
    }

    /// <summary>
    /// Checks FeedEdit for this feed, since the page itself only requires FeedProperties. It then
    /// writes the active flag and invalidates the feed cache so later reads see the new state.
    /// </summary>
    [AjaxMethod]
    private static async Task ToggleActiveIndicatorAsync(int feedId, bool active)
    {
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.FeedEdit, feedId);

        await DB.Feeds_SetFeedPropertyAsync(feedId: feedId, isActive: active);
        FeedCache.Invalidate();
    }

    /// <summary>
    /// Permanently hides the deprecated-query banner: it sets the hide flag, clears the used flag,
    /// saves the serialized config and cache, and removes the notification-bar warning for the
    /// current request context.
    /// </summary>
    [AjaxMethod]
    public static void SetHideV2DeprecatedMessage(int feedId)
    {
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.FeedEdit, feedId);
        using (var feed = Privobex.ProGet.Feeds.Feed.GetFeed(feedId))
        {
            var config = feed.FeedConfig as NuGetFeedConfig ?? new NuGetFeedConfig();
            config.HideV2DeprecatedQueriesUsedMessage = true;
            config.V2DeprecatedQueriesUsed = false;
            DB.Feeds_SetFeedProperty(feedId, feedConfigProperties: Persistence.SerializeToPersistedObjectXml(config));
            FeedCache.Invalidate();
            NotificationBar.ClearV2DeprecatedQueriesUsedWarning(AhHttpContext.Current);
        }
    }

    /// <summary>
    /// Clears both flags, so the banner disappears but can return once the used flag is set again;
    /// otherwise it follows the same save path as SetHideV2DeprecatedMessage.
    /// </summary>
    [AjaxMethod]
    public static void ResetV2DeprecatedMessage(int feedId)
    {
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.FeedEdit, feedId);
        using (var feed = Privobex.ProGet.Feeds.Feed.GetFeed(feedId))
        {
            var config = feed.FeedConfig as NuGetFeedConfig ?? new NuGetFeedConfig();
            config.HideV2DeprecatedQueriesUsedMessage = false;
            config.V2DeprecatedQueriesUsed = false;
            DB.Feeds_SetFeedProperty(feedId, feedConfigProperties: Persistence.SerializeToPersistedObjectXml(config));
            FeedCache.Invalidate();
            NotificationBar.ClearV2DeprecatedQueriesUsedWarning(AhHttpContext.Current);
        }
    }

    /// <summary>
    /// Appends the ID to the hidden usage-instruction names, creating a one-element array when none
    /// exists, then saves the whole serialized config back to the feed.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.FeedEdit)]
    private static void HideUsageInstruction(int feedId, string feedInstructionId)
    {
        using (var feed = Privobex.ProGet.Feeds.Feed.GetFeed(feedId))
        {
            var names = new[] { feedInstructionId };
            if (feed.FeedConfig.HiddenUsageInstructionNames == null)
            {
                feed.FeedConfig.HiddenUsageInstructionNames = names;
            }
            else
            {
                feed.FeedConfig.HiddenUsageInstructionNames = feed.FeedConfig.HiddenUsageInstructionNames.Concat(names).ToArray();
            }

            DB.Feeds_SetFeedProperty(feed.FeedId, feedConfigProperties: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
        }
    }

    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.FeedEdit)]
    private static void ShowUsageInstruction(int feedId, string feedInstructionId)
    {
        using (var feed = Privobex.ProGet.Feeds.Feed.GetFeed(feedId))
        {
            // With no hidden array there is nothing to remove and nothing is saved. Otherwise
            // every entry equal to the ID is filtered out.
            if (feed.FeedConfig.HiddenUsageInstructionNames != null)
            {
                feed.FeedConfig.HiddenUsageInstructionNames = feed.FeedConfig.HiddenUsageInstructionNames.Where(i => i != feedInstructionId).ToArray();
                DB.Feeds_SetFeedProperty(feed.FeedId, feedConfigProperties: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
            }
        }
    }

    /// <summary>
    /// Deletes a custom usage instruction by its numeric ID; the FeedEdit requirement is enforced
    /// through the attribute, and no feed ID is passed.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.FeedEdit)]
    private static void DeleteUsageInstruction(int feedInstructionId)
    {
        DB.FeedUsageInstructions_DeleteUsageInstruction(feedInstructionId);
    }


    /// <summary>
    /// Same as DeleteUsageInstruction but for package install instructions, also keyed only by the
    /// numeric ID.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.FeedEdit)]
    private static void DeletePackageInstallInstruction(int instructionId)
    {
        DB.Packages_DeleteInstallInstruction(instructionId); 
    }

    /// <summary>
    /// Mirrors HideUsageInstruction, but writes to the package-install hidden-names array.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.FeedEdit)]
    private static void HidePackageInstallInstruction(int feedId, string instructionId)
    {
        using (var feed = Privobex.ProGet.Feeds.Feed.GetFeed(feedId))
        {
            var names = new[] { instructionId };
            if (feed.FeedConfig.HiddenPackageInstallInstructionNames == null)
            {
                feed.FeedConfig.HiddenPackageInstallInstructionNames = names;
            }
            else
            {
                feed.FeedConfig.HiddenPackageInstallInstructionNames = feed.FeedConfig.HiddenPackageInstallInstructionNames.Concat(names).ToArray();
            }

            DB.Feeds_SetFeedProperty(feed.FeedId, feedConfigProperties: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
        }
    }

    /// <summary>
    /// Mirrors ShowUsageInstruction for package install instructions; a null array causes no write.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(ProGetSecuredTask.FeedEdit)]
    private static void ShowPackageInstallInstruction(int feedId, string instructionId)
    {
        using (var feed = Privobex.ProGet.Feeds.Feed.GetFeed(feedId))
        {
            if (feed.FeedConfig.HiddenPackageInstallInstructionNames != null)
            {
                feed.FeedConfig.HiddenPackageInstallInstructionNames = feed.FeedConfig.HiddenPackageInstallInstructionNames.Where(i => i != instructionId).ToArray();
                DB.Feeds_SetFeedProperty(feed.FeedId, feedConfigProperties: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
            }
        }
    }

    /// <summary>
    /// Adds the page's own stylesheet alongside the page.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/feeds/manage/managefeedpropertiespage.cs.css"));
    }

    /// <summary>
    /// Adds a three-cell row: name, content, then a link cell. link2 is placed before link1 with a
    /// " | " separator, so the Feed Status row reads "deactivate | delete". Any ModalHyperLink
    /// passed in has UpdateOnClose replaced with this table, overriding an earlier target such as
    /// the outer container.
    /// </summary>
    internal static void AddPropertyRow(AhTable tbl, string name, object content, A? link1 = null, A? link2 = null)
    {
        var cell = new AhTableCell();
        if (link2 != null)
            cell.Controls.Add(link2, new LiteralHtml(" | "));
        if (link1 != null)
            cell.Controls.Add(link1);
        if (link2 is ModalHyperLink modalLink2)
            modalLink2.UpdateOnClose = tbl;
        if (link1 is ModalHyperLink modalLink1)
            modalLink1.UpdateOnClose = tbl;
        tbl.AddRow(new AhTableRow(name, content, cell));
    }
}
