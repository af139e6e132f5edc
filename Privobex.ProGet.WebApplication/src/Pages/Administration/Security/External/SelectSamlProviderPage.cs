/*
 * Shows a modal that warns that SAML sign-on needs setup outside this server (and, outside the
 * Enterprise edition, won't be used at log-in), then lists the provider configuration pages to
 * pick from. Each pick-list item links through the BuildUrl of its target page, so this page keeps
 * no state of its own.
 */
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.Licensing;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External
{
    [PageTitle("Choose SAML Provider"), ModalPage]
    [CanonicalUrl("/administration/security/select-saml-provider")]
    [SecuredTaskRequired(ProGetSecuredTask.AdministerSecurity)]
    internal sealed class SelectSamlProviderPage : ProGetSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<SelectSamlProviderPage>();
        }

        protected override void CreateChildControls()
        {
            // Stays empty on Enterprise, so the warning then has no extra sentence.
            var enterprise = string.Empty;

            if (!LicensingInformation.IsEnterpriseEdition)
            {
                enterprise = "It's also a ProGet Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in in ProGet Basic or ProGet Free editions.";
            }

            this.MainContent.Add(InfoBox.Warning("SAML & Single Sign-on is an advanced feature, and requires additional configuration outside of ProGet. " + enterprise + "Learn more about how to use and configure this feature in our ", PrivobexDocsLink.Saml("SAML & Single Sign-on"), " documentation."));

            // The PingID entry opens on the instructions tab because its BuildUrl defaults to step
            // 1. The last item appears only while SAML is disabled and an SSO endpoint is already
            // stored, which is the same endpoint check the toggle page makes before it allows the
            // switch.
            var pickList = new PickList
            (
                new PickListItem(ConfigureSamlAzureAdAuthenticationPage.BuildUrl(), "Entra ID (Azure AD) SAML Provider", "Configure ProGet to use Entra ID (Azure AD) Single Sign-On."),
                new PickListItem(ConfigureSamlPingIdAuthenticationPage.BuildUrl(), "PingID SAML Provider", "Configure ProGet to use PingID Single Sign-On."),
                new PickListItem(ConfigureSamlAuthenticationPage.BuildUrl(true), "Custom/Other SAML Provider", "Enable a custom SAML provider."),
                new PickListItem(ToggleSamlAuthenticationPage.BuildUrl(), "Enable Existing SAML Provider", "Re-enable existing SAML provider.") { Visible = !ProGetConfig.Web.SAMLAuthenticationEnabled && !string.IsNullOrWhiteSpace(ProGetConfig.Saml.SSOEndpoint) }
            );

            AhControls.Add
            (
                this.MainContent,
                pickList,
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
