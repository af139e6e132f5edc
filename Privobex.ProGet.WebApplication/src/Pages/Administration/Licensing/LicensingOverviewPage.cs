/*
 * Shows this instance's licensing state to users who hold the security-management task. It is
 * marked as not needing a license. Each render first clears the configuration and licensing
 * caches, so the values shown are read fresh. An edge node gets only a summary of its node name
 * and categories plus a link to change them. Any other instance gets tabs and rows for the key,
 * its status, type, trial features, expiry, activation code and activation status, and several
 * rows are hidden when no key is loaded or the row doesn't apply. A static AJAX method flips the
 * trial edition setting.
 */
using System;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Violations;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Licensing
{
    [LicenseNotRequired]
    [PageTitle("Licensing & Activation")]
    [CanonicalUrl("/administration/licensing")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    internal sealed class LicensingOverviewPage : ProGetSimplePage
    {
        public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<LicensingOverviewPage>();

        private void CreateChildControlsForEdgeNode()
        {
            // Shows the fallback text in italics when the value is null or empty, and otherwise
            // shows the value itself. For example, an unset edge node name shows the machine name
            // in italics.
            static ISimpleControl emif(string text, string emptyText) => string.IsNullOrEmpty(text) ? new SimpleHtml.I(emptyText) : new LiteralHtml(text, true);

            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title),
                new ContentContainer(
                    InfoBox.Info(
                        new SimpleHtml.H2("This instance of ProGet is configured as an Edge Node."),
                        new SimpleHtml.P("When configured as an Edge Node, this instance of ProGet will be able to pull packages, container images, and assets from another ProGet Edge Hub instance. Nearly all other functionality, including adding packages to feeds using the API, will be disabled."),
                        new SimpleHtml.Ul(
                            new SimpleHtml.Li("Instance name: ", emif(ProGetConfig.Licensing.EdgeNodeName, Environment.MachineName)),
                            new SimpleHtml.Li("Category: ", emif(ProGetConfig.Licensing.EdgeNodeCategory, "not set")),
                            new SimpleHtml.Li("Subcategory: ", emif(ProGetConfig.Licensing.EdgeNodeSubcategory, "not set"))
                        ),
                        new ActionButtonContainer(
                            new ButtonLink(ConfigureEdgeNodePage.BuildUrl(), "Change Settings").ToModalLink(isPrimary: true)
                        )
                    )
                )
            );
        }

        protected override void CreateChildControls()
        {
            // Both caches are cleared before anything is read, so changes made in the modal pages
            // linked below (several refresh this page when they close) appear on the next render.
            ProGetConfig.InvalidateCache();
            LicensingInformation.FlushCache();

            // An edge node gets only the short summary, and the early return skips the full
            // licensing view.
            if (ProGetConfig.Licensing.EdgeNode)
            {
                this.CreateChildControlsForEdgeNode();
                return;
            }

            var details = LicensingInformation.Current;

            // This default stays when the key has no ExpiresDate. It also stays when there is no
            // key, but the Expiration row is hidden in that case.
            string expirationDate = "never expires";
            if (details.LicenseKey is not null)
            {
                // ToShortDateString formats the date in the current culture.
                if (details.LicenseKey.ExpiresDate.HasValue)
                    expirationDate = details.LicenseKey.ExpiresDate.Value.ToShortDateString();
            }

            // License status shows as Information only when the key is valid and not expired, and
            // as Error otherwise. Activation status shows as Information when the code is valid,
            // Warning during the activation grace period, and Error otherwise. The [activate] link
            // appears only when the code is invalid while the key is valid and not expired.
            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title),
                new ContentContainer(
                    new HollowTabs(
                        new Tab("Licensing & Activation", BuildUrl(), selected: true),
                        new Tab("Violations", ViolationsListPage.BuildUrl(), selected: false),
                        new Tab("API Rate Limits", RateLimitsPage.BuildUrl(), selected: false)
                    ),
                    new SlimFormField("License key:",
                        AH.CoalesceString(ProGetConfig.Licensing.Key, "none"),
                        " ",
                        new ModalHyperLink
                        {
                            InnerText = "[change]",
                            Href = ChangeLicenseKeyPage.BuildUrl()
                        }
                    ),
                    new SlimFormField("License status:", new InfoBlock(details.LicenseKeyStatusDescription)
                    {
                        Solid = false,
                        BlockType = details.IsLicenseKeyValid && !details.IsLicenseKeyExpired ? InfoBlockType.Information : InfoBlockType.Error
                    }),
                    new SlimFormField("License type:", FormatLicenseType(details.LicenseKey))
                    {
                        Visible = details.LicenseKey is not null
                    },
                    new SlimFormField("Trial features:",
                        ProGetConfig.Licensing.EnterpriseTrial ? "Enterprise Edition Features " : "Basic Edition Features ",
                        new ActionHyperLink(ActionHandlerDirective.Create(ChangeTrialType), "[change]") { RefreshOnClose = true })
                    {
                        // With no key, the null-conditional gives null, which never equals Trial,
                        // so the row stays hidden.
                        Visible = details.LicenseKey?.LicenseType == ProGetLicenseType.Trial
                    },
                    new SlimFormField("Expiration:", expirationDate) { Visible = details.LicenseKey is not null },
                    new SlimFormField("Activation code:", new AhTextArea() { ReadOnly = true, Value = details.ActivationCode, Rows = 5 })
                    {
                        // Hidden when the activation code is null, empty or only whitespace.
                        Visible = !string.IsNullOrWhiteSpace(details.ActivationCode)
                    },
                    new SlimFormField("Activation status:",
                        new InfoBlock(details.ActivationCodeStatusDescription)
                        {
                            Solid = false,
                            BlockType = details.IsActivationCodeValid
                                ? InfoBlockType.Information
                                : details.InActivationGracePeriod
                                ? InfoBlockType.Warning
                                : InfoBlockType.Error
                        },
                        new SimpleHtml.Span(
                            " ",
                            new ModalHyperLink
                            {
                                InnerText = "[activate]",
                                Href = AutoActivatePage.BuildUrl(),
                                Class = "inlineButton",
                                RefreshOnClose = true
                            }
                        ) { Visible = !details.IsActivationCodeValid && details.IsLicenseKeyValid && !details.IsLicenseKeyExpired }
                    )
                )
            );
        }

        /// <summary>
        /// Maps a key to its display label, and a null key gives an empty string. Enterprise keys
        /// are checked in this order: high availability with a positive edge node count, then high
        /// availability alone, then load balancing, then neither. For example, high availability
        /// with 3 edge nodes gives "ProGet Enterprise Edge Hub (up to 3 nodes)", and high
        /// availability with 0 nodes gives "ProGet Enterprise". Any other license type gives
        /// "Unknown".
        /// </summary>
        private static string FormatLicenseType(ProGetLicenseKey key)
        {
            return key switch
            {
                null => string.Empty,
                _ when key.LicenseType == ProGetLicenseType.Free => "ProGet Free",
                _ when key.LicenseType == ProGetLicenseType.Trial => "ProGet Trial",
                _ when key.LicenseType == ProGetLicenseType.Enterprise => key.HighAvailability && key.EdgeNodeServerCount > 0
                    ? $"ProGet Enterprise Edge Hub (up to {key.EdgeNodeServerCount} nodes)"
                    : key.HighAvailability
                    ? "ProGet Enterprise"
                    : key.LoadBalancing
                    ? "ProGet Load Balanced"
                    : "ProGet Basic",
                _ => "Unknown"
            };
        }
        /// <summary>
        /// Each call inverts the stored trial edition flag, so two clicks bring it back to where it
        /// started. The calling link refreshes the page on close, so the row label updates.
        /// </summary>
        [AjaxMethod]
        private static void ChangeTrialType() => ProGetConfig.Licensing.EnterpriseTrial = !ProGetConfig.Licensing.EnterpriseTrial;
    }
}
