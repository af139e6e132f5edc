/*
 * Shows the indexing status of one npm connector and lets an admin rebuild its index.
 * CreateChildControls renders a heading from the connector's registry URL and a Knockout component
 * that reads progress through the GetStatus AJAX method. It also adds a log viewer for indexing
 * errors and a Reindex button. Reindexing deletes the stored index, asks the service to run the
 * indexer executer, then redirects back to this page.
 */
using System;
using System.Linq;
using Privobex.ProGet.Data;
using Privobex.ProGet.Messaging;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.FormFields;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Administration.Feeds.Connectors
{
    [PageTitle("Connector Indexing Status")]
    [CanonicalUrl("/administration/feeds/connectors/npm-connector-status")]
    [SecuredTaskRequired(SecuredTask.Admin_ManageConnectors)]
    internal sealed class NpmConnectorIndexingStatusPage : ProGetPageBase
    {
        [QueryStringArgument]
        public int NpmConnectorId { get; set; }

        public static string BuildUrl(int npmConnectorId) => BuildBaseUrl<NpmConnectorIndexingStatusPage>(Arg("NpmConnectorId", npmConnectorId));

        protected override void CreateChildControls()
        {
            // First throws if no connector has the requested id.
            var npmConnector = StoredProcs.NpmConnectors_GetConnectors().Execute().Where(c => c.NpmConnector_Id == this.NpmConnectorId).First();

            var btnReindex = new PostBackButtonLink { InnerText = "Reindex", ID = "btnReindex" };
            btnReindex.Click += delegate
            {
                // The index is deleted before the executer is triggered, so the run that follows
                // does not find the old index.
                StoredProcs.NpmConnectors_DeleteIndex(this.NpmConnectorId).Execute();
                WUtil.Service.Messenger.SendMessage(new RunExecuterMessage("NpmConnectorIndexerExecuter"));

                // Redirecting to the same URL reloads the page with a plain request, so refreshing
                // the browser does not post the reindex again.
                this.RedirectAndCompleteRequest(BuildUrl(this.NpmConnectorId));
            };

            // The log name carries the connector id, e.g. id 7 reads the log NpmConnector7. The
            // script line makes a Reindex click ask for confirmation, and returning false from the
            // handler cancels the postback.
            this.MainContent.Add(
                new PageHeading { Title = npmConnector.Registry_Url + " Indexing Status" },
                new KnockoutContainer<NpmConnectorIndexingStatusPage>
                {
                    EntryPoint = "PgNpmConnectorIndexingStatusPage",
                    InputArguments = new
                    {
                        Method = DynamicHttpHandling.GetJavascriptDataUrl<int, object>(GetStatus),
                        Id = this.NpmConnectorId
                    }
                },
                new SubscribedLogViewer
                {
                    LogName = "NpmConnector" + this.NpmConnectorId,
                    Title = "Indexing Errors"
                },
                new ActionButtonContainer(btnReindex),
                new RenderJQueryDocReadyDelegator((w) => w.Write("$('#{0}').click(function(){{return confirm('Are you sure you want to reindex this connector?');}});", btnReindex.ClientID))
            );

            this.IncludeClientResource(PrivobexLibCR.jqui.jquery_ui_progressbar);
        }

        [AjaxMethod]
        private static object GetStatus(int connectorId)
        {
            // Asks the service over the messenger for the connector's current status; a null reply
            // means no status is known.
            var status = (GenericStatus)WUtil.Service.Messenger.SendMessageWithResponse(new GetIndexingStatusMessage(connectorId));
            if (status != null)
            {
                var isFinished = status.EndTime != null;
                // An unfinished run is measured up to now, e.g. a start at 10:00:00 UTC read at
                // 10:05:30 UTC gives 00:05:30.
                var duration = (isFinished ? status.EndTime.Value : DateTime.UtcNow) - status.StartTime;

                return new
                {
                    PercentComplete = status.PercentComplete,
                    StartTime = status.StartTime.ToLocalTime().ToString(),
                    Duration = duration.ToString("hh':'mm':'ss"),
                    StatusMessage = status.StatusMessage,
                    IsFinished = isFinished
                };
            }
            else
            {
                // Uses the same property names as the status case with empty values, so the client
                // script gets one shape either way.
                return new
                {
                    PercentComplete = (int?)null,
                    StartTime = (string)null,
                    Duration = (string)null,
                    StatusMessage = "No information available.",
                    IsFinished = false
                };
            }
        }
    }
}
