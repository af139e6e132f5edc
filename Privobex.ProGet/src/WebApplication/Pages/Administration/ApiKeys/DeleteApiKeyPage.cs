/*
 * Shows a modal asking the user to confirm deleting one API key, chosen by an id in the query
 * string and open only to users with the Administer task. The key is looked up first: if none is
 * found the modal closes at once, otherwise it shows a warning and a postback button whose handler
 * deletes the key and then closes the modal.
 */
using System.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

[ModalPage]
[CanonicalUrl("/administration/api-keys/delete")]
[PageTitle("Delete API Key")]
[SecuredTaskRequired(ProGetSecuredTask.Administer)]
internal sealed class DeleteApiKeyPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int ApiKeyId { get; set; }

    /// <summary>
    /// The id is the only argument in the URL, so it must match the ApiKeyId property name that the
    /// page reads back.
    /// </summary>
    public static string BuildUrl(int apiKeyId) => HttpArgumentProvider.BuildUrl<DeleteApiKeyPage>(Arg(nameof(ApiKeyId), apiKeyId));

    protected override void CreateChildControls()
    {
        var key = DB.ApiKeys_GetApiKey(this.ApiKeyId);
        // With no matching key, nothing is rendered, so the delete button can never act on an id
        // that no longer exists.
        if (key == null)
        {
            this.CloseModalWindow();
            return;
        }

        var deleteButton = new PostBackButtonLink("Delete API Key", () =>
        {
            // Runs only when the button posts back, and deletes by the id from the query string
            // rather than by the fetched key object.
            DB.ApiKeys_DeleteApiKey(this.ApiKeyId);
            this.CloseModalWindow();
        })
        {
            Class = "button solid red",
        };

        this.MainContent.Add(
            global::Privobex.Web.Controls.InfoBox.Warning(
                new P("Deleting this API key may remove third-party access to the ProGet API. To restore access, you may create a new key.")
            ),
            new ActionButtonContainer(
                deleteButton,
                new CloseModalButtonLink()
            )
        );
    }
}
