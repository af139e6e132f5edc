/*
 * Renders the licensing administration page. Each render first clears the configuration and
 * licensing caches, then branches on the edge-node flag. An edge node gets a summary of its
 * settings and a link to ConfigureEdgeNodePage. Any other instance gets tabs and a form showing
 * the key, its status, type, trial edition, expiration, activation code and activation status.
 * Each field's visibility and colour comes from the flags on LicensingInformation.Current. Links
 * open the change-key and activate modals. An Ajax action toggles the trial between Enterprise and
 * Basic features.
 */
using System;
using Privobex.Licensing;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Licensing;

using Web = Privobex.Web;

[PageTitle("Licensing & Activation")]
[SecuredTaskRequired(ProGetSecuredTask.ManageGlobalConfiguration)]
[LicenseNotRequired]
[CanonicalUrl("/administration/licensing")]
internal sealed class LicensingOverviewPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<LicensingOverviewPage>();

    private void CreateChildControlsForEdgeNode()
    {
        // Shows an italic fallback when a setting is null or empty and the stored text otherwise.
        // An empty EdgeNodeName therefore shows the machine name in italics.
        static ISimpleControl emif(string text, string emptyText)
        {
            if (string.IsNullOrEmpty(text))
                return new I(emptyText);
            else
                return new LiteralHtml(text, true);
        }

        this.MainContent.AhAdd(
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(
                InfoBox.Info(
                    new H2("This instance of ProGet is configured as an Edge Node."),
                    new P("When configured as an Edge Node, this instance of ProGet will be able to pull packages, container images, and assets from another ProGet Edge Hub instance. Nearly all other functionality, including adding packages to feeds using the API, will be disabled."),

                    new Ul(
                        new Li("Instance name: ", emif(ProGetConfig.Licensing.EdgeNodeName, Environment.MachineName)),
                        new Li("Category: ", emif(ProGetConfig.Licensing.EdgeNodeCategory, "not set")),
                        new Li("Subcategory: ", emif(ProGetConfig.Licensing.EdgeNodeSubcategory, "not set"))
                    ),

                    new ActionButtonContainer(
                        new ButtonLink(ConfigureEdgeNodePage.BuildUrl(), "Change Settings").ToModalLink(true)
                    )
                )
            )
        );
    }

    protected override void CreateChildControls()
    {
        // Clearing both caches first means values changed in the modals show up when the page
        // refreshes after they close.
        ProGetConfig.InvalidateCache();
        LicensingInformation.FlushCache();

        // Returning early leaves out the key, trial and activation fields, so an edge node shows
        // only its edge settings.
        if (ProGetConfig.Licensing.EdgeNode)
        {
            this.CreateChildControlsForEdgeNode();
            return;
        }

        var keyDetails = LicensingInformation.Current;

        // The default text stays in place when there is no key or the key has no expiry date. With
        // no key, the Expiration field is hidden anyway.
        var expires = "never expires";
        if (keyDetails.LicenseKey != null)
            if (keyDetails.LicenseKey.ExpiresDate.HasValue)
                expires = keyDetails.LicenseKey.ExpiresDate.Value.ToShortDateString();

        var key = ProGetConfig.Licensing.Key;

        this.MainContent.AhAdd(
            new SimpleAdministrationBanner(this.Title),

            new ContentContainer(
                new HollowTabs(
                    new Tab("Licensing & Activation", LicensingOverviewPage.BuildUrl(), true),
                    new Tab("Violations", Pages.Violations.ViolationsListPage.BuildUrl(), false),
                    new Tab("API Rate Limits", RateLimitsPage.BuildUrl(), false)
                ),

                new Div(
                    new SlimFormField(
                        "License key:",
                        AH.CoalesceString(ProGetConfig.Licensing.Key, "none"),
                        " ",
                        new ModalHyperLink { InnerText = "[change]", Href = ChangeLicenseKeyPage.BuildUrl() }
                    ),

                    new SlimFormField(
                        "License status:",
                        new InfoBlock((LiteralHtml)keyDetails.LicenseKeyStatusDescription)
                        {
                            Solid = false,
                            BlockType = keyDetails.IsLicenseKeyValid && !keyDetails.IsLicenseKeyExpired
                                ? Web.Controls.InfoBlockType.Success
                                : Web.Controls.InfoBlockType.Error
                        }
                    ),

                    new SlimFormField(
                        "License type:",
                        FormatLicenseType(keyDetails.LicenseKey)
                    )
                    {
                        Visible = keyDetails.LicenseKey != null
                    },

                    new SlimFormField(
                        "Trial features:",
                        (ProGetConfig.Licensing.EnterpriseTrial ? "Enterprise Edition Features " : "Basic Edition Features "),
                        new ActionHyperLink(ActionHandlerDirective.Create(ChangeTrialType), "[change]")
                        {
                            RefreshOnClose = true
                        }
                    )
                    {
                        // With no key, the null-conditional yields null, which never equals Trial,
                        // so the field stays hidden.
                        Visible = keyDetails.LicenseKey?.LicenseType == ProGetLicenseType.Trial
                    },

                    new SlimFormField(
                        "Expiration:",
                        expires
                    )
                    {
                        Visible = keyDetails.LicenseKey != null
                    },

                    new SlimFormField(
                        "Activation code:",
                        new AhTextArea { ReadOnly = true, Value = keyDetails.ActivationCode, Rows = 5 }
                    )
                    {
                        // The activation code field is left out when the code is null, empty or
                        // only whitespace.
                        Visible = !string.IsNullOrWhiteSpace(keyDetails.ActivationCode)
                    },

                    new SlimFormField(
                        "Activation status:",
                        new InfoBlock((LiteralHtml)keyDetails.ActivationCodeStatusDescription)
                        {
                            Solid = false,
                            BlockType = keyDetails.IsActivationCodeValid
                                ? Web.Controls.InfoBlockType.Success
                                : keyDetails.InActivationGracePeriod
                                    ? Web.Controls.InfoBlockType.Warning
                                    : Web.Controls.InfoBlockType.Error
                        },
                        new Span(
                            " ",
                            new ModalHyperLink { InnerText = "[activate]", Href = AutoActivatePage.BuildUrl(), Class = "inlineButton", RefreshOnClose = true }
                        )
                        {
                            // The [activate] link shows only when activation is not valid and the
                            // key is both valid and unexpired. A valid, unexpired but unactivated
                            // key shows the link; an expired key does not.
                            Visible = !keyDetails.IsActivationCodeValid && keyDetails.IsLicenseKeyValid && !keyDetails.IsLicenseKeyExpired
                        }
                    )
                )
                {
                    Class = "border-box"
                }
            )
        );
    }

    /// <summary>
    /// Arms are tried in order and the first match wins. A Full key with HighAvailability and an
    /// EdgeNodeServerCount of 3 reads "ProGet Enterprise Edge Hub (up to 3 nodes)", and with a
    /// count of 0 it reads "ProGet Enterprise". A Full key with both HighAvailability and
    /// LoadBalancing set still reads "ProGet Enterprise", because the HighAvailability arms come
    /// first. Any other license type falls through to "Unknown".
    /// </summary>
    private static string FormatLicenseType(ProGetLicenseKey key) => key switch
    {
        { LicenseType: ProGetLicenseType.Free } => "ProGet Free",
        { LicenseType: ProGetLicenseType.Trial } => "ProGet Trial",
        { LicenseType: ProGetLicenseType.Full, HighAvailability: true, EdgeNodeServerCount: > 0 } => $"ProGet Enterprise Edge Hub (up to {key.EdgeNodeServerCount} nodes)",
        { LicenseType: ProGetLicenseType.Full, HighAvailability: true } => "ProGet Enterprise",
        { LicenseType: ProGetLicenseType.Full, LoadBalancing: true } => "ProGet Load Balanced",
        { LicenseType: ProGetLicenseType.Full } => "ProGet Basic",
        null => string.Empty,
        _ => "Unknown",
    };


    /// <summary>
    /// Each call flips the stored trial edition. The calling link has RefreshOnClose set, so the
    /// page redraws with the new label.
    /// </summary>
    [AjaxMethod]
    private static void ChangeTrialType()
    {
        ProGetConfig.Licensing.EnterpriseTrial = !ProGetConfig.Licensing.EnterpriseTrial;
    }
}
