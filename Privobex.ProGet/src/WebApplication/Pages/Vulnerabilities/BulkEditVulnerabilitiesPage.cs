/*
 * Shows a modal that gives every vulnerability id passed in Values the same assessment type and,
 * optionally, the same comment. CreateChildControls checks the operation and the caller's
 * privilege first, then builds a type dropdown and a comment box. The Save callback later walks
 * the ids, deletes or writes each assessment, and stores the comment. The vulnerability records
 * come from a deferred query, so they are fetched once to render the titles and again when Save
 * runs.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Vulnerabilities;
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
    public string? Operation { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int[] Values { get; set; } = [];

    public static string BuildUrl(string operation) => HttpArgumentProvider.BuildUrl<BulkEditVulnerabilitiesPage>(Arg("Operation", operation));

    protected override void CreateChildControls()
    {
        // Only "assess" is accepted; any other operation, including a missing one, throws before
        // anything is rendered, and the privilege check here stands in for the empty
        // IPrivilegesValidator method below.
        if (Operation == "assess")
        {
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.AssessVulnerabilitys);
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(Operation));
        }

        // Matches the list page's rule for hiding bulk edit: with assessment replication on and
        // changes not pushed, the modal is asked to close.
        if (ProGetConfig.Replication.VulnAssessmentReplicationEnabled && ProGetConfig.Replication.PushChanges == false)
        {
            this.CloseModalWindow(true);
        }

        // With no ids selected, only an error box is shown and no Save button exists.
        if (this.Values.Length == 0)
        {
            this.MainContent.Add(InfoBox.Error("No vulnerabilities were selected."));
            return;
        }

        // Deferred: GetVulnerability is called again for each id every time this sequence is
        // enumerated.
        var vulnerabilities = this.Values.Select(id => VulnerabilityMan.GetVulnerability(id));

        // The "(unassessed)" option carries an empty value; the other options carry the type id as
        // text and are sorted by name.
        var ddlType = new Select2(
            new Option("(unassessed)", string.Empty),
            from a in DB.PgvdAssessmentTypes_GetPgvdAssessmentTypes(false)
            let name = a.AssessmentType_Name
            orderby name
            select new Option(name, a.AssessmentType_Id.ToString())
        );

        var txtComment = new AhTextArea
        {
            Placeholder = "none",
            Rows = 4
        };

        PostBackButtonLink actionButton = new PostBackButtonLink("Save", () =>
        {
            foreach (var v in vulnerabilities)
            {
                var origAssId = v?.GlobalAssessmentId;
                var newAssId = AH.ParseInt(ddlType.SelectedValue);

                // A null parse result means unassessed: any existing global assessment is deleted,
                // and no comment is written for that vulnerability.
                if (newAssId == null)
                {
                    if (origAssId != null)
                        DB.PgvdAssessments_DeleteAssessment(origAssId);
                    continue;
                }

                var ass = DB.PgvdAssessmentTypes_GetPgvdAssessmentTypes(true).First(a => a.AssessmentType_Id == newAssId);
                // Expiry example: a type with Expiration_Days 30 expires 30 days after the current
                // UTC time, and a null value gives no expiry.
                DB.PgvdAssessments_AssessVulnerability(v.PgvdId, null, null, ass.AssessmentType_Id, ass?.Expiration_Days is int d ? DateTime.UtcNow.AddDays(d) : null, WebUserContext.UserInfo.Name);
                var comment = txtComment.Value?.Trim();
                if (!string.IsNullOrEmpty(comment))
                {
                    DB.PgvdComments_CreateOrUpdateComment(v.PgvdId, comment, WebUserContext.UserInfo.Name, DateTime.UtcNow);
                }
            }

            this.CloseModalWindow(true);
        });

        // The Type and Comment fields are shown only for assess, the one operation that gets this
        // far.
        this.MainContent.Add(
            new SlimFormField("Operation:", $"Bulk {this.Operation}: {this.Values.Length} vulnerabilities"),
            new SlimFormField("Titles:", vulnerabilities.Select((v, i) => new Span(i == 0 ? "" : ", ", v.PgvdId))),
            new SlimFormField("Type:", ddlType) { Visible = this.Operation == "assess" },
            new SlimFormField("Comment:", txtComment) { Visible = this.Operation == "assess" },
            new ActionButtonContainer(
                actionButton,
                new CloseModalButtonLink()
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
