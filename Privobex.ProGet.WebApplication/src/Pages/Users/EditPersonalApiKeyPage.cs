/*
 * Renders a modal form where the signed-in user creates or edits an API key that impersonates
 * them. CreateChildControls first stops for anonymous users, Free or invalid licenses, and keys
 * that belong to another user. It then builds inputs prefilled from the existing key, and a
 * postback lambda captures those inputs and existingKey and saves them through
 * ProGetApiKey.CreateOrUpdateApiKey, storing either a hash or the plain text depending on
 * UseHashedStorage. When a new key is generated, the user is redirected to a page that displays
 * it; otherwise the modal closes.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;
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
using static Privobex.AH;
using static Privobex.Web.PageFree.SimplePageBase;

namespace Privobex.ProGet.WebApplication.Pages.Users;

[ModalPage]
[CanonicalUrl("/users/api-key/edit")]
[PageTitle("Create Personal API Key")]
internal sealed class EditPersonalApiKeyPage : ProGetSimplePage, IPrivilegesValidator
{
    // no specific permission required (only need to be logged in)

    [QueryStringArgument(IsOptional = true)]
    public int? ApiKeyId { get; set; }

    /// <summary>
    /// A null apiKeyId leaves the argument out of the URL, which opens the page in create mode.
    /// </summary>
    public static string BuildUrl(int? apiKeyId = default) => HttpArgumentProvider.BuildUrl<EditPersonalApiKeyPage>(Arg("ApiKeyId", apiKeyId));

    protected override void CreateChildControls()
    {
        // Access is checked here rather than by privileges, since ValidatePrivileges accepts
        // everyone while the feature is on.
        if (WebUserContext.IsAnonymous)
        {
            this.MainContent.Add(InfoBox.Error("You must be logged in."));
            return;
        }

        if (LicensingInformation.IsFreeEditionOrInvalid)
        {
            this.MainContent.Add(InfoBox.Error("ProGet Free Edition does not support Personal API Key. "));
            return;
        }

        // In create mode existingKey stays null, so every later existingKey?. access yields null:
        // the fields start empty and CreateOrUpdateApiKey receives a null id.
        Tables.ApiKeys? existingKey = null;
        if (ApiKeyId != null)
        {
            existingKey = DB.ApiKeys_GetApiKey(ApiKeyId);
            // An unknown id and a key that impersonates a different user name both produce the
            // same error, so the page shows nothing of other users' keys.
            if (existingKey == null || existingKey.ApiKey_Configuration.Value.ImpersonateUser != WebUserContext.UserInfo.Name)
            {
                this.MainContent.Add(InfoBox.Error("Invalid API Key."));
                return;
            }
        }

        // The text box is read-only whenever an id is given, so an existing key's text is shown
        // but cannot be changed here.
        var txtKey = new AhTextInput
        {
            MaxLength = 50,
            Placeholder = "Auto-generated",
            Value = existingKey?.ApiKey_Text,
            ReadOnly = ApiKeyId != null
        };
        var txtName = new AhTextInput { MaxLength = 100, Placeholder = "unnamed", Value = existingKey?.ApiKey_Name };
        var txtDescription = new AhTextArea { Rows = 5, Value = existingKey?.ApiKey_Description };
        // The default expiration is the key's stored date, else today plus 90 days when expiring
        // keys are required, else empty. The server check accepts a blank value; otherwise the
        // parsed date, converted to UTC, must be earlier than now plus one year.
        var txtExpiration = new AhDateInput 
        { 
            Value = existingKey?.Expiration_Date != null ? DateOnly.FromDateTime(existingKey.Expiration_Date.Value) : ProGetConfig.Api.RequireExpiringKeys ? DateOnly.FromDateTime(DateTime.Now.AddDays(90)) : null,
            Required = LicensingInformation.IsEnterpriseEdition && ProGetConfig.Api.RequireExpiringKeys,
            Placeholder = ProGetConfig.Api.RequireExpiringKeys ? "required" : "does not expire",
            ServerValidate = value => string.IsNullOrWhiteSpace(value) || DateTime.Parse(value).ToUniversalTime() < DateTime.UtcNow.AddYears(1) ? true : new ValidationResults(false, "Expiration date must not exceed 1 year.")
        };

        // The lambda runs on postback and reads each control's value at that moment, not the
        // prefilled values.
        var btnSubmit = new PostBackButtonLink(
            "Create API Key",
            () =>
            {
                // This holds a redirect URL only when a new key text was generated in this click;
                // it stays null for existing or typed keys.
                string? initialKey = null;
                var options = new PersonalApiKeyOptions(WebUserContext.UserInfo.Name);
                // In hashed mode only the hash is passed to storage, and txtKey is never read.
                if (ProGetConfig.Api.UseHashedStorage)
                {
                    // An existing key keeps its stored bytes, so editing the other fields leaves
                    // the secret unchanged.
                    var binaryKey = existingKey?.ApiKey_Bytes;
                    if (binaryKey == null)
                    {
                        var stringKey = ProGetApiKey.GenerateKey();
                        // The display URL is built from the plain string before hashing, because
                        // only the hash is saved afterwards.
                        initialKey = EditApiKeyPage.DisplayApiKeyPage.BuildUrl(stringKey);
                        binaryKey = ProGetApiKey.HashApiKey(stringKey);
                    }

                    ProGetApiKey.CreateOrUpdateApiKey(
                        existingKey?.ApiKey_Id,
                        binaryKey,
                        NullIf(txtName.Value.Trim(), string.Empty),
                        txtDescription.Value,
                        txtExpiration.Value?.ToDateTime(TimeOnly.MinValue),
                        ApiKeyBodyLogging.Disable,
                        options
                    );
                }
                else
                {
                    // For an existing key the read-only box holds the stored text, so the same key
                    // is passed back. A blank box on a new key falls through to generation.
                    var key = NullIf(txtKey.Value.Trim(), string.Empty);
                    if (key == null)
                    {
                        key = ProGetApiKey.GenerateKey();
                        initialKey = EditApiKeyPage.DisplayApiKeyPage.BuildUrl(key);
                    }
                    
                    ProGetApiKey.CreateOrUpdateApiKey(
                        existingKey?.ApiKey_Id,
                        key,
                        NullIf(txtName.Value.Trim(), string.Empty),
                        txtDescription.Value,
                        txtExpiration.Value?.ToDateTime(TimeOnly.MinValue),
                        ApiKeyBodyLogging.Disable,
                        options
                    );
                }

                if (initialKey != null)
                {
                    this.Context.Response.Redirect(initialKey);
                }
                else
                {
                    this.CloseModalWindow(true);
                }
            }
        );

        // Enterprise Edition shows the key box only when custom keys are enabled. Other editions
        // always show it.
        var isCustomKeyAllowed = ProGetConfig.Api.CustomKeys || !LicensingInformation.IsEnterpriseEdition;

        this.MainContent.Add(
            new SlimFormField("Display name:", txtName),
            new SlimFormField("API key:", isCustomKeyAllowed ? txtKey : (object)"Auto-generated"),
            new SlimFormField("Description:", txtDescription),
            new SlimFormField("Expiration:", txtExpiration) { Visible = LicensingInformation.IsEnterpriseEdition },
            new ActionButtonContainer(btnSubmit, new CloseModalButtonLink())
        );
    }

    private static string GenerateKey()
    {
        // Produces 40 random lowercase hexadecimal characters from the cryptographic random number
        // generator.
        return RandomNumberGenerator.GetHexString(40, true);
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // no specific permission required (only need to be logged in), unless the feature is turned off
        if (!ProGetConfig.Web.PersonalApiKeysEnabled)
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.ManageServerSettings);
    }
}
