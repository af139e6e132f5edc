/*
 * Renders a modal for choosing where npm audit requests on one feed are served: ProGet's own
 * vulnerability data, a proxy URL, or nowhere. The current config decides which choice is selected
 * when the modal opens. The Save postback folds the choice and URL back into the feed's
 * NpmFeedConfig, serializes it to XML, stores it and clears the feed cache. If the feed cannot be
 * loaded, the modal is closed without building any controls.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NpmProperties
{
    [PageTitle("Change NPM Audit Settings")]
    [ModalPage]
    [SecuredTaskRequired(ProGetSecuredTask.FeedsManagement)]
    [CanonicalUrl("/administration/feeds/npm/set-audit-settings")]
    internal sealed class SetAuditSettingsPage : ProGetSimplePage, IScopedByFeed
    {
        /// <summary>
        /// Read from the query string, where BuildUrl below writes it.
        /// </summary>
        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// Explicit interface member exposing the feed ID as a nullable value.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetAuditSettingsPage>(Arg(nameof(FeedId), feedId));

        protected override void CreateChildControls()
        {
            // The using declaration disposes the feed when CreateChildControls returns.
            using var npmfeed = NpmFeed.GetNpmFeed(this.FeedId);
            if (npmfeed is null)
            {
                this.CloseModalWindow(true);
                return;
            }

            var npmconfig = npmfeed.FeedConfig;

            // The starting choice is ranked, so a disabled flag wins over a proxy URL. A config
            // with DisableAuditRequests true and a URL set opens on "d". Only a null URL with no
            // disable flag opens on "p".
            var ddlAuditSettings = new Select(
                new Option("Use ProGet's Vulnerability Detection and Audits", "p"),
                new Option("Proxy npm audit requests to a remote source (like npmjs.org)", "r"),
                new Option("Disable npm audit", "d")
            )
            {
                SelectedValue = (npmconfig?.DisableAuditRequests == true)
                    ? "d"
                    : (npmconfig?.AuditRequestProxyUrl is not null)
                        ? "r"
                        : "p"
            };

            // Suggestions come from the local iterator below.
            var txtAuditRequestProxyUrl = new AhTextInput
            {
                Value = npmconfig?.AuditRequestProxyUrl,
                Placeholder = "do not proxy requests",
                AutoCompleteValues = GetAutoCompleteValues()
            };

            var btnSave = new PostBackButtonLink("Save", Save);

            // The proxy URL field sits in a Hideable that shows it only while "r" is selected in
            // the dropdown.
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, "Changing this value will rebuild this feed's advanced configuration settings, and may cause other advanced configuration settings to return to default values. ")
                {
                    Visible = (npmconfig is null) && (npmfeed.FeedConfig is not null)
                },
                
                InfoBox.Info(new A("https://docs.npmjs.com/cli/v9/commands/npm-audit", "npm audit") { Target = "_blank" }, " is an npm CLI command that checks a package.json file for known vulnerabilities. ",
                "When connecting npm to this npm feed, the vulnerability details are pulled from ProGet and displayed in the command line."),
                new SlimFormField("Audit Source", ddlAuditSettings),
                new Hideable(new SlimFormField("Audit proxy url:", txtAuditRequestProxyUrl, new InfoBlock(InfoBlockType.Warning, "Audit proxying is deprecated and will be removed in future versions.") { Solid = false })) { Hideable.ShowIf(ddlAuditSettings, "r") },
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );

            IEnumerable<string> GetAutoCompleteValues()
            {
                yield return "https://registry.npmjs.org/";
                foreach (var c in npmfeed.Connectors)
                {
                    yield return "connector://" + c.ConnectorName;
                }
            }

            void Save()
            {
                // A feed with no stored config gets a new NpmFeedConfig here, so the write below
                // always has an object to serialize.
                npmconfig ??= new NpmFeedConfig();
                // Only the "r" choice keeps the trimmed URL, and "p" and "d" both clear it. That
                // matches the ranking used to pick the dropdown's value on the next load.
                npmconfig.AuditRequestProxyUrl = ddlAuditSettings.SelectedValue == "r" ? AH.NullIf(txtAuditRequestProxyUrl.Value?.Trim(), "") : null;
                // The flag is true for "d" alone. For example, switching from "d" to "p" leaves
                // both the URL and the flag cleared.
                npmconfig.DisableAuditRequests = ddlAuditSettings.SelectedValue == "d";

                DB.Feeds_SetFeedProperty(
                    feedId: this.FeedId,
                    feedConfig: Persistence.SerializeToPersistedObjectXml(npmconfig)
                );

                // Cleared after the database write so cached feed data built from the previous
                // config is not reused.
                FeedCache.Invalidate();
                this.CloseModalWindow(true);
                return;
            }
        }
    }
}
