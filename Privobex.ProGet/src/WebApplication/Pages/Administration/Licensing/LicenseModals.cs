/*
 * Two modal licensing pages run without a valid license but only for users who can manage instance
 * settings. The manual activation page shows the current license key and machine UID as read-only
 * fields to copy into an external portal. It then checks a pasted activation code against the
 * stored key before saving it. Any failed check or exception shows a hidden error box and keeps
 * the modal open. The request page collects an email, name and edition, requests a key
 * asynchronously, stores it and redirects to automatic activation. Failures there are logged and
 * shown as a hidden error box.
 */
using System.Web;
using Privobex.ProGet.Licensing;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Licensing;

using Localization = Privobex.ProGet.WebApplication.Localization;

[LicenseNotRequired]
[SecuredTaskRequired(ProGetSecuredTask.ManageInstanceSettings)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[PageTitle("Manual Activation Required")]
[CanonicalUrl("/administration/licensing/manual-activation")]
internal sealed class ManualActivationPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ManualActivationPage>();

    protected override void CreateChildControls()
	{
		// The text area is created before the Save button so that the button's click closure can
		// read its posted Value.
		var txtActivationCode = new AhTextArea
		{
			Required = true,
			Placeholder = "Paste activation code here.",
			Rows = 4,
			Style = "width: 400px"
		};

        // This box starts hidden; only the Save handler makes it visible, on a failed check or an
        // exception.
        var ctlInvalidCode = new InfoBox(
            InfoBoxType.Error,
            new P("The activation code does not appear to be valid. If you are sure this is a valid code, please contact Privobex support.")) { Visible = false };

        var submitButton = new PostBackButtonLink
        {
            InnerText = "Save",
            Click = () =>
            {
                try
                {
                    // Both caches are flushed before validating, so ProGetConfig.Licensing.Key
                    // reads the stored key and not an older cached one.
                    ProGetConfig.InvalidateCache();
                    LicensingInformation.FlushCache();
                    // The code is checked against the current license key; a code made for a
                    // different key or machine fails here and nothing is saved.
                    if (!LicenseValidator.ValidateActivationCode(txtActivationCode.Value, ProGetConfig.Licensing.Key))
                    {
                        ctlInvalidCode.Visible = true;
                        return;
                    }

                    // The config cache is invalidated again after saving, so later reads see the
                    // new activation state.
                    LicensingInformation.SetActivationCode(txtActivationCode.Value);
                    ProGetConfig.InvalidateCache();
                }
                catch
                {
                    // An exception from validating or saving is handled the same way as an invalid
                    // code; the exception itself is discarded.
                    ctlInvalidCode.Visible = true;
                    return;
                }

                // This is reached only when validation and saving succeed, and it closes the modal
                // with true, as the feed pages do after a successful change.
                CloseModalWindow(true);
            }
        };

        this.MainContent.AddRange(
			ctlInvalidCode,
			new InfoBox(
				InfoBoxType.Information,
				new P("There was a problem with automatic activation. Please follow the steps below to activate ProGet manually.")
			),
			new StyledTable(
				new StyledTableRow(
					new StyledTableCell(new B("Step 1")) { Width = 70 },
					new StyledTableCell(
						"Log in to ",
						new A("portal.example") { Href = "https://portal.example/?utm_source=proget&utm_medium=product&utm_campaign=proget26", Target = "_blank" },
						" and click the Manually Activate License Key button."
					)
				),
				new StyledTableRow(
					new B("Step 2"),
					new StyledTableCell(
						new P("Paste this license key into the license key field:"),
						new Div(new LiteralHtml($@"<input type=""text"" style=""width:300px;font-size:11px;"" value=""{HttpUtility.HtmlAttributeEncode(LicensingInformation.Current.RawLicenseKey)}"" readonly=""readonly"" onclick=""$(this).select();"" />"))
					)
				),
				new StyledTableRow(
					new B("Step 3"),
					new StyledTableCell(
						new P("Paste this machine UID into the machine UID field:"),
						new Div(new LiteralHtml($@"<input type=""text"" style=""width:300px;font-size:11px;"" value=""{HttpUtility.HtmlAttributeEncode(LicenseValidator.MachineUID)}"" readonly=""readonly"" onclick=""$(this).select();"" />"))
					)
				),
				new StyledTableRow(
					new B("Step 4"),
					new StyledTableCell(
						new P("Click the Get Activation Code button and paste the resulting code here:"),
						new Div(txtActivationCode)
					)
				),
				new StyledTableRow(
					new B("Step 5"),
					new StyledTableCell(new P("Click the Save button to close this dialog."))
				)
			),
			new ActionButtonContainer(
				submitButton,
				new CloseModalButtonLink()
			)
		);
	}
}

