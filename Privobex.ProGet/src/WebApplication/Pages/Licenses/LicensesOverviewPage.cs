/*
 * Builds the license usage overview page: it reads per-license usage counts from the database
 * once, then fills a pie-chart panel, an issues panel and a rules-and-usage table from that one
 * list. Each license's rule comes from PolicyMan.AnalyzeLicense and sets the issue box shown and
 * the colour of each table row's rule cell. When
 * LicensingInformation.IsFreeEditionEdgeNodeOrInvalid is true, the chart and issues use fixed
 * sample data, the table is cut to five rows and its count columns are masked. Anonymous visitors
 * may be sent to the login page before rendering, depending on configuration.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licenses;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Packages;
using Privobex.ProGet.WebApplication.Pages.Policies;
using Privobex.ProGet.WebApplication.Pages.Sca;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.Pages.Licenses
{
    [PageTitle("License Usage Overview")]
    [CanonicalUrl("/licenses")]
    internal sealed class LicensesOverviewPage : ProGetSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<LicensesOverviewPage>();

        protected override void CreateChildControls()
        {
            // Runs before any LicensingInformation check on this page.
            LicenseMan.InvalidateCache();
            // Materialized once because the list is enumerated many times below: for the sums, the
            // chart, the rule analysis, the table and the buildsLink lookups.
            var licenseUsage = DB.Licenses_GetLicensesUsage().ToList();
            var issueContainer = new TitledContainer("License Usage Issues");
            // The heading carries a link to the package list filtered to unlicensed packages.
            var usageContainer = new TitledContainer(new TitledContainerHeading("Licenses Used by Packages", new A(ListLocalPackagesPage.BuildUrlForUnlicensed(), "unlicensed packages")));
            // Restricted installations get a fixed sample chart and a fixed error box instead of
            // real data. The real usage list is still loaded and used for the truncated table
            // below.
            if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
            {
                usageContainer.Controls.Add(new PieChart([
                    new("MIT", 1000),
                    new("Apache-2.0", 800),
                    new("ISC", 700),
                    new("MSLT-DotNet", 695),
                    new("BSD-2-Clause", 300),
                    new("BSD-3-Clause", 250),
                    new("MSLT-MVS", 695)
                ]));
                issueContainer.Controls.Add(InfoBox.Error(new H2("Noncompliant Licenses in Use"), new P("The following licenses are being used in active builds: "), new Ul(
                    new Li("GPL-2.0-only"),
                    new Li("GPL-2.0"),
                    new Li("GPL-3.0")
                )));
            }
            else
            {
                // Sum over the nullable counts skips nulls, so a list where every
                // UsedByPackage_Count is null or zero counts as "nothing in use".
                if (licenseUsage.Sum(lu => lu.UsedByPackage_Count) == 0)
                {
                    usageContainer.Controls.Add(InfoBox.Info("There are no detected licenses in use, which generally means there are no open-source packages in ProGet."));
                }
                else
                {
                    // Only the ten most-used licenses become slices. A null count becomes a
                    // zero-sized slice.
                    usageContainer.Controls.Add(
                        new PieChart(
                            licenseUsage
                                .OrderByDescending(u => u.UsedByPackage_Count)
                                .Take(10)
                                .Select(u => new PieChartItem(u.External_Id, u.UsedByPackage_Count.GetValueOrDefault()))
                                .ToList()
                        )
                    );
                }

                // Keeps licenses used by at least one build whose rule is anything other than
                // Compliant. A null build count fails the "> 0" test and is dropped. The
                // least-used licenses come first in the resulting lists.
                var relevant = licenseUsage
                    .Select(lu => new { License = lu, Analysis = PolicyMan.AnalyzeLicense(lu.License_Id) })
                    .Where(lu => lu.License.UsedByBuilds_Count > 0 && lu.Analysis.Rule != PolicyRule.Compliant)
                    .OrderBy(lu => lu.License.UsedByBuilds_Count)
                    .ToList();

                // No flagged license: success if builds use some license at all, otherwise an info
                // box saying no builds use any license.
                if (relevant.Count == 0)
                {
                    if (licenseUsage.Sum(lu => lu.UsedByBuilds_Count.GetValueOrDefault()) > 0)
                        issueContainer.Controls.Add(InfoBox.Success(new H2("No Unwanted Licenses in Use"), new P("There are no active builds of any projects in ProGet that are using any unwanted license.")));
                    else
                        issueContainer.Controls.Add(InfoBox.Info(new H2("No Licenses in Use by Projects"), new P("There are no active builds of any projects in ProGet that are using any licenses.")));
                }
                else if (relevant.Any(lc => lc.Analysis.Rule == PolicyRule.Noncompliant))
                {
                    issueContainer.Controls.Add(InfoBox.Error(
                        new H2("Noncompliant Licenses in Use"),
                        new P("The following licenses are being used in active builds: "),
                        new Ul(
                            relevant
                                .Where(lc => lc.Analysis.Rule == PolicyRule.Noncompliant)
                                .Select(lc => new Li(buildsLink(lc.License.External_Id)))
                        )
                    ));
                }
                else
                {
                    issueContainer.Controls.Add(InfoBox.Warning(
                        new H2("Unwanted Licenses may be in Use"),
                        new P("The following licenses are being used in active builds: "),
                        new Ul(
                            relevant.Select(lc => new Li(buildsLink(lc.License.External_Id)))
                        ),
                        new P("Packages with these licenses may be downloaded in some feeds, but not all.")
                    ));
                }
            }

            // Row budget for restricted installations. It is decremented only in that mode.
            int limit = 5;

            var usageTable = new AhTable(
                new AhTableHeaderRow(
                    "License", "Rule", "# Packages", "# Builds", "# Projects"
                )
            );

            // Rows are sorted alphabetically by external id.
            foreach (var use in licenseUsage.OrderBy(l => l.External_Id))
            {
                if (LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
                {
                    // limit to only 5
                    if (limit-- <= 0)
                    {
                        usageTable.AddRow(new AhTableCell(new InfoBlock(InfoBlockType.Warning, $"{licenseUsage.Count - 5} More Rows Hidden in ProGet Free") { Solid = false }) { ColumnSpan = 5 });
                        break;
                    }
                }

                // Analyzed again per row, because the earlier analyses exist only for the filtered
                // issue list.
                var (rule, reason) = PolicyMan.AnalyzeLicense(use.License_Id);

                // Warn maps to a warning block, Noncompliant to an error block, and every other
                // rule to an info block. The block text is the analysis reason.
                var licenseReason = new InfoBlock(reason)
                {
                    BlockType = rule switch
                    {
                        PolicyRule.Warn => InfoBlockType.Warning,
                        PolicyRule.Noncompliant => InfoBlockType.Error,
                        _ => InfoBlockType.Info
                    },
                    Solid = false
                };

                // Editing a license opens a modal that re-renders both the table and the issues
                // panel afterward. The rule cell opens the license rules page in a modal, and the
                // link is gated on the ManageLicenses task.
                usageTable.AddRow(new AhTableRow(
                    new A(EditLicenseDefinitionPage.BuildUrl(use.License_Id), use.External_Id) { Title = use.Title_Text }
                    .ToModalLink(new PartialRenderDirective([usageTable, issueContainer])),
                    new A(licenseReason) { Href = ViewLicenseRulesPage.BuildUrl(use.License_Id) }
                    .ToModalLink(usageTable)
                    .ToSecuredLink(ProGetSecuredTask.ManageLicenses),
                    freeHide(linkOrZero(ListLicensePackagesPage.BuildUrl(use.External_Id, use.UsedByPackage_Count), use.UsedByPackage_Count)),
                    freeHide(linkOrZero(ListLicenseBuildsPage.BuildUrl(use.External_Id, use.UsedByBuilds_Count), use.UsedByBuilds_Count)),
                    freeHide(use.UsedByProjects_Count > 0 ? use.UsedByProjects_Count : "-")
                ));
            }

            // Passes the value through unchanged unless the installation is restricted, in which
            // case a "Hidden" warning block replaces it.
            object freeHide(object fg)
            {
                if (!LicensingInformation.IsFreeEditionEdgeNodeOrInvalid)
                    return fg;

                return new InfoBlock(InfoBlockType.Warning, "Hidden")
                {
                    Title = "Not available in ProGet Free",
                    Solid = false
                };
            }

            // A null or non-positive count shows "-". Any other count becomes a link whose text is
            // the number, so 12 renders as a "12" link.
            static object linkOrZero(string href, int? count)
            {
                if (null == count || 0 >= count)
                    return "-";

                return new Privobex.Web.Controls.SimpleHtml.A(href, count.ToString()!);
            }

            // Looks up the build count for the id to build the link, using 0 when the id is not in
            // the usage list.
            A buildsLink(string xid) => new A(ListLicenseBuildsPage.BuildUrl(xid, licenseUsage.FirstOrDefault(l => xid == l.External_Id)?.UsedByBuilds_Count ?? 0), xid);

            // An empty usage list leaves no rows, so one italic row spans every header column
            // (five here).
            if (usageTable.Body.Rows.Count == 0)
            {
                usageTable.AddRow(new AhTableRow(new AhTableCell(new I("No licenses are in use and no rules are configured.")) { ColumnSpan = usageTable.Head.Rows[0].Cells.Count }));
            }

            var banner = new Privobex.ProGet.Web.WebApplication.Controls.Layout.ProGetBanner(Title, []);
            // The banner links back to the reporting and SCA overview.
            banner.Add("Reporting & Software Composition Analysis (SCA)", ScaOverviewPage.BuildUrl());

            // Order on the page: banner, SCA tabs, the two conditional notices, the chart and
            // issues side by side, then the rules table.
            MainContent.Add(
                banner,
                new ContentContainer(
                    new ScaTabs<LicensesOverviewPage>(null, true),
                    new CuteInfoBox(
                        "No License Rules Configured",
                        new SimplePageControl(
                            new P("ProGet is configured to ", new B("allow downloads of all open-source packages"), ", regardless of the license type. This includes GPL-3.0-licensed packages that, when used, require you to open source your application and then license it under GPL-3.0."),
                            new P("See our ", PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking"), " documentation to learn more."),
                            new ActionButtonContainer(
                                new ButtonLink(ListPoliciesPage.BuildUrl(), "View Policies")
                                .ToSecuredLink(ProGetSecuredTask.ViewPolicies)
                            )
                        ),
                        "no-good.svg"
                    )
                    {
                        // Shown only to users allowed to manage policies, and only when no policy
                        // has license rules or either of the two "other" license rules set. With
                        // no policies at all, All returns true and the box shows.
                        BoxType = InfoBoxType.Important,
                        Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManagePolicies) && PolicyMan.AllPolicies.All(p => !p.LicenseRules.Any() && p.OtherRules.UndectableLicense is null && p.OtherRules.UnspecifiedLicense is null)
                    },
                    new CuteInfoBox(
                        "License Usage Reporting Not Available in ProGet Free",
                        new SimplePageControl(
                            new P("ProGet Free Edition does not support license usage and attribution reports, so the charts and issues shown below are simulated based on sample data."),
                            new P("See the ", PrivobexDocsLink.LicenseDetectionAndBlocking("License Detection and Blocking"), " documentation to learn more. ")
                        ),
                        "shrug.svg"
                    )
                    {
                        // Tells restricted installations that the chart and issues above are
                        // sample data.
                        BoxType = InfoBoxType.Important,
                        Visible = LicensingInformation.IsFreeEditionEdgeNodeOrInvalid,
                    },
                    new TwoColumnContainer(usageContainer, issueContainer),
                    new TitledContainer(
                        new TitledContainerHeading("License Rules & Usage", new A(ListLicenseTypesPage.BuildUrl(), "manage license types & rules").ToSecuredLink(ProGetSecuredTask.ManageLicenses, null, false)),
                        usageTable
                    )
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // Anonymous users are redirected to login only when the configuration hides the home
            // page from them. Otherwise everyone proceeds to render.
            if (ProGetConfig.Web.HideHomePageFromAnonymousUser && WebUserContext.IsAnonymous)
                this.Context.Response.Redirect(LogInPage.BuildUrl(true));
        }
    }
}
