/*
 * Confirms and deletes one stored credential, chosen by the CredentialId query-string argument.
 * The row is read lazily and used only for the title. When no row is found, the page renders no
 * content at all. The red delete button's postback handler deletes by id, closes the modal and
 * refreshes the page that opened it.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Credentials;

[ModalPage(MinimumWidth = 500)]
[CanonicalUrl("/administration/credentials/delete")]
[SecuredTaskRequired(ProGetSecuredTask.ManageCredentials)]
internal sealed class DeleteCredentialPage : ProGetSimplePage
{
    /// <summary>
    /// The lookup is deferred until Value is first read in CreateChildControls. The query-string
    /// property can only be set after the constructor has run, so querying in the constructor would
    /// use the default id 0. The loaded value is then cached for this page instance.
    /// </summary>
    private readonly Lazy<Data.Tables.Credentials?> credential;

    public DeleteCredentialPage()
    {
        this.credential = new Lazy<Data.Tables.Credentials?>(() => DB.Credentials_GetCredential(this.CredentialId));
    }

    [QueryStringArgument]
    public int CredentialId { get; set; }

    public static string BuildUrl(int credentialId) => HttpArgumentProvider.BuildUrl<DeleteCredentialPage>(Arg(nameof(CredentialId), credentialId));

    protected override void CreateChildControls()
    {
        var credential = this.credential.Value;
        // An unknown or already deleted id leaves the modal empty, with neither a warning nor
        // buttons.
        if (credential == null)
            return;

        this.Title = "Delete " + credential.Credential_Name + " Credential";

        var linkDelete = new PostBackButtonLink
        {
            InnerText = "Delete Credential",
            Click = () =>
            {
                // The delete goes by the id from the query string, not by the loaded row.
                DB.Credentials_DeleteCredential(this.CredentialId);
                this.CloseModalWindow(refreshParent: true);
            }
        };
        // The "red" class styles the button as destructive.
        linkDelete.Classes.Add("red");

        this.MainContent.Add(
            InfoBox.Warning("Deleting credentials is permanent and will affect plans that reference them."),
            new ActionButtonContainer(
                linkDelete,
                new CloseModalButtonLink()
            )
        );
    }
}
