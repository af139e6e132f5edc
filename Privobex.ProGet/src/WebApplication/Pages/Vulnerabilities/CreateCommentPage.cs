/*
 * Shows a modal where a signed-in user posts a comment on the vulnerability named by PgvdId.
 * ValidatePrivileges sends anonymous users to the log-in page. The Post Comment callback stores
 * the trimmed text under the current user's name with the current UTC time, then closes the modal.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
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
    /// <summary>
    /// Required query argument; NotNull tells nullable analysis that reads of this property yield a
    /// non-null value.
    /// </summary>
    [QueryStringArgument]
    [NotNull]
    public string? PgvdId { get; set; }

    public static string BuildUrl(string pgvdId) => HttpArgumentProvider.BuildUrl<CreateCommentPage>(Arg("PgvdId", pgvdId));


    public void ValidatePrivileges()
    {
        if (WebUserContext.IsAnonymous)
        {
            this.Context.Response.Redirect(LogInPage.BuildUrl(true));
            return;
        }
    }
    protected override void CreateChildControls()
    {
        var txtComment = new AhTextArea
        {
            Rows = 5
        };
        PostBackButtonLink actionButton = new PostBackButtonLink("Post Comment", () =>
        {
            DB.PgvdComments_CreateOrUpdateComment(this.PgvdId, txtComment.Value.Trim(), WebUserContext.UserInfo.Name, DateTime.UtcNow);
            this.CloseModalWindow(true);
        });

        this.MainContent.Add(
            new SlimFormField("Comment:", txtComment),
            new ActionButtonContainer(
                actionButton,
                new CloseModalButtonLink()
            )
        );
    }
}
