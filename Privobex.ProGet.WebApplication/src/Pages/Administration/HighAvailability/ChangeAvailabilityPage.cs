/*
 * Shows one modal for two settings, high availability or load balancing, chosen by the
 * HighAvailability query argument. The page passes the current value, licensing, restart ability
 * and two AJAX URLs to a Knockout script. ChangeMode stores the new value for the chosen setting
 * and then starts a shutdown of the hosting environment; Ping is a second AJAX method that only
 * returns a number.
 */
using System;
using Privobex.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.HighAvailability
{
    [Privobex.Web.PageFree.ModalPage(Width = 640, Height = 330)]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.ManageGlobalSettings)]
    [Privobex.Web.PageFree.CanonicalUrl("/administration/high-availability/configure")]
    internal sealed class ChangeAvailabilityPage : ProGetSimplePageBase
    {
        /// <summary>
        /// Picks which setting the page shows and changes.
        /// </summary>
        [YNQueryStringArgument]
        public bool HighAvailability { get; set; }

        public static string BuildUrl(bool highAvailability)
        {
            return HttpArgumentProvider.BuildUrl<ChangeAvailabilityPage>(Arg(nameof(HighAvailability), highAvailability));
        }

        protected override void CreateChildControls()
        {
            if (this.HighAvailability)
            {
                this.Title = "High Availability";
            }
            else
            {
                this.Title = "Load Balancing Configuration";
            }

            // Reads the service's high-availability flag or the web load-balancing flag, matching
            // the setting this page edits.
            var current = this.HighAvailability ? ProGetConfig.Service.HighAvailabilityMode : ProGetConfig.Web.LoadBalancingMode;
            var productKey = new ProGetLicenseKey(ProGetConfig.Licensing.Key);
            this.MainContent.Add(
                new KnockoutContainer(this)
                {
                    InputArguments = new
                    {
                        this.HighAvailability,
                        Enabled = current,
                        CanRestart = SharedConfig.WebServerEnabled && PrivobexLib.IsWindows,
                        Licensed = this.HighAvailability ? productKey.HighAvailability : productKey.LoadBalancing,
                        ChangeModeUrl = DynamicHttpHandling.GetJavascriptDataUrl(new Func<bool, bool, object>(ChangeMode)),
                        PingUrl = DynamicHttpHandling.GetJavascriptDataUrl(new Func<object>(ChangeAvailabilityPage.Ping))
                    }
                },
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }

        [AjaxMethod]
        [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.ManageGlobalSettings)]
        private static object ChangeMode(bool highAvailability, bool enabled)
        {
            // The first argument picks the setting, the second is its new value.
            if (highAvailability)
                ProGetConfig.Service.HighAvailabilityMode = enabled;
            else
                ProGetConfig.Web.LoadBalancingMode = enabled;

            // Starts an ASP.NET shutdown of the running application after the setting is written,
            // so the setting is saved before the request ends.
            System.Web.Hosting.HostingEnvironment.InitiateShutdown();
            return 1000;
        }

        [AjaxMethod]
        [Privobex.Security.SecuredTaskRequired(Privobex.Security.ProGetSecuredTask.ManageGlobalSettings)]
        public static object Ping()
        {
            return 1000;
        }

        /// <summary>
        /// Adds only a script resource; the page has no stylesheet of its own.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new JavascriptResource("/pages/administration/highavailability/changeavailabilitypage.cs.js"));
        }
    }
}
