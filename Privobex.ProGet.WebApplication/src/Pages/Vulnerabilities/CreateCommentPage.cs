/*
 * Shows a modal where a signed-in user posts a comment on the vulnerability whose id is in the
 * query string. The modal closes once the comment is saved.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.ProGet.Web.WebApplication.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Vulnerabilities;

[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[PageTitle("Create Comment")]
[CanonicalUrl("/vulnerabilities/vulnerability/create-comment")]
internal sealed class CreateCommentPage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int VulnerabilityId { get; set; }

    public static string BuildUrl(int vulnerabilityId) =>
        HttpArgumentProvider.BuildUrl<CreateCommentPage>(Arg(nameof(VulnerabilityId), vulnerabilityId));

    public void ValidatePrivileges()
    {
        // Anonymous visitors are sent to the log-in page; no further privilege is checked here.
        if (WebUserContext.IsAnonymous)
            this.Context.Response.Redirect(LogInPage.BuildUrl(true));
    }
    protected override void CreateChildControls()
    {
        var txtComment = new AhTextArea { Rows = 5 };

        var b = new PostBackButtonLink(
            "Post Comment",
            () =>
            {
                // The trimmed text is stored with the user's name and the current UTC time,
                // through the same routine the bulk edit page uses.
                DB.PgvdVulnerabilities_CreateOrUpdateComment(this.VulnerabilityId, txtComment.Value.Trim(), WebUserContext.UserInfo.Name, DateTime.UtcNow, null);
                this.CloseModalWindow(true);
            }
        );

        this.MainContent.Add(
            new SlimFormField("Comment:", txtComment),
            new ActionButtonContainer(b, new CloseModalButtonLink())
        );
    }
}
