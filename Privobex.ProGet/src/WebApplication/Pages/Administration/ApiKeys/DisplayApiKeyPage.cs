/*
 * Shows a newly created or rotated API key, which arrives in the query string, inside a modal. The
 * Rotated flag picks the page title and the heading wording. The warning to copy the key now is
 * shown only when hashed storage is configured. Closing the modal triggers a refresh.
 */
using Privobex.ProGet.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

[ModalPage]
[CanonicalUrl("/administration/api-keys/display")]
[PageTitle("API Key Created")]
internal sealed class DisplayApiKeyPage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public string? ApiKey { get; set; }

    /// <summary>
    /// Optional, so when it is absent from the URL the property stays false and the page uses the
    /// "Created" wording.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool Rotated { get; set; }

    public static string BuildUrl(string? apiKey, bool? rotated = null) => HttpArgumentProvider.BuildUrl<DisplayApiKeyPage>(
        Arg(nameof(ApiKey), apiKey),
        Arg(nameof(Rotated), rotated)
    );

    protected override void CreateChildControls()
    {
        // Only the rotated case changes the title; otherwise the PageTitle attribute's "API Key
        // Created" stays in place.
        if (this.Rotated)
            this.Title = "API Key Rotated";

        // The heading uses the same flag, so Rotated true gives "API Key Rotated" and false gives
        // "API Key Created".
        this.MainContent.Add(
            global::Privobex.Web.Controls.InfoBox.Success(
                new H2("API Key " + (this.Rotated ? "Rotated" : "Created")),
                new P("Your new API Key is: ", new Element("code", this.ApiKey)),
                new P("Make sure to copy your API Key now. You won’t be able to see it again!") { Visible = ProGetConfig.Api.UseHashedStorage }
            ),
            new ActionButtonContainer(
                new CloseModalButtonLink() { TriggerRefresh = true }
            )
        );
    }
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
