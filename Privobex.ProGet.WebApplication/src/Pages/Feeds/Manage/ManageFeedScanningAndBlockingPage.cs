/*
 * Builds the feed management page that shows, for one feed, its vulnerability sources, its
 * package/container usage scanners and its license filter rules. AddContentControlsAsync first
 * loads all three data sets. A section is shown if the feed type supports that feature or if data
 * for it already exists. Each section helper then adds warning, summary and table controls to its
 * container. The delete buttons call the static Ajax methods, which only remove the database
 * association or rule, and UpdateOnClose on each button and modal link refreshes the section it
 * sits in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.PackageContainerScanners;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Configurations;
using Privobex.ProGet.WebApplication.Configurations.Configurations;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Administration.PackageContainerScanners;
using Privobex.ProGet.WebApplication.Pages.Administration.ScheduledTasks;
using Privobex.ProGet.WebApplication.Pages.Administration.VulnerabilitySources;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage;

/// <summary>
/// Viewing requires only ViewFeeds; the add link and the unknown-license add button check
/// ManageFeedACLs per feed before they become visible.
/// </summary>
[CanonicalUrl("/feed/manage/scanning-and-blocking")]
[SecuredTaskRequired(ProGetSecuredTask.ViewFeeds)]
internal class ManageFeedScanningAndBlockingPage : ManageFeedPageBase
{
    /// <summary>
    /// The URL carries the feed as the "FeedId" argument, which the page base is expected to
    /// resolve into this.Feed.
    /// </summary>
    public static string BuildUrl(FeedId feedId) => HttpArgumentProvider.BuildUrl<ManageFeedScanningAndBlockingPage>(Arg("FeedId", feedId));

    /// <summary>
    /// Adds one more client resource on top of the base page's set, keeping the base resources in
    /// place.
    /// </summary>
    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);
    }
        
    /// <summary>
    /// Loads sources, scanners and feed rules before choosing a layout, because a section's
    /// visibility depends on both the feed's capabilities and on whether data already exists.
    /// </summary>
    protected override async Task AddContentControlsAsync(ContentContainer mainContent)
    {
        this.Title = "Scanning & Blocking for " + this.Feed.FeedName;

        var twoColumns = new TwoColumnContainer();
        mainContent.Controls.Add(twoColumns);

        var vulnerabilitySources = await this.Feed.GetVulnerabilitySourcesAsync();
        // Existing sources keep the section visible even when the feed type lacks vulnerability
        // support, so leftover configuration can still be seen and removed.
        var showVulnerabilities = this.Feed.SupportsVulnerabilities || vulnerabilitySources.Count > 0;

        var packageContainerScanners = await this.Feed.GetPackageContainerScanners();
        var showScanners = this.Feed.SupportsUsage || packageContainerScanners.Count > 0;

        var db = new DB.Context(false);
        var feedLicenseRules = await db.LicenseRules_GetLicenseRulesAsync(this.Feed.FeedId);
        var showLicenseRules = this.Feed.SupportsLicenseFilters || feedLicenseRules.Count > 0;

        // Each section goes into a column only when the other section is also shown. With both
        // visible, vulnerabilities go left and usage goes right. With only vulnerabilities,
        // leftSide falls back to mainContent, so that box spans the full width.
        var leftSide = showScanners ? (Element)twoColumns.Left : mainContent;
        var rightSide = showVulnerabilities ? (Element)twoColumns.Right : mainContent;
        // License rules always render full width below the two columns.
        var licenseFiltersContainer = mainContent;

        if (showVulnerabilities)
        {
            var vulnContainer = new TitledContainer("Package Vulnerability Scanning & Blocking");
            this.addVulnerabilitySourcesContent(vulnContainer, vulnerabilitySources);
            leftSide.Controls.Add(vulnContainer);
        }

        if (showScanners)
        {
            var usageContainer = new TitledContainer($"{this.Feed.PackageTypeNameOrContainer} Usage Scanning");
                
            this.addPackageContainerScannersContent(usageContainer, packageContainerScanners);
            rightSide.Controls.Add(usageContainer);
        }

        if (showLicenseRules)
        {
            var lcContainer = new TitledContainer("License Filtering & Blocking");
            // The "add" link sits in the section heading and refreshes the whole license container
            // when its modal closes.
            lcContainer.Heading.Controls.Add(
                new ModalHyperLink(CreateLicenseRulePage.BuildUrl(this.Feed.FeedId), "add")
                {
                    UpdateOnClose = lcContainer,
                    Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeedACLs, this.FeedId),
                }
            );

            // Loads the rules that are not tied to a feed so they can be merged with this feed's
            // rules.
            var allLicenseRules = await db.LicenseRules_GetLicenseRulesAsync(null, true);

            // Produces one rule per license ID. Within a group, OrderByDescending on
            // Feed_Id.HasValue puts feed-level rules before global ones, and ThenBy on
            // Allow_Indicator puts block (false) before allow (true). For example, a global "Allow
            // MIT" and a feed "Block MIT" give the feed block. Two global MIT rules give the block
            // rule. The output is sorted by license ID.
            var combinedRules = from id in feedLicenseRules.Concat(allLicenseRules)
                group id by id.License_External_Id
                into combinedIds
                let sortedIds = combinedIds.OrderByDescending(id => id.Feed_Id.HasValue).ThenBy(id => id.Allow_Indicator)
                select (rule: sortedIds.First(), sortedIds)
                into a
                orderby a.rule.License_External_Id
                select a.rule;

            addLicenseContent(lcContainer, combinedRules.ToList());
            licenseFiltersContainer.Controls.Add(lcContainer);
        }
    }

    /// <summary>
    /// Renders the vulnerability section. The no-source warning does not return early, so the
    /// Disabled summary box and its details still follow it.
    /// </summary>
    private void addVulnerabilitySourcesContent(Element content, IList<VulnerabilitySources> vulnerabilitySources)
    {
        if (vulnerabilitySources.Count == 0)
        {
            content.Controls.Add(
                InfoBox.Warning(
                    new P(
                        "This feed does not have any vulnerability sources configured, which means you may be incorporating security vulnerabilities from third-party ",
                        this.Feed.PackageTypeName + " into your own applications. ",
                        "See the ", PrivobexDocsLink.VulnerabilityScanningAndBlocking("Vulnerability Scanning and Blocking"), " to learn more."
                    ),
                    new ActionButtonContainer(
                        new OpenModalButtonLink(ConfigureFeedVulnerabilitySourcePage.BuildUrl(this.FeedId), "Configure Vulnerability Source") { UpdateOnClose = content }
                    )
                )
            );
        }

        // A non-null feed setting overrides the global one. The same null check later labels the
        // bullet as "feed" or "global".
        var allowUnknownVuln = this.Feed.AllowUnassessedVulnerabilityDownloads
            ?? ProGetConfig.Feeds.AllowUnassessedVulnerabilityDownloads;

        // The scheduled-job and on-demand bullets are hidden when there are no sources. The
        // unassessed-vulnerability bullet always shows. An OnDemandVulnerabilityInfo of 0 or less
        // reads as "not scan on demand". A value of 30 reads as "at most every 30 minutes".
        var vulnScanDetails = new Ul(
            new Li($"scan all local and cached {this.Feed.PackageTypeName.ToLower()}s as a ", new A(ScheduledTasksOverviewPage.BuildUrl($"F{this.Feed.FeedId}"), "scheduled job")) { Visible = vulnerabilitySources.Count > 0 },
            new Li(this.Feed.FeedConfig.OnDemandVulnerabilityInfo > 0 ? $"scan {this.Feed.PackageTypeName.ToLower()}s on demand at most every {this.Feed.FeedConfig.OnDemandVulnerabilityInfo} minutes." : $"not scan {this.Feed.PackageTypeName.ToLower()}s on demand") { Visible = vulnerabilitySources.Count > 0 },
            new Li(allowUnknownVuln ? "allow" : "block", $" {this.Feed.PackageTypeName.ToLower()}s with unassessed vulnerabilities (", this.Feed.AllowUnassessedVulnerabilityDownloads != null ? "feed" : "global", " setting)")
        );

        AhControls.Add<ISimpleControl>(
            content.Controls,
            new InfoBox(
                InfoBoxType.Warning,
                new P(
                    PrivobexDocsLink.VulnerabilityScanningAndBlocking("Vulnerability Scanning and Blocking"),
                    " is not available in ProGet Free. ",
                    "Configured sources and blocking policies are currently ignored."
                )
            )
            {
                // The free-edition notice appears only when something would actually be ignored,
                // meaning at least one source is configured or unassessed downloads are blocked.
                Visible = (vulnerabilitySources.Count > 0 || !allowUnknownVuln) && LicensingInformation.IsFreeEditionOrInvalid
            },
            new InfoBox(
                vulnerabilitySources.Count == 0
                    ? InfoBoxType.Disabled
                    : InfoBoxType.Success,
                    
                        vulnerabilitySources.Count == 0 ? new P("This feed only has manually-added vulnerabilities and will:")
                        : vulnerabilitySources.Count == 1 ? new P("This feed uses ", new B(vulnerabilitySources.Single().VulnerabilitySource_Name), " as a vulnerability source, and will:")
                        : new P("This feed uses multiple vulnerability sources and will:"),
                        vulnScanDetails,

                new ActionButtonContainer(
                    new OpenModalButtonLink(ConfigureFeedVulnerabilitySourcePage.BuildUrl(this.FeedId), "Edit Settings") { UpdateOnClose = content }
                )
            )

        );


        // With zero or one source the summary box already names the situation. Only several
        // sources need a per-source table with edit links and remove buttons.
        if (vulnerabilitySources.Count > 1)
        {
            content.Controls.Add(
                new StyledTable(
                    new StyledTableHeaderRow("Vulnerability Source", string.Empty),
                    from s in vulnerabilitySources
                    select new StyledTableRow(
                        new ModalHyperLink(CreateOrEditVulnerabilitySourcePage.BuildUrl(s.VulnerabilitySource_Id), s.VulnerabilitySource_Name) { UpdateOnClose = content },
                        new StyledTableCell(new SmallDeleteActionButton(ActionHandlerDirective.Create<int, int>(DeleteVulnerabilitySource, this.FeedId.Id, s.VulnerabilitySource_Id), "Are you sure you want to remove this vulnerability source from the feed? Note that it will not delete the source, just disassociate it.") { UpdateOnClose = content }) { Style = "width: 25px;" }
                    )
                )
            );
        }
    }

    /// <summary>
    /// Removes only the feed-to-source link; the source itself stays. The ids come from the row's
    /// action directive.
    /// </summary>
    [AjaxMethod]
    private static void DeleteVulnerabilitySource(int feedId, int sourceId)
    {
        DB.Feeds_DeleteVulnerabilitySource(feedId, sourceId);
    }

    /// <summary>
    /// Renders the usage-scanner section. With no scanners it shows only the setup warning and
    /// returns.
    /// </summary>
    private void addPackageContainerScannersContent(Element content, IList<PackageContainerScanners> scanners)
    {
        if (scanners.Count == 0)
        {
            content.Controls.Add(
                InfoBox.Warning(
                    new P(
                        "ProGet can connect to an external resource such as Otter or Kubernetes to collect and display how " + (this.Feed.FeedType == ProGetFeedType.Container ? "Docker container image" : this.Feed.PackageTypeName.ToLower()) + "s are used across your infrastructure. See ",
                        PrivobexDocsLink.PackageContainerScanning("Package/Container Scanners"),
                        " documentation for more information."
                    ),
                    new ActionButtonContainer(
                        new OpenModalButtonLink(ConfigureFeedUsageScannerPage.BuildUrl(this.FeedId), "Configure " + this.Feed.PackageTypeNameOrContainer + " Usage Scanning") { UpdateOnClose = content }
                    )
                )

            );
            // Returning here skips the summary and the table, which both assume at least one
            // scanner.
            return;
        }

        AhControls.Add<ISimpleControl>(
            content.Controls,
            new InfoBox(
                InfoBoxType.Warning,
                new P(
                    PrivobexDocsLink.PackageContainerScanning("Usage Scanning"),
                    " is not available in ProGet Free.  You can still configure scanners, but they won't actually run. "
                )
            )
            {
                Visible = scanners.Count > 0 && LicensingInformation.IsFreeEditionOrInvalid
            },
            Privobex.Web.Controls.InfoBox.Success(
                scanners.Count == 1 ? new P("This feed uses ", getScannerTitle(scanners.Single()), " as a usage scanner, and last ran a scan: ", getLastScanStatus(scanners.Single()), ".") :
                    new P("This feed has multiple usage scanners configured."),
                new ActionButtonContainer(
                    new OpenModalButtonLink(ConfigureFeedUsageScannerPage.BuildUrl(this.FeedId), "Edit Settings") { UpdateOnClose = content }
                )
            )
        );

        // A single scanner is described inline in the success box, so the table is built only for
        // two or more.
        if (scanners.Count > 1)
        {
            content.Controls.Add(
                new StyledTable(
                    new StyledTableHeaderRow("Scanner Name", "Last Scan", string.Empty),
                    from s in scanners
                    select new StyledTableRow(
                        getScannerTitle(s),
                        getLastScanStatus(s),
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int, int>(DeletePackageContainerScanner, this.FeedId.Id, s.PackageContainerScanner_Id), "Are you sure you want to remove this scanner from the feed? Note that it will not delete the scanner, just disassociate it.") { UpdateOnClose = content }
                    )
                )
            );
        }
    }

    /// <summary>
    /// Disassociates the scanner from the feed without deleting the scanner record.
    /// </summary>
    [AjaxMethod]
    private static void DeletePackageContainerScanner(int feedId, int scannerId)
    {
        DB.Feeds_DeletePackageContainerScanner(feedId, scannerId);
    }

    /// <summary>
    /// Returns either a link control or plain text, hence the object return type.
    /// </summary>
    private static object getScannerTitle(PackageContainerScanners s)
    {
        try
        {
            // The title comes from the scanner's persisted XML configuration rather than a stored
            // name, so it needs a successful deserialize and cast.
            var scanner = (PackageContainerScanner)Serialization.Persistence.DeserializeFromPersistedObjectXml(s.Configuration_Xml);
            // Concatenating "" turns a null description into an empty link text. The link is
            // secured by the ManagePackageContainerScanners task.
            return new ModalHyperLink(CreateOrEditPackageContainerScannerPage.BuildUrl(s.PackageContainerScanner_Id), scanner.GetDescription() + "").ToSecuredLink(ProGetSecuredTask.ManagePackageContainerScanners);
        }
        catch
        {
            // Any deserialization or cast failure falls back to an ID label such as "(scanner
            // #7)", so one bad configuration does not break the page.
            return $"(scanner #{s.PackageContainerScanner_Id})";
        }
    }

    /// <summary>
    /// Returns italic text for a scanner that has never run. Otherwise it returns a coloured block
    /// with the relative time.
    /// </summary>
    private static object getLastScanStatus(PackageContainerScanners s)
    {
        if (s.LastScan_Date == null)
            return new I("not yet run");

        // Any non-blank error text is appended after the relative time, for example "2 hours ago
        // connection refused".
        var lastDate = WUtil.FormatUtcDateTime(s.LastScan_Date, DateTimeFormat.Relative);
        if (!string.IsNullOrWhiteSpace(s.LastScan_Error_Text))
            lastDate += " " + s.LastScan_Error_Text;

        // Only ExecutionStatus.Normal counts as success; every other status renders as an error
        // block.
        return new InfoBlock(lastDate) { BlockType = s.LastScan_Status == ExecutionStatus.Normal ? InfoBlockType.Success : InfoBlockType.Error };
    }

    /// <summary>
    /// Renders the license table from the merged rule list, which holds at most one rule per
    /// license.
    /// </summary>
    private void addLicenseContent(Element content, IList<LicenseRules_Extended> allRules)
    {
        // A non-null feed setting takes precedence over the global default. The same check later
        // picks the "feed-level" or "global-level" scope label.
        var allowUnknownLicense = this.Feed.AllowUnknownLicenseDownloads
            ?? ProGetConfig.Feeds.AllowUnknownLicenseDownloads;

        // The empty-state warning shows only when there are no rules and unknown licenses are
        // allowed. If unknown licenses are blocked, the table still renders so that policy is
        // visible.
        if (allRules.Count == 0 && allowUnknownLicense)
        {
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new P(
                        "There are no license filter rules defined, which means that you may be exposing your organization to legal liabilities ",
                        "from risky package licensing agreements. See the ", PrivobexDocsLink.LicenseFilteringAndBlocking("License Filtering and Blocking"), " documentation to learn more."
                    ),
                    new ActionButtonContainer(
                        new OpenModalButtonLink(CreateLicenseRulePage.BuildUrl(this.Feed.FeedId), "Add License Filter Rule") { UpdateOnClose = content, Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageFeedACLs, this.FeedId) }
                    )
                )
            );
            return;
        }

        // The free-edition notice is added above the table, and the rules are still listed.
        if (LicensingInformation.IsFreeEditionOrInvalid)
        {
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new P(
                        PrivobexDocsLink.LicenseFilteringAndBlocking("License Filtering and Blocking"),
                        " is not available in ProGet Free. You can still configure blocking rules, but they will be ignored. "
                    )
                )
            );
        }

        var licensesTable = new StyledTable(new StyledTableHeaderRow("Rule", "License Description", "Scope", ""));           

        // The first row is always the unknown-license policy. Its edit button opens the
        // blocking-policy page focused on the license options.
        licensesTable.Rows.Add(
            new StyledTableRow(
                allowUnknownLicense ? InfoBlock.Warning("Allow Unknown") : InfoBlock.Error("Block Unknown"),
                "Packages with an unknown, unspecified, or proprietary license type",
                Feed.AllowUnknownLicenseDownloads != null ? "feed-level" : "global-level",
                new StyledTableCell(new SmallEditButton() { Href = ConfigureBlockingPolicyPage.BuildUrl(this.Feed.FeedId, ConfigureBlockingPolicyPage.ShowBlockingOptions.License), UpdateOnClose = content }) { Width = 25 }
            )
        );

        // In each rule row the delete button is visible only for feed-level rules, so global rules
        // cannot be removed from a feed's page. A missing title shows as an empty cell.
        AhControls.Add<Tr>(
            licensesTable.Rows,
            from r in allRules
            select new StyledTableRow(
                    (r.Allow_Indicator ? InfoBlock.Success("Allow " + r.License_External_Id) : InfoBlock.Error("Block " + r.License_External_Id)),
                    r.License_Title_Text ?? "",
                    r.Feed_Id.HasValue ? "feed-level" : "global-level",
                    new StyledTableCell(new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteLicenseRule, r.LicenseRule_Id), "Are you sure you want to delete this license rule?") { Visible = r.Feed_Id.HasValue, UpdateOnClose = content }) { Width = 25 }
                )
        );

        content.Controls.Add(licensesTable);
    }

    /// <summary>
    /// Deletes the rule row by its ID. The button that triggers this is only shown for rules bound
    /// to a feed.
    /// </summary>
    [AjaxMethod]
    private static void DeleteLicenseRule(int licenseRuleId)
    {
        DB.LicenseRules_DeleteLicenseRule(licenseRuleId);
    }
}
