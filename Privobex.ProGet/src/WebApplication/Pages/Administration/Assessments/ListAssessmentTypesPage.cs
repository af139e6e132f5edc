/*
 * Renders the administration list of vulnerability assessment types as a six-column table,
 * filtered by the optional Inactive query value. For each type it builds an auto-assessment label,
 * default expiry, a count of assessments using it and a count of policy rules overriding it. While
 * it builds the rows, it removes from two sets the PVRS categories (1–5) and CVSS scores
 * (0.0–10.0) that active types cover. GetWarnings then reads what is left in those sets to decide
 * which warning to show.
 */
using System.ComponentModel;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Licensing;
using static Privobex.ProGet.Policies.PolicyMan;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Administration.Vulnerabilities;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Policies;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Assessments;

[PageTitle("Manage Vulnerability Assessment")]
[CanonicalUrl("/administration/assessment-types")]
[SecuredTaskRequired(ProGetSecuredTask.ManageLicensing)]
internal sealed class ListAssessmentTypesPage : ProGetSimplePage
{
    /// <summary>
    /// Expected values are "True", "False" or "All". When the value is absent, the page behaves as
    /// "False" and shows only active types.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? Inactive { get; set; }

    public static string BuildUrl(bool? inactive = null) => BuildUrl<ListAssessmentTypesPage>(Arg("Inactive", inactive));

