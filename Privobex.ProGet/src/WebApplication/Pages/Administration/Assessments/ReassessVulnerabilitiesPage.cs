/*
 * Modal page that lets an administrator run a vulnerability reassessment now instead of waiting
 * for the scheduled job. The FromRiskProfile query flag chooses between two explanatory boxes: a
 * general one, and one worded for arriving after a risk profile change. Both name the job by its
 * scheduled task display name. The button runs the assessment inside the postback, then closes the
 * modal and refreshes the page behind it.
 */
using Privobex.ProGet.Data.Domains;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Assessments;

[CanonicalUrl("/administration/assessment-types/reassess")]
[ModalPage(Height = 400)]
[SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
[PageTitle("Reassess Vulnerabilities")]
internal sealed class ReassessVulnerabilitiesPage : ProGetSimplePage
{
    /// <summary>
    /// Defaults to false when absent from the query string, which selects the general explanation.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool FromRiskProfile { get; set; }

    public static string BuildUrl(bool? fromRiskProfile = null) => HttpArgumentProvider.BuildUrl<ReassessVulnerabilitiesPage>(Arg(nameof(FromRiskProfile), fromRiskProfile));

    protected override void CreateChildControls()
    {
        // The job's display name is looked up once and used in the text of both boxes.
        var vulDown = ScheduledTaskTypes.GetName("VulnerabilityDownloader");

        this.MainContent.Add(
            new CuteInfoBox(
                "Let's Reassess Vulnerabilities",
                new SimplePageControl(
                    new P("Vulnerabilities will be automatically reassessed during the " + vulDown + " scheduled job. ", "However, if you've updated the assessment types or made other changes, you can trigger a reassessment now."),
                    new P("Note that this may take a few minutes to complete; for more detailed logs/output, you can run the scheduled job manually.")
                ),
                "package-approval.svg"
            ) { Visible = !FromRiskProfile },
            new CuteInfoBox(
                "Your Risk Profile Has Changed",
                new SimplePageControl(
                    new P("Vulnerabilities will be automatically reassessed during the ", new B("next"), " " + vulDown + " scheduled job. ", "To apply these changes to your vulnerability assessments, you can trigger a reassessment now."),
                    new P("Note that this may take a few minutes to complete; for more detailed logs/output, you can run the scheduled job manually.")
                ),
                "package-approval.svg"
            ) { Visible = FromRiskProfile, BoxType = InfoBoxType.Info },
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Reassess All Vulnerabilities",
                    () =>
                    {
                        // The request's cancellation token is passed in so an aborted request can
                        // stop the assessment; the modal closes only after this call returns.
                        VulnerabilityMan.AssessVulnerabilities(cancellationToken: this.Context.CancellationToken);
                        this.CloseModalWindow(refreshParent: true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// The stylesheet is the one from the assessment types list page, so the two pages share the
    /// same styling.
    /// </summary>
    protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/administration/assessments/listassessmenttypespage.cs.css"));
}
