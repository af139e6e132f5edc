/*
 * Modal page for a user with the ManageLicensing task to reset the API rate limiter that applies
 * to the current license. If the limit is not exceeded, or the edition is Enterprise, the modal
 * closes at once. Otherwise it shows a warning with the minutes left in the current UTC hour, and
 * two checkboxes that a server validator requires both to be ticked. A button then resets the
 * limiter after a delay.
 */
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
using Privobex.Web.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

[ModalPage]
[CanonicalUrl("/administration/licensing/rate-limit/reset")]
[PageTitle("Temporarily Reset API Limit")]
[SecuredTaskRequired(ProGetSecuredTask.ManageLicensing)]
internal sealed class ResetApiLimitPage : ProGetSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ResetApiLimitPage>();

    protected override void CreateChildControls()
    {
        // Free or invalid licenses use the package delete limiter; every other license uses the
        // SCA limiter.
        var limiter = LicensingInformation.IsFreeEditionOrInvalid
            ? CommonPackagesApiHandler.DeleteLimiter
            : ScaApiHandler.ScaLimiter;

        // increment: false reads the limit state without counting this check as a call.
        if (LicensingInformation.IsEnterpriseEdition || !limiter.IsExceeded(increment: false))
        {
            this.CloseModalWindow();
        }
        else
        {
            var time = DateTime.UtcNow;
            // Minutes left in the current UTC hour: at 14:25 this shows 35, and at 14:00 it shows
            // 60.
            var minuteToReset = 60 - time.Minute;

            var chkAgree = new AhCheckboxInput("I understand that resetting the rate limit is for testing purposes");
            var chkAgree2 = new AhCheckboxInput("I agree that automating a reset is a violation of the license agreement");

            this.MainContent.AhAdd(
                InfoBox.Warning(
                    new H2("The API Rate limit for your instance of ProGet has been exceeded. "),
                    new P($"You will be able to use this API in {minuteToReset} minutes."),
                    new P(
                        "To remove this limit, start by ",
                        PrivobexDotComLinks.FreeTrialAtMyPrivobex("request a trial license at My.Privobex.com"),
                        " and then evaluate your upgrade options. Alternatively, you can temporarily reset this limit if you are testing a script or process to use with your license."
                    ),
                    new P(chkAgree),
                    new P(chkAgree2),
                    new SimpleServerValidator(() => chkAgree.Checked && chkAgree2.Checked ? true : new ValidationResults(false, "You must check the boxes."))
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Temporarily Reset Limit", async () =>
                    {
                        // The seven-second wait comes before the limit is checked again, and the
                        // limiter is reset only if it is still exceeded. The modal closes either
                        // way.
                        await Task.Delay(7000);

                        if (limiter.IsExceeded(increment: false))
                            limiter.Reset();

                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
