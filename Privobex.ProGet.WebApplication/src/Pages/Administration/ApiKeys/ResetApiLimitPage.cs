/*
 * Modal page for users allowed to manage global credentials to clear an exceeded API rate limit.
 * If the edition is Enterprise or the limit is not exceeded, the modal closes at once. Otherwise
 * it shows a warning with two checkboxes, which must both be ticked for the reset button's action
 * to pass validation.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Bom;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Packages;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

[ModalPage, CanonicalUrl("/administration/licensing/rate-limit/reset"), PageTitle("Temporarily Reset API Limit")]
[SecuredTaskRequired(ProGetSecuredTask.ManageGlobalCredentials)]
internal sealed class ResetApiLimitPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ResetApiLimitPage>();

    protected override void CreateChildControls()
    {
        // Free or invalid licenses use the package-delete limiter, and all other editions use the
        // SCA API limiter.
        var limiter = LicensingInformation.IsFreeEditionOrInvalid ? CommonPackagesApiHandler.DeleteLimiter : ScaApiHandler.ScaLimiter;

        if (!LicensingInformation.IsEnterpriseEdition && limiter.IsExceeded(throwIfOverloaded: false))
        {
            var timeRemaining = DateTime.UtcNow;
            // Counts the minutes left in the current UTC hour: at 14:25 this shows 35.
            var minutes = 60 - timeRemaining.Minute;

            var chkAgree = new AhCheckboxInput("I understand that resetting the rate limit is for testing purposes");
            var chkAgree2 = new AhCheckboxInput("I agree that automating a reset is a violation of the license agreement");

            // The server validator passes only when both checkboxes are checked and otherwise
            // reports "You must check the boxes."
            this.MainContent.Add(
                InfoBox.Warning(
                    [
                        new H2("The API Rate limit for your instance of ProGet has been exceeded. "),
                        new P($"You will be able to use this API in {minutes} minutes."),
                        new P([ "To remove this limit, start by ", PrivobexDotComLinks.FreeTrialAtMyPrivobex("request a trial license at My.Privobex.com", activity: null), " and then evaluate your upgrade options. Alternatively, you can temporarily reset this limit if you are testing a script or process to use with your license."]),
                        new P(chkAgree),
                        new P(chkAgree2),
                        new SimpleServerValidator(() => (chkAgree.Checked && chkAgree2.Checked) ? true : new Privobex.Web.ValidationResults(false, "You must check the boxes."))
                    ]
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Temporarily Reset Limit", async () => {
                        // After a seven-second wait the limit is checked again and reset only if
                        // it is still exceeded; the modal closes either way.
                        await Task.Delay(7000);

                        if (limiter.IsExceeded(throwIfOverloaded: false))
                        {
                            limiter.Reset();
                        }

                        this.CloseModalWindow(true);
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
        else
        {
            this.CloseModalWindow(true);
        }
    }
}
