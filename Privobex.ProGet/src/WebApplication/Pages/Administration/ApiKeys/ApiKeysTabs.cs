/*
 * Builds the underlined tab strip shared by the API key administration pages. It links to the key
 * list and the access logs, and marks the tab passed to the constructor as selected.
 */
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.ProGet.WebApplication.Pages.Administration.ApiKeys;

internal sealed class ApiKeysTabs : SimplePageControl
{
    public ApiKeysTabs(SelectedTab selectedTab)
    {
        this.Controls.Add(
            new UnderlinedTabs(
                new Tab(new A(ListApiKeysPage.BuildUrl(), "API Keys"), selectedTab == SelectedTab.ApiKeys),
                new Tab(new A(ApiKeyLogsPage.BuildUrl(), "Access Logs"), selectedTab == SelectedTab.ApiKeyLogs)
            )
        );
    }

    /// <summary>
    /// Each value matches one Tab built in the constructor.
    /// </summary>
    public enum SelectedTab
    {
        ApiKeys,
        ApiKeyLogs
    }
}
