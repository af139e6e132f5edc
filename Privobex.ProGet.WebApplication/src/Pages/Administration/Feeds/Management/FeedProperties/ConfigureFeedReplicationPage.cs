/*
 * Shows a modal form for one feed's replication settings: outgoing (client) and incoming (server)
 * modes, two tokens and a source URL, prefilled from the feed's stored configuration. Saving
 * builds a FeedReplicationConfiguration from the inputs and stores it as XML inside a transaction,
 * or stores an empty value when both modes are disabled. At document ready a client script is
 * initialised with the element ids and the URL of GenerateToken, an Ajax method that returns a
 * random hex string. On edge nodes the incoming-mode controls are hidden.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using Privobex.ExecutionEngine.Mapping;
using Privobex.ProGet.Configurations;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Pages.Administration.General.ExecutionAccounts;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.ProGet.Data.DB;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.FeedProperties;

[PageTitle("Configure Feed Replication")]
[ModalPage]
[SecuredTaskRequired(ProGetSecuredTask.FeedsManage_Configure)]
[CanonicalUrl("/administration/feeds/configure-replication")]
internal sealed class ConfigureFeedReplicationPage : ProGetSimplePageBase, IScopedByFeed
{
    [QueryStringArgument]
    public int FeedId { get; set; }

    /// <summary>
    /// Exposes the required query-string id through the nullable IScopedByFeed member.
    /// </summary>
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(int feedId)
    {
        return HttpArgumentProvider.BuildUrl<ConfigureFeedReplicationPage>(Arg(nameof(FeedId), feedId));
    }

    protected override void CreateChildControls()
    {
        var isEdgeNode = LicensingInformation.IsEdgeNode;
        // An unknown id ends the request with a 404. The feed is disposed when the method returns,
        // so its values are read only while the controls are built.
        using var _feed = Feed.GetFeed(this.FeedId) ?? throw new HttpException(404, "Invalid feed.");

        // Item values are enum member names, so the Save handler can Enum.Parse them back. With no
        // stored configuration, both lists start on None.
        var ddlClientMode = new SelectList(
            new SelectListItem("Disabled", ClientReplicationMode.None.ToString()),
            new SelectListItem("Only apply external changes to local feed", ClientReplicationMode.Pull.ToString()),
            new SelectListItem("Only apply local changes to external feed", ClientReplicationMode.Push.ToString()),
            new SelectListItem("Mirror external feed", ClientReplicationMode.Mirror.ToString())
        )
        {
            SelectedValue = (_feed.ReplicationConfiguration?.ClientMode ?? ClientReplicationMode.None).ToString()
        };

        var ddlServerMode = new SelectList(
            new SelectListItem("Disabled", ServerReplicationMode.None.ToString()),
            new SelectListItem("Allow external feeds to replicate from this feed", ServerReplicationMode.Pull.ToString()),
            new SelectListItem("Allow this feed to be changed by external feeds", ServerReplicationMode.Push.ToString())
        )
        {
            SelectedValue = (_feed.ReplicationConfiguration?.ServerMode ?? ServerReplicationMode.None).ToString()
        };

        // Capped at 50 characters, which fits the 32-character value GenerateToken returns.
        var txtClientToken = new AhTextInput
        {
            MaxLength = 50,
            Value = _feed.ReplicationConfiguration?.ClientToken,
            ID = "txtClientToken",
            Placeholder = "see replication configuration in the other ProGet instance"
        };

        var txtServerToken = new AhTextInput
        {
            MaxLength = 50,
            Value = _feed.ReplicationConfiguration?.ServerToken,
            ID = "txtServerToken",
            Style = "width: 300px;",
            Placeholder = "share this with another instance of ProGet"
        };

        var txtSyncUrl = new AhTextInput
        {
            MaxLength = 250,
            Value = _feed.ReplicationConfiguration?.SourceUrl,
            Placeholder = "e.g. https://another-proget.local/api/feed-replication/some-feed"
        };

        // The link targets the Ajax endpoint directly. Its ID and the same URL are also handed to
        // the client script below.
        var ctlGenerateToken = new A(Ajax.GetUrl(GenerateToken), "generate")
        {
            ID = "ctlGenerateToken",
            Style = "margin-left: 5px;"
        };

        var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

        var btnSave = new PostBackButtonLink
        {
            InnerText = "Save",
            ClickAsync = async () =>
            {
                // After trimming, empty or whitespace-only inputs become null rather than empty
                // strings.
                var config = new FeedReplicationConfiguration
                {
                    ClientMode = (ClientReplicationMode)Enum.Parse(typeof(ClientReplicationMode), ddlClientMode.SelectedValue),
                    ServerMode = (ServerReplicationMode)Enum.Parse(typeof(ServerReplicationMode), ddlServerMode.SelectedValue),
                    ClientToken = txtClientToken.Value?.Trim().NullIf(string.Empty),
                    ServerToken = txtServerToken.Value?.Trim().NullIf(string.Empty),
                    SourceUrl = txtSyncUrl.Value?.Trim().NullIf(string.Empty)
                };

                using var db = new Context();
                // Both branches write inside this transaction and reach CommitTransaction only on
                // success. The validation-failure path returns before committing.
                db.BeginTransaction();

                string xml;
                // With both modes disabled, the stored configuration becomes an empty string and
                // Feeds_SetLastSyncDateAsync is called. Validation is skipped, so leftover tokens
                // or URLs cannot stop replication from being turned off.
                if (config.ClientMode == ClientReplicationMode.None && config.ServerMode == ServerReplicationMode.None)
                {
                    xml = string.Empty;
                    await db.Feeds_SetFeedPropertyAsync(this.FeedId, ReplicationConfiguration: xml);
                    await db.Feeds_SetLastSyncDateAsync(this.FeedId);
                }
                else
                {
                    // A non-empty message from Validate is shown as HTML in the error box and the
                    // modal stays open.
                    var message = config.Validate();
                    if (!string.IsNullOrEmpty(message))
                    {
                        ctlError.Controls.Add(new LiteralHtml(message, true));
                        ctlError.Visible = true;
                        return;
                    }

                    xml = config.SerializeToPersistedObjectXml();
                    await db.Feeds_SetFeedPropertyAsync(this.FeedId, ReplicationConfiguration: xml);
                }

                db.CommitTransaction();
                // Runs only after a successful commit.
                this.CloseModalWindow(false);
            }
        };

        this.MainContent.Add(
            ctlError,
            new InfoBox(
                "Refer to the ",
                PrivobexDocsLink.FeedReplication("Feed Replication"),
                " documentation for more information and examples of configuring feed replication.",
                new LiteralHtml("Feed replication is a ProGet Enterprise feature. You can still be configure replication, but the actual replication will not be performed.")
                {
                    Visible = !LicensingInformation.HasEnterpriseFeatures
                }
            )
            {
                // Without enterprise features the box switches to a warning and shows the extra
                // note, but saving still works.
                BoxType = LicensingInformation.HasEnterpriseFeatures ? InfoBoxType.Information : InfoBoxType.Warning
            },
            new SlimFormField((LiteralHtml)"Outgoing options:", ddlClientMode),
            new Div(
                new SlimFormField((LiteralHtml)"Sync token:", txtClientToken) { ID = "ctlClientToken" },
                new SlimFormField((LiteralHtml)"Source URL:", txtSyncUrl) { ID = "ctlServerUrl" }
            )
            {
                ID = "ctlClientOptions"
            },
            new SlimFormField((LiteralHtml)"Incoming options:", ddlServerMode) { Visible = !isEdgeNode },
            new Div(
                new SlimFormField((LiteralHtml)"Sync token:", txtServerToken, ctlGenerateToken) { ID = "ctlServerToken" }
            )
            {
                ID = "ctlServerOptions",
                Visible = !isEdgeNode
            },
            new RenderJQueryDocReadyDelegator(
                w =>
                {
                    w.WriteLine("ConfigureFeedReplicationPage.Init(");

                    Newtonsoft.Json.JsonSerializer.CreateDefault().Serialize(
                        w,
                        new
                        {
                            GenerateId = ctlGenerateToken.ID,
                            GenerateUrl = Ajax.GetUrl(GenerateToken),
                            ServerTokenId = txtServerToken.ID,
                            ServerModeDropDownId = ddlServerMode.ID,
                            ClientModeDropDownId = ddlClientMode.ID,
                            ServerOptionsContainerId = "ctlServerOptions",
                            ClientOptionsContainerId = "ctlClientOptions",
                        }
                    );

                    w.WriteLine(");");
                }
            ),
            new ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Fills 16 bytes from a cryptographic random generator and formats each as two lowercase hex
    /// digits, so byte 10 becomes "0a". The result is always 32 characters long.
    /// </summary>
    [AjaxMethod]
    [ForceManualTaskValidation]
    private static string GenerateToken()
    {
        using var rng = RandomNumberGenerator.Create();
        var bytes = new byte[16];
        rng.GetBytes(bytes);
        return string.Join(string.Empty, bytes.Select(b => b.ToString("x2")));
    }

    protected override void AddSideBySideResources()
    {
        base.IncludeClientResource(new JavascriptResource("/pages/administration/feeds/management/feedproperties/configurefeedreplicationpage.cs.js"));
    }
}
