/*
 * Renders the four tabs of the software composition analysis section and flags the tab whose page
 * type equals T. When a multi-button is given, the tabs and the button are wrapped together in a
 * container, and showMultiButton only toggles the button's visibility. Without a multi-button,
 * showMultiButton has no effect.
 */
using Privobex.ProGet.WebApplication.Controls._ToPrivobexLib;
using Privobex.ProGet.WebApplication.Pages;
using Privobex.ProGet.WebApplication.Pages.Licenses;
using Privobex.ProGet.WebApplication.Pages.Projects;
using Privobex.ProGet.WebApplication.Pages.Sca;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.ProGet.WebApplication.Controls
{
    internal sealed class ScaTabs<T> : SimplePageControl where T : ProGetSimplePage
    {
        public ScaTabs(MultiButtonLink multiButton = null, bool showMultiButton = true)
        {
            // Each tab's flag is true only when T is that tab's page type, so if T is none of
            // these four pages, no tab is flagged.
            var tabs = new SolidTabs(
                    new Tab("Overview", ScaOverviewPage.BuildUrl(), typeof(T) == typeof(ScaOverviewPage)),
                    new Tab("Projects & Builds", ListProjectsPage.BuildUrl(), typeof(T) == typeof(ListProjectsPage)),
                    new Tab("Licenses", LicensesOverviewPage.BuildUrl(), typeof(T) == typeof(LicensesOverviewPage)),
                    new Tab("Vulnerabilities", Pages.Vulnerabilities.ListVulnerabilitiesPage.BuildUrl(), typeof(T) == typeof(Pages.Vulnerabilities.ListVulnerabilitiesPage))
                );

            if (multiButton == null)
                this.Controls.Add(tabs);
            else
                this.Controls.Add(new TabsAndButtonContainer(tabs, new ActionButtonContainer(multiButton)
                {
                    Visible = showMultiButton
                }));
        }
    }
}
