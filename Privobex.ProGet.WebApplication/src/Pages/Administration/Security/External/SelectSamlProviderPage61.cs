/*
 * Shows a modal where an admin chooses which SAML provider setup page to open. A warning explains
 * that extra configuration is needed, and it adds a sentence about enterprise licensing only when
 * the license lacks enterprise features. A pick list then offers Azure AD, PingID, and custom
 * providers. A fourth item, for re-enabling an existing provider, appears only when SAML is
 * currently off but an SSO endpoint is still configured.
 */
using System;
using System.Web;
using Privobex.ProGet.Extensions;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External
{
    [ModalPage]
    [PageTitle("Choose SAML Provider")]
    [CanonicalUrl("/administration/security/select-saml-provider")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    internal sealed class SelectSamlProviderPage61 : ProGetSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SelectSamlProviderPage61>();
        protected override void CreateChildControls()
        {
            // When enterprise features are licensed this is an empty string, so the concatenated
            // warning simply omits the sentence.
            var configureSamlPageOnlyFeature = LicensingInformation.HasEnterpriseFeatures ? "" : "It's also a ProGet Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in. ";
            
            this.MainContent.Add(
                InfoBox.Warning("SAML & Single Sign-on is an advanced feature, and requires additional configuration outside of ProGet. " + 
                configureSamlPageOnlyFeature +
                "Learn more about how to use and configure this feature in our ",
                PrivobexDocsLink.Saml("SAML & Single Sign-on", null), " documentation.")
            );
            
            // The custom-provider entry passes fromSelectProvider: true to its page. The re-enable
            // entry's Visible flag requires both SAMLAuthenticationEnabled to be false and
            // SSOEndpoint to be non-blank, so a whitespace-only endpoint hides it.
            var pickList = new PickList(
                new PickListItem(ConfigureSamlAzureAdAuthenticationPage61.BuildUrl(1), "Azure AD SAML Provider", "Configure ProGet to use Azure AD Single Sign-On."),
                new PickListItem(ConfigureSamlPingIdAuthenticationPage61.BuildUrl(1), "PingID SAML Provider", "Configure ProGet to use PingID Single Sign-On."),
                new PickListItem(ConfigureSamlAuthenticationPage61.BuildUrl(fromSelectProvider: true), "Custom/Other SAML Provider", "Enable a custom SAML provider."),
                new PickListItem(ToggleSamlAuthenticationPage61.BuildUrl(), "Enable Existing SAML Provider", "Re-enable existing SAML provider.") { Visible = !(ProGetConfig.Web.SAMLAuthenticationEnabled) && !String.IsNullOrWhiteSpace(ProGetConfig.Saml.SSOEndpoint) }
            );

            this.MainContent.Add(
                pickList,
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }
}
