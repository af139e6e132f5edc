/*
 * Shows a modal that breaks a CVSS vector from the query string into its metrics. The vector must
 * parse, or the request ends with a 404; the raw vector then becomes the title, and CvssMetrics
 * renders the parsed score.
 */
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security.Scoring;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Vulnerabilities;

[ModalPage]
[CanonicalUrl("/vulnerabilities/cvss-detail")]
[PageTitle("CVSS Detail")]
internal sealed class CvssScoreDetailsPage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public string? Vector { get; set; }

    public static string BuildUrl(string vector) => HttpArgumentProvider.BuildUrl<CvssScoreDetailsPage>(Arg("Vector", vector));

    protected override void CreateChildControls()
    {
        if (!CvssScore.TryParse(this.Vector, out var score))
            throw new HttpException(404, "CVSS Vector not specified");

        this.Title = this.Vector;

        this.MainContent.Add(
            new CvssMetrics(score),
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Empty, so this page adds no access check of its own.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
