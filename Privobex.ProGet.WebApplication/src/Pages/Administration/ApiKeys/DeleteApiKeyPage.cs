/*
 * Shows a modal page that confirms deletion of one API key, named by a required ApiKeyId query
 * argument. If no key has that id, the modal closes at once. Otherwise the page shows a warning, a
 * red delete button whose postback removes the key and closes the modal, and a cancel button.
 */
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

[ModalPage]
[CanonicalUrl("/administration/api-keys/delete")]
[PageTitle("Delete API Key")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
internal sealed class DeleteApiKeyPage : ProGetSimplePage
{
    [QueryStringArgument]
    public int ApiKeyId { get; set; }

    public static string BuildUrl(int apiKeyId) => BuildUrl<DeleteApiKeyPage>(Arg("ApiKeyId", apiKeyId));

    protected override void CreateChildControls()
    {
        var apiKey = DB.ApiKeys_GetApiKey(this.ApiKeyId);

        if (apiKey == null)
        {
            // Returning right after closing keeps the page from building a delete button for a key
            // that does not exist.
            this.CloseModalWindow();
            return;
        }

        var deleteButton = new PostBackButtonLink(
            "Delete API Key",
            () =>
            {
                // The id comes from the record loaded when the page was built, captured by this
                // closure.
                DB.ApiKeys_DeleteApiKey(apiKey.ApiKey_Id);
                this.CloseModalWindow();
            }
        )
        {
            Class = "button solid red"
        };

        this.MainContent.Add(
            InfoBox.Warning(new P("Deleting this API key may remove third-party access to the ProGet API. To restore access, you may create a new key.")),
            new ActionButtonContainer(
                deleteButton,
                new CloseModalButtonLink()
            )
        );
    }
}
