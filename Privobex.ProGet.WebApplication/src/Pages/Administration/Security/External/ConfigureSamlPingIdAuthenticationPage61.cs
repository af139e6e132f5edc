/*
 * Renders a two-tab modal that explains how to set up a PingOne SAML web application for ProGet
 * and then stores the resulting SAML settings. Step picks the tab that starts active; the
 * instructions tab shows an ACS URL computed by GetProGetBaseUrl and warns when the license or
 * scheme is unsuitable. The configuration tab's Save postback loads the IDP metadata from the
 * given URL, writes the SSO endpoint, certificates, entity ID and attribute names into
 * ProGetConfig, enables SAML sign-in, clears both caches and closes the modal; any exception is
 * shown in an error box instead.
 */
using System;
using System.Linq;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External
{
    [Privobex.Web.PageFree.ModalPageAttribute(Width = 720, Height = 600)]
    [Privobex.Security.SecuredTaskRequiredAttribute(Privobex.Security.ProGetSecuredTask.ManageSecurity)]
    [Privobex.Web.PageFree.PageTitleAttribute("Configure PingID Authentication")]
    [Privobex.Web.PageFree.CanonicalUrlAttribute("/administration/security/external/configure-saml-ping-id61")]
    internal sealed class ConfigureSamlPingIdAuthenticationPage61 : ProGetSimplePageBase
    {
        /// <summary>
        /// Optional, so it stays 0 when absent and neither tab is flagged active by the server.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int Step { get; set; }

        public static string BuildUrl(int step = 1) => HttpArgumentProvider.BuildUrl<ConfigureSamlPingIdAuthenticationPage61>(SimplePageBase.Arg(nameof(Step), step));

        /// <summary>
        /// Both tabs are built on every request; Step only flags Instructions when 1 and
        /// Configuration when 2.
        /// </summary>
        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new TabbedContainer(
                    new TabbedContent(new Tab("Instructions", "#", this.Step == 1) { ID = "step1_tab" }, this.Step1()),
                    new TabbedContent(new Tab("Configuration", "#", this.Step == 2) { ID = "step2_tab" }, this.Step2())
                ),
                new JavascriptBlock("ConfigureSamlPingIdAuthenticationPage61.Init();")
            );
        }

        private SimpleControlCollection Step1()
        {
            var collection = new SimpleControlCollection();

            // The warning does not stop anything; the Save handler still stores the settings and
            // enables SAML without Enterprise features.
            if (!LicensingInformation.HasEnterpriseFeatures)
            {
                collection.Add(
                    InfoBox.Warning("SAML & Single Sign-on is a ProGet Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in. ")
                );
            }
            // The base URL always ends in one slash, so the callback path is appended without a
            // separator.
            var replyUrl = GetProGetBaseUrl() + "saml-acs-callback";
            // Only the scheme prefix is checked, case-insensitively; with no current request the
            // base is "/", so this warning also appears.
            if (!replyUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                collection.Add(
                    InfoBox.Warning("PingID Single Sign-on requires ProGet to be configured to use SSL connections.")
                );
            }

            // The computed ACS URL is placed in the steps so the value entered in PingOne matches
            // what this server derived.
            collection.Add(
                new Div(
                    InfoBox.Info("ProGet supports using PingID's SAML provider to log into ProGet's UI."),
                    new P("To prepare PingID to work with ProGet:"),
                    new Ol(
                        new Li(
                            "In the PingOne Console, navigate to the ", new I("Connections"), " tab"
                        ),
                        new Li(
                            "Click on ", new I("\"+ Application\""),
                            new Ol(
                                new Li("Choose ", new I("\"Web App\"")),
                                new Li("Choose Connection Type ", new I("\"SAML\"")),
                                new Li("Enter ", new I("\"ProGet\""), " for the name"),
                                new Li("Add an ACS URL of \"", new I(replyUrl), "\""),
                                new Li("Specify an ", new B("Entity ID"), ", this will be used in the ProGet configuration")
                            )
                        ),
                        new Li("Verify the ", new I(new B("application is enabled")), ", they are disabled by default"),
                        new Li("Navigate to the ", new I("Configuration"), " sub tab and copy the ", new B("IDP Metadata URL"), ", you will need this in the ProGet configuration")
                    ),
                    new P("For more advanced configurations, see our ", PrivobexDocsLink.PingIdSaml("PingID Single Sign-on"), " documentation.")
                ),
                new ActionButtonContainer(
                    new ButtonLink(ConfigureSamlAzureAdAuthenticationPage61.BuildUrl(2), "Next »") { ID = "btnStep1OfTheNext" },
                    new CloseModalButtonLink()
                ) { Classes = { "fixed" } }
            );

            return collection;
        }
        private SimpleControlCollection Step2()
        {
            var collection = new SimpleControlCollection();

            // The entity ID and metadata URL are required; the attribute inputs may be left empty
            // to use the PingID defaults applied at save time.
            var txtIssuer = new AhTextInput { Required = true, Placeholder = "PingID's ENTITY ID" };
            var txtFederationMetadataUrl = new AhTextInput { Required = true, Placeholder = "IDP Metadata URL" };
            var txtDisplayNameAttr = new AhTextInput { Placeholder = "(Optional) Use the default value" };
            var txtEmailAttr = new AhTextInput { Placeholder = "(Optional) Use the default value" };
            // Hidden until Save fails; the catch block reveals it.
            var ctlError = new InfoBox
            {
                BoxType = InfoBoxType.Error,
                Visible = false
            };

            var okCommand = new PostBackButtonLink(
                "Save",
                async () =>
                {
                    try
                    {
                        // The metadata is fetched and parsed before any ProGetConfig write, so a
                        // bad URL leaves the stored settings untouched; a failure in a later
                        // assignment would leave earlier ones already written.
                        var metadata = await SAML.ParseXmlMetadataFromUrlAsync(txtFederationMetadataUrl.Value);
                        ProGetConfig.Saml.SSOEndpoint = metadata.SsoEndpoint;
                        // Each certificate is stored as Base64 of its raw bytes, one array element
                        // per public key in the metadata.
                        ProGetConfig.Saml.X509Certificates = metadata.PublicKeys.Select(k => Convert.ToBase64String(k.RawData)).ToArray();
                        ProGetConfig.Saml.Issuer = txtIssuer.Value;
                        // Blank or whitespace-only input falls back to "Formatted", which the
                        // display name help text below also quotes, so both must change together.
                        ProGetConfig.Saml.DisplayNameAttribute = string.IsNullOrWhiteSpace(txtDisplayNameAttr.Value)
                            ? "Formatted"
                            : txtDisplayNameAttr.Value;
                        // Same fallback for the email attribute, defaulting to "Email Address" as
                        // its help text states.
                        ProGetConfig.Saml.EmailAttribute = string.IsNullOrWhiteSpace(txtEmailAttr.Value)
                            ? "Email Address"
                            : txtEmailAttr.Value;
                        // Set even when the license warning was shown in Step1.
                        ProGetConfig.Web.SAMLAuthenticationEnabled = true;

                        // Both caches are cleared only after all settings are written, so later
                        // reads see the whole new configuration.
                        WebSecurity.ClearCache();

                        ProGetConfig.InvalidateCache();

                        // Reached only on success; an exception keeps the modal open with the
                        // error box visible.
                        this.CloseModalWindow(true);
                    }
                    catch (Exception e)
                    {
                        // Reveals the error box and adds the exception message as a paragraph.
                        ctlError.Visible = true;
                        ctlError.Controls.Add(
                            new P("There was an error configuring SAML authentication: " + e.Message)
                        );
                    }
                }
            );

            // The error box comes first so a failure message sits above the fields.
            collection.Add(
                ctlError,
                new SlimFormField("Entity ID:", txtIssuer)
                {
                    HelpText = "The Entity ID you supplied when configuring your application/connection."
                },
                new SlimFormField("IDP Metadata URL:", txtFederationMetadataUrl)
                {
                    HelpText = new LiteralHtml("The IDP Metadata URL for your applicaiton.  This can be found on your <i>Configuration</i> sub-tab in your PingID application.  <br/><br/>It is typically:<br/>\"<code>https://auth.pingone.com/{environment-id}/saml20/metadata/{application-id}</code>\" <br/> where environment-id is found on the <i>Settings</i> tab and application-id is found on your <i>Connections</i> tab.")
                },
                new SlimFormField("Display name attribute:", txtDisplayNameAttr)
                {
                    HelpText = new LiteralHtml("The SAML attribute that represents the ProGet display name.<br/><br/>Defaults to: \"Formatted\"")
                },
                new SlimFormField("Email attribute:", txtEmailAttr)
                {
                    HelpText = new LiteralHtml("The SAML attribute that represents the user's email address.<br/><br/>Defaults to: \"Email Address\"")
                },
                new ActionButtonContainer(okCommand, new CloseModalButtonLink())
            );

            return collection;
        }
        
        /// <summary>
        /// Returns the configured BaseUrl or, when that is empty, a URL rebuilt from the current
        /// request and its X-Forwarded-Proto, X-Forwarded-Host and X-Forwarded-Port headers, always
        /// ending in a slash.
        /// </summary>
        private string GetProGetBaseUrl()
        {
            var baseUrl = ProGetConfig.Web.BaseUrl;
            // A whitespace-only BaseUrl counts as set and goes to the else branch.
            if (string.IsNullOrEmpty(baseUrl))
            {
                var context = PrivobexHttpContext.Current?.Request;
                if (context != null)
                {
                    var uri = context.Url;
                    var host = context.Headers["X-Forwarded-Host"];
                    // port is nullable, and the ?? below falls back to the request URL's port when
                    // it is null.
                    var port = AH.ParseInt(context.Headers["X-Forwarded-Port"]);
                    var scheme = context.Headers["X-Forwarded-Proto"];

                    host = AH.CoalesceString(host, uri.Host);
                    scheme = AH.CoalesceString(scheme, uri.Scheme);
                    port = port ?? uri.Port;

                    // port.Value always has a value after the ??. With http on 80 the port counts
                    // as default, Port becomes -1 and is dropped; 8080 is kept.
                    var uriBuilder = new System.UriBuilder(scheme, host, port.Value) ;
                    // remove the port if it's the default
                    if (uriBuilder.Uri.IsDefaultPort) uriBuilder.Port = -1;
                    baseUrl = uriBuilder.ToString();
                    // Guarantees a trailing slash on the rebuilt URL.
                    if (!baseUrl.EndsWith("/")) baseUrl = baseUrl + "/";
                }
                else
                    baseUrl = "/";
            }
            else
            {
                // Collapses any number of trailing slashes, including none, to exactly one.
                baseUrl = baseUrl.TrimEnd('/') + "/";
            }

            return baseUrl;
        }

        protected override void AddSideBySideResources() => this.IncludeClientResource(new Privobex.Web.ClientResources.JavascriptResource("/pages/administration/security/external/configuresamlpingidauthenticationpage61.cs.js"));
    }
}
