/*
 * Lets a signed-in user of a paid edition create or edit a personal API key that impersonates
 * their own account, in a modal form. CreateChildControls first turns away anonymous users, Free
 * or invalid licences, and key ids that don't belong to the current user. It then builds the form,
 * seeding each control from the existing key when one is loaded. The save callback captures those
 * controls and the loaded key and writes through ProGetApiKey.CreateOrUpdateApiKey. Afterwards it
 * either redirects to DisplayApiKeyPage, when it generated a new secret, or closes the modal.
 */
using Privobex.Extensibility.UserDirectories;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Users;

/// <summary>
/// generates a personal API key for the current user account
/// </summary>
[ModalPage]
[CanonicalUrl("/users/api-key/edit")]
[PageTitle("Create Personal API Key")]
internal sealed class EditPersonalApiKeyPage : ProGetSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Absent for a new key; when set, the page switches to edit mode and the key text box becomes
    /// read-only.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? ApiKeyId { get; set; }

    public static string BuildUrl(int? apiKeyId = null) => HttpArgumentProvider.BuildUrl<EditPersonalApiKeyPage>(Arg(nameof(ApiKeyId), apiKeyId));

    protected override void CreateChildControls()
    {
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

        Privobex.ProGet.Data.Tables.ApiKeys? existingKey = null;
        if (this.ApiKeyId != null)
        {
            existingKey = DB.ApiKeys_GetApiKey(this.ApiKeyId);
            // A missing key and a key impersonating someone other than the signed-in user get the
            // same error, so one user cannot open another user's key by its id.
            if ((existingKey == null) || (existingKey.ApiKey_Configuration.Value.ImpersonateUser != WebUserContext.UserInfo.Name))
            {
                this.MainContent.Add(InfoBox.Error("Invalid API Key."));
                return;
            }
        }

        var txtKey = new AhTextInput()
        {
            MaxLength = 50,
            Placeholder = "Auto-generated",
            Value = existingKey?.ApiKey_Text,
            ReadOnly = this.ApiKeyId != null
        };

        var txtName = new AhTextInput()
        {
            MaxLength = 100,
            Placeholder = "unnamed",
            Value = existingKey?.ApiKey_Name
        };
        var txtDescription = new AhTextArea()
        {
            Rows = 5,
            Value = existingKey?.ApiKey_Description
        };


        // The stored date is used when present; a new key defaults to today plus 90 days only when
        // expiring keys are required, otherwise it stays empty, meaning no expiry.
        var txtExpiration = new AhDateInput
        {
            Value = existingKey?.Expiration_Date != null ? DateOnly.FromDateTime(existingKey.Expiration_Date.Value) : (ProGetConfig.Api.RequireExpiringKeys ? (DateOnly?)DateOnly.FromDateTime(DateTime.Now.AddDays(90)) : null),
            Required = LicensingInformation.IsEnterpriseEdition && ProGetConfig.Api.RequireExpiringKeys,
            Placeholder = ProGetConfig.Api.RequireExpiringKeys ? "required" : "does not expire",
            ServerValidate = (value) =>
            {
                // Empty input passes; otherwise the date, taken as UTC, must fall before one year
                // from now, so a date 13 months ahead is rejected and one 11 months ahead passes.
                if (string.IsNullOrWhiteSpace(value) || (DateTime.Parse(value).ToUniversalTime()) < DateTime.UtcNow.AddYears(1))
                {
                    return ValidationResults.Valid;
                }

                return new ValidationResults(false, "Expiration date must not exceed 1 year.");
            }

        };

        var ctlSaveKey = new PostBackButtonLink("Create API Key", () =>
        {
            string? redirectUrl = null;
            var options = new Privobex.ProGet.ApiKeys.PersonalApiKeyOptions(WebUserContext.UserInfo.Name);

            if (ProGetConfig.Api.UseHashedStorage)
            {
                // When editing, the stored hash is reused so the secret stays the same; only a new
                // key gets a fresh secret, whose plaintext goes into the display page URL while
                // just its hash is saved.
                byte[]? apiKeyHash = existingKey?.ApiKey_Bytes;
                if (apiKeyHash == null)
                {
                    var apiKeyGenerated = ProGetApiKey.GenerateKey();
                    redirectUrl = DisplayApiKeyPage.BuildUrl(apiKeyGenerated);
                    apiKeyHash = ProGetApiKey.HashApiKey(apiKeyGenerated);
                }

                // The chosen date is stored as local midnight converted to UTC, and a blank
                // display name is saved as null.
                ProGetApiKey.CreateOrUpdateApiKey(existingKey?.ApiKey_Id, keyText: null, keyBytes: apiKeyHash, name: txtName.Value.Trim().NullIf(string.Empty), description: txtDescription.Value, expirationDate: txtExpiration.Value?.ToDateTime(TimeOnly.MinValue).ToUniversalTime(), options: options, disabled: null);
            }
            else
            {
                // A blank key box means a generated key and a redirect to show it; a typed custom
                // key is stored as entered and needs no display step.
                var apiKeyText = txtKey.Value.Trim().NullIf(string.Empty);
                if (apiKeyText == null)
                {
                    apiKeyText = ProGetApiKey.GenerateKey();
                    redirectUrl = DisplayApiKeyPage.BuildUrl(apiKeyText);
                }

                ProGetApiKey.CreateOrUpdateApiKey(existingKey?.ApiKey_Id, keyText: apiKeyText, keyBytes: null, name: txtName.Value.Trim().NullIf(string.Empty), description: txtDescription.Value, expirationDate: txtExpiration.Value?.ToDateTime(TimeOnly.MinValue).ToUniversalTime(), options: options, disabled: null);
            }


            // A redirect happens only when this callback generated the secret, the one case where
            // the user has not yet seen the key.
            if (redirectUrl != null)
            {
                this.Context.Response.Redirect(redirectUrl);
            }
            else
            {
                this.CloseModalWindow(true);
            }
        });

        // Custom key text is allowed when configuration permits it, and always outside the
        // Enterprise edition.
        bool allowCustomKey =
            ProGetConfig.Api.CustomKeys
            || !LicensingInformation.IsEnterpriseEdition;

        this.MainContent.Add(
            new SlimFormField("Display name:", txtName),
            new SlimFormField("API key:", ProGetConfig.Api.UseHashedStorage ? "cryptographically hashed" : existingKey?.ApiKey_Bytes == null ? (allowCustomKey ? (object)txtKey : "Auto-generated") : "cryptographically hashed"),
            new SlimFormField("Description:", txtDescription),
            new SlimFormField("Expiration:", txtExpiration)
            {
                Visible = LicensingInformation.IsEnterpriseEdition
            },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(RotateApiKeyPage.BuildUrl(this.ApiKeyId ?? 0), "Rotate...")
                    {
                        Color = ButtonColor.Yellow,
                        Solid = false
                    }
                )
                {
                    // Rotation is offered only for a loaded key on Enterprise, and only when
                    // custom keys are off or the key is hashed; since a loaded key is required,
                    // the 0 fallback in the rotate URL only occurs while the button is hidden.
                    Visible = (existingKey != null) && LicensingInformation.IsEnterpriseEdition && (!ProGetConfig.Api.CustomKeys || ProGetConfig.Api.UseHashedStorage || existingKey?.ApiKey_Bytes != null)
                },
                ctlSaveKey,
                new CloseModalButtonLink()
            )
        );
    }

    private static string GenerateKey() => System.Security.Cryptography.RandomNumberGenerator.GetHexString(40, true);

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // As on the list of personal keys, only administrators keep the page once the feature is
        // turned off.
        if (!ProGetConfig.Web.PersonalApiKeysEnabled)
            WebUserContext.ValidatePrivileges(ProGetSecuredTask.Administration_ConfigureProGet);
    }
}
