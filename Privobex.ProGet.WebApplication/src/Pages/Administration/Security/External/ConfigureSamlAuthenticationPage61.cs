/*
 * Renders a modal form for editing the stored SAML settings and writes them back to ProGetConfig
 * on save. When StartOver is set, the fields start empty, the metadata box becomes required, and
 * the certificate list, SSO endpoint row and Disable button are hidden. Save turns pasted metadata
 * into the SSO endpoint and base64 certificate strings, stores the issuer and attribute names,
 * turns SAML on, then clears both the WebSecurity cache and the config cache before closing.
 * Disable only turns SAML off and clears the same caches. GetCertificateInfo supplies an OK or
 * Error status for each stored certificate.
 */
using System;
using System.Linq;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External
{
    [PageTitle("Configure SAML Authentication")]
    [ModalPage(Width = 720, Height = 600)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    [CanonicalUrl("/administration/security/external/configure-saml-authentication61")]
    internal sealed class ConfigureSamlAuthenticationPage61 : ProGetSimplePageBase
    {
        /// <summary>
        /// Optional query-string flag; when true, the form ignores the stored values so the
        /// configuration is entered from scratch.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool StartOver { get; set; }

        /// <summary>
        /// With the default false, the link opens the form on the existing configuration.
        /// </summary>
        public static string BuildUrl(bool startOver = false)
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ConfigureSamlAuthenticationPage61>(Arg(nameof(StartOver), startOver));
        }

        protected override void CreateChildControls()
        {
            // This is only a warning: the form still renders and Save still stores every setting.
            if (!LicensingInformation.HasEnterpriseFeatures)
            {
                this.MainContent.Add(Privobex.Web.Controls.InfoBox.Warning("SAML & Single Sign-on is a ProGet Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in. "));
            }

            var txtIssuer = new AhTextInput
            {
                Required = true,
                Value = this.StartOver ? string.Empty : ProGetConfig.Saml.Issuer,
                Placeholder = "string from your SAML provider"
            };

            var txtDisplayNameAttr = new AhTextInput
            {
                Placeholder = "DisplayName",
                Value = this.StartOver ? string.Empty : ProGetConfig.Saml.DisplayNameAttribute
            };

            var txtEmailAttr = new AhTextInput
            {
                Placeholder = "Email",
                Value = this.StartOver ? string.Empty : ProGetConfig.Saml.EmailAttribute
            };

            // Required only when starting over or when no SSO endpoint is stored yet. It is never
            // prefilled, so leaving it blank on a later edit keeps the stored endpoint and
            // certificates (see the Save branch).
            var txtMetadata = new AhTextArea
            {
                Required = this.StartOver || string.IsNullOrWhiteSpace(ProGetConfig.Saml.SSOEndpoint),
                Rows = 8,
                Placeholder = "XML content from your SAML provider"
            };

            // Stays hidden until Save's catch block makes it visible.
            var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };

            var certificatesSection = new Div();

            // With a null array, `?.Length > 0` is null, which is not equal to true, so the "no
            // existing certificates" branch is taken, just as it is for an empty array.
            if (!this.StartOver && ProGetConfig.Saml.X509Certificates?.Length > 0 == true)
            {
                // Each stored string becomes a list item: an Error or OK badge, then either the
                // thumbprint or the error text from GetCertificateInfo.
                certificatesSection.Controls.Add(
                    new Ul(
                        from c in ProGetConfig.Saml.X509Certificates // first get all the certificate strings
                        let fancyCertificateInfoData = new { c, info = GetCertificateInfo(c) }
                        select new Li(
                            new InfoBlock(fancyCertificateInfoData.info.Item1 ? "Error" : "OK") { BlockType = fancyCertificateInfoData.info.Item1 ? InfoBlockType.Error : InfoBlockType.Success },
                            " - ",
                            fancyCertificateInfoData.info.Item2
                        )
                    )
                );
            }
            else
            {
                certificatesSection.Controls.Add(new I("no existing certificates"));
            }

            var btnSave = new PostBackButtonLink(
                "Save",
                () =>
                {
                    try
                    {
                        // Blank metadata leaves the endpoint and certificates as stored, unless
                        // StartOver is set, in which case both are cleared.
                        if (!string.IsNullOrEmpty(txtMetadata.Value))
                        {
                            var metadata = Privobex.ProGet.WebApplication.Security.SAML.ParseXmlMetadata(txtMetadata.Value);
                            ProGetConfig.Saml.SSOEndpoint = metadata.SsoEndpoint;
                            // Each public key's raw bytes are stored as base64, which is the form
                            // GetCertificateInfo decodes when the list is rendered.
                            ProGetConfig.Saml.X509Certificates = metadata.PublicKeys.Select(k => Convert.ToBase64String(k.RawData)).ToArray();
                        }
                        else if (StartOver)
                        {
                            ProGetConfig.Saml.SSOEndpoint = null;
                            ProGetConfig.Saml.X509Certificates = null;
                        }

                        // These three values are written whether or not metadata was supplied; a
                        // blank attribute box stores an empty value.
                        ProGetConfig.Saml.Issuer = txtIssuer.Value;
                        ProGetConfig.Saml.DisplayNameAttribute = txtDisplayNameAttr.Value;
                        ProGetConfig.Saml.EmailAttribute = txtEmailAttr.Value;
                        // Saving always enables SAML, even if it was disabled before.
                        ProGetConfig.Web.SAMLAuthenticationEnabled = true;
                        // Both caches are cleared only after every setting is written. An
                        // exception thrown earlier jumps to the catch and skips the clearing and
                        // the close.
                        WebSecurity.ClearCache();
                        ProGetConfig.InvalidateCache();

                        this.CloseModalWindow(true);

                    }
                    catch (Exception ex)
                    {
                        // The modal stays open and shows the message. If ParseXmlMetadata throws,
                        // nothing has been written to the config yet.
                        ctlError.Visible = true;
                        ctlError.Controls.Add(new P("There was an error configuring SAML authentication: " + ex.Message));
                    }
                });

            var btnSamlDisable = new PostBackButtonLink(
                "Disable",
                () =>
                {
                    // Only the flag changes. The issuer, endpoint and certificates stay stored, so
                    // a later Save without new metadata re-enables SAML with them.
                    ProGetConfig.Web.SAMLAuthenticationEnabled = false;
                    WebSecurity.ClearCache();
                    ProGetConfig.InvalidateCache();

                    this.CloseModalWindow(true);
                }
            )
            {
                // Shown only when editing an existing configuration that is currently enabled.
                Visible = !StartOver && ProGetConfig.Web.SAMLAuthenticationEnabled,
                Color = ButtonColor.Red
            };


            // The error box is added first, so a save failure appears above the fields.
            this.MainContent.Add(ctlError,
                new SlimFormField("SAML issuer:", txtIssuer)
                {
                    HelpText = "The SAML Issuer is an entity name or ID supplied by the identity provider. In practice, this is commonly referred to as the \"application\", and depending on the provider, may be a name or a GUID."
                },
                new SlimFormField("SAML metadata:", txtMetadata)
                {
                    HelpText = "The SAML metadata file obtained from your identity provider."
                },
                new SlimFormField("Display name attribute:", txtDisplayNameAttr)
                {
                    HelpText = "The SAML attribute that represents the ProGet display name."
                },
                new SlimFormField("Email attribute:", txtEmailAttr)
                {
                    HelpText = "The SAML attribute that represents the user's email address."
                },
                new SlimFormField("Existing certificates:", certificatesSection) { Visible = !this.StartOver },
                new SlimFormField("SSO Endpoint:", ProGetConfig.Saml.SSOEndpoint) { Visible = !this.StartOver },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(btnSamlDisable),
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Returns (isError, text). For example, null or "" gives (true, "Certificate data is
        /// empty"), a valid base64 certificate gives (false, its thumbprint), and anything else
        /// gives (true, the parse error).
        /// </summary>
        private (bool, string) GetCertificateInfo(string c)
        {
            if (string.IsNullOrEmpty(c))
            {
                return (true, "Certificate data is empty");
            }

            try
            {
                // Both a bad base64 string (Convert.FromBase64String) and bytes that are not a
                // certificate throw here and are reported through the catch.
                var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(c));
                return (false, cert.Thumbprint);
            }
            catch (Exception ex)
            {
                return (true, "Error parsing certificate: " + ex.Message);
            }
        }
    }
}
