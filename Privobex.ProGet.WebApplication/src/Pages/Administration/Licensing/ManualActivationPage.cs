/*
 * Guides offline activation inside a modal. It shows the current raw license key and this
 * machine's UID in read-only inputs so they can be copied, and it takes back the activation code
 * that the portal produces. Save reloads the configuration and licensing caches, checks the pasted
 * code against the configured key, and stores the code and closes the modal only if it passes. A
 * failed check or any exception shows the error box instead, and the modal stays open.
 */
using Privobex.ProGet.Licensing;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Licensing
{
    [LicenseNotRequired]
    [PageTitle("Manual Activation Required")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [CanonicalUrl("/administration/licensing/manual-activation")]
    internal sealed class ManualActivationPage : ProGetSimplePage
    {
        public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ManualActivationPage>();

        protected override void CreateChildControls()
        {
            // Marked required, so the form expects a code before Save is used.
            var txtActivationCode = new AhTextArea()
            {
                Required = true,
                Placeholder = "Paste activation code here.",
                Rows = 4,
                Style = "width: 400px"
            };

            // Built hidden on every render and shown only by the Save handler when validation
            // fails or throws.
            var ctlInvalidCode = new InfoBox(InfoBoxType.Error, new SimpleHtml.P("The activation code does not appear to be valid. If you are sure this is a valid code, please contact Privobex support.")) { Visible = false };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                {
                    try
                    {
                        // The caches are flushed first so that the key the code is checked against
                        // is the one currently stored.
                        ProGetConfig.InvalidateCache();
                        LicensingInformation.FlushCache();
                        // The pasted code is validated against the configured license key. On
                        // failure the error is shown and the handler returns without closing the
                        // modal.
                        if (!LicenseValidator.ValidateActivationCode(txtActivationCode.Value, ProGetConfig.Licensing.Key))
                        {
                            ctlInvalidCode.Visible = true;
                            return;
                        }

                        // Stores the code through LicensingInformation, then clears the config
                        // cache again so later reads include it.
                        LicensingInformation.SetActivationCode(txtActivationCode.Value);
                        ProGetConfig.InvalidateCache();
                    }
                    catch
                    {
                        // Any exception during validation or saving is handled the same way as an
                        // invalid code. Its details are neither logged nor shown.
                        ctlInvalidCode.Visible = true;
                        return;
                    }

                    // Reached only after the code has validated and been stored.
                    this.CloseModalWindow();
                }
            };

            // The key and machine UID are HTML-attribute-encoded before they go into the raw input
            // markup. Clicking either input selects its whole value for copying.
            this.MainContent.Add(
                ctlInvalidCode,
                new InfoBox(InfoBoxType.Information, new SimpleHtml.P("There was a problem with automatic activation. Please follow the steps below to activate ProGet manually.")),
                new StyledTable(
                    new StyledTableRow(
                        new StyledTableCell(new SimpleHtml.B("Step 1")) { Width = 70 },
                        new StyledTableCell("Log in to ", new SimpleHtml.A("portal.vendor.example") { Href = "https://portal.vendor.example/?utm_source=proget&utm_medium=product&utm_campaign=proget5", Target = "_blank" }, " and click the Manually Activate License Key button.")
                    ),
                    new StyledTableRow(
                        new SimpleHtml.B("Step 2"),
                        new StyledTableCell(
                            new SimpleHtml.P("Paste this license key into the license key field:"),
                            new SimpleHtml.Div(new LiteralHtml(string.Format(@"<input type=""text"" style=""width:300px;font-size:11px;"" value=""{0}"" readonly=""readonly"" onclick=""$(this).select();"" />", System.Web.HttpUtility.HtmlAttributeEncode(LicensingInformation.Current.RawLicenseKey)), false))
                        )
                    ),
                    new StyledTableRow(
                        new SimpleHtml.B("Step 3"),
                        new StyledTableCell(
                            new SimpleHtml.P("Paste this machine UID into the machine UID field:"),
                            new SimpleHtml.Div(new LiteralHtml(string.Format(@"<input type=""text"" style=""width:300px;font-size:11px;"" value=""{0}"" readonly=""readonly"" onclick=""$(this).select();"" />", System.Web.HttpUtility.HtmlAttributeEncode(LicenseValidator.MachineUID)), false))
                        )
                    ),
                    new StyledTableRow(
                        new SimpleHtml.B("Step 4"),
                        new StyledTableCell(
                            new SimpleHtml.P("Click the Get Activation Code button and paste the resulting code here:"),
                            new SimpleHtml.Div(txtActivationCode)
                        )
                    ),
                    new StyledTableRow(
                        new SimpleHtml.B("Step 5"),
                        new StyledTableCell(
                            new SimpleHtml.P("Click the Save button to close this dialog.")
                        )
                    )
                ),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
