/*
 * Modal confirmation page for rotating the API key named by the ApiKeyId query argument. On
 * postback it has ProGetApiKey rotate the key and redirects to the page that shows the new key;
 * Cancel closes the modal. Access is checked through IPrivilegesValidator instead of an attribute,
 * so the owner of a personal key can rotate it without the general right to manage API keys.
 */
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

[ModalPage]
[CanonicalUrl("/administration/api-keys/rotate")]
[PageTitle("Rotate API Key")]
internal sealed class RotateApiKeyPage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int? ApiKeyId { get; set; }

    public static string BuildUrl(int? apiKeyId) => HttpArgumentProvider.BuildUrl<RotateApiKeyPage>(Arg("ApiKeyId", apiKeyId));

    protected override void CreateChildControls()
    {
        // A lookup that returns null ends in a 404 before any content is built.
        var apiKey = DB.ApiKeys_GetApiKey(ApiKeyId) ?? throw new HttpException(404, "API Key not found");
        // A key without a name is shown by id, for example "(id=42)".
        var apiKeyName = apiKey.ApiKey_Name ?? $"(id={apiKey.ApiKey_Id})";

        this.MainContent.AhAdd(
            InfoBox.Warning(
                new H2("Are you sure you want to rotate the key for \"", new B(apiKeyName), "\"?"),
                new P("This will generate a new API key for \"", new B(apiKeyName), "\", but it will not change its permissions or clear its history."),
                new P("Any clients using the current key will stop working until they’re updated with the new one.")
            ),
            new ActionButtonContainer(
                new PostBackButtonLink("Rotate Key", () =>
                {
                    // The key is rotated by id during the postback, and the browser is then sent
                    // to the display page with the new key.
                    var newApiKey = ProGetApiKey.RotateApiKey(apiKey.ApiKey_Id);
                    this.Context.Response.Redirect(DisplayApiKeyPage.BuildUrl(newApiKey, true));
                })
                {
                    Color = ButtonColor.Red,
                    Solid = true
                },
                new CloseModalButtonLink("Cancel")
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // The owner of a personal key may rotate it from their own key page; any other key needs
        // the right to manage API keys.
        var apiKey = DB.ApiKeys_GetApiKey(ApiKeyId);
        // The owner shortcut needs personal keys enabled, a signed-in user, and a key whose
        // impersonated user name equals the current user's name.
        if (ProGetConfig.Web.PersonalApiKeysEnabled && !WebUserContext.IsAnonymous && apiKey?.ApiKey?.ImpersonateUser == WebUserContext.UserInfo.Name)
            return;

        // Every other request is checked against the ManageApiKeys task.
        WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageApiKeys);
    }
}