    protected override void CreateChildControls()
    {
        var activeStatusSelect = new Select(
            new Option("All"),
            new Option("Active", false.ToString()),
            new Option("Inactive", true.ToString())
        )
        {
            // With no query value, the select shows "False", which is the Active option.
            SelectedValue = this.Inactive ?? false.ToString()
        };

        var table = new AhTable(
            new AhTableHeaderRow(
                "Assessment",
                "Apply To",
                "Default Expiry",
                "Vulnerability Usage",
                "Policy Usage",
                ""
            )
        );

        // Maps an assessment type id to the number of assessments of that type. For example, three
        // assessments with type 7 give an entry of 7 → 3.
        var vulnerabilityUsages = new Dictionary<int, int>();
        foreach (var assessment in DB.PgvdAssessments_GetAssessments(null))
        {
            var key = assessment.AssessmentType_Id;
            // GetValueOrDefault returns 0 for an unseen key, so the first assessment of a type
            // stores 1.
            vulnerabilityUsages[key] = vulnerabilityUsages.GetValueOrDefault(key) + 1;
        }

        // Pairs each policy with each of its assessment type rules, then counts the pairs per type
        // id. A policy with two rules for one type therefore adds 2.
        var policyUsages = (
            from p in PolicyMan.AllPolicies
            from a in p.AssessmentTypeRules
            select (Policy: p, Rule: a)
        ).GroupBy(a => a.Rule.AssessmentType.AssessmentType_Id)
       .ToDictionary(k => k.Key, v => v.Count());

        // This is true only when Inactive parses as true. Null, "False", "All" and unparseable
        // text all give false.
        var showingInactive = bool.TryParse(this.Inactive, out var i) && i;
        // Inactive types are fetched too; rows are filtered and classed by Active_Indicator below.
        var assessmentTypes = DB.PgvdAssessmentTypes_GetPgvdAssessmentTypes(IncludeInactive_Indicator: true);

        // Both sets start full and hold the values that no active type covers yet. CVSS has 101
        // values: 0.0, 0.1, …, 10.0.
        var pvrsRange = new HashSet<int> { 1, 2, 3, 4, 5 };
        var cvssRange = new HashSet<decimal>(Enumerable.Range(0, 101).Select(r => r * 0.1m));

        // False sorts before true, so inactive types come first. Within each group, types are
        // ordered by their PVRS list text.
        foreach (var assessmentType in assessmentTypes.OrderBy(t => t.Active_Indicator).ThenBy(t => t.AutoAssess_Pvrs_Csv))
        {
            // Unless "All" is selected, a row is skipped when its active flag equals
            // showingInactive. For example, "True" skips active rows, and null or "False" skips
            // inactive rows.
            if (this.Inactive != "All" && (bool)assessmentType.Active_Indicator == showingInactive)
                continue;

            // A PVRS list takes precedence over a CVSS range for the label. "1,2" shows as
            // "Categories 1,2" and "3" as "Category 3". A type with neither is shown as "Manual
            // Only".
            var autoAssessment = (assessmentType.AutoAssess_Pvrs_Csv != null || assessmentType.AutoAssess_CVSS_Range != null)
                ? (assessmentType.AutoAssess_Pvrs_Csv == null
                    ? new InfoBlock(InfoBlockType.Validating, "CVSS " + assessmentType.AutoAssess_CVSS_Range) { Solid = false }
                    : new InfoBlock(InfoBlockType.Validating, (assessmentType.AutoAssess_Pvrs_Csv.Contains(',') ? "Categories" : "Category") + " " + assessmentType.AutoAssess_Pvrs_Csv) { Solid = false }
                )
                : new InfoBlock(InfoBlockType.Warning, "Manual Only ") { Solid = false };

            // Only rows that passed the filter reach this point, so the two sets reflect the
            // active types shown under the current filter.
            if (assessmentType.Active_Indicator)
            {
                // A PVRS range is preferred. The CVSS range is removed only when the type has no
                // PVRS range.
                if (assessmentType.PvrsAssessmentRange.HasValue)
                {
                    pvrsRange.RemoveWhere(assessmentType.PvrsAssessmentRange.Value.Contains);
                }
                else if (assessmentType.CvssAssessmentRange.HasValue)
                {
                    cvssRange.RemoveWhere(assessmentType.CvssAssessmentRange.Value.Contains);
                }
            }

            // The result is typed as object so the cell can hold either plain text or an italic
            // element.
            var expiration = assessmentType.Expiration_Days.HasValue ? (object)$"expire after {assessmentType.Expiration_Days} days" : new I("no default expiry");

            object overriddenUsage = !policyUsages.TryGetValue(assessmentType.AssessmentType_Id, out var usageCount) ? new I("not overridden") : new InfoBlock(InfoBlockType.Assessing, $"overridden by {usageCount} {(usageCount == 1 ? "policy" : "policies")}") { Solid = false };
            // This reuses usageCount from the policy lookup. The cell links to the vulnerability
            // list for this type name.
            object usage = !vulnerabilityUsages.TryGetValue(assessmentType.AssessmentType_Id, out usageCount) ? new I("not used") : new A(ListVulnerabilitiesPage.BuildUrl(assessmentType.AssessmentType_Name), $"{usageCount} vulnerabilities");

            // The name cell opens the edit page as a modal. The delete button targets the same
            // type id.
            var tableRow = new AhTableRow(
                new A(new VulnerabilityAssessmentTypeBlock { AssessmentTypeName = assessmentType.AssessmentType_Name, CustomColor = assessmentType.Color }) { Href = EditAssessmentTypePage.BuildUrl(assessmentType.AssessmentType_Id) }.ToModalLink(
                    table
                ),
                autoAssessment,
                expiration,
                usage,
                overriddenUsage,
                new SmallDeleteButton(DeleteAssessmentTypePage.BuildUrl(assessmentType.AssessmentType_Id))
            );

            // Active rows get an empty class and inactive rows get "inactive", so the two can be
            // told apart.
            tableRow.Classes.Add(assessmentType.Active_Indicator ? string.Empty : "inactive");
            
            table.AddRow(tableRow);
        }

        // No row survived the filter. The message says "inactive" only when Inactive is exactly
        // "True", so "All" and the default both say "active".
        if (table.Body.Rows.Count == 0)
        {
            table.AddRow(
                new AhTableRow(
                    new AhTableCell("There are no " + (this.Inactive == true.ToString() ? "inactive" : "active") + " assessment types.")
                    {
                        // Spans all six header columns.
                        ColumnSpan = 6
                    }
                )
            );
        }

        // The filter ties the select to the table under the key "Inactive", the same name as the
        // query property.
        this.HeadContent.Add(new SimpleFilter(table) {
            { "Inactive", activeStatusSelect}
        });

        // The same select is also placed in the banner's Status section.
        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title, new BannerSection("Status", activeStatusSelect)),
            new ContentContainer(
                new TabsAndButtonContainer(
                    new SolidTabs(
                        new Tab(new A(BuildUrl(), "Assessment Types"), selected: true),
                        new Tab(new A(VulnerabilityManagementPage.BuildUrl(), "Vulnerability Databases"), selected: false)
                    ),
                    new MultiButtonLink(
                        new A(EditAssessmentTypePage.BuildUrl(null), "Create Custom Assessment Type").ToModalLink(),
                        new A(ReassessVulnerabilitiesPage.BuildUrl(), "Reassess All Vulnerabilities").ToModalLink()
                    )
                ),
                this.GetWarnings(pvrsRange, cvssRange),
                new Div(table) { Class = "border-box"}
            )
        );
    }

    protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/administration/assessments/listassessmenttypespage.cs.css"));

    /// <summary>
    /// Lazily yields zero to two boxes: a licensing notice for free or invalid licenses, then at
    /// most one range warning.
    /// </summary>
    private IEnumerable<InfoBox> GetWarnings(HashSet<int> pvrsRange, HashSet<decimal> cvssRange)
    {
        if (LicensingInformation.IsFreeEditionOrInvalid)
        {
            yield return new CuteInfoBox("ProGet Free Does Not Support Scoped- or Overridden Assessments", "Normally, you'd be able to override an assessment on an individual vulnerability, which would allows \nyou to \"triage\" high-severity vulnerabilities. You'd also be able to apply an assessment to a scope, such as\na Feed or Project. However, those require a paid license.", "no-good.svg")
            {
                BoxType = InfoBoxType.Invalid,
            };
        }

        // Both sets still hold values, so neither PVRS nor CVSS is fully covered by active types.
        if (cvssRange.Count > 0 && pvrsRange.Count > 0)
        {
            yield return InfoBox.Error(
                new H2("Missing Assessment Ranges"),
                new P("The assessment types below do not cover the full range of vulnerability ratings, \nwhich means that some vulnerabilities will be unassessed. Make sure your ranges\ncover at one of the rating systems:"),
                new Ul(
                    new Li("Option 1: PVRS Categories (1 through 5)"),
                    new Li("Option 2: CVSS Scores (0.0 to 10.0)")
                )
            );
        }
        else if (pvrsRange.Count < 5 && cvssRange.Count < 101)
        {
            yield return new CuteInfoBox(
                new H2("WARNING: Mixed Assessment Ranges"),
                new P("The assessment types below use a mix of PVRS categories and CVSS scores. \nHowever, the PVRS category will be prioritized, which means the assessment types \nusing a CVSS score range will not be automatically assigned."),
                "no-good.svg"
            );
        }
    }
}
