/*
 * Renders the management screen for one feed and handles the small AJAX actions its buttons
 * trigger. AddContentControlsAsync adds at most one type-specific banner, then gets the properties
 * panel from BuildPropertiesTables. For package, asset and Docker feeds it places that panel
 * beside the instruction lists and a notifier summary. Every property row goes through
 * AddPropertyRow, which rebinds modal links so closing a dialog refreshes only the table that
 * holds the row. The static handlers load the feed, change its config or a related record, and
 * write the whole serialized config back through DB.Feeds_SetFeedProperty; several then invalidate
 * FeedCache so the next render sees the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.Agents;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Apk;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Feeds.HealthCheck;
using Privobex.ProGet.Feeds.Maven;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Notifiers;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.AssetProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.CargoProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.Debian2Properties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.DockerProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.FeedProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.Maven2Properties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NpmProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NuGetProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.RubyGemsProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.UniversalProperties;
using Privobex.ProGet.WebApplication.Pages.Administration.Notifiers;
using Privobex.ProGet.WebApplication.Pages.Apk.Feeds;
using Privobex.ProGet.WebApplication.Pages.Debian.Feeds;
using Privobex.ProGet.WebApplication.Pages.Debian2.Feeds;
using Privobex.ProGet.WebApplication.Pages.OpenVsx.Feeds;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage
{
    /// <summary>
    /// Rendering requires the ManageFeed task. Each static AJAX handler below repeats a check of
    /// its own, either with the same attribute or with WebUserContext.ValidatePrivileges scoped to
    /// the feed id.
    /// </summary>
    [CanonicalUrl("/feed/manage")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
    internal sealed class ManageFeedPropertiesPage : ManageFeedPageBase
    {
        /// <summary>
        /// The URL carries only the FeedId argument.
        /// </summary>
        public static string BuildUrl(FeedId feedId)
        {
            return HttpArgs.HttpArgumentProvider.BuildUrl<ManageFeedPropertiesPage>(Arg("FeedId", feedId));
        }

        /// <summary>
        /// Builds the page top to bottom: an optional banner, then the properties panel, alone or
        /// in a two-column layout. Nothing here awaits, so a completed task is returned.
        /// </summary>
        protected override Task AddContentControlsAsync(ContentContainer content)
        {
            // f is the feed resolved by the base page; the type checks below are pattern matches
            // against its runtime type.
            var f = this.Feed;

            this.Title = $"Manage {f.FeedName} Feed";

            // This if/else-if chain adds at most one banner, picked by feed type. A Maven2 feed
            // gets one only while legacy artifact rows remain for it.
            if (f is NuGetFeed nuget)
            {
                // A config of another type falls back to a fresh NuGetFeedConfig, so the flag
                // reads below cannot hit null.
                var cfg = f.FeedConfig as NuGetFeedConfig ?? new NuGetFeedConfig();
                // The warning shows only when a deprecated V2 query was recorded and the user has
                // not suppressed it for good. Both buttons clear the recorded flag, so the box is
                // gone after RefreshOnClose. Only "Hide Until Next Error" leaves the suppression
                // off, so the box can come back the next time the flag is set.
                if (!cfg.HideV2DeprecatedQueriesUsedMessage && cfg.V2DeprecatedQueriesUsed)
                {
                    ((SimplePageControl)content).Controls.Add(
                        new InfoBox(
                            new H2("OData (V2) Deprecated Queries Used"),
                            new P("Queries made to this feed are no longer supported by NuGet.org, and a connector on this feed refused to process the query. Please see ", PrivobexDotComLinks.NuGetDeprecationKb1800("KB#1800 Problems With My NuGet.org Connectors"), " to learn what this means, and how to address it."),
                            new ActionButtonContainer(
                                new ActionButtonLink(ActionHandlerDirective.Create(SetHideV2DeprecatedMessage, f.FeedId), "Never Show Again") { RefreshOnClose = true, ConfirmationMessage = "Are you sure you want to hide this warning permanently?" },
                                new ActionButtonLink(ActionHandlerDirective.Create(ResetV2DeprecatedMessage, f.FeedId), "Hide Until Next Error") { RefreshOnClose = true, Class = "button solid grey" }
                            )
                        )
                        {
                            // Warning styling, set the same way on the Debian banner below.
                            BoxType = InfoBoxType.Warning
                        }
                    );
                }
            }
            else if (f is DebianFeed debian)
            {
                ((SimplePageControl)content).Controls.Add(
                    new InfoBox(
                        new H2("This is a \"Legacy\" Debian Feed"),
                        new P("We ", new PrivobexDotComLinks("https://blog.pkgvendor.example/new-debian-feeds", "recently created a new Debian feed type"), " that no longer ties distribution to the feed, supports connectors, and improves performance and feed signing. You can migrate packages in this (and other) Debian feeds to the new  feed type. Debian (Legacy) feeds will be removed in a future version."),
                        new ActionButtonContainer(
                            new ButtonLink(MigrateDebianLegacyFeedsPage.BuildUrl(f.FeedId), "Migrate Packages to Debian Feed").ToModalLink()
                        )
                    )
                    {
                        // The migrate button opens MigrateDebianLegacyFeedsPage as a modal; this
                        // banner appears for every DebianFeed, with no further condition.
                        BoxType = InfoBoxType.Warning
                    }
                );
            }
            else if (f is MavenFeed maven)
            {
                ((SimplePageControl)content).Controls.Add(
                    InfoBox.Info(
                        new H2("This is a Maven (Legacy) Feed"),
                        new P("ProGet can automatically convert this to a non-legacy Maven feed by migrating the artifact metadata to the new indexing system. This will not impact any artifacts stored on disk and you will be able to revert the feed if there are problems. To learn more, see our ", PrivobexDocsLink.MavenLegacyFeeds("Maven (Legacy) Feed Types"), " documentation."),
                        new ActionButtonContainer(
                            new ButtonLink(MigrateMavenLegacyFeedPage.BuildUrl(this.FeedId), "Migrate to new Maven Feed").ToModalLink()
                        )
                    )
                );
            }
            else if (f is Maven2Feed && DB.Context.Default.MavenArtifacts_GetArtifacts(this.FeedId, null, null).Any())
            {
                ((SimplePageControl)content).Controls.Add(
                    InfoBox.Success(
                        new P("This feed was migrated from a \"Maven (Legacy)\" feed. If you are experiencing any issues with the feed, you can ", new A(MigrateMavenLegacyFeedPage.BuildUrl(this.FeedId), "revert to a Maven (\"Legacy\") feed").ToModalLink(), ". Otherwise, we recommend removing the legacy metadata. See our ", PrivobexDocsLink.MavenLegacyFeeds("Maven (Legacy) Feed Types"), " documentation to learn more."),
                        new ActionButtonContainer(
                            new PostBackButtonLink("Purge Maven (Legacy) Metadata", (Action)(() =>
                            {
                                // Deletes every legacy artifact row for this feed. After that, the
                                // Any() check that shows this banner is false, so the banner does
                                // not render again.
                                DB.MavenArtifacts_DeleteAll(this.FeedId);
                                // Redirecting to the same URL rebuilds the page without the
                                // banner, so a browser refresh repeats a plain GET instead of the
                                // post back.
                                this.Context.Response.Redirect(this.Context.Request.RawUrl);
                            }))
                        )
                    )
                );
            }

            // Built before the layout choice because both branches show it.
            var propertiesTable = this.BuildPropertiesTables(f);

            // Counts notifiers with no Feed_Id (global) plus those bound to this feed. For
            // example, two global ones and one for this feed give 3; a notifier bound to another
            // feed is skipped. Exactly one of the two notifier boxes below is visible: the setup
            // hint at 0, the count message above 0.
            var notifierCount = NotifierMan.GetAllNotifiers(false).Where(n => !n.Feed_Id.HasValue || n.Feed_Id == this.FeedId).Count();
            // Only package, asset and Docker feeds get the side column with instructions and
            // notifiers; any other feed shows just the properties panel.
            if (f is IPackageFeed || f is AssetFeed || f is DockerFeed)
            {
                ((SimplePageControl)content).Controls.Add(
                    new TwoColumnContainer(
                        propertiesTable,
                        new Div(
                            new TitledContainer(
                                new TitledContainerHeading("Feed Usage Instructions", new ModalHyperLink(CreateOrUpdateFeedUsageInstructionsPage.BuildUrl(this.FeedId), "create")),
                                this.BuildFeedUsageInstructionsTable()
                            )
                            {
                                // Asset feeds still get the installation-instructions and notifier
                                // panels, but the usage-instructions panel is hidden.
                                Visible = (f is not AssetFeed)
                            },
                            new TitledContainer(
                                new TitledContainerHeading(f.TypeInfo.PackageTypeName + " Installation Instructions", new ModalHyperLink(CreateOrUpdatePackageInstallationInstructionsPage.BuildUrl(this.FeedId), "create")),
                                this.BuildPackageInstallInstructionsTable()
                            ),
                            new TitledContainer(
                                "Notifiers & Webhooks",
                                new InfoBox(InfoBoxType.Notice, new A(ListNotifiersPage.BuildUrl(), "Configure a notifier"), " to be alerted by email, Slack, Teams, or a webhook when new vulnerabilities are detected, a noncompliant package is discovered, and when other package-related events occur.") { Visible = notifierCount == 0 },
                                new InfoBox(InfoBoxType.Information, new A(ListNotifiersPage.BuildUrl(), $"{notifierCount} notifier(s)"), " are configured to sent alerts when package-related events occur. See these under Admin > ", new A(ListNotifiersPage.BuildUrl(), "Notifiers & Webhooks"), ".") { Visible = notifierCount > 0 }
                            )
                        )
                        {
                            // Gives the side column a flex basis of 30% next to the properties
                            // table.
                            Style = "flex: 30%"
                        }
                    )
                );
            }
            else
            {
                ((SimplePageControl)content).Controls.Add(propertiesTable);
            }

            // All work above is synchronous.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Lists the feed's usage instructions, one row each, with a link and Show/Hide/Delete
        /// buttons that depend on the hidden list in FeedConfig. A placeholder row is added for an
        /// empty list.
        /// </summary>
        private AhTable BuildFeedUsageInstructionsTable()
        {
            // Uses the same class as the installation-instructions table, so both lists share
            // styling.
            var instructionsTable = new AhTable { Class = "instructions-list" };
            // Records whether the loop produced a row, so the instruction sequence is enumerated
            // only once.
            var anyInstructions = false;

            foreach (var instruction in FeedWebAss.GetAllFeedUsageInstructions(this.Feed))
            {
                // A null hidden list means nothing is hidden: ?. yields null and "is true" turns
                // that into false.
                var hasInstructionBeenHided = this.Feed.FeedConfig.HiddenUsageInstructionNames?.Contains(instruction.Id) is true;

                // Built-in entries get a " (built-in)" suffix and hidden ones the "hidden" class.
                // Show is visible only when the entry is hidden, Hide only when it is shown, and
                // Delete only when it is both hidden and custom. So an entry must be hidden before
                // it can be deleted, and built-ins can never be. A non-numeric id falls back to 0
                // in the delete directive, but that button is visible only for custom entries.
                instructionsTable.AddRow(
                    new AhTableRow(
                        new ModalHyperLink(CreateOrUpdateFeedUsageInstructionsPage.BuildUrl(this.FeedId, instruction.Id), instruction.Name + (instruction.IsCustom ? string.Empty : " (built-in)")) { Classes = { hasInstructionBeenHided ? "hidden" : string.Empty } },
                        new AhTableCell(
                            new SmallRedoActionButton(ActionHandlerDirective.Create(ShowUsageInstruction, this.Feed.FeedId, instruction.Id)) { RefreshOnClose = true, Visible = hasInstructionBeenHided, Title = "Show" },
                            new SmallDeleteActionButton(ActionHandlerDirective.Create(HideUsageInstruction, this.Feed.FeedId, instruction.Id)) { RefreshOnClose = true, Visible = !hasInstructionBeenHided, Title = "Hide" },
                            new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteUsageInstruction, int.TryParse(instruction.Id, out var id) ? id : 0), "Are you sure you would like to delete this usage instruction?") { RefreshOnClose = true, Visible = hasInstructionBeenHided && instruction.IsCustom, Title = "Delete" }
                        )
                    )
                );
                anyInstructions = true;
            }

            // Always added, but visible only when the loop produced no rows; it spans both
            // columns.
            instructionsTable.AddRow(new AhTableRow(new AhTableCell("No feed usage instructions") { ColumnSpan = 2 }) { Visible = !anyInstructions });

            return instructionsTable;
        }

        /// <summary>
        /// Same layout and button rules as BuildFeedUsageInstructionsTable, but for package
        /// installation instructions and their own hidden-id list.
        /// </summary>
        private AhTable BuildPackageInstallInstructionsTable()
        {
            var instructionsTable = new AhTable { Class = "instructions-list" };


            // Materialized so the placeholder check after the loop can use Count without
            // enumerating again.
            var instructions = FeedWebAss.GetAllPackageInstallInstructions(this.Feed).ToList();

            foreach (var instruction in instructions)
            {
                // As in the usage table, a null hidden list means nothing is hidden.
                var hasInstructionBeenHided = this.Feed.FeedConfig.HiddenPackageInstallInstructionNames?.Contains(instruction.Id) is true;

                // Show, Hide and Delete follow the same visibility rules as the usage table.
                // Delete appears only for hidden custom entries, and an id that doesn't parse
                // becomes 0.
                instructionsTable.AddRow(
                    new AhTableRow(
                    new ModalHyperLink(CreateOrUpdatePackageInstallationInstructionsPage.BuildUrl(this.FeedId, instruction.Id), instruction.Name + (instruction.IsCustom ? string.Empty : " (built-in)")) { Classes = { hasInstructionBeenHided ? "hidden" : string.Empty } },
                    new AhTableCell(
                        new SmallRedoActionButton(ActionHandlerDirective.Create(ShowPackageInstallInstruction, this.Feed.FeedId, instruction.Id)) { RefreshOnClose = true, Visible = hasInstructionBeenHided, Title = "Show" },
                        new SmallDeleteActionButton(ActionHandlerDirective.Create(HidePackageInstallInstruction, this.Feed.FeedId, instruction.Id)) { RefreshOnClose = true, Visible = !hasInstructionBeenHided, Title = "Hide" },
                        new SmallDeleteActionButton(ActionHandlerDirective.Create(DeletePackageInstallInstruction, int.TryParse(instruction.Id, out var id) ? id : 0), "Are you sure you would like to delete this package installation instruction?") { RefreshOnClose = true, Visible = hasInstructionBeenHided && instruction.IsCustom, Title = "Delete" }
                        )
                    )
                );
            }

            // Visible only when the list is empty.
            instructionsTable.AddRow(new AhTableRow(new AhTableCell("No package installation instructions") { ColumnSpan = 2 }) { Visible = instructions.Count <= 0 });

            return instructionsTable;
        }

        /// <summary>
        /// Returns one container of titled tables: general properties first, then a section for
        /// each type-specific setting that applies, then "Other settings". Modal links name the
        /// container in UpdateOnClose, but AddPropertyRow replaces that with the row's own table
        /// for any ModalHyperLink it receives.
        /// </summary>
        private ContentContainer BuildPropertiesTables(Privobex.ProGet.Feeds.Feed feed)
        {
            // Turns tags into a bracketed list. For ["latest", "stable"] it yields "[latest]" then
            // ", [stable]"; an empty input yields an empty sequence. The result is passed to
            // InfoValue as one content item.
            static object tagList(IEnumerable<string> tags)
            {
                // The index decides the separator, so only elements after the first get the
                // leading ", ".
                var ret = tags.Select((tag, index) => (index > 0 ? ", [" : "[") + tag + "]");
                return ret;
            }

            var container = new ContentContainer { Class = "feed-properties" };

            // Holds the rows shown for every feed type: Type, Name, Integrity (non-legacy only),
            // Feed Group and Description.
            var featuresTable = new AhTable();
            container.Controls.Add(new TitledContainer("Feed Properties", featuresTable));

            var info = FeedTypeInfo.Infos[feed.FeedType];

            ModalHyperLink mhl;
            // Only Debian, NuGet and Apk feeds get an action link on the Type row. NuGet's link
            // refreshes the whole container, but AddPropertyRow rebinds it to the table.
            switch (feed)
            {
                case DebianFeed:
                    mhl = new ModalHyperLink(ConfigureDebianRepositoryPage.BuildUrl(feed.FeedId), "manage keys");
                    break;
                case NuGetFeed:
                    mhl = new ModalHyperLink(SetFeedTypePage.BuildUrl(feed.FeedId), "change") { UpdateOnClose = container };
                    break;
                case ApkFeed:
                    mhl = new ModalHyperLink(ConfigureFeedRsaKeyPage.BuildUrl(feed.FeedId), "manage key");
                    break;
                default:
                    mhl = null;
                    break;
            }

            // mhl is null for types without a Type-row action, and AddPropertyRow then leaves the
            // actions cell empty.
            AddPropertyRow(featuresTable, "Type", new Span(new FeedIcon(feed.FeedType), " ", feed.FeedType), mhl);
            AddPropertyRow(featuresTable, "Name", feed.FeedName, new ModalHyperLink(RenameFeedPage.BuildUrl(this.FeedId), "rename") { UpdateOnClose = container });
            // Legacy feeds get no Integrity row.
            if (feed is not LegacyFeed)
            {
                // Takes the first health record returned, or null when the feed has none.
                var last = DB.Feeds_GetHealth(feed.FeedId).FirstOrDefault();
                // Errors take priority over warnings, and warnings over success; a report with
                // both errors and warnings shows "Errors Detected". A missing record or an invalid
                // report gives "Unknown (Not Run)".
                var inb = (
                    last != null && last.Report_Xml.IsValid
                    ? (last.Report_Xml.Value.ErrorsDetected ? new InfoBlock(InfoBlockType.Error, "Errors Detected") : last.Report_Xml.Value.WarningsDetected ? new InfoBlock(InfoBlockType.Warning, "Warnings Detected") : new InfoBlock(InfoBlockType.Success, "No Issues Detected"))
                    : new InfoBlock(InfoBlockType.Information, "Unknown (Not Run)")
                );

                // Outlined rather than solid, matching the style InfoValue produces.
                inb.Solid = false;
                AddPropertyRow(featuresTable, "Integrity", inb, new A(FeedHealthReportPage.BuildUrl(this.FeedId), "details"));
            }

            // Finds the feed's group by id among all groups; when none matches, the row shows
            // "(none)".
            var group = DB.FeedGroups_GetGroups().FirstOrDefault(g => g.FeedGroup_Id == feed.Data.FeedGroup_Id);
            AddPropertyRow(featuresTable, "Feed Group", group?.FeedGroup_Name ?? "(none)", new ModalHyperLink(SetFeedGroupPage.BuildUrl(this.FeedId), "configure") { UpdateOnClose = container });

            // A non-empty description is rendered as Markdown; an empty or null one shows italic
            // "none".
            AddPropertyRow(featuresTable, "Description", !string.IsNullOrEmpty(feed.Data.Feed_Description) ? new MarkdownTextElement(feed.Data.Feed_Description) : new I("none"), new ModalHyperLink(SetFeedDescriptionPage.BuildUrl(feed.FeedId), "edit") { UpdateOnClose = container });

            // The Debian settings section appears only for Debian2 feeds.
            if (feed is Debian2Feed d2f)
            {
                var d2fTable = new AhTable();
                container.Controls.Add(new TitledContainer("Debian Settings", d2fTable));

                // Three outcomes: a key is found, so the row shows Configured plus a public-key
                // link; no key and no warning shows Not configured; no key with a warning shows
                // Error. The key and warning text are not displayed.
                if (d2f.FeedConfig.TryGetPrivateKey(out var key, out _, out var warning))
                {
                    AddPropertyRow(d2fTable, "Signing Key", new InfoBlock(InfoBlockType.Success, "Configured") { Solid = false }, new A(Debian2.Feeds.ConfigureFeedSigningKeyPage.BuildUrl(feed.FeedId), "configure").ToModalLink(), new A(d2f.PublicKeyUrl, "public key"));
                }
                else if (string.IsNullOrEmpty(warning))
                {
                    AddPropertyRow(d2fTable, "Signing Key", new InfoBlock(InfoBlockType.Warning, "Not configured") { Solid = false }, new A(Debian2.Feeds.ConfigureFeedSigningKeyPage.BuildUrl(feed.FeedId), "configure").ToModalLink());
                }
                else
                {
                    AddPropertyRow(d2fTable, "Signing Key", new InfoBlock(InfoBlockType.Error, "Error") { Solid = false }, new A(Debian2.Feeds.ConfigureFeedSigningKeyPage.BuildUrl(feed.FeedId), "configure").ToModalLink());
                }

                var cfg = d2f.FeedConfig;
                // An IndexPollRate of zero or below means indexes are built on request; any
                // positive value means they are updated in the background.
                AddPropertyRow(d2fTable, "Index File Generation", cfg.IndexPollRate <= 0 ? "Update on request" : "Update in background", new A(SetIndexGenerationModePage.BuildUrl(this.FeedId), "configure").ToModalLink(container));
                // A null or empty header set shows "None (default)". Otherwise each pair is
                // HTML-encoded before joining, so only the <br/> separators are raw markup;
                // headers {A: 1, B: 2} render as "A: 1<br/>B: 2".
                AddPropertyRow(
                    d2fTable,
                    "Release Headers",
                    cfg.AdditionalHeaders?.Count is not (null or 0)
                    ? (object)new Div(new LiteralHtml(string.Join("<br/>", cfg.AdditionalHeaders.Select(h => HttpUtility.HtmlEncode($"{h.Key}: {h.Value}")))))
                    : "None (default)",
                    new A(ConfigureAdditionalHeadersPage.BuildUrl(feed.FeedId), "configure").ToModalLink(container)
                );
            }

            // The Open VSX settings section appears only for Open VSX feeds.
            if (feed is OpenVsxFeed ovf)
            {
                var openVsxFeedTable = new AhTable();
                container.Controls.Add(new TitledContainer("Open VSX Settings", openVsxFeedTable));

                var cfg = ovf.FeedConfig;

                // The property pattern fails on null, so a key counts as configured only when it
                // is non-null and non-empty.
                if (cfg.FeedSigningKey is { Length: > 0 })
                {
                    AddPropertyRow(openVsxFeedTable, "Signing Key", new InfoBlock(InfoBlockType.Success, "Configured") { Solid = false }, new A(OpenVsx.Feeds.ConfigureFeedSigningKeyPage.BuildUrl(feed.FeedId), "configure").ToModalLink());
                }
                else
                {
                    AddPropertyRow(openVsxFeedTable, "Signing Key", new InfoBlock(InfoBlockType.Success, "Not configured") { Solid = false }, new A(OpenVsx.Feeds.ConfigureFeedSigningKeyPage.BuildUrl(feed.FeedId), "configure").ToModalLink());
                }

            }

            if (feed is NuGetFeed nuFeed)
            {
                var nugetTable = new AhTable();
                container.Controls.Add(new TitledContainer("NuGet Settings", nugetTable));

                // Same fallback to a default config as the banner check above.
                var cfg = feed.FeedConfig as NuGetFeedConfig ?? new NuGetFeedConfig();

                // Built from two independent flags. DisableApiV2 false with UseApiV3 true gives
                // "v2 and v3"; only one of them enabled gives just that version; neither gives an
                // empty label.
                var apis = new List<string>(2);
                if (!cfg.DisableApiV2) apis.Add("v2");
                if (cfg.UseApiV3) apis.Add("v3");

                AddPropertyRow(nugetTable, "Supported API", string.Join(" and ", apis), new ModalHyperLink(SetSupportedNuGetApiPage.BuildUrl(feed.FeedId), "change") { UpdateOnClose = container });
                // In these rows the opt-in behaviour is shown as a warning, and the default as
                // information or success.
                AddPropertyRow(nugetTable, "De-listed packages", nuFeed.ExcludeAllDelistedPackages ? InfoValue(InfoBlockType.Warning, "aggressive filtering (may impact performance)") : InfoValue(InfoBlockType.Information, "standard filtering (recommended)"), new ModalHyperLink(SetDelistedPackageOptionsPage.BuildUrl(feed.FeedId), "change") { UpdateOnClose = container });
                AddPropertyRow(nugetTable, "Proxy icons", nuFeed.ProxyIcons ? InfoValue(InfoBlockType.Warning, "icon requests are proxied through ProGet (may impact performance)") : InfoValue(InfoBlockType.Information, "icon proxy disabled (recommended)"), new ModalHyperLink(SetProxyIconsPage.BuildUrl(feed.FeedId), "change") { UpdateOnClose = container });
                AddPropertyRow(nugetTable, "Invalid API Keys", nuFeed.IgnoreInvalidApiKeys ? InfoValue(InfoBlockType.Warning, "Ignore invalid API keys if already authenticated") : InfoValue(InfoBlockType.Success, "Reject Requests with invalid API keys"), new ModalHyperLink(SetInvalidApiKeysPage.BuildUrl(feed.FeedId), "change") { UpdateOnClose = container });
            }

            if (feed is DockerFeed docker)
            {
                var dockerTable = new AhTable();
                container.Controls.Add(new TitledContainer("Docker Settings", dockerTable));
                // Three states. Strict versioning off shows "Loose". Strict with no permitted tags
                // shows "Strict". Strict with permitted tags shows "Mixed" and lists them, for
                // example "Mixed (SemVer2 and [latest] allowed)".
                AddPropertyRow(dockerTable, "Tag Versioning", docker.EnableStrictVersioning ? (docker.PermittedInformationalTags.Count == 0 ? InfoValue(InfoBlockType.Success, "Strict (SemVer2 Required)") : InfoValue(InfoBlockType.Information, "Mixed (SemVer2 and ", tagList(docker.PermittedInformationalTags), " allowed)")) : InfoValue(InfoBlockType.Warning, "Loose (any tags allowed)"), new ModalHyperLink(Administration.Feeds.Management.DockerProperties.ConfigureVersioningPage.BuildUrl(this.FeedId), "configure") { UpdateOnClose = container });
                AddPropertyRow(dockerTable, "External Layers", docker.FeedConfig.BlockExternalLayers ? "blocked" : "allowed", new ModalHyperLink(ConfigureExternalLayersPage.BuildUrl(this.FeedId), "configure") { UpdateOnClose = container });
                AddPropertyRow(dockerTable, "Layer Scanning", docker.FeedConfig.EnableLayerScanning ? "enabled" : "disabled", new ModalHyperLink(ConfigureLayerScanningPage.BuildUrl(this.FeedId), "configure") { UpdateOnClose = container });
            }

            if (feed is NpmFeed npm)
            {
                var npmTable = new AhTable();
                container.Controls.Add(new TitledContainer("npm Settings", npmTable));
                // Disabling audits takes priority. Otherwise an empty proxy URL means local
                // vulnerability data is used, and a non-empty one is shown as the proxy target.
                AddPropertyRow(npmTable, "npm Audit", npm.FeedConfig.DisableAuditRequests ? "disabled (raise an error)" : string.IsNullOrEmpty(npm.FeedConfig.AuditRequestProxyUrl) ? "enabled (use ProGet's vulnerabilities and assessments)" : "proxy to " + npm.FeedConfig.AuditRequestProxyUrl, new ModalHyperLink(SetAuditSettingsPage.BuildUrl(this.FeedId), "configure") { UpdateOnClose = container });
            }

            if (feed is RubyGemsFeed ruby)
            {
                var rubyTable = new AhTable();
                container.Controls.Add(new TitledContainer("RubyGems Settings", rubyTable));
                AddPropertyRow(rubyTable, "Dependencies API (deprecated)", ruby.FeedConfig.EnableDependenciesApi ? "enabled" : "disabled (default)", new ModalHyperLink(SetDependenciesApiEnabledPage.BuildUrl(this.FeedId), "configure") { UpdateOnClose = container });
            }

            if (feed is Maven2Feed maven)
            {
                var mavenTable = new AhTable();
                container.Controls.Add(new TitledContainer("Maven Settings", mavenTable));
                // The "== true" comparisons treat an unset (null) flag as false, so unset settings
                // show as Blocked or as server-managed.
                AddPropertyRow(mavenTable, "Invalid Versions", maven.FeedConfig.AllowInvalidVersions == true ? InfoValue(InfoBlockType.Warning, "Not Blocked (allow deployment to feed)") : InfoValue(InfoBlockType.Success, "Blocked (prevent deployment to feed)"), new ModalHyperLink(SetInvalidVersionsPage.BuildUrl(this.FeedId), "configure") { UpdateOnClose = container });
                AddPropertyRow(mavenTable, "Nonstandard Files", maven.FeedConfig.AllowNonStandardFiles == true ? InfoValue(InfoBlockType.Warning, "Not Blocked (allow deployment to feed)") : InfoValue(InfoBlockType.Success, "Blocked (prevent deployment to feed)"), new ModalHyperLink(SetNonstandardFilesPage.BuildUrl(this.FeedId), "configure") { UpdateOnClose = container });
                AddPropertyRow(mavenTable, "Latest Release", maven.FeedConfig.UseClientManagedReleaseVersion == true ? "Client-Managed (user can set version)" : "ProGet-Managed (recommended)", new ModalHyperLink(SetClientManagedVersionsPage.BuildUrl(this.FeedId), "configure") { UpdateOnClose = container });
            }

            if (feed is AssetFeed asset)
            {
                var assetTable = new AhTable();
                container.Controls.Add(new TitledContainer("Asset Directory Settings", assetTable));
                // The value is inverted: CaseInsensitiveMode true displays Case Sensitivity as
                // "disabled".
                AddPropertyRow(assetTable, "Case Sensitivity", !asset.CaseInsensitiveMode ? "enabled" : "disabled", new ModalHyperLink(SetCaseSensitivityModePage.BuildUrl(this.FeedId), "configure") { UpdateOnClose = container });
                // Fully qualified because two imported namespaces each define a
                // ConfigureVersioningPage.
                AddPropertyRow(assetTable, "Versioning", asset.VersioningEnabled ? "enabled" : "disabled", new ModalHyperLink(Administration.Feeds.Management.AssetProperties.ConfigureVersioningPage.BuildUrl(this.FeedId), "configure") { UpdateOnClose = container });
            }

            if (feed is UPackFeed upack)
            {
                var upackTable = new AhTable();
                container.Controls.Add(new TitledContainer("Universal Feed Settings", upackTable));
                var cfg = upack.FeedConfig;
                // The value describes whether a constructed virtual package is cached after its
                // first build.
                AddPropertyRow(upackTable, "Virtual Packages", cfg.CacheConstructedVirtualPackages ? "Stored (cached) after first construction" : "Constructed on demand (not stored)", new A(SetVirtualPackageConstructionPage.BuildUrl(this.FeedId), "configure").ToModalLink(container));
            }

            if (feed is CargoFeed cargo)
            {
                var cargoTable = new AhTable();
                container.Controls.Add(new TitledContainer("Cargo Settings", cargoTable));
                // Override-all is tested first, so when both Cargo flags are set the row shows the
                // override text.
                AddPropertyRow(cargoTable, "Dependency Resolution", cargo.OverrideAllDependencyResolutionThroughFeed ? "override registry to always use this feed" : cargo.ForceUnspecifiedDependencyResolutionThroughFeed ? "always use this feed when the registry is unspecified" : "standard (default)", new ModalHyperLink(SetCargoDependencyResolutionPage.BuildUrl(this.FeedId), "configure") { UpdateOnClose = container });
            }

            // Holds the settings shown for every feed type.
            var properties = new AhTable();
            container.Controls.Add(new TitledContainer("Other settings", properties));

            // Download statistics show the restricted wording only when both the statistics flag
            // and the restricted flag are set; the restricted flag alone still shows "disabled".
            // The license and vulnerability lines are hidden when the feed type doesn't support
            // them.
            AddPropertyRow(properties, "Feed Features", new SimplePageControl(
                new Div(InfoValue(feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics) ? InfoBlockType.Success : InfoBlockType.Information, "Download statistics ", feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatistics) ? (feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.PackageDownloadStatisticsRestricted) ? "enabled (only admins can view)" : "enabled") : "disabled")),
                new Div(InfoValue(feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.DeploymentRecords) ? InfoBlockType.Success : InfoBlockType.Information, "Deployment records ", feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.DeploymentRecords) ? "enabled" : "disabled")),
                new Div(InfoValue(feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.UsageRecords) ? InfoBlockType.Success : InfoBlockType.Information, "Active usage records ", feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.UsageRecords) ? "enabled" : "disabled")),
                new Div(InfoValue(feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.LicenseDetection) ? InfoBlockType.Success : InfoBlockType.Information, "License detection ", feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.LicenseDetection) ? "enabled" : "disabled")) { Visible = feed.TypeInfo.SupportsLicenses },
                new Div(InfoValue(feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning) ? InfoBlockType.Success : InfoBlockType.Information, "Vulnerability detection ", feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning) ? "enabled" : "disabled")) { Visible = feed.TypeInfo.SupportsVulnerabilities }
            ), new ModalHyperLink(SetFeedFeaturesPage.BuildUrl(feed.FeedId), "change") { UpdateOnClose = container });

            // The count includes this feed, so "> 1" means at least one other feed has the same
            // type name. Types are compared by mapping this feed's type through
            // FeedTypes.FromFeedType to the cached FeedType_Name.
            if (FeedCache.GetFeeds(false).Where(f => FeedTypes.FromFeedType(this.Feed.FeedType) == f.FeedType_Name).Count() > 1)
            {
                // PromoteToFeedId values: a positive number names a target feed, -1 blocks
                // promotion, and null, 0 or any other negative number means any feed of the same
                // type.
                var promoteToFeedId = feed.FeedConfig.PromoteToFeedId;
                if (promoteToFeedId != null && promoteToFeedId > 0)
                {
                    try
                    {
                        // A target missing from the cache gives a null name and a blank label; an
                        // exception goes to the error row below.
                        AddPropertyRow(properties, "Promote To Feed", new Span(new FeedIcon(feed.FeedType), " ", FeedCache.GetFeed(feed.FeedConfig.PromoteToFeedId.Value)?.Feed_Name), new ModalHyperLink(ConfigurePromoteToFeedPage.BuildUrl(this.Feed.FeedId), "change") { UpdateOnClose = container });
                    }
                    catch (Exception)
                    {
                        AddPropertyRow(properties, "Promote To Feed", new InfoBlock("Could not load promote to feed") { BlockType = InfoBlockType.Error }, new ModalHyperLink(ConfigurePromoteToFeedPage.BuildUrl(this.Feed.FeedId), "change") { UpdateOnClose = container });

                    }
                }
                else if (promoteToFeedId != null && promoteToFeedId == -1)
                {
                    AddPropertyRow(properties, "Promote To Feed", new InfoBlock("Disabled (block promotion from this feed)") { BlockType = InfoBlockType.Warning }, new ModalHyperLink(ConfigurePromoteToFeedPage.BuildUrl(this.Feed.FeedId), "change") { UpdateOnClose = container });
                }
                else
                {
                    AddPropertyRow(properties, "Promote To Feed", new Span($"promote to any {feed.FeedType} feed"), new ModalHyperLink(ConfigurePromoteToFeedPage.BuildUrl(this.Feed.FeedId), "change") { UpdateOnClose = container });
                }
            }
            else
            {
                // With no other feed of this type there is nothing to choose, so the row has no
                // change link.
                AddPropertyRow(properties, "Promote To Feed", new I($"there are no other {feed.FeedType} feeds"));
            }

            // Docker and asset feeds get no layout row.
            if (feed is not DockerFeed and not AssetFeed)
            {
                // Tile view falls back to a package count of 50 when none is stored; a null config
                // or layout config shows list view.
                AddPropertyRow(properties, "Feed Page Layout", feed.FeedConfig?.LayoutConfig?.UseTileLayout == true ?
                    new Span($"tile view (show up to {feed.FeedConfig?.LayoutConfig?.PackageCount ?? 50} packages)")
                    : new I("list view (default)"), new ModalHyperLink(ConfigureFeedLayoutPage.BuildUrl(this.FeedId), "change"));
            }

            // The Active_Indicator value is cast to bool. The toggle link sends the negated value,
            // so one click flips the state, and its label and confirmation text follow the current
            // state. The delete link is link1 and the toggle is link2, so the actions read
            // "deactivate | delete".
            AddPropertyRow(properties, "Feed Status",
                (bool)feed.Data.Active_Indicator ?
                 InfoValue(InfoBlockType.Success, "Active") :
                 InfoValue(InfoBlockType.Error, "Deactivated"),
                 new ModalHyperLink(DeleteFeedPage.BuildUrl(this.FeedId), "delete"),
            new ActionHyperLink
            {
                ActionHandler = ActionHandlerDirective.CreateAsync(ToggleActiveIndicatorAsync, this.FeedId.Id, !(bool)feed.Data.Active_Indicator),
                InnerText = (bool)feed.Data.Active_Indicator ? "deactivate" : "activate",
                ConfirmationMessage = "Are you sure you want to " + ((bool)feed.Data.Active_Indicator ? "deactivate" : "activate") + " this feed?",
                UpdateOnClose = container
            }
            );

            return container;
        }



        /// <summary>
        /// Wraps any mix of strings and controls in an outlined InfoBlock of the given type; params
        /// lets callers pass fragments such as tagList output inline.
        /// </summary>
        internal static object InfoValue(InfoBlockType type, params object[] info) => new InfoBlock(info) { BlockType = type, Solid = false };
        /// <summary>
        /// Adds a row of name, content and an actions cell. link2 is placed before link1 with a " |
        /// " separator, and any ModalHyperLink among them is rebound to refresh tbl on close. With
        /// no links the actions cell stays empty.
        /// </summary>
        internal static void AddPropertyRow(AhTable tbl, string name, object content, A link1 = null, A link2 = null)
        {
            var actionsArea = new AhTableCell();
            // The separator is added only together with link2, so a lone link1 has no separator.
            if (link2 is not null) AhControls.Add(actionsArea.Controls, link2, new LiteralHtml(" | "));
            if (link1 is not null) actionsArea.Controls.Add(link1);

            // This replaces whatever UpdateOnClose the caller set, for example the whole
            // container, so only this table refreshes.
            if (link2 is ModalHyperLink mhl2) mhl2.UpdateOnClose = tbl;
            if (link1 is ModalHyperLink mhl1) mhl1.UpdateOnClose = tbl;

            // The target-typed new builds an AhTableRow from the three cells.
            tbl.AddRow(new(name, content, actionsArea));
        }

        /// <summary>
        /// Flips one FeedTips flag in the config's FeedTipsCleared value, then saves and
        /// invalidates the cache.
        /// </summary>
        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
        public static void ToggleFeedCheckList(int feedId, string checklistItem)
        {
            var f = Privobex.ProGet.Feeds.Feed.GetFeed(feedId);
            // XOR toggles the named flag: set becomes clear and clear becomes set, with other
            // flags untouched. An unknown name makes Enum.Parse throw before anything is written.
            f.FeedConfig.FeedTipsCleared ^= Enum.Parse<FeedTips>(checklistItem);
            // Only the last argument, the serialized config, is non-null.
            DB.Feeds_SetFeedProperty(feedId, null, null, null, null, null, null, null, null, null, null, Persistence.SerializeToPersistedObjectXml(f.FeedConfig));
            FeedCache.Invalidate();
        }

        [AjaxMethod]
        private static async Task ToggleActiveIndicatorAsync(int feedId, bool active)
        {
            // Checks ManageFeed against this specific feed before writing.
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, feedId);
            // Only the active flag is written; the config is not touched.
            await DB.Feeds_SetFeedPropertyAsync(feedId, feed_Active: active);
            FeedCache.Invalidate();
        }

        /// <summary>
        /// Suppresses the V2 deprecation banner for good and clears the recorded flag.
        /// </summary>
        [AjaxMethod]
        public static void SetHideV2DeprecatedMessage(int feedId)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, feedId);

            using var feed = Privobex.ProGet.Feeds.Feed.GetFeed(feedId);
            // Same fallback to a default NuGet config as in the page rendering.
            var cfg = feed.FeedConfig as NuGetFeedConfig ?? new NuGetFeedConfig();
            cfg.HideV2DeprecatedQueriesUsedMessage = true;
            cfg.V2DeprecatedQueriesUsed = false;
            DB.Feeds_SetFeedProperty(feedId, feedConfig: Persistence.SerializeToPersistedObjectXml(cfg));
            FeedCache.Invalidate();
            // Also clears the matching notification-bar warning for the current request context.
            NotificationBar.ClearV2DeprecatedQueriesUsedWarning(AhHttpContext.Current);
        }

        /// <summary>
        /// Clears the recorded flag but leaves suppression off, so the banner returns once
        /// V2DeprecatedQueriesUsed is set again.
        /// </summary>
        [AjaxMethod]
        public static void ResetV2DeprecatedMessage(int feedId)
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageFeed, feedId);

            using var feed = Privobex.ProGet.Feeds.Feed.GetFeed(feedId);
            var cfg = feed.FeedConfig as NuGetFeedConfig ?? new NuGetFeedConfig();
            cfg.HideV2DeprecatedQueriesUsedMessage = false;
            cfg.V2DeprecatedQueriesUsed = false;
            DB.Feeds_SetFeedProperty(feedId, feedConfig: Persistence.SerializeToPersistedObjectXml(cfg));
            FeedCache.Invalidate();
            NotificationBar.ClearV2DeprecatedQueriesUsedWarning(AhHttpContext.Current);
        }

        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
        private static void HideUsageInstruction(int feedId, string feedInstructionId)
        {
            // The feed is disposed when the block ends, after the config has been saved.
            using (var feed = Privobex.ProGet.Feeds.Feed.GetFeed(feedId))
            {
                var feedInstructionToHide = new[] { feedInstructionId };
                // A null list is created with just this id; otherwise the id is appended.
                // Duplicates are not checked, and ShowUsageInstruction removes every copy of an
                // id.
                if (feed.FeedConfig.HiddenUsageInstructionNames is null)
                    feed.FeedConfig.HiddenUsageInstructionNames = feedInstructionToHide;
                else
                    feed.FeedConfig.HiddenUsageInstructionNames = feed.FeedConfig.HiddenUsageInstructionNames.Concat(feedInstructionToHide).ToArray();

                // Writes the whole config back, not only the hidden list.
                DB.Feeds_SetFeedProperty(feed.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
            }
        }

        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
        private static void ShowUsageInstruction(int feedId, string feedInstructionId)
        {
            using (var feed = Privobex.ProGet.Feeds.Feed.GetFeed(feedId))
            {
                // A null list means nothing is hidden, so there is nothing to remove and nothing
                // is written.
                if (feed.FeedConfig.HiddenUsageInstructionNames is not null)
                {
                    // Removes every occurrence of the id, which also clears duplicates left by
                    // repeated hides.
                    feed.FeedConfig.HiddenUsageInstructionNames = feed.FeedConfig.HiddenUsageInstructionNames.Where(i => i != feedInstructionId).ToArray();
                    DB.Feeds_SetFeedProperty(feed.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                }
            }
        }

        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
        private static void DeleteUsageInstruction(int feedInstructionId)
        {
            // Deletes by numeric instruction id; no feed id is involved.
            DB.FeedUsageInstructions_DeleteUsageInstruction(feedInstructionId);
        }

        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
        private static void DeletePackageInstallInstruction(int instructionId)
        {
            // Deletes by numeric instruction id; no feed id is involved.
            DB.Packages_DeleteInstallInstruction(instructionId);
        }

        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
        private static void HidePackageInstallInstruction(int feedId, string instructionId)
        {
            using (var feed = Privobex.ProGet.Feeds.Feed.GetFeed(feedId))
            {
                var instructionToHide = new[] { instructionId };
                // Same create-or-append logic as HideUsageInstruction, applied to the package
                // installation list.
                if (feed.FeedConfig.HiddenPackageInstallInstructionNames is null)
                    feed.FeedConfig.HiddenPackageInstallInstructionNames = instructionToHide;
                else
                    feed.FeedConfig.HiddenPackageInstallInstructionNames = feed.FeedConfig.HiddenPackageInstallInstructionNames.Concat(instructionToHide).ToArray();

                DB.Feeds_SetFeedProperty(feed.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
            }
        }

        [AjaxMethod]
        [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
        private static void ShowPackageInstallInstruction(int feedId, string instructionId)
        {
            using (var feed = Privobex.ProGet.Feeds.Feed.GetFeed(feedId))
            {
                // A null list means nothing is hidden, so nothing is written.
                if (feed.FeedConfig.HiddenPackageInstallInstructionNames is not null)
                {
                    // Drops every copy of the id before saving the config.
                    feed.FeedConfig.HiddenPackageInstallInstructionNames = feed.FeedConfig.HiddenPackageInstallInstructionNames.Where(i => i != instructionId).ToArray();
                    DB.Feeds_SetFeedProperty(feed.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(feed.FeedConfig));
                }
            }
        }

        /// <summary>
        /// Adds the stylesheet for the instruction tables shown in the side column.
        /// </summary>
        protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("instructionsList.css"));
    }
}
