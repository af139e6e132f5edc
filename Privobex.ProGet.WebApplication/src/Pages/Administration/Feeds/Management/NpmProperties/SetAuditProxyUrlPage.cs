/*
 * Modal form that edits the npm audit proxy URL held in an npm feed's serialized configuration. It
 * reads the feed's NpmFeedConfig and offers the public npm registry and the feed's connectors as
 * suggestions. On save it writes the whole config object back as persisted XML and then closes the
 * modal.
 */
using System;
using System.Collections.Generic;
using Privobex.ProGet.Feeds.Npm;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.NpmProperties;

[PageTitle("Change NPM Audit Proxy")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
[CanonicalUrl("/administration/feeds/npm/set-audit-proxy")]
internal sealed class SetAuditProxyUrlPage : ProGetSimplePage, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId) => HttpArgumentProvider.BuildUrl<SetAuditProxyUrlPage>(Arg(nameof(FeedId), feedId));

    protected override void CreateChildControls()
    {
        // When no npm feed exists for the id, the modal closes at once and no form is built.
        using var npmfeed = NpmFeed.GetNpmFeed(this.FeedId);
        if (npmfeed == null)
        {
            this.CloseModalWindow(true);
            return;
        }

        // npmconfig is null when the feed has no configuration or its configuration is not an
        // NpmFeedConfig. In that case the save handler starts from a new default object.
        var npmconfig = npmfeed.FeedConfig as NpmFeedConfig;
        var txtAuditRequestProxyUrl = new AhTextInput
        {
            AutoCompleteValues = GetAutoComplete(),
            Placeholder = "do not proxy requests",
            Value = npmconfig?.AuditRequestProxyUrl    
        };

        var postBackButton = new PostBackButtonLink("Save", () =>
        {
            npmconfig ??= new NpmFeedConfig();
            // The input is trimmed, and an empty result is stored as null, which the placeholder
            // presents as not proxying requests. For example, "   " becomes null.
            npmconfig.AuditRequestProxyUrl = AH.NullIf(txtAuditRequestProxyUrl.Value?.Trim(), "");

            DB.Feeds_SetFeedProperty(this.FeedId, feedConfig: Persistence.SerializeToPersistedObjectXml(npmconfig));
            this.CloseModalWindow(reopenParent: false);
        });

        IEnumerable<string> GetAutoComplete()
        {
            yield return "https://registry.npmjs.org/";
            foreach (var connector in npmfeed.Connectors)
            {
                yield return "connector://" + connector.ConnectorName;
            }
        }

        this.MainContent.AddRange(
            new InfoBox(InfoBoxType.Error, "Changing this value will rebuild this feed's advanced configuration settings, and may cause other advanced configuration settings to return to default values. ") { Visible = npmconfig == null && npmfeed.FeedConfig != null },
            InfoBox.Warning(
                new B("Npm Audit Proxying is an Experimental feature. "),
                "The npm audit API is undocumented and npm, Inc. does not support third-party implementations. But, ProGet can attempt to forward requests ",
                "to the audit endpoint to npmjs.org or a connector. This may stop working if npmjs.org changes the API or blocks ProGet's requests. "
            ),

            new SlimFormField("Audit proxy url:", txtAuditRequestProxyUrl),
            new ActionButtonContainer(postBackButton, new CloseModalButtonLink())
        );
    }
}
