/*
 * Renders a modal form for one feed's replication settings: a client mode with a sync token and a
 * source URL, a server mode with its own token, and a link that fetches a random server token over
 * Ajax. The fields start from the feed's current ReplicationConfiguration, or from Disabled and
 * empty when it has none. A client script is started with the controls' client IDs and the two row
 * IDs. Saving happens inside one database transaction. If both modes are Disabled, it clears the
 * stored configuration. Otherwise it validates the configuration and stores it as persisted XML.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.PageFree;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.Controls.ButtonLinks;
using System.Web.UI;
using System.Security.Cryptography;
using Privobex.Web.Handlers;
using Privobex.Web.Controls.Layout;
using Privobex.Web;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Management.FeedProperties
{
    [PageTitle("Configure Feed Replication")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
    [CanonicalUrl("/administration/feeds/configure-replication")]
    internal sealed class ConfigureFeedSyncPage : ProGetSimplePageBase, IScopedByFeed
    {
        [QueryStringArgument]
        public int FeedId { get; set; }

        /// <summary>
        /// Explicit interface member that exposes the query-string feed id as the page's feed
        /// scope.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(int feedId)
        {
            return HttpArgumentProvider.BuildUrl<ConfigureFeedSyncPage>(Arg(nameof(FeedId), feedId));
        }

        /// <summary>
        /// CreateChildControls builds all controls and the Save handler. The handler closes over
        /// the local controls and reads their posted values.
        /// </summary>
        protected override void CreateChildControls()
        {
            this.IncludeClientResource(this.GetSideBySideJavaScriptResource());

            // An unknown FeedId stops the page with a 404 before any control is built.
            var feed = Feed.GetFeed(this.FeedId) ?? throw new HttpException(404, "Invalid feed.");

            // Each option's value is the enum member's name. Save turns the name back into the
            // enum with Enum.Parse, so a value that does not match a member name makes Save throw.
            var ddlClientMode = new SelectList(
                new SelectListItem("Disabled", ClientReplicationMode.Disabled.ToString()),
                new SelectListItem("Only apply external changes to local feed", ClientReplicationMode.OnlyFromServer.ToString()),
                new SelectListItem("Only apply local changes to external feed", ClientReplicationMode.BiDirectional.ToString()),
                new SelectListItem("Mirror external feed", ClientReplicationMode.Mirror.ToString())
            )
            {
                SelectedValue = (feed.ReplicationConfiguration?.ClientMode ?? ClientReplicationMode.Disabled).ToString()
            };

            var ddlServerMode = new SelectList(
                new SelectListItem("Disabled", ServerReplicationMode.Disabled.ToString()),
                new SelectListItem("Allow external feeds to replicate from this feed", ServerReplicationMode.OnlySendChanges.ToString()),
                new SelectListItem("Allow this feed to be changed by external feeds", ServerReplicationMode.Enabled.ToString())
            )
            {
                SelectedValue = (feed.ReplicationConfiguration?.ServerMode ?? ServerReplicationMode.Disabled).ToString()
            };

            // Both token boxes allow 50 characters. A generated token is 32 characters, so it
            // fits.
            var txtClientToken = new SimpleInput
            {
                MaxLength = 50,
                Value = feed.ReplicationConfiguration?.ClientToken,
                ID = "txtClientToken",
                Style = "width: 300px;"
            };

            var txtServerToken = new SimpleInput
            {
                MaxLength = 50,
                Value = feed.ReplicationConfiguration?.ServerToken,
                ID = "txtServerToken",
                Style = "width: 300px;"
            };

            var txtSyncUrl = new SimpleInput
            {
                MaxLength = 250,
                Value = feed.ReplicationConfiguration?.SourceUrl,
                Style = "width: 300px;"
            };

            // The href points at the Ajax endpoint for GenerateToken. The same URL is passed to
            // the client script as serverTokenUrl.
            var ctlGenerateToken = new A(Ajax.GetUrl(new Func<string>(GenerateToken)), "generate")
            {
                ID = "ctlGenerateToken",
                Style = "margin-left: 5px;"
            };

            // Stays hidden until Save finds a validation error.
            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

            var saveButton = new PostBackButtonLink
            {
                InnerText = "Save",
                ClickAsync = async () =>
                {
                    // Each text field is trimmed before it is stored.
                    var config = new FeedReplicationConfiguration
                    {
                        ClientMode = (ClientReplicationMode)Enum.Parse(typeof(ClientReplicationMode), ddlClientMode.SelectedValue),
                        ServerMode = (ServerReplicationMode)Enum.Parse(typeof(ServerReplicationMode), ddlServerMode.SelectedValue),
                        ClientToken = AH.NullIf(txtClientToken.Value?.Trim(), string.Empty),
                        ServerToken = AH.NullIf(txtServerToken.Value?.Trim(), string.Empty),
                        SourceUrl = AH.NullIf(txtSyncUrl.Value?.Trim(), string.Empty)
                    };

                    using (var db = new DB.Context())
                    {
                        db.BeginTransaction();
                        // With both modes disabled, validation is skipped. The replication
                        // property is written as an empty string and the last sync date is
                        // cleared, so stale settings and sync state are not left behind.
                        if (config.ClientMode == ClientReplicationMode.Disabled && config.ServerMode == ServerReplicationMode.Disabled)
                        {
                            await db.Feeds_SetFeedPropertyAsync(this.FeedId, null, null, null, null, null, null, null, null, null, null, null, string.Empty);
                            await db.Feeds_SetLastSyncDateAsync(this.FeedId, null);
                        }
                        else
                        {
                            var error = config.Validate();
                            // On a validation error, the message is shown in ctlError and the
                            // handler returns before the commit and before closing the modal, so
                            // the user can correct the form.
                            if (!string.IsNullOrEmpty(error))
                            {
                                ctlError.Controls.Add(new LiteralHtml(error, true));
                                ctlError.Visible = true;
                                return;
                            }

                            // The whole configuration is serialized as persisted XML into the last
                            // argument, the same slot that the disabled branch clears.
                            await db.Feeds_SetFeedPropertyAsync(this.FeedId, null, null, null, null, null, null, null, null, null, null, null, Persistence.SerializeToPersistedObjectXml(config));
                        }
                        db.CommitTransaction();
                    }

                    this.CloseModalWindow(refreshParent: false);
                }
            };

            // The edition warning appears only when enterprise features are missing. Saving works
            // the same in every edition.
            this.MainContent.Add(
                ctlError,
                new InfoBox(
                    InfoBoxType.Warning,
                    "Feed replication is a ProGet Enterprise feature. Replication may still be configured in other editions, but the actual replication will not be performed."
                )
                {
                    Visible = !LicensingInformation.HasEnterpriseFeatures
                },
                InfoBox.Info(
                    new LiteralHtml("Refer to the <a href=\"https://vendor.example/support/documentation/proget/advanced/feed-replication\" target=\"_blank\">Feed Replication documentation</a> for more information and examples of configuring feed replication.")
                ),
                new SlimFormField("Client options:", ddlClientMode),
                new Div(
                    new SlimFormField("Sync token:", txtClientToken) { ID = "ctlClientToken" },
                    new SlimFormField("Source URL:", txtSyncUrl) { ID = "ctlServerUrl" }
                )
                {
                    // This literal ID is passed to the script as clientRowId. If either one is
                    // renamed, the other must be renamed to match.
                    ID = "ctlClientOptions"
                },
                new SlimFormField("Server options:", ddlServerMode),
                new Div(
                    new SlimFormField("Sync token:", txtServerToken, ctlGenerateToken) { ID = "ctlServerToken" }
                )
                {
                    // Must match serverRowId in the Init call below.
                    ID = "ctlServerOptions"
                },
                new RenderJQueryDocReadyDelegator(w =>
                {
                    // Writes ConfigureFeedSyncPage.Init({...}); with the options object serialized
                    // as JSON. ClientID is used for server controls because their rendered IDs can
                    // differ from the IDs set in code.
                    w.WriteLine("ConfigureFeedSyncPage.Init(");
                    Newtonsoft.Json.JsonSerializer.CreateDefault().Serialize(
                        w,
                        new
                        {
                            ctlGenerateTokenId = ctlGenerateToken.ClientID,
                            serverTokenUrl = Ajax.GetUrl(new Func<string>(GenerateToken)),
                            txtServerTokenId = txtServerToken.ClientID,
                            ddlServerModeId = ddlServerMode.ClientID,
                            ddlClientModeId = ddlClientMode.ClientID,
                            serverRowId = "ctlServerOptions",
                            clientRowId = "ctlClientOptions"
                        }
                     );
                    w.WriteLine(");");
                }),
                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Called through the Ajax URL built above.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static string GenerateToken()
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                // 16 bytes from the cryptographic generator are formatted with "x2" as two
                // lowercase hex digits each, giving a 32-character token. For example, the byte 10
                // becomes "0a".
                var bytes = new byte[16];
                rng.GetBytes(bytes);
                return string.Join(string.Empty, bytes.Select(b => b.ToString("x2")));
            }
        }
    }
}
