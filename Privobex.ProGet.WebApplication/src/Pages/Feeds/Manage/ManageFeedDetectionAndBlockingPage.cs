/*
 * Renders the feed-management screen that gathers vulnerability sources, package access rules,
 * usage scanners, license rules and package filters for one feed, and offers delete endpoints for
 * entries in these lists. The main build method loads each data set first and decides whether to
 * show each section. It then places the sections in a two-column layout or the page body, and
 * hands each one to a private helper that fills in info boxes, tables and modal links. All of
 * these controls sit inside a hidden wrapper that is revealed only from a button in the notice
 * shown above it. Delete buttons in the tables call the static Ajax methods through action
 * directives, and each directive's arguments match that method's parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Extensibility.PackageContainerScanners;
using Privobex.Extensibility.PackageFilters;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Extensions;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Administration.PackageContainerScanners;
using Privobex.ProGet.WebApplication.Pages.Administration.ScheduledJobs;
using Privobex.ProGet.WebApplication.Pages.Administration.VulnerabilitySources;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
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
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage
{
    /// <summary>
    /// Page that requires the Feed_Manage task and is served at its canonical URL. The data for
    /// every section is loaded once per render in AddContentControlsAsync, then passed to the
    /// builder helpers so they do not query it again, except the package filters, which
    /// AddPackageFiltersContent loads itself.
    /// </summary>
    [SecuredTaskRequired(SecuredTasks.Feed_Manage)]
    [CanonicalUrl("/feed/manage/detection-and-blocking")]
    internal class ManageFeedDetectionAndBlockingPage : ManageFeedPageBase
    {
        /// <summary>
        /// Builds this page's URL with the feed id as the only argument, which ManageFeedPageBase
        /// presumably uses to resolve this.Feed.
        /// </summary>
        public static string BuildUrl(FeedId feedId) => HttpArgumentProvider.BuildUrl<ManageFeedDetectionAndBlockingPage>(Arg("FeedId", feedId));

        /// <summary>
        /// Keeps the base resources and adds the action-hyperlink resource on top of them.
        /// </summary>
        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();
            this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);
        }
        /// <summary>
        /// Builds the whole page body. The order matters: the notice and the hidden wrapper are
        /// added first, the two-column container goes into the wrapper before any section, and
        /// sections that target mainContent directly are appended after it. Sections are added in
        /// this order: vulnerabilities, access rules, scanners, licenses, filters.
        /// </summary>
        protected override async Task AddContentControlsAsync(ContentContainer _mainContent)
        {
            this.Title = "Detection & Blocking for " + this.Feed.FeedName;

            // Holds every detection and blocking control and starts hidden. Its ID must stay
            // "old-controls", because the script in the notice button selects that ID to reveal
            // it.
            var mainContent = new Div
            {
                ID = "old-controls",
                Style = "display:none;"
            };


            // Adds the notice and the hidden wrapper in one call, so the notice always renders
            // above the wrapper. The button script shows "#old-controls" and hides
            // "#moving-message", so both IDs here must match the script.
            _mainContent.Controls.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    new H2("\"Detection & Blocking\" is Moving"),
                    new P("In ProGet 2022, we've simplified User Interface for configuring License Detection and Vulnerability Scanning. The new UI will allow you to you to manage these features across all feeds. Navigate to \"Reporting & SCA\" to find these new pages, or click one of the links below."),
                    new Ul(
                        new Li(new A(LicensesOverviewPage.BuildUrl(), "Licenses: View Usage & Manage Rules")),
                        new Li(new A(VulnerabilitiesOverviewPage.BuildUrl(), "Vulnerabilities Scanning & Assessment"))
                    ),
                    new P("We will be removing these \"Detection & Blocking\" in a future maintenance release, but you can still use them for the time being. Let us know if you have any issues with the new UI."),
                    new ActionButtonContainer(
                        new ButtonLink("JavaScript:$('#old-controls').show();$('#moving-message').hide();", "Use Old \"Detection & Blocking\" Page")
                    )
                )
                { ID = "moving-message" },
                mainContent
            );

            // Added to the wrapper before any section, so everything placed in its columns renders
            // above the license and filter sections, which are appended to mainContent later. It
            // is added even when no section goes into either column.
            var twoColumns = new TwoColumnContainer();
            mainContent.Controls.Add(twoColumns);

            var vulnerabilitySources = await this.Feed.GetVulnerabilitySourcesAsync();
            // Shown when the feed type supports vulnerabilities or when sources are already
            // attached, so existing configuration stays visible and removable on feeds that don't
            // support it.
            var showVulnerabilities = this.Feed.SupportsVulnerabilities || vulnerabilitySources.Count > 0;

            // The access rules from the extended configuration serve two purposes: they fill the
            // access-rules table, and they decide whether a missing vulnerability source shows an
            // information box or a warning.
            var allRules = await DB.Feeds_GetExtendedConfigurationAsync(this.Feed.FeedId);
            var accessRules = allRules.FeedPackageAccessRules;
            var accessRulesExtensions = ExtensionsManager.GetComponentsByBaseClass<Extensibility.PackageAccessRules.PackageAccessRule>().ToList();
            // Unlike the other sections, access rules need the feed support flag and at least one
            // installed access-rule extension. Existing rules alone do not make the section
            // appear.
            var showAccessRules = this.Feed.SupportsPackageAccessRules && accessRulesExtensions.Count > 0;

            var packageFiltersExtensions = ExtensionsManager.GetComponentsByBaseClass<PackageFilter>().ToList();
            var showPackageFilters = this.Feed.SupportsPackageFilters && packageFiltersExtensions.Count > 0;

            var packageContainerScanners = await this.Feed.GetPackageContainerScanners();
            // Scanners follow the same rule as vulnerabilities: either the feed supports usage, or
            // at least one scanner is already attached.
            var showScanners = this.Feed.SupportsUsage || packageContainerScanners.Count > 0;

            var feedLicenseRules = await DB.LicenseRules_GetLicenseRulesAsync(Feed.FeedId);
            var showLicenses = this.Feed.SupportsLicenseFilters || feedLicenseRules.Count > 0;

            // The column choices depend on which other sections are visible. With vulnerabilities
            // and access rules shown but no scanners: vulnerabilities go Left, and access rules go
            // Right (vulnerabilities shown and scanners hidden). With all three shown:
            // vulnerabilities go Left, scanners Right, and access rules Left below
            // vulnerabilities, because showScanners selects Left. With vulnerabilities alone: both
            // column tests fail, so the section goes to mainContent.
            var vulnerabilitiesContainer = showScanners || showAccessRules ? twoColumns.Left : mainContent;
            var scannersContainer = showVulnerabilities || showAccessRules ? twoColumns.Right : mainContent;
            var accessRulesContainer = showVulnerabilities && !showScanners ? twoColumns.Right : showScanners ? twoColumns.Left : mainContent;
            // License rules always go straight into the wrapper, below the two-column block.
            var licenseFiltersContainer = mainContent;

            if (showVulnerabilities)
            {
                var container = new TitledContainer(this.Feed.PackageTypeName + " Vulnerability Scanning & Blocking");
                // Receives the access rules only to pick the severity of the empty-source notice.
                this.addVulnerabilitySourcesContent(container, vulnerabilitySources, accessRules);
                vulnerabilitiesContainer.Controls.Add(container);
            }

            if (showAccessRules)
            {
                var container = new TitledContainer(this.Feed.PackageTypeName + "  Access Rules (e.g., WhiteSource)");
                // The add link is visible only to users authorized for Feed_Manage on this feed.
                // Because showAccessRules already requires at least one extension, the Any() check
                // is always true inside this branch.
                container.Heading.Controls.Add(
                    new ModalHyperLink(
                        SelectPackageAccessRulePage.BuildUrl(this.Feed.FeedId),
                        "add"
                    )
                    {
                        UpdateOnClose = container,
                        Visible = WebUserContext.IsAuthorizedForTask(SecuredTasks.Feed_Manage, this.FeedId) && accessRulesExtensions.Any()
                    }
                );
                // Receives the extension list and the vulnerability sources. The sources decide
                // whether an empty rule list shows as an information box or a warning.
                this.addPackageAccessRulesContent(container, accessRulesExtensions, accessRules, vulnerabilitySources);
                accessRulesContainer.Controls.Add(container);
            }

            if (showScanners)
            {
                // Uses PackageTypeNameOrContainer rather than PackageTypeName in the title, unlike
                // the other sections.
                var container = new TitledContainer(this.Feed.PackageTypeNameOrContainer + " Usage Scanning");
                this.addPackageContainerScannersContent(container, packageContainerScanners);
                scannersContainer.Controls.Add(container);
            }

            if (showLicenses)
            {
                var container = new TitledContainer("License Detection & Blocking");
                // Gated on License_AddRemove rather than Feed_Manage, so a user can manage the
                // feed yet not see this link.
                container.Heading.Controls.Add(
                    new ModalHyperLink(
                        CreateLicenseRulePage.BuildUrl(this.Feed.FeedId),
                        "add"
                    )
                    {
                        UpdateOnClose = container,
                        Visible = WebUserContext.IsAuthorizedForTask(SecuredTasks.License_AddRemove, this.FeedId)
                    }
                );

                // Loads the rules without a feed id, to merge with this feed's rules. Rules
                // without Feed_Id are later labelled "global-level".
                var systemRules = await DB.LicenseRules_GetLicenseRulesAsync(null, true);
                var combinedRules = feedLicenseRules.Concat(systemRules);
                var combinedRulesByLicense = combinedRules.GroupBy(combined => combined.License_External_Id);
                // Keeps one rule per license id. Within each group, rules without a feed id sort
                // first, because false orders before true, and then block rules (Allow_Indicator
                // false) come before allow rules. For example, if license X has a feed-level allow
                // and a global block, the sort gives [global block, feed allow], and First() keeps
                // the global block.
                var sortedIds = combinedRulesByLicense.Select(combinedIds => new { sortedIds = combinedIds.OrderBy(id => id.Feed_Id.HasValue).ThenBy(id => id.Allow_Indicator) });
                var feedLicenseRulesInSortedOrder = sortedIds.Select(a => new { rule = a.sortedIds.First() });
                // The kept rules are then ordered by license id, so the table reads alphabetically
                // by license rather than by group order.
                var sortedRuleValues = feedLicenseRulesInSortedOrder.OrderBy(a => a.rule.License_External_Id).Select(a => a.rule);

                // Materialized here, because addLicenseContent needs Count and the deferred query
                // would otherwise run again on each enumeration.
                this.addLicenseContent(container, sortedRuleValues.ToList());
                licenseFiltersContainer.Controls.Add(container);
            }

            if (showPackageFilters)
            {
                var container = new TitledContainer(this.Feed.PackageTypeName + "  Filters");
                container.Heading.Controls.Add(
                    new ModalHyperLink(
                        CreatePackageFilterPage.BuildUrl(this.Feed.FeedId),
                        "add"
                    )
                    {
                        UpdateOnClose = container,
                        Visible = WebUserContext.IsAuthorizedForTask(SecuredTasks.Feed_Manage, this.FeedId) && packageFiltersExtensions.Any()
                    }
                );
                // Awaited before the container is added, because this helper queries the filters
                // itself.
                await this.AddPackageFiltersContent(container);
                mainContent.Controls.Add(container);
            }

        }

        /// <summary>
        /// Fills the vulnerability section. When no sources exist, the prompt box does not return
        /// early, so the summary boxes below are still added. The list of sources is shown only
        /// when there are several.
        /// </summary>
        private void addVulnerabilitySourcesContent(Element content, IList<FeedVulnerabilitySources_Extended> vulnerabilitySources, IList<FeedPackageAccessRules> rules)
        {

            if (vulnerabilitySources.Count == 0)
            {
                // Shown as information when access rules exist and as a warning otherwise, because
                // the rules give some protection without a source.
                content.Controls.Add(
                    new InfoBox(
                        rules.Any() ? InfoBoxType.Information : InfoBoxType.Warning,
                        new P("This feed does not have any vulnerability sources configured, which means you may be incorporating security vulnerabilities from third-party "
                            + this.Feed.PackageTypeName.ToLower() + "s into your own applications. "
                            + "See our ", PrivobexDocsLink.VulnerabilityScanningAndBlocking("Vulnerability Scanning and Blocking"), " documentation to learn more."),
                        new ActionButtonContainer(
                            new OpenModalButtonLink(
                                ConfigureFeedVulnerabilitySourcePage.BuildUrl(this.FeedId),
                                "Configure Vulnerability Source"
                            )
                            { UpdateOnClose = content }
                        )
                    )
                );
            }

            // A null feed-level value falls back to the global feed setting. The third bullet then
            // labels which of the two applied, by checking HasValue.
            var allowUnassessedVulnerabilities = this.Feed.AllowUnassessedVulnerabilityDownloads ?? ProGetConfig.Feeds.AllowUnassessedVulnerabilityDownloads;
            // The first two bullets are hidden when there are no sources. With zero sources, the
            // list shows only the allow/block line for unassessed vulnerabilities.
            var nextSteps = new Ul(
                new Li("scan all local and cached " + this.Feed.PackageTypeName.ToLower() + "s as a ", new A(ScheduledJobsOverviewPage.BuildUrl("system"), "scheduled job")) { Visible = vulnerabilitySources.Count > 0 },
                new Li(this.Feed.FeedConfig.OnDemandVulnerabilityInfo > 0 ? $"scan {this.Feed.PackageTypeName.ToLower()}s on demand at most every {this.Feed.FeedConfig.OnDemandVulnerabilityInfo} minutes." : "not scan " + this.Feed.PackageTypeName.ToLower() + "s on demand") { Visible = vulnerabilitySources.Count > 0 },
                new Li(
                    allowUnassessedVulnerabilities ? "allow" : "block",
                    " " + this.Feed.PackageTypeName.ToLower() + "s with unassessed vulnerabilities (",
                    (this.Feed.AllowUnassessedVulnerabilityDownloads.HasValue ? "feed" : "global"),
                    " setting)"
                )
            );

            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new P(PrivobexDocsLink.VulnerabilityScanningAndBlocking("Vulnerability Scanning and Blocking"), " is not available in ProGet Free. Configured sources and blocking policies are currently ignored.")
                )
                {
                    // Warns only on a free or invalid license, and only when there is something to
                    // ignore: attached sources, or a setting that blocks unassessed
                    // vulnerabilities.
                    Visible = (vulnerabilitySources.Count > 0 || !allowUnassessedVulnerabilities) && LicensingInformation.IsFreeEditionOrInvalid
                },
                new InfoBox(
                    vulnerabilitySources.Count == 0 ? InfoBoxType.Information : InfoBoxType.Success,
                    vulnerabilitySources.Count == 0
                        ? new P("This feed only has manually-added vulnerabilities and will:")
                        : vulnerabilitySources.Count == 1
                        ? new P("This feed uses ", new B(vulnerabilitySources.Single().VulnerabilitySource_Name), " as a vulnerability source, and will:")
                        : new P("This feed uses multiple vulnerability sources and will:"),
                    nextSteps,
                    new ActionButtonContainer(
                        new OpenModalButtonLink(
                            ConfigureFeedVulnerabilitySourcePage.BuildUrl(this.FeedId),
                            "Edit Settings"
                        )
                        { UpdateOnClose = content }
                    )
                )
                {
                    // The condition expands to: sources exist, or the feed sets its own value, or
                    // the effective value blocks. So with no sources, no feed override and a
                    // global "allow", the box is hidden; with a global "block", it shows.
                    Visible = vulnerabilitySources.Count > 0 || !(Feed.AllowUnassessedVulnerabilityDownloads == null && allowUnassessedVulnerabilities)
                }
            );

            // A single source is already named in the summary box, so the table appears only for
            // two or more sources.
            if (vulnerabilitySources.Count > 1)
            {
                content.Controls.Add(
                    new StyledTable(
                        new StyledTableHeaderRow("Vulnerability Source", string.Empty),
                        from s in vulnerabilitySources
                        select new StyledTableRow(
                            new ModalHyperLink(
                                CreateOrEditVulnerabilitySourcePage.BuildUrl(s.VulnerabilitySource_Id),
                                s.VulnerabilitySource_Name
                            )
                            {
                                UpdateOnClose = content
                            },
                            new StyledTableCell(
                                new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteVulnerabilitySource, this.FeedId.Id, s.VulnerabilitySource_Id), "Are you sure you want to remove this vulnerability source from the feed? Note that it will not delete the source, just disassociate it.")
                                {
                                    UpdateOnClose = content
                                }
                            )
                            {
                                Style = "width: 25px;"
                            }
                        )
                    )
                );
            }
        }
        /// <summary>
        /// Fills the access-rules section. It returns early when no extensions exist or no rules
        /// are configured, and otherwise lists the rules.
        /// </summary>
        private void addPackageAccessRulesContent(Element content, IList<Extensibility.ExtensionComponent> accessRulesExtensions, IList<FeedPackageAccessRules> rules, IList<FeedVulnerabilitySources_Extended> vulnerabilitySources)
        {
            if (!accessRulesExtensions.Any())
            {
                content.Controls.Add(
                    new InfoBox(
                        new P("There are no package access rules available. ", new A(ExtensionsOverviewPage.BuildUrl(), "Install an extension") { Target = "_parent" }, " with a package access rule to use this feature.")
                    ) { BoxType = InfoBoxType.Warning }
                );

                return;
            }

            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new P(PrivobexDocsLink.VulnerabilityScanningAndBlocking("Package access rules"), " are not available in ProGet Free. Configured rules and blocking policies are currently ignored.")
                )
                {
                    // Shown only on a free or invalid license when there are rules that would be
                    // ignored.
                    Visible = rules.Count > 0 && LicensingInformation.IsFreeEditionOrInvalid
                }
            );

            // Treats the count as empty when it is 0 or less. The empty prompt is an information
            // box when vulnerability sources exist and a warning otherwise.
            if (rules.Count <= 0)
            {
                content.Controls.Add(
                    new InfoBox(
                        vulnerabilitySources.Any() ? InfoBoxType.Information : InfoBoxType.Warning,
                        new P(
                            "This feed does not have any " + this.Feed.PackageTypeName.ToLower() + " access rules configured, which means you may be incorporating security vulnerabilities from third-party "
                            + this.Feed.PackageTypeName.ToLower() + "s into your own applications. "
                            + "Learn more about Package Access Rules in our ", PrivobexDocsLink.VulnerabilityScanningAndBlocking("Vulnerability Scanning and Blocking"), " documentation."
                        ),
                        new ActionButtonContainer(
                            new OpenModalButtonLink(
                                SelectPackageAccessRulePage.BuildUrl(this.Feed.FeedId),
                                "Add a Package Access Rule"
                                )
                            { UpdateOnClose = content }
                        )
                    )
                );

                return;
            }

            content.Controls.Add(
                new StyledTable(
                    new StyledTableHeaderRow(this.Feed.PackageTypeName.ToLower() + " Access Rule", string.Empty),
                    rules.OrderBy(r => r.Sequence_Number)
                        .Select(
                            r => new StyledTableRow(
                                r.PackageAccessRule_Name,
                                new SmallDeleteActionButton(
                                    ActionHandlerDirective.Create(DeleteAccessRule, r.Feed_Id, r.Sequence_Number),
                                    $"Are you sure you want to delete the {r.PackageAccessRule_Name} {this.Feed.PackageTypeName.ToLower()} access rule?"
                                )
                                {
                                    UpdateOnClose = content,
                                    Visible = WebUserContext.IsAuthorizedForTask(SecuredTasks.Feed_Manage, this.FeedId)
                                }
                            )
                        )
                )
                { Class = "access-rules" }
            );
        }
        /// <summary>
        /// Loads this feed's package filters and renders either an add prompt or a table ordered by
        /// Sequence_Number. Each delete directive carries Feed_Id and Sequence_Number for
        /// DeletePackageFilter.
        /// </summary>
        private async Task AddPackageFiltersContent(Element content)
        {
            var rules = await DB.FeedPackageFilters_GetPackageFiltersAsync(this.Feed.FeedId);

            // With no filters, only the prompt is shown. Its add button is visible only to users
            // authorized for Feed_Manage.
            if (rules.Count <= 0)
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Information,
                        new P("This feed does not have any " + this.Feed.PackageTypeName.ToLower() + " filters configured. "),
                        new ActionButtonContainer(
                            new OpenModalButtonLink(
                                CreatePackageFilterPage.BuildUrl(this.Feed.FeedId),
                                "Add a " + this.Feed.PackageTypeName.ToLower() + " Access Rule"
                                )
                            {
                                UpdateOnClose = content,
                                Visible = WebUserContext.IsAuthorizedForTask(SecuredTasks.Feed_Manage, this.FeedId)
                            }
                        )
                    )
                );

                return;
            }

            content.Controls.Add(
                new StyledTable(
                    new StyledTableHeaderRow(this.Feed.PackageTypeName.ToLower() + " Access Rule", string.Empty),
                    rules.OrderBy(r => r.Sequence_Number)
                        .Select(
                            f => new StyledTableRow(
                                f.PackageFilter_Name,
                                new SmallDeleteActionButton(
                                    ActionHandlerDirective.Create(DeletePackageFilter, f.Feed_Id, f.Sequence_Number),
                                    $"Are you sure you want to delete the {f.PackageFilter_Name} {this.Feed.PackageTypeName.ToLower()} filter?"
                                )
                                {
                                    UpdateOnClose = content,
                                    Visible = WebUserContext.IsAuthorizedForTask(SecuredTasks.Feed_Manage, this.FeedId)
                                }
                            )
                        )
                )
                { Class = "access-rules" }
            );
        }

        /// <summary>
        /// Fills the usage-scanner section. With no scanners it shows a setup prompt and returns;
        /// otherwise it adds the summary boxes and, for two or more scanners, a table.
        /// </summary>
        private void addPackageContainerScannersContent(Element content, IList<PackageContainerScanners> scanners)
        {
            if (scanners.Count == 0)
            {
                content.Controls.Add(
                    InfoBox.Warning(
                        new P("ProGet can connect to an external resource such as Otter or Kubernetes to collect and display how " + (this.Feed.FeedType == ProGetFeedType.Docker ? "Docker container image" : this.Feed.PackageTypeName.ToLower()) + "s are used across your infrastructure. "
                            + "See ", (this.Feed.FeedType == ProGetFeedType.Docker ? PrivobexDocsLink.PackageContainerScanning("Container Usage Scanning") : PrivobexDocsLink.PackageUsage("Package Usage")), " documentation for more information."),
                        new ActionButtonContainer(
                            new OpenModalButtonLink(
                                ConfigureFeedUsageScannerPage.BuildUrl(this.FeedId),
                                "Configure " + this.Feed.PackageTypeNameOrContainer + " Usage Scanning"
                            )
                            { UpdateOnClose = content }
                        )
                    )
                );

                return;
            }

            // The free-edition warning comes before the success summary, so on an unlicensed
            // install it renders above the summary.
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new P((this.Feed.FeedType == ProGetFeedType.Docker
                            ? PrivobexDocsLink.PackageContainerScanning("Container Usage Scanning")
                            : PrivobexDocsLink.PackageUsage("Package Usage")), " is not available in ProGet Free.  You can still configure scanners, but they won't actually run. ")
                )
                {
                    Visible = scanners.Count > 0 && LicensingInformation.IsFreeEditionOrInvalid
                },
                InfoBox.Success(
                    scanners.Count == 1
                        ? new P("This feed uses ", GetScannerTitle(scanners.Single()), " as a usage scanner, and last ran a scan: ", GetLastScanStatus(scanners.Single()), ".")
                        : new P("This feed has multiple usage scanners configured."),
                    new ActionButtonContainer(
                        new OpenModalButtonLink(
                            ConfigureFeedUsageScannerPage.BuildUrl(this.FeedId),
                            "Edit Settings"
                        )
                        { UpdateOnClose = content }
                    )
                )
            );

            // A lone scanner is already described in the summary, so the table is built only when
            // there are two or more.
            if (scanners.Count > 1)
            {
                content.Controls.Add(
                    new StyledTable(
                        new StyledTableHeaderRow("Scanner Name", "Last Scan", string.Empty),
                        from s in scanners
                        select new StyledTableRow(
                            GetScannerTitle(s),
                            GetLastScanStatus(s),
                            new SmallDeleteActionButton(ActionHandlerDirective.Create(DeletePackageContainerScanner, this.FeedId.Id, s.PackageContainerScanner_Id), "Are you sure you want to remove this scanner from the feed? Note that it will not delete the scanner, just disassociate it.")
                            {
                                UpdateOnClose = content
                            }
                        )
                    )
                );
            }
        }

        /// <summary>
        /// Renders the license table. The first row is always the unknown-license policy, followed
        /// by the merged rules in the order they were passed in.
        /// </summary>
        private void addLicenseContent(Element content, IList<LicenseRules_Extended> allRules)
        {
            // A null feed value falls back to the global unknown-license setting, and the scope
            // column later reports which of the two applied.
            var allowUnknownLicensing = this.Feed.AllowUnknownLicenseDownloads ?? ProGetConfig.Feeds.AllowUnknownLicenseDownloads;
            // The early return happens only when there are no rules and unknown licenses are
            // allowed. With no rules and unknown licenses blocked, the table still renders with
            // just the policy row.
            if (allRules.Count == 0 && allowUnknownLicensing)
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Warning,
                        new P("There are no license filter rules defined, which means that you may be exposing your organization to legal liabilities ",
                            "from risky package licensing agreements. See the ", PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking"), " documentation to learn more."),
                        new ActionButtonContainer(
                            new OpenModalButtonLink(
                                CreateLicenseRulePage.BuildUrl(this.Feed.FeedId),
                                "Add License Blocking Rule"
                            )
                            {
                                UpdateOnClose = content,
                                Visible = WebUserContext.IsAuthorizedForTask(SecuredTasks.License_AddRemove, this.FeedId)
                            }
                        )
                    )
                );

                return;
            }

            // Added above the table whenever the license is free or invalid, whether or not rules
            // exist.
            if (LicensingInformation.IsFreeEditionOrInvalid)
            {
                content.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Warning,
                        new P(PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking"), " is not available in ProGet Free. You can still configure blocking rules, but they will be ignored. ")
                    )
                );
            }

            var table = new StyledTable(
                new StyledTableHeaderRow("Rule", "License Description", "Scope", "")
            );

            // The policy row uses an edit button rather than a delete button, because it opens the
            // blocking-policy settings instead of removing a rule.
            table.Rows.Add(new StyledTableRow(
                allowUnknownLicensing ? InfoBlock.Warning("Allow Unknown") : InfoBlock.Error("Block Unknown"),
                "Packages with an unknown, unspecified, or proprietary license type",
                this.Feed.AllowUnknownLicenseDownloads.HasValue ? "feed-level" : "global-level",
                new StyledTableCell(
                    new SmallEditButton()
                    {
                        Href = ConfigureBlockingPolicyPage.BuildUrl(this.Feed.FeedId, ConfigureBlockingPolicyPage.ShowBlockingOptions.License),
                        UpdateOnClose = content
                    }

                )
                { Width = 25 }
            ));

            // Each rule shows green Allow or red Block with its license id, and a missing title
            // renders as empty text.
            table.Rows.Add(
                from r in allRules
                select new StyledTableRow(
                    r.Allow_Indicator ? InfoBlock.Success("Allow " + r.License_External_Id) : InfoBlock.Error("Block " + r.License_External_Id),
                    r.License_Title_Text ?? "",
                    r.Feed_Id.HasValue ? "feed-level" : "global-level",
                    new StyledTableCell(
                        new SmallDeleteActionButton(
                            ActionHandlerDirective.Create(DeleteLicenseRule, r.LicenseRule_Id),
                            "Are you sure you want to delete this license rule?"
                        )
                        {
                            UpdateOnClose = content,
                            Visible = r.Feed_Id.HasValue
                        }
                    )
                    { Width = 25 }
                )
            );

            content.Controls.Add(table);
        }

        #region Ajax Methods

        /// <summary>
        /// Called by the delete buttons in the vulnerability-source table. The parameter order must
        /// match the arguments given to ActionHandlerDirective.Create.
        /// </summary>
        [AjaxMethod]
        private static void DeleteVulnerabilitySource(int feedId, int sourceId)
        {
            DB.Feeds_DeleteVulnerabilitySource(feedId, sourceId);
        }

        /// <summary>
        /// Called by the delete buttons in the scanner table, with the feed id first and the
        /// scanner id second.
        /// </summary>
        [AjaxMethod]
        private static void DeletePackageContainerScanner(int feedId, int scannerId)
        {
            DB.Feeds_DeletePackageContainerScanner(feedId, scannerId);
        }

        /// <summary>
        /// Deletes by rule id alone. The buttons that call it are rendered only for feed-level
        /// rules.
        /// </summary>
        [AjaxMethod]
        private static void DeleteLicenseRule(int licenseRuleId)
        {
            DB.LicenseRules_DeleteLicenseRule(licenseRuleId);
        }

        /// <summary>
        /// Identifies the rule by feed id and sequence number, the same pair the access-rules table
        /// passes.
        /// </summary>
        [AjaxMethod]
        private static void DeleteAccessRule(int feedId, int sequenceNumber)
        {
            DB.FeedPackageAccessRules_DeleteRule(feedId, sequenceNumber);
        }

        /// <summary>
        /// Identifies the filter by feed id and sequence number, matching the filters table.
        /// </summary>
        [AjaxMethod]
        private static void DeletePackageFilter(int feedId, int sequenceNumber)
        {
            DB.FeedPackageFilters_DeletePackageFilter(feedId, sequenceNumber);
        }

        #endregion
        /// <summary>
        /// Loads the page-specific stylesheet, which includes the styling for the "access-rules"
        /// table class.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            IncludeClientResource(new StylesheetResource("/pages/feeds/manage/managefeeddetectionandblockingpage.cs.css"));
        }
        
        /// <summary>
        /// Returns a secured modal link titled with the scanner configuration's description, or
        /// plain text naming the scanner id.
        /// </summary>
        internal static object GetScannerTitle(PackageContainerScanners s)
        {
            try
            {
                // Configuration_Xml must deserialize to a PackageContainerScanner. Any exception,
                // including a failed cast, drops to the catch and its fallback text.
                var config = (PackageContainerScanner)Persistence.DeserializeFromPersistedObjectXml(s.Configuration_Xml);
                return new ModalHyperLink(
                    CreateOrEditPackageContainerScannerPage.BuildUrl(s.PackageContainerScanner_Id),
                    config.GetDescription().ToString()
                ).ToSecuredLink(SecuredTasks.ManageSystem_Update_PackageContainerScanners);
            }
            catch
            {
                // This fallback keeps one unreadable configuration from breaking the whole page.
                // For example, id 7 renders "(scanner #7)".
                return $"(scanner #{s.PackageContainerScanner_Id})";
            }
        }
        /// <summary>
        /// Returns an italic "not yet run" when no scan date exists. Otherwise it returns a colored
        /// block holding the relative time, followed by any error text.
        /// </summary>
        internal static object GetLastScanStatus(PackageContainerScanners s)
        {
            if (s.LastScan_Date == null)
                return new I("not yet run");

            var result = WUtil.FormatUtcDateTime(s.LastScan_Date, DateTimeFormat.Relative);
            // Error text is appended after a space only when it is not blank.
            if (!string.IsNullOrWhiteSpace(s.LastScan_Error_Text))
                result += " " + s.LastScan_Error_Text;

            return new InfoBlock(result)
            {
                BlockType = s.LastScan_Status == "S" ? InfoBlockType.Success : InfoBlockType.Error
            };
        }
    }
}
