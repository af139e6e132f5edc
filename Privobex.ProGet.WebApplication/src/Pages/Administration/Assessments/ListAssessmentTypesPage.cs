/*
 * Administration page that lists every assessment type with its configuration and usage. It loads
 * the types with their vulnerability counts and counts the policy rules that refer to each type.
 * It renders one table row per type showing auto-assess range, default expiry, vulnerability usage
 * and policy usage. Each row has a modal link to the edit page and a delete button. Above the
 * table, an info box explains assessments, warns when the license is free, edge node or invalid,
 * and offers a button to create a type.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Policies;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Assessments;

[PageTitle("Manage Assessment Types")]
[CanonicalUrl("/administration/assessment-types")]
[SecuredTaskRequired(ProGetSecuredTask.ManageVulnDbConfiguration)]
internal sealed class ListAssessmentTypesPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListAssessmentTypesPage>();

    protected override void CreateChildControls()
    {
        var types = DB.PgvdVulnerabilities_GetStatisticsAssessmentTypes();

        var ahTable = new AhTable(
            new AhTableHeaderRow("Assessment Type", "Automatic Assessment", "Default Expiry", "Vulnerability Usage", "Policy Usage", ""));

        // Every policy's assessment type rules are flattened and counted per type id, so a policy
        // with two rules for one type counts twice. Types with no rules are absent from the
        // dictionary.
        var policyUsage = PolicyMan.AllPolicies.SelectMany(p => p.AssessmentTypeRules.Select(a => (Policy: p, Rule: a)))
            .GroupBy(a => a.Rule.AssessmentType.AssessmentType_Id)
            .ToDictionary(k => k.Key, v => v.Count());

        foreach (var type in types)
        {
            // Without a range the cell reads "Not configured", and otherwise it shows the stored
            // range string.
            var auto = type.AutoAssess_CVSS_Range == null ? new InfoBlock(InfoBlockType.Information, "Not configured") { Solid = false } : new InfoBlock(InfoBlockType.Success, $"Score is {type.AutoAssess_CVSS_Range}") { Solid = false };
            var expiration = type.Expiration_Days != null ? (object)$"expire after {type.Expiration_Days} days" : new I("no default expiry");
            // A missing key shows "not overridden". A count of 1 reads "overridden by 1 policy"
            // and 3 reads "overridden by 3 policies". The cast gives both branches a common type.
            var policyCount = policyUsage.TryGetValue(type.AssessmentType_Id, out var count) ? new InfoBlock(InfoBlockType.Warning, $"overridden by {count} {(count == 1 ? "policy" : "policies")}") { Solid = false } : (Element)new I("not overridden");
            // A count of zero or below shows "not used".
            var vulnerabilityUsage = (type.AssessmentType_Count > 0) ? new InfoBlock(InfoBlockType.Information, $"used by {type.AssessmentType_Count} vulnerabilities") { Solid = false } : (Element)new I("not used");

            // The name cell opens EditAssessmentTypePage for this id as a modal link tied to the
            // table. The last cell links to the delete page for the same id.
            ahTable.AddRow(new AhTableRow(
                new A(new VulnerabilityAssessmentStatus(type)) { Href = EditAssessmentTypePage.BuildUrl(type.AssessmentType_Id) }.ToModalLink(ahTable),
                auto,
                expiration,
                vulnerabilityUsage,
                policyCount,
                new SmallDeleteButton(DeleteAssessmentTypePage.BuildUrl(type.AssessmentType_Id))
            ));
        }

        // The free edition warning paragraph renders only when IsFreeEditionEdgeNodeOrInvalid is
        // true. The create button opens the edit page with no id.
        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(

                InfoBox.Info(
                    new P(
                        "Many vulnerabilities – even so-called \"severe\" ones – will never have any impact on your applications. ProGet allows you to assess vulnerabilities with an assessment type (Ignore, Warn, Severe, etc.) that will control whether the package is compliant or not. See ",
                        PrivobexDocsLink.VulnerabilityScanningAndBlocking("Vulnerability Scanning and Blocking"), " to learn more."
                    ),
                    new P(new InfoBlock(InfoBlockType.Warning, " ProGet Free Edition does not support vulnerability assessments. Although you can edit these assessment types, you can't really use them. ") {  Solid = false}) { Visible = Licensing.LicensingInformation.IsFreeEditionEdgeNodeOrInvalid },
                    new ActionButtonContainer(
                        new ButtonLink(EditAssessmentTypePage.BuildUrl(), "Create Custom Assessment Type").ToModalLink()
                    )
                ),
                ahTable
            )
        );
    }
}
