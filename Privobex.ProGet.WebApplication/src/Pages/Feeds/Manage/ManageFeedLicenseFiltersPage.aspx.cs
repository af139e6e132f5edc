/*
 * Builds the license filter page for one feed, which requires the ManageFeed task. Feeds whose
 * type lacks license filter support, or whose usage is package publishing, get a single message
 * box and nothing else. Otherwise the feed's own rules and the global rules are read from the
 * database. The page then shows the unknown-license blocking state and the feed rules in one
 * column and the read-only global rules in the other. The configure, add and delete modal links
 * all set UpdateOnClose to the same content container.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Feeds.Manage
{
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeed)]
    [CanonicalUrl("/feed/manage/license-filters")]
    internal class ManageFeedLicenseFiltersPage : ManageFeedPageBase
    {
        /// <summary>
        /// Encodes the feed id as this page's FeedId argument.
        /// </summary>
        public static string BuildUrl(FeedId feedId) => HttpArgumentProvider.BuildUrl<ManageFeedLicenseFiltersPage>(Arg(nameof(FeedId), feedId));

        protected override async Task AddContentControlsAsync(ContentContainer content)
        {
            this.Title = "License Filters for " + this.Feed.FeedName;

            // Unsupported feed types stop here with an error box, before the database context is
            // opened.
            if (!this.Feed.SupportsLicenseFilters)
            {
                content.Controls.Add(
                    InfoBox.Error($"{this.Feed.FeedType} feeds do not support license blocking.")
                );

                return;
            }

            // Publish-only feeds also stop early, with an informational box instead of rule
            // tables.
            if (this.Feed.FeedUsage == FeedUsage.PackagePublish)
            {
                content.Controls.Add(
                    InfoBox.Info("Feeds configured to host only Private or Internal packages do not need to support license detection and blocking.")
                );

                return;
            }

            // The context is disposed when the method returns, after both rule queries have
            // completed.
            using var db = new DB.Context();

            // Rules scoped to this feed, listed in the left column with delete buttons.
            var rules = await db.LicenseRules_GetLicenseRulesAsync(this.Feed.FeedId);
            // Rules flagged to apply globally; these populate the right-hand table and also count
            // toward anyRulesConfigured.
            var magicGlobalRules = await db.LicenseRules_GetLicenseRulesAsync(applyToGlobal: true);

            // A null feed-level setting falls back to the global config. For example, with the
            // feed null and the global value true, the box reads "not blocked", uses the warning
            // style and is labeled "inherited global".
            var unknownLicenseDownloads = this.Feed.AllowUnknownLicenseDownloads ?? ProGetConfig.Feeds.AllowUnknownLicenseDownloads;
            // True if any feed rule or global rule exists, or if the feed sets its own
            // unknown-license value; this decides which introductory box is shown.
            var anyRulesConfigured = rules.Count > 0 || magicGlobalRules.Count > 0 || this.Feed.AllowUnknownLicenseDownloads != null;
            // The placeholder row spans three columns and appears only when the feed has no rules.
            // Each rule row shows the license id as a success block if allowed or an error block
            // if not, then its title and a delete link; null ids and titles render as empty
            // strings.
            var licenseRules = new StyledTable { 
                Rows = { 
                    new StyledTableRow(new StyledTableCell(new I("no feed rules configured")) { ColumnSpan = 3 })
                    { Visible = rules.Count <= 0 },
                    rules.Select(r => new StyledTableRow(
                        (bool)r.Allow_Indicator ? InfoBlock.Success(r.License_External_Id ?? "") : InfoBlock.Error(r.License_External_Id ?? ""),
                        r.License_Title_Text ?? "",
                        new StyledTableCell(
                            new SmallDeleteButton(DeleteLicenseRulePage.BuildUrl(r.LicenseRule_Id, r.License_External_Id))
                            {
                                UpdateOnClose = content
                            }
                        )
                        {
                            Width = 25
                        }
                    ))
                }
            };

            // The explanatory box shows only when nothing is configured. The Free-edition warning
            // needs something configured, an explicit feed-level unknown-license value, and a Free
            // or invalid license. The add link is visible only to users authorized for
            // ManageLicenses on this feed. The global table spans two columns for its placeholder
            // and has no delete buttons, since global rules are managed through the linked
            // overview page.
            content.Controls.Add(
                new InfoBox(
                    InfoBoxType.Info,
                    new P(
                        "By using third-party, open-source packages in your application, you agree to whatever licensing terms the packages' authors specify. ",
                        "For example, if you were to use a GNU3-licensed package, you would be required to open source your application, and then license it under GNU3. ",
                        "If your organization failed to do that, then it could face a lawsuit from the package authors or other legal liabilities. ",
                        "By setting which licenses you can and cannot use, you prevent the use of unwanted and risky licenses. ",
                        "See the ", PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking", null), " documentation for more information."
                    )
                ) { Visible = !anyRulesConfigured },
                new InfoBox(
                    InfoBoxType.Warning,
                    new P(
                        PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking", null),
                        " is not available in ProGet Free. You can still configure blocking rules, but they will be ignored. "
                    )
                ) { Visible = anyRulesConfigured && this.Feed.AllowUnknownLicenseDownloads != null && LicensingInformation.IsFreeEditionOrInvalid },
                new TwoColumnContainer(
                    new Div(
                        new TitledContainer(
                            new TitledContainerHeading("Unknown License Blocking", new ModalHyperLink(ConfigureBlockingPolicyPage.BuildUrl(this.Feed.FeedId, ConfigureBlockingPolicyPage.ShowBlockingOptions.License), "configure") { UpdateOnClose = content }),
                            new InfoBox(
                                unknownLicenseDownloads ? InfoBoxType.Warning : InfoBoxType.Info,
                                "Unknown licenses are ",
                                new B(unknownLicenseDownloads ? "not blocked" : "blocked"),
                                " (",
                                this.Feed.AllowUnknownLicenseDownloads == null ? "inherited global" : "feed-level",
                                " setting)"
                            )
                        ),
                        new TitledContainer(
                            new TitledContainerHeading("Feed License Filter Rules", new ModalHyperLink(CreateLicenseRulePage.BuildUrl(this.Feed.FeedId), "add") { UpdateOnClose = content, Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageLicenses, this.FeedId) }),
                            licenseRules
                        )
                    ),
                    new TitledContainer(
                        new TitledContainerHeading("Global License Filter Rules", new A(LicensesOverviewPage.BuildUrl(), "license types"), " | ", new A(LicenseRulesOverviewPage.BuildUrl(), "manage")),
                        new StyledTable(
                            new StyledTableRow(new StyledTableCell(new I("no global rules configured")) { ColumnSpan = 2}) { Visible = magicGlobalRules.Count <= 0 },
                            magicGlobalRules.Select(r =>
                                new StyledTableRow(
                                    (bool)r.Allow_Indicator ? InfoBlock.Success(r.License_External_Id ?? "") : InfoBlock.Error(r.License_External_Id ?? ""),
                                    r.License_Title_Text ?? ""
                                )
                            )
                        )
                    )
                )
            );
        }
    }
}