[LicenseNotRequired]
[SecuredTaskRequired(ProGetSecuredTask.ManageInstanceSettings)]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[PageTitle("Request a License Key")]
[CanonicalUrl("/administration/licensing/request-license-key")]
internal sealed class RequestLicenseKeyPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RequestLicenseKeyPage>();

    protected override void CreateChildControls()
    {
        var errorInfo = new InfoBox(InfoBoxType.Error, new P(Localization.RequestLicenseKeyPage.ErrorMessage(new A("portal.example") { Href = "https://portal.example/?utm_source=proget&utm_medium=product&utm_campaign=proget26", Target = "_blank" }))) { Visible = false };

		var txtEmail = new AhTextInput
		{
			Required = true
		};

		var txtFullName = new AhTextInput
		{
			Required = true
		};

		// Item values are enum names from ToString, so Enum.TryParse below maps the selection
		// back; only Free and Trial are offered.
		var ddlEdition = new SelectList
		{
			Items = {
				new SelectListItem(Localization.RequestLicenseKeyPage.EditionTypes.Free.Value, ProGetLicenseType.Free.ToString()),
				new SelectListItem(Localization.RequestLicenseKeyPage.EditionTypes.Trial.Value, ProGetLicenseType.Trial.ToString())
			}
		};

		var submitButton = new PostBackButtonLink
		{
            InnerText = Localization.RequestLicenseKeyPage.RequestButton.Value,
            ClickAsync = async () =>
            {
                try
                {
                    // A posted value that isn't an enum name throws, and the catch turns that into
                    // the visible error box.
                    if (!Enum.TryParse<ProGetLicenseType>(ddlEdition.SelectedValue, out var licenseType))
                        throw new InvalidOperationException("Unknown License type");

                    // The null-conditional Trim passes a missing value on as null instead of
                    // throwing here.
                    var key = await LicensingInformation.RequestTrialKeyAsync(txtEmail.Value?.Trim(), txtFullName.Value?.Trim(), licenseType);
                    // The key is stored before redirecting, so the automatic activation page has a
                    // key to activate.
                    ProGetConfig.Licensing.SetKey(key);

                    this.Context.Response.Redirect(AutoActivatePage.BuildUrl());
                }
                catch (Exception ex)
                {
                    // The full exception text goes to the log under "Licensing", while the user
                    // sees only the generic error box with the portal link.
                    Logger.Log(MessageLevel.Error, ex.Message, "Licensing", ex.ToString());
                    errorInfo.Visible = true;
                }
            }
        };

        this.MainContent.AddRange(
			new InfoBox(
				InfoBoxType.Information,
				new P(Localization.RequestLicenseKeyPage.Message(new A("portal.example") { Href = "https://portal.example/?utm_source=proget&utm_medium=product&utm_campaign=proget26", Target = "_blank" })) { IsIdRequired = false },
                new P(Localization.RequestLicenseKeyPage.EnterKeyMessage(new A(Localization.RequestLicenseKeyPage.EnterKeyLink) { Href = ChangeLicenseKeyPage.BuildUrl() })) { IsIdRequired = false }),
            errorInfo,
			new SlimFormField(Localization.RequestLicenseKeyPage.Form.Email.ToHtmlString(), txtEmail),
			new SlimFormField(Localization.RequestLicenseKeyPage.Form.Name.ToHtmlString(), txtFullName),
			new SlimFormField(Localization.RequestLicenseKeyPage.Form.License.ToHtmlString(), ddlEdition),
			new ActionButtonContainer(submitButton, new CloseModalButtonLink())
		);
	}
}
