/*
 * Provides a modal page for editing the API security settings held in ProGetConfig.Api. Checkboxes
 * start from the current settings. Without an Enterprise license, every option except personal
 * keys is disabled and shown in its fixed state, and a warning is displayed. On Save, turning
 * hashing on first rewrites every plain-text key with its hash. The handler then writes all five
 * settings and closes the modal.
 */
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

[ModalPage]
[PageTitle("Configure API Access")]
[CanonicalUrl("/administration/api-keys/config-security")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
internal sealed class ConfigureAPIAccessPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureAPIAccessPage>();

    protected override void CreateChildControls()
    {
        // This counts the keys whose plain text is still stored, and the number is quoted in the
        // hashing warning.
        var unhashedKeyCount = DB.ApiKeys_GetApiKeys().ApiKeys.Where(k => k.ApiKey_Text != null).Count();
        var isEnterprise = LicensingInformation.IsEnterpriseEdition;

        // On a non-Enterprise license, hashing is displayed unchecked while pseudo-keys,
        // non-expiring keys and custom keys are displayed checked, regardless of the saved values.
        var chkUseHashedStorage = new AhCheckboxInput("Use cryptographic hashing instead of plain text") { Checked = ProGetConfig.Api.UseHashedStorage && isEnterprise, Disabled = !isEnterprise };
        var chkPseudo = new AhCheckboxInput("Allow pseudo-keys (i.e. «username»:«password»)") { Checked = ProGetConfig.Api.PseudoKeysEnabled || !isEnterprise, Disabled = !isEnterprise };
        var chkNonExpiring = new AhCheckboxInput("Allow non-expiring keys") { Checked = !ProGetConfig.Api.RequireExpiringKeys || !isEnterprise, Disabled = !isEnterprise };
        var chkPersonalKeys = new AhCheckboxInput("Enable Personal API Keys") { Checked = ProGetConfig.Api.PersonalKeysEnabled };
        var chkCustomKeys = new AhCheckboxInput("Allow creation of custom (insecure) API Keys") { Checked = ProGetConfig.Api.CustomKeys || !isEnterprise, Disabled = !isEnterprise };

        if (!isEnterprise)
        {
            this.MainContent.Add(InfoBox.Warning("A ProGet Enterprise license is required to configure and use API Security options. You can ", PrivobexDotComLinks.FreeTrialAtMyPrivobex("request a trial license at My.Privobex.com"), " to enable these features."));
        }

        this.MainContent.Add(
            new SlimFormField(
                "Storage options:",
                chkUseHashedStorage,
                new SimplePageControl(new Hideable(InfoBox.Warning($"This will permanently remove {unhashedKeyCount} plain-text values; you will be unable to see the keys again."))
                {
                    Hideable.ShowIfChecked(chkUseHashedStorage)
                })
                {
                    // The warning is rendered only while hashing is off and at least one
                    // plain-text key exists. Hideable then reveals it only while the hashing
                    // checkbox is ticked.
                    Visible = !ProGetConfig.Api.UseHashedStorage && unhashedKeyCount > 0
                }
            ),
            new SlimFormField(
                "User options:",
                new Div(chkPersonalKeys)
            ),
            new SlimFormField(
                "Convenience options:",
                new Div(chkPseudo),
                new Div(chkNonExpiring),
                new Div(chkCustomKeys)
            ),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    // Hashing runs only when the setting goes from off to on, so saving again with
                    // hashing already on leaves keys untouched.
                    if (!ProGetConfig.Api.UseHashedStorage && chkUseHashedStorage.Checked)
                    {
                        //need to hash all existing text-based keys.
                        foreach (var key in DB.ApiKeys_GetApiKeys().ApiKeys)
                        {
                            if (key.ApiKey_Text != null)
                            {
                                // The key's tasks are reloaded so that the rewrite below keeps the
                                // same task list.
                                var tasks = DB.ApiKeys_GetApiKeyTasks(key.ApiKey_Id);
                                var hash = ApiKey.HashApiKey(key.ApiKey_Text);

                                // The key is rewritten under its own id, keeping its description,
                                // configuration, name, tasks and expiration date, and supplying
                                // the hash with a null password.
                                DB.ApiKeys_CreateOrUpdateApiKey<Tables.ApiKeyTasks>(
                                    password: null,
                                    key.ApiKey_Description,
                                    key.ApiKey_Configuration.WriteToXml(),
                                    key.ApiKey_Name,
                                    tasks,
                                    key.Expiration_Date,
                                    hash,
                                    key.ApiKey_Id
                                );
                            }
                        }
                    }
                    // The settings are written only after the hashing loop, so a failing database
                    // call there leaves every setting unchanged.
                    ProGetConfig.Api.UseHashedStorage = chkUseHashedStorage.Checked;
                    ProGetConfig.Api.PseudoKeysEnabled = chkPseudo.Checked;
                    // The checkbox means "allow non-expiring", so the stored requirement is its
                    // negation.
                    ProGetConfig.Api.RequireExpiringKeys = !chkNonExpiring.Checked;
                    ProGetConfig.Api.PersonalKeysEnabled = chkPersonalKeys.Checked;
                    ProGetConfig.Api.CustomKeys = chkCustomKeys.Checked;
                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
