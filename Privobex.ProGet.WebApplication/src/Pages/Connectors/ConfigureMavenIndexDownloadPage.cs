/*
 * Manages the downloaded MavenIndex for one Maven connector. It shows whether the remote
 * repository offers an index file, whether a local SQLite index exists, and the schedule of the
 * task that builds it. Access is checked inside CreateChildControls, against ManageConnectors
 * either globally or on any feed that uses the connector. The scheduled task is fetched or created
 * first, and its state drives the dropdown, the cron field and the download link. The remote check
 * runs asynchronously through AjaxContentRenderer, so the page renders before the HEAD request
 * finishes.
 */
using System.Net;
using Privobex.ExecutionEngine.Executer;
using Privobex.IO;
using Privobex.ProGet.ScheduledTasks.Maven;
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
using Quartz;
using DB = Privobex.ProGet.Data.DB;
using Div = Privobex.Web.Controls.SimpleHtml.Div;

namespace Privobex.ProGet.WebApplication.Pages.Connectors;

[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[PageTitle("Configure Maven Index Download")]
[CanonicalUrl("/connectors/maven-index-download")]
internal sealed class ConfigureMavenIndexDownloadPage : ProGetSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int? ConnectorId { get; set; }

    public static string BuildUrl(int connectorId) => HttpArgumentProvider.BuildUrl<ConfigureMavenIndexDownloadPage>(Arg("ConnectorId", connectorId));

    protected override void CreateChildControls()
    {
        var connector = DB.Connectors_GetConnector(this.ConnectorId);
        if (connector == null)
        {
            // A missing connector closes the modal and refreshes the parent instead of raising an
            // error.
            this.CloseModalWindow(refreshParent: true, forceNextLocation: null);
            return;
        }

        var feeds = DB.Connectors_GetFeeds(connector.Connector_Id);
        const ProGetSecuredTask permTask = ProGetSecuredTask.ManageConnectors;
        // Access is denied only when the user lacks the task both globally and on every linked
        // feed.
        if (!WebUserContext.IsAuthorizedForTask(permTask) && !feeds.Any(f => WebUserContext.IsAuthorizedForTask(permTask, f.Feed_Id)))
        {
            throw new SecuredTaskDeniedException(permTask, WebUserContext.UserInfo.Name);
        }

        // The task row must exist before the form is built, because its ID, cron text and active
        // flag are read below and are updated by the Save handler.
        var task = FullMavenConnectorIndexScheduledTask.GetOrCreateTask(connector);

        var remoteIndex = new AjaxContentRenderer(new RemoteIndexChecker(connector))
        {
            LoadingContent = new InfoBlock(InfoBlockType.Wait, "Querying for MavenIndex file...")
            {
                Solid = false
            }            
        };

        // There is one folder per connector, named C plus the ID. For example, connector 7 gives
        // C7/index.sqlite3 under the Maven artifact library storage.
        var localFileName = Path.Combine(ProGetConfig.Storage.MavenArtifactLibrary, $"C{this.ConnectorId}", "index.sqlite3");
        InfoBlock localIndex;
        if (FileEx.Exists(localFileName))
        {
            localIndex = new InfoBlock(InfoBlockType.Success, "Local index file created (" + WUtil.FormatSize(FileEx.GetInfo(localFileName).Size) + ")");
        }
        else
        {
            localIndex = new InfoBlock(InfoBlockType.Warning, "No local index file ");
        }

        localIndex.Solid = false;

        var ddlSetting = new Select(
            new Option("Disabled (do not download)", "disabled"),
            new Option("Enabled (Every Sunday 2AM)", "enabled"),
            new Option("Enabled (Custom Schedule)", "custom")
        );

        // Maps the task onto a dropdown choice. An inactive task is "disabled". An active task
        // with exactly the Sunday 2AM expression is "enabled". Any other active expression is
        // "custom", so the cron box shows it.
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

        var txtCron = new AhTextInput
        {
            Value = task.CronExpression_Text,
            ServerValidate = (v) =>
            {
                try
                {
                    // Quartz's CronExpression constructor throws on invalid syntax, and its
                    // message becomes the validation error shown to the user.
                    var _ = new CronExpression(v.Trim());
                    return true;
                }
                catch (Exception ex)
                {
                    return new ValidationResults(false, ex.Message);
                }
            }
        };

        // An execution of this task with completion code P is treated as a pending download, and
        // only the first one is used.
        var downloadExecution = DB.Executions_GetExecutions(scheduledTask_Id: task.ScheduledTask_Id, completionCode: "P").FirstOrDefault();
        object downloadButton;
        if (downloadExecution == null)
        {
            downloadButton = new PostBackHyperLink("[download]", () =>
            {
                // The returned ID is not used. Redirecting to the same URL re-runs the page, which
                // then finds the new execution and shows it as pending instead of offering another
                // download.
                var id = DB.Executions_CreateExecution(DateTime.UtcNow, "T", scheduledTask_Id: task.ScheduledTask_Id, feed_Id: task.Feed_Id, connector_Id: task.Connector_Id);
                this.Context.Response.Redirect(this.Context.Request.RawUrl);
            });
        }
        else if (WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageExecutions))
        {
            downloadButton = new A(ExecutionInProgressPage.BuildUrl(downloadExecution.Execution_Id, null), "(pending)") { Target = "_blank" };
        }
        else
        {
            downloadButton = new I("(pending)");
        }

        var deleteButton = new PostBackHyperLink("[delete]", () =>
        {
            // Redirecting after the delete rebuilds the page, so the local index block and this
            // link reflect that the file is gone.
            File.Delete(localFileName);
            this.Context.Response.Redirect(this.Context.Request.RawUrl);
        })
        {
            Visible = File.Exists(localFileName)
        };

        // The cron field is shown only while the dropdown is set to custom.
        var cronField = new Hideable(new SlimFormField("Cron expression:", txtCron));
        cronField.Add(Hideable.ShowIf(ddlSetting, "custom"));

        this.MainContent.Add(
            InfoBox.Info(new P("The MavenIndex file is not required to download artifacts from a remote Maven Repository, but " +
                "will allow you to browse remote artifact files in the ProGet UI. Note that the local Maven Index can take up to 10x as much disk " +
                "space as the remote index file, as the local file is optimized for speed and not compressed storage.")),
            new SlimFormField("Remote index file:", new Div(downloadButton) { Style = "float:right" }, remoteIndex),
            new SlimFormField("Local index file:", new Div(deleteButton) { Style = "float:right" }, localIndex),
            new SlimFormField("Automatic download:", ddlSetting),
            cronField,
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    // Both enabled and disabled store the Sunday 2AM expression, so switching to
                    // custom later starts from it; only custom saves the typed text. The task is
                    // active unless disabled is chosen.
                    DB.ScheduledTasks_UpdateScheduledTask(task.ScheduledTask_Id, ddlSetting.SelectedValue == "custom" ? txtCron.Value : "0 0 2 ? * SUN", active_Indicator: ddlSetting.SelectedValue != "disabled");
                }),
                new CloseModalButtonLink()
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        //validated in CreateChildControls
    }

    /// <summary>
    /// Renders the remote index status. InitializeAsync runs when AjaxContentRenderer loads this
    /// control, after the wait message has been shown.
    /// </summary>
    private sealed class RemoteIndexChecker : Div
    {
        private readonly Data.Tables.Connectors connector;
        public RemoteIndexChecker(Data.Tables.Connectors connector)
        {
            this.connector = connector;
        }

        protected override async Task InitializeAsync()
        {
            // The trailing slash is trimmed so a base URL with or without one yields the same
            // index path.
            var indexUrl = this.connector.Connector_Url.TrimEnd('/') + "/.index/nexus-maven-repository-index.gz";
            var client = Privobex.SDK.CreateHttpClient();
            var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, indexUrl));

            InfoBlock message;
            if (response.StatusCode == HttpStatusCode.OK)
            {
                // A 200 without Content-Length still means the file is available; only its size is
                // unknown.
                if (!response.Content.Headers.ContentLength.HasValue)
                {
                    message = new InfoBlock(InfoBlockType.Warning, "Available for download (size unknown)");
                }
                else
                {
                    message = new InfoBlock(InfoBlockType.Success, "Available for download (" + WUtil.FormatSize(response.Content.Headers.ContentLength.Value) + ")");
                }
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
            {
                message = new InfoBlock(InfoBlockType.Error, "Not available for download (404 NotFound)")
                {
                    Title = "The Maven Repository reported NotFound (404), which means the remote Maven Repository may not support the MavenIndex. " +
                        "Downloading the Maven Index will fail, so the setting should be \"Disabled\"."
                };
            }
            else
            {
                message = new InfoBlock(InfoBlockType.Unknown, $"Not available for download ({response.StatusCode} Error).");
            }

            message.Solid = false;
            this.Controls.Add(message);

            // For any answer other than 200, the probed URL is shown so the user can check it.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                this.Controls.Add(new Div("URL: " + indexUrl) { Style = "font-size:11px;font-style:italic" });
            }
        }
    }
}
