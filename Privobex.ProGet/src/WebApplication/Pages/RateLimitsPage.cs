/*
 * Shows the API rate limit status that applies to the current license edition. Enterprise gets a
 * success box saying there are no limits. Free editions and invalid licenses are paired with the
 * package delete limiter, and Basic with the SCA limiter, each starting as a warning box. The
 * chosen limiter is queried: if it is exceeded, the box becomes an error and gains a trial link
 * plus a modal reset link tied to the manage security privilege; otherwise only the trial link is
 * added. The licensing tabs are visible only to users authorized for that privilege, and /429
 * redirects here.
 */
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using static Privobex.ProGet.WebApplication.Extensions;
using Privobex.ProGet.WebApplication.Onboarding;
using Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;
using Privobex.ProGet.WebApplication.Pages.Administration.Licensing;
using Privobex.ProGet.WebApplication.Pages.Violations;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Bom;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Packages;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages;

[CanonicalUrl("/administration/licensing/rate-limit")]
[PageTitle("Rate Limits")]
[AlternateUrl("/429", RedirectType = RedirectType.Temporary_307)]
internal sealed class RateLimitsPage : ProGetSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RateLimitsPage>();

    protected override void CreateChildControls()
    {
        InfoBox infoBox;
        // Enterprise is tested first. No limiter is consulted for it, and no trial or reset links
        // are added.
        if (LicensingInformation.IsEnterpriseEdition)
        {
            infoBox = new CuteInfoBox(
                "✔ No API Rate Limits",
                "ProGet Enterprise has no API Rate limits. It's full-featured and includes enterprise-level security, protection, and compliance features; " +
                "it can also be installed as a high-availability server cluster",
                "congrats.svg"
            )
            {
                BoxType = InfoBoxType.Success
            };
        }
        else
        {
            // Each branch below assigns this, so it is always set before the IsExceeded call.
            Limiter limiter;
            // Invalid licenses are grouped with Free and use the delete limiter, matching the "ten
            // package deletes per hour" text.
            if (LicensingInformation.IsFreeEditionOrInvalid)
            {
                infoBox = new CuteInfoBox(
                    headingText: "⚠ API Rate Limits for Deleting Packages are Active",
                    bodyContent: new P(
                        "ProGet Free is a great way to get started with packages and containers, and includes more than enough features for personal usage. " +
                        "The API for SCA is limited to ", new B("ten (10) package deletes per hour"), "."
                    ),
                    "shrug.svg"
                );
                limiter = CommonPackagesApiHandler.DeleteLimiter;
            }
            else
            {
                infoBox = new CuteInfoBox(
                    headingText: "⚠ API Rate Limits for SCA are Active",
                    bodyContent: new P(
                        "ProGet Basic is designed for small teams with basic security needs and offers only basic protections. " +
                        "The API for SCA is limited to ", new B("ten (10) actions per hour"), ". " +
                        "Actions include ", new Element("code", "pgutil vulns audit"), ", ", new Element("code", "pgutil builds promote"), ", etc."
                    ),
                    "shrug.svg"
                );
                // The "ten actions per hour" shown above is fixed text and is not read from this
                // limiter.
                limiter = ScaApiHandler.ScaLimiter;
            }

            // Warning is the starting state for both limited editions. It is raised to Error only
            // when the limiter reports it is exceeded.
            infoBox.BoxType = InfoBoxType.Warning;
            // Only asks; viewing the page does not count as a request against the limit.
            if (limiter.IsExceeded(increment: false))
            {
                infoBox.BoxType = InfoBoxType.Error;
                // The reset link opens as a modal and is wrapped with the manage security
                // privilege task, while the trial link is added without that wrapping.
                infoBox.Controls.Add(
                    new P(
                        new B("Your API Rate Limit has been exceed. "),
                        "You can ", PrivobexDotComLinks.FreeTrialAtMyPrivobex("request a trial license at My.Privobex.com"), " to upgrade your license or ",
                        new A(ResetApiLimitPage.BuildUrl(), "temporarily reset the API limit")
                            .ToModalLink()
                            .ToSecuredLink(ProGetSecuredTask.ManageSecurityPrivilege),
                        " for testing purposes."
                    )
                );
            }
            else
            {
                // When the limit is not exceeded, only the upgrade path is offered, with no reset
                // link.
                infoBox.Controls.Add(
                    new P(
                        "You can ", PrivobexDotComLinks.FreeTrialAtMyPrivobex("request a trial license at My.Privobex.com"), " to upgrade your license."
                    )
                );
            }
        }

        // Only the tab strip depends on the privilege check. The info box is added for every
        // viewer.
        this.MainContent.Add(
            new SimpleAdministrationBanner("API Rate Limits"),
            new ContentContainer(
                new HollowTabs(
                    new Tab("Licensing & Activation", LicensingOverviewPage.BuildUrl()),
                    new Tab("Violations", ViolationsListPage.BuildUrl()),
                    new Tab("API Rate Limits", BuildUrl(), selected: true)
                ) { Visible = WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageSecurityPrivilege) },
                infoBox
            )
        );
    }

    /// <summary>
    /// The body is empty, so the page itself needs no privilege. Only the tabs and the reset link
    /// are gated.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }
}
