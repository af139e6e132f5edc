/*
 * Explains the API rate limits that apply under the current license edition. Enterprise gets a
 * congratulations box and no limiter is checked. A Free or invalid license shows a warning tied to
 * the package-delete limiter; any other license shows one tied to the SCA limiter. If the chosen
 * limiter reports it is exceeded, the box becomes an error box and offers a trial-license link
 * plus a modal link to reset the limit, secured to the SecurityOperations task; otherwise only the
 * trial link is added. The licensing tabs are shown only to users authorized for
 * SecurityOperations, while the info box is always shown.
 */
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;
using Privobex.ProGet.WebApplication.Pages.Administration.Licensing;
using Privobex.ProGet.WebApplication.Pages.Violations;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Bom;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Packages;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages
{
    [PageTitle("Rate Limits")]
    [AlternateUrl("/429", RedirectType = RedirectType.TemporaryRedirect)]
    [CanonicalUrl("/administration/licensing/rate-limit")]
    internal sealed class RateLimitsPage : ProGetSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RateLimitsPage>();

        protected override void CreateChildControls()
        {
            InfoBox infoBox;
            // Enterprise is checked first, so its users never reach the limiter checks below.
            if (LicensingInformation.IsEnterpriseEdition)
            {
                infoBox = new CuteInfoBox("✔ No API Rate Limits", "ProGet Enterprise has no API Rate limits. It's full-featured and includes enterprise-level security, protection, and compliance features; it can also be installed as a high-availability server cluster", "congrats.svg");
                infoBox.BoxType = InfoBoxType.Congratulations;
            }
            else
            {
                // The limiter is chosen together with the message, so the exceeded check matches
                // the limit the box describes.
                Limiter limiter;
                // An invalid license falls into this branch too and is described with the Free
                // edition's delete limit.
                if (LicensingInformation.IsFreeEditionOrInvalid)
                {
                    infoBox = new CuteInfoBox("⚠ API Rate Limits for Deleting Packages are Active", new P(["ProGet Free is a great way to get started with packages and containers, and includes more than enough features for personal usage. The API for SCA is limited to ", new B("ten (10) package deletes per hour"), "."]), "shrug.svg");
                    limiter = CommonPackagesApiHandler.DeleteLimiter;
                }
                else
                {
                    infoBox = new CuteInfoBox("⚠ API Rate Limits for SCA are Active", new P(["ProGet Basic is designed for small teams with basic security needs and offers only basic protections. The API for SCA is limited to ", new B("ten (10) actions per hour"), ". Actions include ", new Element("code", "pgutil vulns audit"), ", ", new Element("code", "pgutil builds promote"), ", etc."]), "shrug.svg");
                    limiter = ScaApiHandler.ScaLimiter;
                }
                // Every limited edition starts as a warning, and the box is raised to an error
                // only when its limiter reports it is exceeded.
                infoBox.BoxType = InfoBoxType.Warning;
                if (limiter.IsExceeded(false))
                {
                    infoBox.BoxType = InfoBoxType.Error;
                    infoBox.Controls.Add(new P(
                        new B("Your API Rate Limit has been exceed. "),
                        "You can ", PrivobexDotComLinks.FreeTrialAtMyPrivobex("request a trial license at portal.vendor.example"),
                        " to upgrade your license or ",
                        new A(ResetApiLimitPage.BuildUrl(), "temporarily reset the API limit").ToModalLink().ToSecuredLink(ProGetSecuredTask.SecurityOperations),
                        " for testing purposes."
                        ));
                }
                else
                {
                    infoBox.Controls.Add(new P(
                    "You can ", PrivobexDotComLinks.FreeTrialAtMyPrivobex("request a trial license at portal.vendor.example"), " to upgrade your license."
                    ));
                }
            }

            this.MainContent.Add(
                new SimpleAdministrationBanner("API Rate Limits"),
                new ContentContainer(
                    new HollowTabs(
                        new Tab("Licensing & Activation", LicensingOverviewPage.BuildUrl()),
                        new Tab("Violations", ViolationsListPage.BuildUrl()),
                        new Tab("API Rate Limits", BuildUrl(), true)
                        ) { Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.SecurityOperations) },
                    infoBox
                 )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            return;
        }
    }
}
