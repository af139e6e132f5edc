/*
 * Shows a modal form that requests a new Free or Trial license key from an email address, a name
 * and an edition, and then stores that key. On success, a single database transaction replaces the
 * configured key, clears the activation code and deletes all recorded licensing violations. The
 * caches are then flushed and the browser is redirected to the automatic activation page. Any
 * failure is logged and shown as a generic error box, and the modal stays open.
 */
using System;
using Privobex.Diagnostics;
using Privobex.Licensing;
using Privobex.ProGet.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using static Privobex.ProGet.Data.DB;
using RequestLicenseKeyPages = Privobex.ProGet.WebApplication.Localization.RequestLicenseKeyPage;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Licensing
{
    [LicenseNotRequired]
    [PageTitle("Request a License Key")]
    [SecuredTaskRequired(ProGetSecuredTask.ManageSecurity)]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [CanonicalUrl("/administration/licensing/request-license-key")]
    internal sealed class RequestLicenseKeyPage : ProGetSimplePage
    {
        public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<RequestLicenseKeyPage>();

        protected override void CreateChildControls()
        {
            // Hidden until the request handler catches an exception.
            var errorInfo = new InfoBox(InfoBoxType.Error, new SimpleHtml.P(RequestLicenseKeyPages.ErrorMessage(new SimpleHtml.A("portal.vendor.example") { Href = "https://portal.vendor.example/?utm_source=proget&utm_medium=product&utm_campaign=proget5", Target = "_blank" })))
            {
                Visible = false
            };

            var txtEmail = new AhTextInput { Required = true };
            var txtFullName = new AhTextInput { Required = true };
            // Each option's value is the enum name from ToString, and Enum.TryParse below turns it
            // back into the license type. Only the display text is localized.
            var ddlEdition = new SelectList(
                new SelectListItem(RequestLicenseKeyPages.EditionTypes.Free.Value, ProGetLicenseType.Free.ToString()),
                new SelectListItem(RequestLicenseKeyPages.EditionTypes.Trial.Value, ProGetLicenseType.Trial.ToString())
            );

            var btnRequest = new PostBackButtonLink
            {
                InnerText = RequestLicenseKeyPages.RequestButton.Value,
                ClickAsync = async () =>
                {
                    try
                    {
                        // A posted value that names no license type throws here, and the catch
                        // below reports it like any other failure.
                        if (!Enum.TryParse(ddlEdition.SelectedValue, out ProGetLicenseType selectedEdition))
                            throw new InvalidOperationException("Unknown License type");

                        // Email and name are trimmed first, and a null field is passed on as null.
                        var key = await LicensingInformation.RequestTrialKeyAsync(
                            txtEmail.Value?.Trim(),
                            txtFullName.Value?.Trim(),
                            selectedEdition);

                        // The three writes are committed together. If any awaited call throws,
                        // CommitTransaction is skipped and control goes to the catch.
                        using (var db = new Context())
                        {
                            db.BeginTransaction();
                            await db.Configuration_SetValueAsync("Licensing.Key", key);
                            // Activation codes are checked against a specific key, so the code
                            // stored for the previous key is cleared along with the key change.
                            await db.Configuration_SetValueAsync("Licensing.ActivationCode", string.Empty);
                            await db.ProGetLicensingViolations_DeleteAllViolationsAsync();
                            db.CommitTransaction();
                        }

                        // The caches are flushed after the commit so the next reads see the new
                        // key.
                        ProGetConfig.InvalidateCache();
                        LicensingInformation.FlushCache();

                        this.Context.Response.Redirect(AutoActivatePage.BuildUrl());
                    }
                    catch (Exception ex)
                    {
                        // Logs the message together with the full exception text under the
                        // Licensing category, then reveals the error box.
                        Logger.Log(MessageLevel.Error, ex.Message, "Licensing", ex.ToString());
                        errorInfo.Visible = true;
                    }
                }
            };

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Information, new SimpleHtml.P(RequestLicenseKeyPages.Message(new SimpleHtml.A("portal.vendor.example") { Href = "https://portal.vendor.example/?utm_source=proget&utm_medium=product&utm_campaign=proget5", Target = "_blank" })) { IsIdRequired = false }, new SimpleHtml.P(RequestLicenseKeyPages.EnterKeyMessage(new SimpleHtml.A(RequestLicenseKeyPages.EnterKeyLink) { Href = ChangeLicenseKeyPage.BuildUrl() })) { IsIdRequired = false }),
                errorInfo,
                new SlimFormField(RequestLicenseKeyPages.Form.Email.ToHtmlString(), txtEmail),
                new SlimFormField(RequestLicenseKeyPages.Form.Name.ToHtmlString(), txtFullName),
                new SlimFormField(RequestLicenseKeyPages.Form.License.ToHtmlString(), ddlEdition),
                new ActionButtonContainer(btnRequest, new CloseModalButtonLink())
            );
        }
    }
}
