/*
 * Shows a modal form that picks how npm audit requests to an npm feed are handled: answered by
 * ProGet, proxied to a remote URL, or disabled. CreateChildControls loads the feed by FeedId and
 * derives the drop-down's starting choice from two config fields. The proxy URL field is shown
 * only for the proxy choice. Save maps the choice back onto those two fields, persists the config
 * as XML and invalidates the feed cache.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Data;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NpmProperties;

[PageTitle("Change NPM Audit Settings")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.Admin_ManageFeed)]
[CanonicalUrl("/administration/feeds/npm/set-audit-settings")]
internal sealed class SetAuditSettingsPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetAuditSettingsPage>(
        SimplePageBase.Arg("FeedId", feedId)
    );

    protected override void CreateChildControls()
    {
        using var npmfeed = NpmFeed.GetNpmFeed(this.FeedId);
        if (npmfeed == null)
        {
            this.CloseModalWindow();

            return;
        }

        // The config may be null, which is why it is read with null-conditional access below and
        // replaced with a new one on save.
        var npmconfig = npmfeed.FeedConfig;

        var ddlAuditSettings = new Select(
            new Option("Use ProGet's Vulnerability Detection and Audits", "p"),
            new Option("Proxy npm audit requests to a remote source (like npmjs.org)", "r"),
            new Option("Disable npm audit", "d")
        )
        {
            SelectedValue = (npmconfig?.DisableAuditRequests ?? false) ? "d" : (npmconfig?.AuditRequestProxyUrl != null) ? "r" : "p"
        };

        var txtAuditRequestProxyUrl = new AhTextInput()
        {
            AutoCompleteValues = autoComplete(),
            Placeholder = "do not proxy requests",
            Value = npmconfig?.AuditRequestProxyUrl
        };

        var save = new PostBackButtonLink("Save", () =>
        {
            // A feed without a config gets a fresh NpmFeedConfig, so only the two audit fields set
            // here carry values.
            npmconfig ??= new NpmFeedConfig();

            // The URL is kept only for the proxy choice and is trimmed first; choosing "p" or "d"
            // clears any URL that was stored earlier.
            npmconfig.AuditRequestProxyUrl = (ddlAuditSettings.SelectedValue == "r") ? txtAuditRequestProxyUrl.Value?.Trim().NullIf("") : null;
            // Only the "d" choice sets the disable flag, so "p" is stored as no URL with the flag
            // off.
            npmconfig.DisableAuditRequests = ddlAuditSettings.SelectedValue == "d";

            DB.Feeds_SetFeedProperty(
                FeedId: this.FeedId,
                FeedConfig: npmconfig.SerializeToPersistedObjectXml()
            );

            // Cleared after the write so that later requests do not keep the old audit settings.
            FeedCache.Invalidate();

            this.CloseModalWindow();
        });

        var proxyUrlField = new Hideable(
            new SlimFormField(
                "Audit proxy url:",
                txtAuditRequestProxyUrl,
                new InfoBlock(
                    InfoBlockType.Warning,
                    "Audit proxying is deprecated and will be removed in future versions.")
                { Solid = false}
            )
        );
        // Ties the URL field's visibility to the drop-down, so the field is shown only while the
        // "r" option is selected.
        proxyUrlField.Add(Hideable.ShowIf(ddlAuditSettings, "r"));

        this.MainContent.Add(
            new InfoBox(InfoBoxType.Warning, "Changing this value will rebuild this feed's advanced configuration settings, and may cause other advanced configuration settings to return to default values. ") { Visible = (npmconfig == null) && (npmfeed.FeedConfig != null) },
            InfoBox.Info(new A("https://docs.npmjs.com/cli/v9/commands/npm-audit", "npm audit") { Target = "_blank"}, " is an npm CLI command that checks a package.json file for known vulnerabilities. " ,
            "When connecting npm to this npm feed, the vulnerability details are pulled from ProGet and displayed in the command line."),
            new SlimFormField("Audit Source", ddlAuditSettings),
            proxyUrlField,
            new ActionButtonContainer(
                save,
                new CloseModalButtonLink()
            )
        );

        // Local iterator that yields suggestions lazily from the loaded feed's connectors.
        IEnumerable<string> autoComplete()
        {
            yield return "https://registry.npmjs.org/";

            foreach (var connector in npmfeed.Connectors)
                yield return "connector://" + connector.ConnectorName;
        }
    }
}
