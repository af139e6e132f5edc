/*
 * Renders a two-tab modal that sets up SAML sign-on against a PingID application. The first tab
 * gives setup steps built around this server's SAML callback URL. The second tab collects the
 * entity ID, metadata URL and attribute names. Saving fetches and parses the identity provider
 * metadata from that URL, writes the endpoint, certificates and attributes into ProGetConfig.Saml,
 * turns SAML authentication on, clears the security and configuration caches and closes the modal.
 * The callback URL comes from GetProGetBaseUrl, which uses the configured base URL when one is set
 * and otherwise rebuilds one from the current request and its forwarded headers.
 */
using System.Security.Cryptography.X509Certificates;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.Layout;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External
{
    [PageTitle("Configure PingID Authentication"), ModalPage(Height = 600, Width = 720)]
    [CanonicalUrl("/administration/security/external/configure-saml-ping-id")]
    [SecuredTaskRequired(ProGetSecuredTask.AdministerSecurity)]
    internal sealed class ConfigureSamlPingIdAuthenticationPage : ProGetSimplePage
    {
        /// <summary>
        /// Read from the query string and optional, so it is 0 when absent; only 1 and 2 mark a tab
        /// as active, so any other value leaves both tabs inactive.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int Step { get; set; }

        /// <summary>
        /// Step defaults to 1, so links from the provider selector open on the instructions tab;
        /// the Next button on that tab calls this with 2.
        /// </summary>
        public static string BuildUrl(int step = 1)
        {
            return HttpArgumentProvider.BuildUrl<ConfigureSamlPingIdAuthenticationPage>(
                Arg(nameof(Step), step)
            );
        }

        protected override void CreateChildControls()
        {
            // Both tabs are built on every request, and Step only decides which one starts active.
            var tabs = new TabbedContainer
                (
                    new TabbedContent
                    (
                        new Privobex.Web.Controls.Layout.Tab("Instructions", "#", this.Step == 1) { ID = "step1_tab" },
                        Step1()
                    ),
                    new TabbedContent
                    (
                        new Privobex.Web.Controls.Layout.Tab("Configuration", "#", this.Step == 2) { ID = "step2_tab" },
                        Step2()
                    )
                );

            // The Init call is added after the tabs; its function comes from the script registered
            // in AddSideBySideResources.
            AhControls.Add
            (
                this.MainContent,
                tabs,
                new JavascriptBlock("ConfigureSamlPingIdAuthenticationPage.Init();")
            );
        }

        /// <summary>
        /// Builds the instructions tab: edition and SSL warnings when they apply, the setup steps
        /// that show the callback URL, and a Next button linking to step 2 of this page.
        /// </summary>
        private List<ISimpleControl> Step1()
        {
            var res = new List<ISimpleControl>();

            // Editions other than Enterprise still get the full form, with only a warning that the
            // saved settings won't be used at log-in.
            if (!LicensingInformation.IsEnterpriseEdition)
            {
                res.Add(InfoBox.Warning("SAML & Single Sign-on is a ProGet Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in in ProGet Basic or ProGet Free editions."));
            }

            // GetProGetBaseUrl always ends with a slash, so appending needs no separator; with no
            // configured base URL and no current request the result is just "/saml-acs-callback".
            var callbackUrl = this.GetProGetBaseUrl() + "saml-acs-callback";

            // The check runs on the computed URL, so an http base and the relative
            // "/saml-acs-callback" from the no-request fallback both raise this warning.
            if (!callbackUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                res.Add(InfoBox.Warning("PingID Single Sign-on requires ProGet to be configured to use SSL connections."));
            }

            // The warnings appear above the instructions because they were added to res before
            // this call appends the steps and buttons.
            AhControls.Add
            (
                res,
                new Div(
                    InfoBox.Info("ProGet supports using PingID's SAML provider to log into ProGet's UI."),
                    new P("To prepare PingID to work with ProGet:"),
                    new Ol(
                        new Li("In the PingOne Console, navigate to the ", new I("Connections"), " tab"),
                        new Li("Click on ", new I("\"+ Application\""),
                        new Ol(
                            new Li("Choose ", new I("\"Web App\"")),
                            new Li("Choose Connection Type ", new I("\"SAML\"")),
                            new Li("Enter ", new I("\"ProGet\""), " for the name"),
                            new Li("Add an ACS URL of \"", new I(callbackUrl), "\""),
                            new Li("Specify an ", new B("Entity ID"), ", this will be used in the ProGet configuration"))),
                        new Li("Verify the ", new I(new B("application is enabled")), ", they are disabled by default"),
                        new Li("Navigate to the ", new I("Configuration"), " sub tab and copy the ", new B("IDP Metadata URL"),", you will need this in the ProGet configuration")
                    ),
                    new P("For more advanced configurations, see our ", PrivobexDocsLink.PingIdSaml("PingID Single Sign-on"), " documentation.")
                ),
                new ActionButtonContainer(
                    new ButtonLink(BuildUrl(2), "Next »") { ID = "btnStep1OfTheNext" },
                    new CloseModalButtonLink())
                { Classes = { "fixed" } }
            );

            return res;
        }

        /// <summary>
        /// Builds the configuration tab; the Save callback captures the inputs and reads their
        /// posted values when the button is clicked.
        /// </summary>
        private List<ISimpleControl> Step2()
        {
            var res = new List<ISimpleControl>();

            // Entity ID and metadata URL are marked required; the three attribute inputs may be
            // left blank to take the defaults applied in Save.
            var txtIssuer = new AhTextInput
            {
                Required = true,
                Placeholder = "PingID's ENTITY ID"
            };

            var txtFederationMetadataUrl = new AhTextInput
            {
                Required = true,
                Placeholder = "IDP Metadata URL"
            };

            var txtDisplayNameAttr = new AhTextInput
            {
                Placeholder = "(Optional) Use the default value"
            };

            var txtEmailAttr = new AhTextInput
            {
                Placeholder = "(Optional) Use the default value"
            };

            var txtGroupAttr = new AhTextInput
            {
                Placeholder = "(Optional) Use the default value"
            };

            var chkMapGroups = new AhCheckboxInput("Map SAML groups to ProGet groups");

            // Stays hidden until a save fails; the catch block then shows it with the exception
            // message, so the user can correct the inputs and save again.
            var ctlError = new InfoBox
            {
                BoxType = InfoBoxType.Error,
                Visible = false
            };

            var ctlSave = new PostBackButtonLink("Save", async () =>
            {
                try
                {
                    // The metadata is fetched first, so if the URL can't be fetched or parsed,
                    // nothing in the SAML configuration has been changed yet.
                    var result = await SAML.ParseXmlMetadataFromUrlAsync(txtFederationMetadataUrl.Value!);

                    ProGetConfig.Saml.SSOEndpoint = result.SsoEndpoint;
                    // The RawData bytes of each public key become one Base64 string, so the stored
                    // array has one entry per key found in the metadata.
                    ProGetConfig.Saml.X509Certificates = result.PublicKeys.Select(k => Convert.ToBase64String(k.RawData)).ToArray();

                    ProGetConfig.Saml.Issuer = txtIssuer.Value;
                    // Blank or whitespace-only input falls back to a default: "  " stores
                    // "Formatted", while "name" is stored as typed; the email and groups fields
                    // follow the same rule with their own defaults.
                    ProGetConfig.Saml.DisplayNameAttribute = string.IsNullOrWhiteSpace(txtDisplayNameAttr.Value) ? "Formatted" : txtDisplayNameAttr.Value;
                    ProGetConfig.Saml.EmailAttribute = string.IsNullOrWhiteSpace(txtEmailAttr.Value) ? "Email Address" : txtEmailAttr.Value;
                    ProGetConfig.Saml.GroupsAttribute = string.IsNullOrWhiteSpace(txtGroupAttr.Value) ? "Groups" : txtGroupAttr.Value;
                    ProGetConfig.Saml.MapGroups = chkMapGroups.Checked;

                    // Saving always enables SAML, even if it was turned off earlier on the toggle
                    // page.
                    ProGetConfig.Web.SAMLAuthenticationEnabled = true;
                    // Both caches are cleared only after every write, so later requests read the
                    // new settings instead of cached ones.
                    WebSecurity.ClearCache();
                    ProGetConfig.InvalidateCache();

                    this.CloseModalWindow(true);
                }
                catch (Exception ex)
                {
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new P("There was an error configuring SAML authentication: " + ex.Message));
                }
            });

            AhControls.Add
            (
                res,
                ctlError,
                new SlimFormField("Entity ID:", txtIssuer) { HelpText = "The Entity ID you supplied when configuring your application/connection." },
                new SlimFormField("IDP Metadata URL:", txtFederationMetadataUrl) 
                { 
                    HelpText = new LiteralHtml("The IDP Metadata URL for your application.  This can be found on your <i>Configuration</i> sub-tab in your PingID application.  <br/><br/>It is typically:<br/>\"<code>https://auth.pingone.com/{environment-id}/saml20/metadata/{application-id}</code>\" <br/> where environment-id is found on the <i>Settings</i> tab and application-id is found on your <i>Connections</i> tab.")
                },
                new SlimFormField("Display name attribute:", txtDisplayNameAttr) { HelpText = new LiteralHtml("The SAML attribute that represents the ProGet display name.<br/><br/>Defaults to: \"Formatted\"")},
                new SlimFormField("Email attribute:", txtEmailAttr) { HelpText = new LiteralHtml("The SAML attribute that represents the user's email address.<br/><br/>Defaults to: \"Email Address\"")},
                new SlimFormField("Group attribute:", new Div(txtGroupAttr), new Div(chkMapGroups)) { HelpText = new LiteralHtml("The SAML attribute that represents the user's groups.<br/><br/>Defaults to: \"Groups\"")},
                new ActionButtonContainer(
                    ctlSave,
                    new CloseModalButtonLink())
            );

            return res;
        }

        /// <summary>
        /// Returns a base URL that always ends with one slash: the configured BaseUrl when set,
        /// otherwise one rebuilt from the current request, otherwise the relative "/".
        /// </summary>
        private string GetProGetBaseUrl()
        {
            var baseUrl = ProGetConfig.Web.BaseUrl;

            // When BaseUrl is set, the else branch trims every trailing slash and adds exactly
            // one, e.g. "host/proget//" becomes "host/proget/".
            if (string.IsNullOrEmpty(baseUrl))
            {
                var req = AhHttpContext.Current?.Request;
                if (req != null)
                {
                    var coreUrl = req.Url;
                    // The X-Forwarded-* headers let the host, port and scheme that a reverse proxy
                    // exposes stand in for the ones this server received.
                    var forwardedHost = req.Headers["X-Forwarded-Host"];
                    var forwardedPort = AH.ParseInt(req.Headers["X-Forwarded-Port"]);
                    var forwardedProto = req.Headers["X-Forwarded-Proto"];

                    var host = AH.CoalesceString(forwardedHost, coreUrl.Host);
                    var scheme = AH.CoalesceString(forwardedProto, coreUrl.Scheme);
                    // When the forwarded port is null, the port of the request URL is used.
                    int port = forwardedPort ?? coreUrl.Port;

                    var builder = new UriBuilder(scheme, host, port);

                    // For example, https on 443 or http on 80 is a default port; setting Port to
                    // -1 drops ":443" from the text while the address stays the same.
                    if (builder.Uri.IsDefaultPort)
                    {
                        // Inefficient? Yes, but this only runs at config and only when there's
                        // a default port being used. The Uri is correct, we just want to strip
                        // the unnecessary :port from the Url.
                        builder.Port = -1;
                    }

                    baseUrl = builder.ToString();
                    // The slash is added only when the builder's text lacks one, so the result
                    // never ends in two.
                    if (!baseUrl.EndsWith("/"))
                        baseUrl += "/";
                }
                else
                {
                    // Without a current request there is nothing to build from, so a relative root
                    // is returned and the https check in Step1 fails.
                    baseUrl = "/";
                }

            }
            else
                baseUrl = baseUrl.TrimEnd('/') + "/";

            return baseUrl;
        }

        protected override void AddSideBySideResources()
        {
            // Supplies the ConfigureSamlPingIdAuthenticationPage.Init function that
            // CreateChildControls calls.
            this.IncludeClientResource(new Privobex.Web.ClientResources.JavascriptResource("/pages/administration/security/external/configuresamlpingidauthenticationpage.cs.js"));
        }
    }
}
