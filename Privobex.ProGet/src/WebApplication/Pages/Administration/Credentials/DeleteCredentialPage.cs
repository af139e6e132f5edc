/*
 * Confirmation modal that permanently deletes one credential, chosen by the required CredentialId
 * query value. The record is looked up lazily to get its name for the title. If no record exists,
 * nothing is rendered. The red post-back button deletes the record by id and closes the modal,
 * refreshing the page that opened it.
 */
using System;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using CredentialsEntity = Privobex.ProGet.Data.Tables.Credentials;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Credentials;

[ModalPage(MinimumWidth = 500)]
[CanonicalUrl("/administration/credentials/delete")]
[SecuredTaskRequired(ProGetSecuredTask.ManageCredentials)]
internal sealed class DeleteCredentialPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int CredentialId { get; set; }

    public static string BuildUrl(int credentialId) => HttpArgumentProvider.BuildUrl<DeleteCredentialPage>(Arg("CredentialId", credentialId));

    /// <summary>
    /// The lambda reads CredentialId when Value is first accessed, not in the constructor.
    /// </summary>
    private readonly Lazy<CredentialsEntity?> credential;
    public DeleteCredentialPage()
    {
        this.credential = new Lazy<CredentialsEntity?>(() => DB.Credentials_GetCredential(this.CredentialId));
    }
    protected override void CreateChildControls()
    {
        var cred = this.credential.Value;
        // A missing record leaves the page empty, with no title and no delete button.
        if (cred == null)
            return;

        this.Title = "Delete " + cred.Credential_Name + " Credential";

        var btn = new PostBackButtonLink
        {
            InnerText = "Delete Credential",
        };
        btn.Classes.Add("red");
        btn.Click = () =>
        {
            // Deletes by the query id rather than by the loaded entity.
            DB.Credentials_DeleteCredential(this.CredentialId);
            // refreshParent reloads the opening page so that its table no longer lists the deleted
            // credential.
            this.CloseModalWindow(refreshParent: true);
        };

        this.MainContent.Add(
            InfoBox.Warning("Deleting credentials is permanent and will affect plans that reference them."),
            new ActionButtonContainer(btn, new CloseModalButtonLink())
        );
    }
}
