/*
 * Renders a modal admin form that switches ProGet's web log-in to SAML single sign-on against an
 * external user directory. CreateChildControls builds the page in stages. Under the 6.1 preview
 * features it shows only an error. With no external directory it offers a button that creates one,
 * grants it a role and reloads. Otherwise it pre-fills a form from ProGetConfig.Saml and
 * ProGetConfig.Web, whose Save postback writes the settings back, turns integrated authentication
 * off and SAML on, and closes the modal through the restart handler. GetExternalUserDirectories
 * supplies the directory list, and GetCertificateInfo summarizes each stored certificate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.Security.External
{
    [PageTitle("Enable SAML Authentication")]
    [ModalPage(Width = 720, Height = 600)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    [CanonicalUrl("/administration/security/external/enable-saml")]
    internal sealed class EnableSamlAuthenticationPage : ProGetSimplePageBase
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<EnableSamlAuthenticationPage>();

        protected override void CreateChildControls()
        {
            // Under the preview features the page shows only this error and a close button;
            // nothing below is built, so no setting can be changed here.
            if (WebSecurity.UseV61PreviewFeatures)
            {
                this.MainContent.Add(InfoBox.Error("SAML-based Single Sign-on is not yet supported in the ProGet 6.1 Preview Features. You'll need to revert to Single-Directory Mode to use SAML."),
                    new ActionButtonContainer(new CloseModalButtonLink()));
                return;
            }

            // Empty when enterprise features are licensed, so the warning then runs straight from
            // its first sentence into the documentation link.
            var isFreeVersionNote = LicensingInformation.HasEnterpriseFeatures ? "" : "It's also a ProGet Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in. ";
            this.MainContent.Add(
                InfoBox.Warning(
                    "SAML & Single Sign-on is an advanced feature, and requires additional configuration outside of ProGet. " +
                    isFreeVersionNote +
                    "Learn more about how to use and configure this feature in our ",
                    PrivobexDocsLink.Saml("SAML & Single Sign-on"),
                    " documentation."
                )
            );

            // The handler runs on postback, and the button is only placed on the page when no
            // external directory exists yet.
            var btnCreateExternalUserDir = new PostBackButtonLink("Create External User Directory", () =>
            {
                const string paramText = "External Users for SAML";
                // The directory's settings are stored as the persisted XML of a fresh
                // ExternalDirectory, so it starts with default settings under the fixed name
                // above.
                var paramData = Persistence.SerializeToPersistedObjectXml(new ExternalDirectory());

                var directoryId = DB.UserDirectories_CreateOrUpdateDirectory(paramText, paramData).Value;

                // grants the Administer role to authenticated users of the new directory
                var administratorRole = DB.Security_GetRoles().Roles.FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase));
                // When no role is named Administer (compared ignoring case), the directory is
                // still created but gets no privilege.
                if (administratorRole != null)
                {
                    DB.Security_AddPrivilege(null, directoryId, "Authenticated", "G", administratorRole.Role_Id, null, null, "G");
                }

                // Reloading this page runs CreateChildControls again, which now finds the new
                // directory and shows the full form.
                this.RedirectAndCompleteRequest(BuildUrl());
            });

            var userDirs = this.GetExternalUserDirectories();

            // Without an external directory the drop-down would have nothing to offer, so the form
            // is replaced by the create button and a close button.
            if (userDirs.Count == 0)
            {
                this.MainContent.Add(
                    InfoBox.Info(
                        "Prior to enabling SAML / single-sign-on authentication, you'll need to create an ",
                        "\"external\" user directory. This is used to automatically create/update users in ProGet when they are authenticated. ",
                        new ActionButtonContainer(btnCreateExternalUserDir)
                    ),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // Each item's value is the directory id as text, which Save turns back into an int
            // with int.Parse.
            var ddlUserDirs = new SelectList(userDirs.Select(d => new SelectListItem(d.userDir.UserDirectory_Name, d.userDir.UserDirectory_Id.ToString())));
            // Preselects the directory currently configured for web log-in.
            ddlUserDirs.SelectedValue = ProGetConfig.Web.UserDirectoryId.ToString();

            var txtIssuer = new AhTextInput
            {
                Required = true,
                Value = ProGetConfig.Saml.Issuer,
                Placeholder = "string from your SAML provider"
            };

            var txtDisplayNameAttr = new AhTextInput
            {
                Placeholder = "DisplayName",
                Value = ProGetConfig.Saml.DisplayNameAttribute
            };

            var txtEmailAttr = new AhTextInput
            {
                Placeholder = "Email",
                Value = ProGetConfig.Saml.EmailAttribute
            };

            // Unlike the other fields, the metadata box is never pre-filled; leaving it empty on
            // Save keeps the stored SSO endpoint and certificates.
            var txtMetadata = new AhTextArea
            {
                Rows = 8,
                Placeholder = "XML content from your SAML provider"
            };

            // Hidden until Save catches an exception, when the message is added to it.
            var ctlError = new InfoBox
            {
                BoxType = InfoBoxType.Error,
                Visible = false
            };

            var textCerts = new Div();
            // When the array is null, the null-conditional yields null, the comparison is false
            // and the else branch shows the placeholder text.
            if (ProGetConfig.Saml.X509Certificates?.Length > 0)
            {
                // GetCertificateInfo returns (isError, text): a parsed certificate shows OK with
                // its thumbprint, and anything else shows Error with the reason.
                textCerts.Controls.Add(new Ul(from c in ProGetConfig.Saml.X509Certificates
                                              let info = this.GetCertificateInfo(c)
                                              select new Li(
                                                  new InfoBlock(info.Item1 ? "Error" : "OK") { BlockType = info.Item1 ? InfoBlockType.Error : InfoBlockType.Success },
                                                  " - ",
                                                  info.Item2
                                              )
                    ));
            }
            else
            {
                textCerts.Controls.Add(new I("no existing certificates"));
            }

            var btnSave = new PostBackButtonLink("Save", () =>
            {
                try
                {
                    // do this first, as it will throw if the config's bogus
                    if (!string.IsNullOrEmpty(txtMetadata.Value))
                    {
                        SamlMetadata metadata = SAML.ParseXmlMetadata(txtMetadata.Value);
                        ProGetConfig.Saml.SSOEndpoint = metadata.SsoEndpoint;
                        // Certificates are stored as Base64 of each public key's raw bytes, the
                        // same form GetCertificateInfo decodes for display.
                        ProGetConfig.Saml.X509Certificates = metadata.PublicKeys.Select(k => Convert.ToBase64String(k.RawData)).ToArray();
                    }

                    ProGetConfig.Saml.Issuer = txtIssuer.Value;
                    ProGetConfig.Saml.DisplayNameAttribute = txtDisplayNameAttr.Value;
                    ProGetConfig.Saml.EmailAttribute = txtEmailAttr.Value;

                    ProGetConfig.Web.UserDirectoryId = int.Parse(ddlUserDirs.SelectedValue);
                    // Integrated authentication is switched off whenever SAML is switched on here.
                    ProGetConfig.Web.IntegratedAuthenticationEnabled = false;
                    ProGetConfig.Web.SAMLAuthenticationEnabled = true;
                    // Closes the modal by sending it to the restart handler URL with
                    // willShutDownService set.
                    this.CloseModalWindow(RestartWebHandler.BuildUrl(null, willShutDownService: true));
                }
                catch (Exception ex)
                {
                    // Reached only when something in the try throws before CloseModalWindow, so
                    // the modal stays open and shows the message.
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new P("There was an error configuring SAML authentication: " + ex.Message));
                }
            });

            this.MainContent.Add(
                ctlError,
                new SlimFormField("User directory:", ddlUserDirs) { HelpText = "SAML authentication stores authenticated users in an external user directory. Users and groups in this directory may additionally be managed from within ProGet." },
                new SlimFormField("SAML issuer:", txtIssuer) { HelpText = "The SAML Issuer is an entity name or ID supplied by the identity provider. In practice, this is commonly referred to as the \"application\", and depending on the provider, may be a name or a GUID." },
                new SlimFormField("SAML metadata:", txtMetadata) { HelpText = "The SAML metadata file obtained from your identity provider." },
                new SlimFormField("Display name attribute:", txtDisplayNameAttr) { HelpText = "The SAML attribute that represents the ProGet display name." },
                new SlimFormField("Email attribute:", txtEmailAttr) { HelpText = "The SAML attribute that represents the user's email address." },
                new SlimFormField("Existing certificates:", textCerts),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Builds each stored directory through Factory.CreateUserDirectory and keeps only those
        /// that yield an ExternalDirectory, paired with their database row. A directory whose
        /// creation throws is skipped, so one bad entry does not stop the page from listing the
        /// rest.
        /// </summary>
        private List<(UserDirectories userDir, ExternalDirectory dir)> GetExternalUserDirectories()
        {
            var dirs = new List<(UserDirectories, ExternalDirectory)>();

            foreach (var d in DB.Context.Default.UserDirectories_GetDirectories())
            {
                try
                {
                    if (Factory.CreateUserDirectory(d) is ExternalDirectory ext)
                    {
                        dirs.Add((d, ext));
                    }
                }
                catch
                {
                }
            }

            return dirs;
        }

        private (bool, string) GetCertificateInfo(string c)
        {
            // Null or empty data is reported as an error without trying to decode it.
            if (string.IsNullOrEmpty(c))
            {
                return (true, "Certificate data is empty");
            }

            try
            {
                // Both a bad Base64 string and bytes that are not a certificate throw, and either
                // case lands in the catch below.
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
