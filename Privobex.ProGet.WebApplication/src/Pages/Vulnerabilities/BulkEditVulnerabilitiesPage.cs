/*
 * Shows a modal that applies one assessment choice to each vulnerability whose id is in the query
 * string, and can add one comment to each. CreateChildControls checks the operation and the
 * privilege, then builds a type dropdown and a comment box. It wires a Save postback that walks
 * the selected ids one by one and then closes the modal. ListVulnerabilitiesPage links here with
 * the "assess" operation.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Vulnerabilities;

[ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
[PageTitle("Assess Vulnerability")]
[CanonicalUrl("/vulnerabilities/bulk-edit")]
internal sealed class BulkEditVulnerabilitiesPage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public string Operation { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public int[] Values { get; set; } = [];

    public static string BuildUrl(string operation) =>
        HttpArgumentProvider.BuildUrl<BulkEditVulnerabilitiesPage>(Arg(nameof(Operation), operation));
    protected override void CreateChildControls()
    {
        // Only "assess" is accepted, and a missing operation also throws, so the Visible checks
        // further down are always true for any request that reaches them.
        if (this.Operation == "assess")
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.AssessVulnerability);
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(this.Operation));
        }

        // With an empty selection only an error is shown and no form is built, so Save can never
        // run over zero ids.
        if (this.Values.Length == 0)
        {
            this.MainContent.Add(InfoBox.Error("No vulnerabilities were selected."));
            return;
        }

        // This Select is deferred and never materialized. Each enumeration, in the titles field
        // and again in the Save handler, re-runs one lookup per id.
        var vulnerabilities = this.Values.Select(id => DB.PgvdVulnerabilities_GetVulnerability(id).PgvdVulnerabilities_Extended);

        // The "(unassessed)" option has an empty value. Every other option carries an assessment
        // type id as text, ordered by type name.
        var ddlType = new Select2(
            Enumerable.Concat(
                new[] { new Option("(unassessed)", string.Empty) },
                DB.AssessmentTypes_GetAssessmentTypes().OrderBy(t => t.AssessmentType_Name).Select(t => new Option(t.AssessmentType_Name, t.AssessmentType_Id.ToString()))
            )
        );

        var txtComment = new AhTextArea { Placeholder = "none", Rows = 4 };

        var b = new PostBackButtonLink(
            "Save",
            () =>
            {
                foreach (var v in vulnerabilities)
                {
                    // A null result means no type was chosen, so any existing assessment is
                    // removed; otherwise the parsed id becomes the new type.
                    var assessmentType = AH.ParseInt(ddlType.SelectedValue);
                    if (assessmentType == null)
                    {
                        // Vulnerabilities that have no assessment are left untouched when
                        // clearing.
                        if (v.PgvdAssessments_Id != null)
                        {
                            DB.PgvdVulnerabilities_DeleteAssessment(v.PgvdAssessments_Id);
                        }
                    }
                    else
                    {
                        // The current assessment id, if any, is passed along with the new type,
                        // the current UTC time and the signed-in user's name.
                        DB.PgvdVulnerabilities_CreateAssessment(v.Pgvd_Id, assessmentType, DateTime.UtcNow, null, WebUserContext.UserInfo.Name, assessmentId: v.PgvdAssessments_Id);
                        // A comment is written only in the branch where a type is chosen, so
                        // choosing unassessed ignores the comment box; whitespace-only text is
                        // also skipped.
                        var comment = txtComment.Value?.Trim();
                        if (!string.IsNullOrEmpty(comment))
                        {
                            DB.PgvdVulnerabilities_CreateOrUpdateComment(v.Pgvd_Id, comment, WebUserContext.UserInfo.Name, DateTime.UtcNow, null);
                        }
                    }
                }

                this.CloseModalWindow(true);
            }
        );

        this.MainContent.Add(
            new SlimFormField("Operation:", $"Bulk {this.Operation}: {this.Values.Length} vulnerabilities"),
            new SlimFormField("Titles:", vulnerabilities.Select((v, i) => new Span(i == 0 ? "" : ", ", v.PgvdId_Text))),
            new SlimFormField("Type:", ddlType) { Visible = this.Operation == "assess" },
            new SlimFormField("Comment:", txtComment) { Visible = this.Operation == "assess" },
            new ActionButtonContainer(b, new CloseModalButtonLink())
        );
    }

    /// <summary>
    /// Left empty because the privilege check depends on Operation and is done in
    /// CreateChildControls instead.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
