/*
 * A modal page for managing the downloaded index of a Maven connector. It shows three things:
 * whether the remote repository offers the index file, whether a local SQLite index exists on
 * disk, and the schedule of the task that downloads the index. The remote check runs in a nested
 * control that an AJAX renderer loads after the page. Links let the user queue an immediate
 * download or delete the local file. Save writes the chosen cron expression and active flag back
 * to the scheduled task. Authorization is done in CreateChildControls once the connector and its
 * feeds are loaded.
 */
using System.IO;
using System.Net;
using Privobex.IO;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.ScheduledTasks.Maven;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Quartz;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Pages.Executions;
using Privobex.Web.HttpArgs;

namespace Privobex.ProGet.WebApplication.Pages.Connectors
{
    [PageTitle("Configure Maven Index Download")]
    [CanonicalUrl("/connectors/maven-index-download")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    internal sealed class ConfigureMavenIndexDownloadPage : ProGetSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int? ConnectorId { get; set; }

        public static string BuildUrl(int connectorId) => HttpArgumentProvider.BuildUrl<ConfigureMavenIndexDownloadPage>(Arg(nameof(ConnectorId), connectorId));

        /// <summary>
        /// Probes the remote index with a HEAD request, so availability and size are learned from
        /// the status code and Content-Length without downloading the file.
        /// </summary>
        private sealed class RemoteIndexChecker : Div
        {
            private Privobex.ProGet.Data.Tables.Connectors connector;

            public RemoteIndexChecker(Privobex.ProGet.Data.Tables.Connectors connector)
            {
                this.connector = connector;
            }

            protected override async Task InitializeAsync()
            {
                // Trailing slashes are trimmed so that a base URL ending in "/" still gets exactly
                // one separator before ".index".
                var indexUrl = this.connector.Connector_Url.TrimEnd('/') + "/.index/nexus-maven-repository-index.gz";
                
                var http = Privobex.SDK.CreateHttpClient();
                var res = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, indexUrl));

                InfoBlock info;
                // The status maps to the block as follows. 200 with a length gives success with
                // the formatted size. 200 without a length gives a warning. 404 gives an error
                // whose Title advises setting the download to Disabled. Any other status gives an
                // unknown block naming the status code.
                if (res.StatusCode == HttpStatusCode.OK)
                {
                    if (res.Content.Headers.ContentLength == null)
                    {
                        info = new InfoBlock(InfoBlockType.Warning, "Available for download (size unknown)");
                    }
                    else
                    {
                        info = new InfoBlock(InfoBlockType.Success, "Available for download (" + WUtil.FormatSize(res.Content.Headers.ContentLength.Value) + ")");
                    }
                }
                else if (res.StatusCode == HttpStatusCode.NotFound)
                {
                    info = new InfoBlock(InfoBlockType.Error, "Not available for download (404 NotFound)")
                    {
                        Title = "The Maven Repository reported NotFound (404), which means the remote Maven Repository may not support the MavenIndex. Downloading the Maven Index will fail, so the setting should be \"Disabled\"."
                    };
                }
                else
                {
                    info = new InfoBlock(InfoBlockType.Unknown, $"Not available for download ({res.StatusCode} Error).");
                }

                info.Solid = false;
                this.Controls.Add(info);

                // The probed URL is shown only when the status was not 200, so the user can see
                // which address failed.
                if (res.StatusCode != HttpStatusCode.OK)
                {
                    this.Controls.Add(new Div("URL: " + indexUrl)
                    {
                        Style = "font-size:11px;font-style:italic"
                    });
                }
            }
        }

        protected override void CreateChildControls()
        {
            // ConnectorId is nullable; when no connector is found, the modal is closed rather than
            // raising an error.
            var connector = DB.Connectors_GetConnector(this.ConnectorId);

            if(connector == null)
            {
                this.CloseModalWindow(true);
                return;
            }

            var feeds = DB.Connectors_GetFeeds(connector.Connector_Id);

            // Access passes with system-wide ManageConnectors (null feed id) or with
            // ManageConnectors on any feed that uses this connector; otherwise the request is
            // denied.
            if (!WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors, null) && !feeds.Any(f => WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageConnectors, f.Feed_Id)))
                throw new SecuredTaskDeniedException(ProGetSecuredTask.ManageConnectors, WebUserContext.UserInfo.Name);

            var task = FullMavenConnectorIndexScheduledTask.GetOrCreateTask(connector);

            var remoteIndexInfo = new AjaxContentRenderer(new RemoteIndexChecker(connector))
            {
                LoadingContent = new InfoBlock(InfoBlockType.Information, "Querying for MavenIndex file...") { Solid = false }
            };

            // The local index lives under the Maven artifact library in a folder named after the
            // connector; for connector 7 that is "C7/index.sqlite3".
            var localFileName = Path.Combine(ProGetConfig.Storage.MavenArtifactLibrary, $"C{this.ConnectorId}", "index.sqlite3");
            InfoBlock localIndexInfo;
            if (FileEx.Exists(localFileName))
            {
                localIndexInfo = new InfoBlock(InfoBlockType.Success, "Local index file created (" + WUtil.FormatSize(FileEx.GetInfo(localFileName).Size) + ")");
            }
            else
            {
                localIndexInfo = new InfoBlock(InfoBlockType.Warning, "No local index file ");
            }

            localIndexInfo.Solid = false;


            var ddlSetting = new Select(new Option("Disabled (do not download)", "disabled"), new Option("Enabled (Every Sunday 2AM)", "enabled"), new Option("Enabled (Custom Schedule)", "custom"));

            // An inactive task always shows "disabled", whatever its cron text. An active task
            // shows "enabled" only when its cron text is exactly "0 0 2 ? * SUN", and "custom"
            // otherwise. Because the comparison is literal, an equivalent expression written
            // differently appears as custom.
            if (!task.Active_Indicator)
            {
                ddlSetting.SelectedValue = "disabled";
            }
            else if (task.CronExpression_Text == "0 0 2 ? * SUN")
            {
                ddlSetting.SelectedValue = "enabled";
            }
            else
            {
                ddlSetting.SelectedValue = "custom";
            }


            var txtCron = new AhTextInput()
            {
                Value = task.CronExpression_Text,
                ServerValidate = v =>
                {
                    try
                    {
                        // The trimmed text is parsed with a Quartz CronExpression only to test it;
                        // the parser's exception message becomes the validation message.
                        _ = new CronExpression(v.Trim());
                        return true;
                    }
                    catch (Exception ex)
                    {
                        return new ValidationResults(false, ex.Message);
                    }
                }
            };

            // Only executions with status "P" for this task count as pending; the first one found
            // decides between the download link and the pending indicator.
            var currentExecution = DB.Executions_GetExecutions(scheduledTaskId: task.ScheduledTask_Id, executionStatuses: "P").FirstOrDefault();

            object downloadOrPending;
            if (currentExecution == null)
            {
                downloadOrPending = new PostBackHyperLink("[download]", () =>
                {
                    // Queues an execution for the task, its feed and its connector, then redirects
                    // to the same URL so the page renders again and shows the pending state.
                    DB.Executions_CreateExecution(
                        started: DateTime.UtcNow,
                        ExecutionMode: "T",
                        scheduledTask_Id: task.ScheduledTask_Id,
                        feedId: task.Feed_Id,
                        connector_Id: task.Connector_Id
                    );
                    Context.Response.Redirect(Context.Request.RawUrl!);
                });
            }
            else if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ViewExecutions, null))
            {
                downloadOrPending = new A(ExecutionInProgressPage.BuildUrl(currentExecution.Execution_Id), "(pending)")
                {
                    Target = "_blank"
                };
            }
            else
            {
                // Users without ViewExecutions see plain italic text instead of a link to the
                // execution page.
                downloadOrPending = new I("(pending)");
            }

            var deleteLink = new PostBackHyperLink("[delete]", () =>
            {
                File.Delete(localFileName);
                Context.Response.Redirect(Context.Request.RawUrl!);
            })
            {
                // The delete link appears only while the local index file exists.
                Visible = File.Exists(localFileName)
            };

            this.MainContent.Add(
                InfoBox.Info(new P("The MavenIndex file is not required to download artifacts from a remote Maven Repository, but will allow you to browse remote artifact files in the ProGet UI. Note that the local Maven Index can take up to 10x as much disk space as the remote index file, as the local file is optimized for speed and not compressed storage.")),
                new SlimFormField("Remote index file:", new Div(downloadOrPending) { Style = "float:right" }, remoteIndexInfo),
                new SlimFormField("Local index file:", new Div(deleteLink) { Style = "float:right" }, localIndexInfo),
                new SlimFormField("Automatic download:", ddlSetting),
                new Hideable(
                    new SlimFormField("Cron expression:", txtCron)
                )
                {
                    Hideable.ShowIf(ddlSetting, "custom")
                },
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // Only "custom" takes the text box value; both other choices write the
                        // Sunday 2AM preset, so choosing Disabled also resets the cron text. The
                        // task stays active for any choice but "disabled", and the modal stays
                        // open after saving.
                        DB.ScheduledTasks_UpdateScheduledTask(
                            task.ScheduledTask_Id,
                            cronExpression: ddlSetting.SelectedValue == "custom" ? txtCron.Value : "0 0 2 ? * SUN",
                            active: ddlSetting.SelectedValue != "disabled" ? true : false
                        );
                    }),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Left empty; the privilege check runs in CreateChildControls after the connector has been
        /// loaded.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
