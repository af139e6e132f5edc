/*
 * Turns off SAML and integrated authentication by switching the web configuration to a user
 * directory that is not external. GetNonExternalUserDirectories loads every stored directory,
 * builds its provider and keeps the ones whose provider is not an ExternalDirectory.
 * CreateChildControls lists those directories in a drop-down, preselected with the configured
 * directory id. Saving stores the chosen id, clears both authentication flags and closes the modal
 * with a quiet restart URL; any exception instead shows its message in the error box.
 * GetCertificateInfo separately turns base64 certificate text into a thumbprint or an error
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensions.UserDirectories;
using Privobex.ProGet.WebApplication.SimpleHandlers;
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
    [PageTitle("Disable SAML Authentication")]
    [Privobex.Web.PageFree.ModalPage(Width = 720, Height = 400)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    [CanonicalUrl("/administration/security/external/disable-saml")]
    internal sealed class DisableSamlAuthenticationPage : ProGetSimplePageBase
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<DisableSamlAuthenticationPage>();
        }

        protected override void CreateChildControls()
        {
            // Each entry pairs the stored directory row with the provider built for it; the list
            // items below use only the row's name and id.
            List<(UserDirectories Directory, Privobex.Extensibility.UserDirectories.UserDirectory Provider)> dirs = GetNonExternalUserDirectories();
            var ddlUserDirs = new SelectList(
                dirs.Select(d => new SelectListItem(d.Directory.UserDirectory_Name, d.Directory.UserDirectory_Id.ToString()))
            );
            // The item values are directory ids rendered with ToString, so the configured id
            // selects the matching item.
            ddlUserDirs.SelectedValue = ProGetConfig.Web.UserDirectoryId.ToString();

            var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };

            var saveLink = new PostBackButtonLink("Save", () =>
            {
                try
                {
                    ProGetConfig.Web.UserDirectoryId = int.Parse(ddlUserDirs.SelectedValue);
                    ProGetConfig.Web.IntegratedAuthenticationEnabled = false;
                    // Both authentication flags are cleared together, so neither integrated nor
                    // SAML sign-in stays on once the new directory is set.
                    ProGetConfig.Web.SAMLAuthenticationEnabled = false;

                    // Closes the modal with the restart handler's URL built with isQuiet true, not
                    // with the plain close that the other pages use.
                    this.CloseModalWindow(RestartWebHandler.BuildUrl(isQuiet: true));
                }
                catch (Exception ex)
                {
                    // The error box stays hidden until a save fails, and then shows the exception
                    // message.
                    ctlError.Visible = true;
                    ctlError.Controls.Add(
                        new P("There was an error disabling SAML authentication: " + ex.Message)
                    );
                }
            });


            this.MainContent.Add(
                ctlError,
                new SlimFormField("User directory:", ddlUserDirs)
                {
                    HelpText = "To diable SAML authentication, a non-external user directory must be selected."
                },
                new ActionButtonContainer(saveLink, new CloseModalButtonLink())
            );
        }

        private List<(UserDirectories Directory, Privobex.Extensibility.UserDirectories.UserDirectory Provider)> GetNonExternalUserDirectories()
        {
            var dirs = new List<(UserDirectories Directory, Privobex.Extensibility.UserDirectories.UserDirectory Provider)>();

            foreach (var dir in DB.Context.Default.UserDirectories_GetDirectories())
            {
                try
                {
                    // If building the provider throws, the empty catch skips that directory, so it
                    // is not offered in the drop-down.
                    var provider = Factory.CreateUserDirectory(dir);
                    if (provider is ExternalDirectory)
                        continue;

                    dirs.Add((dir, provider));
                }
                catch
                {
                }
            }

            return dirs;
        }

        /// <summary>
        /// Returns a pair where the second value holds either the certificate thumbprint or an
        /// error text, and IsError tells which; empty input gives (true, "Certificate data is
        /// empty").
        /// </summary>
        private (bool IsError, string Permalink) GetCertificateInfo(string certificate)
        {
            if (string.IsNullOrEmpty(certificate))
            {
                return (true, "Certificate data is empty");
            }

            try
            {
                // Convert.FromBase64String throws on malformed text, and the certificate
                // constructor throws on bytes it cannot read; the catch reports either case.
                var cert = new X509Certificate2(Convert.FromBase64String(certificate));

                return (false, cert.Thumbprint);

            }
            catch (Exception ex)
            {
                return (true, "Error parsing certificate: " + ex.Message);
            }
        }
    }
}
