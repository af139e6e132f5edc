/*
 * Modal page for editing the API security settings held in ProGetConfig.Api. It loads the current
 * settings into checkboxes; without an Enterprise license, the enterprise-only boxes are disabled
 * and display the permissive choice. On Save, if hashed storage is being switched on, each key
 * that still has a plain-text value is rewritten with its hash before the settings are stored. The
 * modal then closes and refreshes its parent.
 */
#nullable disable
using Privobex.ProGet.Data;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

[ModalPage]
[CanonicalUrl("/administration/api-keys/config-security")]
[SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
[PageTitle("Configure API Access")]
internal sealed class ConfigureAPIAccessPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureAPIAccessPage>();

    protected override void CreateChildControls()
    {
        // Counts keys that still hold a plain-text value; this number appears in the warning about
        // values lost when switching to hashing.
        var personalKeyCount = DB.ApiKeys_GetApiKeys().ApiKeys.Where(k => k.ApiKey_Text != null).Count();

        var isEnterprise = LicensingInformation.IsEnterpriseEdition;

        // Shown checked only when the setting is on and the license allows it, so a non-Enterprise
        // install always sees hashing unchecked.
        var chkUseHashedStorage = new AhCheckboxInput("Use cryptographic hashing instead of plain text")
        {
            Checked = ProGetConfig.Api.UseHashedStorage && isEnterprise,
            Disabled = !isEnterprise,
        };

        // The convenience options use the opposite fallback: without Enterprise they display as
        // checked, the permissive state.
        var chkPseudo = new AhCheckboxInput("Allow pseudo-keys (i.e. «username»:«password»)")
        {
            Checked = ProGetConfig.Api.PseudoKeysEnabled || !isEnterprise,
            Disabled = !isEnterprise,
        };

        // Config stores RequireExpiringKeys while the box asks whether non-expiring keys are
        // allowed, so the value is negated here and again when saved.
        var chkNonExpiring = new AhCheckboxInput("Allow non-expiring keys")
        {
            Checked = !ProGetConfig.Api.RequireExpiringKeys || !isEnterprise,
            Disabled = !isEnterprise,
        };

        // This is the only option not disabled by the license check.
        var chkPersonalKeys = new AhCheckboxInput("Enable Personal API Keys")
        {
            Checked = ProGetConfig.Api.PersonalKeysEnabled
        };

        var chkCustomKeys = new AhCheckboxInput("Allow creation of custom (insecure) API Keys")
        {
            Checked = ProGetConfig.Api.CustomKeys || !isEnterprise,
            Disabled = !isEnterprise
        };

        if (!isEnterprise)
        {
            MainContent.Add(
                InfoBox.Warning(
                  "A ProGet Enterprise license is required to configure and use API Security options. You can ",
                  PrivobexDotComLinks.FreeTrialAtMyPrivobex("request a trial license at My.Privobex.com"),
                  " to enable these features."
                )
            );
        }

        this.MainContent.Add(
            new SlimFormField(
                "Storage options:",
                chkUseHashedStorage,
                new SimplePageControl(
                    new Hideable(InfoBox.Warning($"This will permanently remove {personalKeyCount} plain-text values; you will be unable to see the keys again."))
                    {
                        Hideable.ShowIfChecked(chkUseHashedStorage)
                    }
                )
                {
                    // The warning is only relevant when moving from plain text to hashed storage
                    // with at least one stored text value. The Hideable inside shows it only while
                    // the hashing box is checked.
                    Visible = !ProGetConfig.Api.UseHashedStorage && personalKeyCount > 0
                }
            ),
            new SlimFormField("User options:", new Div(chkPersonalKeys)),
            new SlimFormField("Convenience options:", new Div(chkPseudo), new Div(chkNonExpiring), new Div(chkCustomKeys)),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    // Conversion runs only on the transition from off to on; saving again with
                    // hashing already enabled skips this loop.
                    if (!ProGetConfig.Api.UseHashedStorage && chkUseHashedStorage.Checked)
                    {
                        // converting from plain-text to hashed, need to update keys
                        foreach (var key in DB.ApiKeys_GetApiKeys().ApiKeys)
                        {
                            if (key.ApiKey_Text != null)
                            {
                                // The key's tasks are re-read here so the update call can be given
                                // its description, configuration, name, tasks and expiration
                                // unchanged, with the hash and the same ApiKey_Id.
                                var tasks = DB.ApiKeys_GetApiKeyTasks(key.ApiKey_Id);
                                var hash = Privobex.ProGet.ApiKeys.ApiKey.HashApiKey(key.ApiKey_Text);

                                DB.ApiKeys_CreateOrUpdateApiKey(
                                    null,
                                    key.ApiKey_Description,
                                    key.ApiKey_Configuration.WriteToXml(),
                                    key.ApiKey_Name,
                                    tasks,
                                    key.Expiration_Date,
                                    hash,
                                    null,
                                    key.ApiKey_Id
                                );
                            }
                        }
                    }

                    // Settings are written after the key conversion loop, so UseHashedStorage
                    // becomes true only once the stored values have been rewritten.
                    ProGetConfig.Api.UseHashedStorage = chkUseHashedStorage.Checked;
                    ProGetConfig.Api.PseudoKeysEnabled = chkPseudo.Checked;
                    ProGetConfig.Api.RequireExpiringKeys = !chkNonExpiring.Checked;
                    ProGetConfig.Api.PersonalKeysEnabled = chkPersonalKeys.Checked;
                    ProGetConfig.Api.CustomKeys = chkCustomKeys.Checked;

                    // The parent page is refreshed so it reflects the new settings.
                    this.CloseModalWindow(refreshParent: true);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
