/*
 * Renders the tab strip shared by the API key list page and the access log page. Each caller
 * passes the tab that should be marked selected.
 */
using Privobex.ProGet.WebApplication.Controls.Administration;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

/// <summary>
/// Renders the tabs of the API key pages.
/// </summary>
internal sealed class ApiKeysTabs : SimplePageControl
{
    public enum SelectedTab
    {
        ApiKeys,
        ApiKeyLogs
    }

    public ApiKeysTabs(SelectedTab selectedTab)
    {
        this.Controls.Add(
            new UnderlinedTabs(
                new Tab(
                    new A(ListApiKeysPage.BuildUrl(), "API Keys"),
                    selectedTab == SelectedTab.ApiKeys
                ),
                new Tab(
                    new A(ApiKeyLogsPage.BuildUrl(), "Access Logs"),
                    selectedTab == SelectedTab.ApiKeyLogs
                )
            )
        );
    }
}
