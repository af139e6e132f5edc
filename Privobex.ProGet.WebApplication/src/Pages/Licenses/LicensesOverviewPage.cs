/*
 * Renders the license usage overview page. It reads per-license usage counts once and uses them to
 * draw a pie chart of the most-used licenses, an issues panel that checks licenses used by builds
 * against policy rules, and a table of every license with its rule and usage counts. When
 * LicensingInformation reports a free, edge-node or invalid state, the chart and issues panel show
 * hardcoded sample values, and the table stops after five rows with its count columns replaced by
 * a notice. Local functions inside CreateChildControls read the same usage list as the main body.
 * ValidatePrivileges can send anonymous visitors to the login page.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.SoftwareComposition;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Data;
using Privobex.ProGet.Web.WebApplication.Controls;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls.Onboarding;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.Policies;
using Privobex.ProGet.WebApplication.Pages.Sca;

namespace Privobex.ProGet.WebApplication.Pages.Licenses
{
    [PageTitle("License Usage Overview")]
    [CanonicalUrl("/licenses")]
    internal sealed class LicensesOverviewPage : ProGetSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// The page takes no query arguments, so the URL carries none.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<LicensesOverviewPage>();

        /// <summary>
        /// The controls are built in a fixed order: the chart and issues containers first, then the
        /// table, and finally everything is added to MainContent in display order.
        /// </summary>
        protected override void CreateChildControls()
        {
            LicenseMan.InvalidateCache();
            // This usage list is fetched once and then reused for the sums, the chart, the issue
            // analysis, the licenseLink lookups and the table loop.
            var licenseUsage = DB.Licenses_GetLicensesUsage();

            // Exactly one info box is added here by whichever branch below applies.
            var issues = new TitledContainer("License Usage Issues");
            
            var twoCol = new TitledContainer(
                new TitledContainerHeading(
                    "Licenses Used by Packages",
                    new A(
                        ListLocalPackagesPage.BuildUrlForUnlicensed(),
                        "unlicensed packages"
                    )
                )
            );

            // In this state no real usage data is shown; the chart values and the GPL list are
            // fixed literals.
            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                twoCol.Controls.Add(
                    new PieChart(
                        new List<PieChartItem> {
                        new PieChartItem("MIT",             1000),
                        new PieChartItem("Apache-2.0",      800),
                        new PieChartItem("ISC",             700),
                        new PieChartItem("MSLT-DotNet",     695),
                        new PieChartItem("BSD-2-Clause",    300),
                        new PieChartItem("BSD-3-Clause",    250),
                        new PieChartItem("MSLT-MVS",        695)
                        }
                    )
                );

                issues.Controls.Add(
                    InfoBox.Error(
                        new H2("Noncompliant Licenses in Use"),
                        new P("The following licenses are being used in active builds: "),
                        new Ul(
                            new Li("GPL-2.0-only"),
                            new Li("GPL-2.0"),
                            new Li("GPL-3.0")
                        )
                    )
                );
            }
            else
            {
                // Summing nullable counts treats nulls as missing, so an empty list or one where
                // every count is null gives 0 and shows the message instead of an empty chart.
                if (licenseUsage.Sum(lu => lu.UsedByPackage_Count) is 0)
                {
                    twoCol.Controls.Add(
                        InfoBox.Info("There are no detected licenses in use, which generally means there are no open-source packages in ProGet.")
                    );
                }
                else
                {
                    // Only the ten licenses with the most packages are charted. For example, with
                    // 12 licenses the two smallest are dropped. A null package count is charted as
                    // 0.
                    twoCol.Controls.Add(
                        new PieChart(
                            licenseUsage
                                .OrderByDescending(u => u.UsedByPackage_Count)
                                .Take(10)
                                .Select(u => new PieChartItem(u.External_Id, u.UsedByPackage_Count ?? 0))
                                .ToList()
                        )
                    );
                }

                // Each license is analysed against policy. A license is kept only if at least one
                // build uses it (a null count fails the comparison) and its rule is not Allow. The
                // result is sorted by build count, smallest first.
                var unwantedLicensesUsed = licenseUsage
                    .Select(lu => new
                    {
                        License = lu,
                        Analysis = PolicyMan.AnalyzeLicense(lu.License_Id)
                    })
                    .Where(lu => lu.License.UsedByBuilds_Count > 0 && lu.Analysis.Rule != PolicyRule.Allow)
                    .OrderBy(lu => lu.License.UsedByBuilds_Count)
                    .ToList();

                // With nothing unwanted, the message depends on whether any build uses a license
                // at all.
                if (unwantedLicensesUsed.Count == 0)
                {
                    // A total above 0 means builds do use licenses, but all of those licenses are
                    // allowed.
                    if (licenseUsage.Sum(lu => lu.UsedByBuilds_Count ?? 0) > 0)
                    {
                        issues.Controls.Add(
                            InfoBox.Success(
                                new H2("No Unwanted Licenses in Use"),
                                new P("There are no active builds of any projects in ProGet that are using any unwanted license.")
                            )
                        );
                    }
                    else
                    {
                        issues.Controls.Add(
                            InfoBox.Info(
                                new H2("No Licenses in Use by Projects"),
                                new P("There are no active builds of any projects in ProGet that are using any licenses.")
                            )
                        );
                    }
                }
                else if (unwantedLicensesUsed.Any(lc => lc.Analysis.Rule == PolicyRule.Block))
                {
                    // When at least one unwanted license is Block, only the Block licenses are
                    // listed and any Warn licenses are left out of this box.
                    issues.Controls.Add(
                        InfoBox.Error(
                            new H2("Noncompliant Licenses in Use"),
                            new P("The following licenses are being used in active builds: "),
                            new Ul(
                                from lc in unwantedLicensesUsed
                                where lc.Analysis.Rule == PolicyRule.Block
                                select new Li(
                                    licenseLink(lc.License.External_Id)
                                )
                            )
                        )
                    );
                }
                else
                {
                    // Reached only when no unwanted license is Block, so every listed license has
                    // some other non-Allow rule such as Warn.
                    issues.Controls.Add(
                        InfoBox.Warning(
                            new H2("Unwanted Licenses may be in Use"),
                            new P("The following licenses are being used in active builds: "),
                            new Ul(
                                from lc in unwantedLicensesUsed
                                select new Li(
                                    licenseLink(lc.License.External_Id)
                                )
                            ),
                            new P("Packages with these licenses may be downloaded in some feeds, but not all.")
                        )
                    );
                }
            }

            // Looks up the build count for the link by External_Id, taking the first match. A
            // missing license or a null count gives 0.
            A licenseLink(string externalId)
            {
                var buildCount = licenseUsage.FirstOrDefault(l => externalId == l.External_Id)?.UsedByBuilds_Count ?? 0;
                return new A(ListLicenseBuildsPage.BuildUrl(externalId, buildCount), externalId);
            }

            // In the free or invalid state, every value passed through here is replaced by a
            // "Hidden" warning, so the count columns show no real numbers.
            object freeHide(object ex)
            {
                if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
                    return new InfoBlock(InfoBlockType.Warning, "Hidden") { Title = "Not available in ProGet Free", Solid = false };

                return ex;
            }

            // A null count fails the > 0 test, so both null and zero show "-" instead of a link.
            static object linkOrZero(string href, int? count)
            {
                if (count > 0)
                    return new A(href, count.ToString()!);
                else
                    return "-";
            }

            // Counts down the rows still allowed in the free or invalid state.
            var hideCount = 5;

            var licenseTable = new AhTable(
                new AhTableHeaderRow(
                    "License",
                    "Rule",
                    "# Packages",
                    "# Builds",
                    "# Projects"
                )
            );

            foreach (var u in licenseUsage)
            {
                if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
                {
                    // ProGet Free: only the first 5 records are shown.
                    if (hideCount-- <= 0)
                    {
                        licenseTable.AddRow(
                            new AhTableCell(
                                new InfoBlock(InfoBlockType.Warning, $"{licenseUsage.Count - 5} More Rows Hidden in ProGet Free") { Solid = false }
                            )
                            {
                                // Five columns, matching the five header cells, so the notice
                                // spans the whole row.
                                ColumnSpan = 5,
                            }
                        );
                        break;
                    }
                }

                // The same analysis call as the issues section, repeated per row for the rule
                // cell.
                var analysis = PolicyMan.AnalyzeLicense(u.License_Id);

                // Warn maps to a warning block and Block to an error block. Allow and any other
                // rule are shown as success.
                var analysisBlock = new InfoBlock(analysis.Reason)
                {
                    BlockType = analysis.Rule switch
                    {
                        PolicyRule.Warn => InfoBlockType.Warning,
                        PolicyRule.Block => InfoBlockType.Error,
                        _ => InfoBlockType.Success
                    },
                    Solid = false
                };


                // The license name opens the edit page as a modal, naming both the table and the
                // issues panel as partial targets. The rule cell links to the rule view and is
                // secured by ManagePoliciesOrLicenses.
                licenseTable.AddRow(
                    new AhTableRow(
                        new A(EditLicenseDefinitionPage.BuildUrl(u.License_Id), u.External_Id)
                        {
                            Title = u.Title_Text
                        }.ToModalLink(partial: new(licenseTable, issues)),
                        new A(analysisBlock) { Href = ViewLicenseRulesPage.BuildUrl(u.License_Id) }
                            .ToModalLink(partial: licenseTable).ToSecuredLink(ProGetSecuredTask.ManagePoliciesOrLicenses),
                        freeHide(linkOrZero(ListLicensePackagesPage.BuildUrl(u.External_Id, u.UsedByPackage_Count), u.UsedByPackage_Count)),
                        freeHide(linkOrZero(ListLicenseBuildsPage.BuildUrl(u.External_Id, u.UsedByBuilds_Count), u.UsedByBuilds_Count)),
                        freeHide(u.UsedByProjects_Count > 0 ? (object)u.UsedByProjects_Count : "-")
                    )
                );
            }

            // Only an empty usage list leaves the body empty, because the free-state break always
            // follows five added rows. The span is read from the header so it tracks the column
            // count.
            if (licenseTable.Body.Rows.Count == 0)
            {
                licenseTable.AddRow(
                    new AhTableRow(
                        new AhTableCell(
                            new I("No licenses are in use and no rules are configured.")
                        )
                        {
                            ColumnSpan = licenseTable.Head.Rows[0].Cells.Count
                        }
                    )
                );
            }

            // The banner carries a link back to the SCA overview.
            var banner = new ProGetBanner(this.Title);
            banner.Add("Reporting & Software Composition Analysis (SCA)", ScaOverviewPage.BuildUrl());

            // Display order is: tabs, the two notices, the chart and issues side by side, then the
            // table.
            this.MainContent.Add(
                banner,
                new ContentContainer(
                    new ScaTabs<LicensesOverviewPage>(null, true),
                    new CuteInfoBox("No License Rules Configured", new SimplePageControl(
                        new P("ProGet is configured to ", new B("allow downloads of all open-source packages"), ", regardless of the license type. This includes GPL-3.0-licensed packages that, when used, require you to open source your application and then license it under GPL-3.0."),
                        new P("See our ", PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking", null), " documentation to learn more."),
                        new ActionButtonContainer(new ButtonLink(ListPoliciesPage.BuildUrl(), "View Policies").ToSecuredLink(ProGetSecuredTask.ManagePolicies))
                    ), "no-good.svg")
                    {
                        // Shown only to users who can manage licenses, and only when no policy has
                        // any license rule or either other license setting. With no policies at
                        // all, All returns true, so the notice is shown.
                        BoxType = InfoBoxType.Block,
                        Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageLicenses)
                            && PolicyMan.AllPolicies.All(p =>
                                !p.LicenseRules.Any()
                                && !p.OtherRules.UndectableLicense.HasValue
                                && !p.OtherRules.UnspecifiedLicense.HasValue
                            ),
                    },

                    new CuteInfoBox("License Usage Reporting Not Available in ProGet Free", new SimplePageControl(
                        new P("ProGet Free Edition does not support license usage and attribution reports, so the charts and issues shown below are simulated based on sample data."),
                        new P("See the ", PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking", null), " documentation to learn more. ")
                    ), "shrug.svg")
                    {
                        // Explains that the chart and issues above are sample data in the free or
                        // invalid state.
                        BoxType = InfoBoxType.Block,
                        Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid
                    },

                    new TwoColumnContainer(twoCol, issues),
                    new TitledContainer(
                        new TitledContainerHeading(
                            "License Rules & Usage", new A(ListLicenseTypesPage.BuildUrl(), "manage license types & rules").ToSecuredLink(ProGetSecuredTask.ManagePoliciesOrLicenses, null, false)
                        ),
                        licenseTable
                    )
                )
            );
        }

        /// <summary>
        /// Redirects only when the config hides the home page from anonymous users and the current
        /// user is anonymous. Otherwise the page renders normally.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            if (ProGetConfig.Web.HideHomePageFromAnonymousUser && WebUserContext.IsAnonymous)
                this.Context.Response.Redirect(LogInPage.BuildUrl(true));
        }
    }
}
