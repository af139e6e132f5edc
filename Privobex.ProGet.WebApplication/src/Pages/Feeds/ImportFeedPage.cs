/*
 * Shows a modal form that queues a background job to copy packages from one of the feed's
 * connectors into the feed. The page rejects feeds that cannot download from a connector and picks
 * the connector whose id is in the query string. On postback it stores the connector's connection
 * details in a temporary file under a new unique id and builds the feed type's own download
 * execution. It then records that execution with the file id, maximum count and overwrite flag,
 * signals the execution dispatcher, and closes the modal onto the progress page for the new
 * execution.
 */
using Privobex.Diagnostics;
using static Privobex.PrivobexLib;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Executions;
using Privobex.ProGet.Executions.FeedDownloaders;
using Privobex.ProGet.Executions.Standard;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Jobs;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Feeds;

[ModalPage]
[CanonicalUrl("/feed/import")]
[PageTitle("Import Packages from Connector")]
[SecuredTaskRequired(ProGetSecuredTask.ManageFeeds)]
internal sealed class ImportFeedPage : ProGetSimplePage, IScopedByFeed
{
    [IdQueryStringArgument]
    public FeedId FeedId { get; set; }
    [QueryStringArgument]
    public int ConnectorId { get; set; }
    int? IScopedByFeed.FeedId => this.FeedId;

    public static string BuildUrl(FeedId feedId, int connectorId) => HttpArgumentProvider.BuildUrl<ImportFeedPage>(Arg(nameof(FeedId), feedId), Arg(nameof(ConnectorId), connectorId));

    protected override void CreateChildControls()
    {
        // The feed object is disposable, so it is released when the form has been built.
        using (var feed = Feed.GetFeed(this.FeedId))
        {
            // Feeds whose type cannot download from a connector are rejected with a 400 before any
            // form is rendered.
            if (!feed.SupportsFeedDownload)
                throw new HttpException(400, "This feed does not support importing packages from connector.");

            // Single throws when no connector, or more than one, on this feed has the requested
            // id, so an id from another feed fails here.
            var connector = feed.Connectors.Single(c => c.ConnectorId == this.ConnectorId);

            // The input is declared required and positive-integer typed, with 1000 as the starting
            // value.
            var txtMaxCount = new AhTextInput
            {
                Type = ValidationType.PositiveInteger,
                Value = "1000",
                Required = true
            };

            var chkOverwrite = new AhCheckboxInput("Overwrite packages");

            this.MainContent.Add(
                InfoBox.Error(new H2("This will be removed in ProGet 2025"), new P("This was an experimental feature to help migrate packages from an external feed, and will download every remote package from the specified connector into this feed. "), new P("Depending on the number of packages, this may take a very long time; note that this not supported for public package repositories.")),
                new SlimFormField("Import from:", [connector.ConnectorName, new Div(new InfoBlock("This connector's package filter will be used.") { BlockType = InfoBlockType.Info, Solid = false }) { Visible = connector.HasFilters }]),
                new SlimFormField("To Feed:", feed.FeedName),
                new SlimFormField("Maximum package count:", txtMaxCount),
                new SlimFormField("Overwrite:", chkOverwrite),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Import",
                        () =>
                        {
                            // A new GUID keeps each import's temporary file name distinct.
                            var connectionInfoId = "feedImport_" + Guid.NewGuid();

                            var dlConInfo = new FeedDownloadConnectionInfo
                            {
                                ConnectorType = connector.FeedType,
                                Url = connector.ConnectorUrl,
                                UserName = connector.UserName,
                                Password = connector.Password
                            };
                            // The connection details, including user name and password, are
                            // serialized to persisted-object XML and stored as UTF-8 bytes, so the
                            // execution's configuration holds only the file id.
                            var con = (Privobex.Data.VarBinaryInput)UTF8Encoding.GetBytes(Serialization.Persistence.SerializeToPersistedObjectXml(dlConInfo));
                            DB.TemporaryFiles_WriteFile(connectionInfoId, con);

                            // This handler loads its own feed instance instead of using the one
                            // from the enclosing block.
                            using var feed = Feed.GetFeed(this.FeedId);
                            // The execution class comes from the feed's type, and the cast
                            // requires that class to derive from FeedDownloadExecution.
                            var ex = (FeedDownloadExecution)Activator.CreateInstance(feed.FeedDownloadExecutionType);
                            ex.FeedId = this.FeedId.Id;
                            ex.ConnectionInfoId = connectionInfoId;
                            // The text is parsed again here, relying on the input's
                            // positive-integer and required settings for a parseable value.
                            ex.MaxCount = int.Parse(txtMaxCount.Value);
                            ex.Overwrite = chkOverwrite.Checked;

                            // The execution is persisted with its serialized configuration, and
                            // the returned nullable id is unwrapped for the progress link.
                            var exId = DB.Executions_CreateExecution(Timestamp: DateTime.UtcNow, Category: "O", Summary: "Import Feed", Configuration: Serialization.Persistence.SerializeToPersistedObjectXml(ex)).Value;
                            // Signals the service to run the execution dispatcher, which picks up
                            // the newly created execution.
                            ProGetServiceMessenger.RunExecuter("Execution Dispatcher");

                            // Closes the modal and sends the user to the progress page for this
                            // execution.
                            CloseModalWindow(ExecutionInProgressPage.BuildUrl(exId));
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
