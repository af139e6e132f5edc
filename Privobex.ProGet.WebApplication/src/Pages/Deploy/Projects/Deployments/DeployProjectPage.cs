/*
 * Modal confirmation that starts a deployment of one project release to one environment. On build,
 * the page fetches the environment's servers for the summary and compares the configured NuGet
 * OData base URL with the one the current request arrived on. When the two differ, it shows a
 * warning with an Update URL button. Deploy creates the deployment record, asks the service to run
 * the deployment executer and closes the modal onto that deployment's log. Update URL saves the
 * request-based URL as the configured value and reloads the page.
 */
using System;
using Privobex.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.PrivobexLib;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Pages.Administration;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Projects.Deployments
{
    [SecuredTaskRequired(SecuredTask.Projects_DeployRelease)]
    [ModalPage(Height = 420)]
    [CanonicalUrl("/projects/deploy")]
    internal sealed class DeployProjectPage : ProjectPageBase, IScopedByEnvironment
    {
        public static string BuildUrl(int projectId, string releaseNumber, int environmentId)
        {
            return BuildBaseUrl<DeployProjectPage>(
                Arg(nameof(ProjectId), projectId),
                Arg(nameof(ReleaseNumber), releaseNumber),
                Arg(nameof(EnvironmentId), environmentId)
            );
        }

        [QueryStringArgument]
        public int EnvironmentId { get; set; }
        int? IScopedByEnvironment.EnvironmentId => this.EnvironmentId;
        [QueryStringArgument]
        public string ReleaseNumber { get; set; }

        protected override void CreateChildControls()
        {
            this.Title = "Deploy " + this.Project.Project_Name;

            var deployButton = new PostBackButtonLink()
            {
                InnerText = "Deploy"
            };
            deployButton.Click += (s, e) =>
            {
                // The record is created first and only then is the executer signalled;
                // result.Value is what the log page URL is built from.
                var result = StoredProcs.Deployments_CreateDeployment(null, this.ProjectId, this.ReleaseNumber, this.EnvironmentId, null, YNIndicator.No).Execute();
                this.WUtil.Service.Messenger.SendMessage(new Privobex.ProGet.Messaging.RunExecuterMessage("DeploymentExecuter"));
                this.CloseModalWindow(ViewDeploymentLogPage.BuildUrl(result.Value));
            };

            // The environment supplies the server list in the summary; an environment with no
            // servers shows a single italic (none) item through DefaultIfEmpty.
            var env = StoredProcs.Environments_GetEnvironment(this.EnvironmentId).Execute();
            bool warnAboutOData = false;

            // With no ODataBaseUrl configured, falls back to plain http on the URI-escaped machine
            // name followed by /nuget/.
            var odataBaseUrl = PrivobexLib.Util.CoalesceStr(ProGetConfig.ODataBaseUrl, $"http://{Uri.EscapeUriString(System.Environment.MachineName)}/nuget/");
            // GetLeftPart(Authority) keeps scheme, host and port and drops path and query, so
            // every page reached on the same host and port yields the same base.
            var thisBaseUrl = $"{this.Request.Url.GetLeftPart(UriPartial.Authority)}/nuget/";
            // Case is ignored, so only a different scheme, host, port or path raises the warning;
            // for example, an unconfigured server reached over https differs from the http
            // fallback.
            if (!string.Equals(odataBaseUrl, thisBaseUrl, StringComparison.OrdinalIgnoreCase))
            {
                warnAboutOData = true;
            }

            // Same text as thisBaseUrl, the value the Update URL button writes.
            string newODataBaseUrl = this.Request.Url.GetLeftPart(UriPartial.Authority) + "/nuget/";
            var updateButton = new PostBackButtonLink()
            {
                InnerText = "Update URL"
            };
            updateButton.Click += (s, e) =>
            {
                // Opening the page only requires deploy rights, so the admin privilege is checked
                // here before global configuration is written.
                WebUserContext.ValidatePrivileges(SecuredTask.Admin_ConfigureProGet);
                ProGetConfig.ODataBaseUrl = newODataBaseUrl;
                // Redirecting to the same URL rebuilds the page on a fresh request, where the
                // saved value now equals the request base and the warning stays hidden.
                this.RedirectAndCompleteRequest(this.Request.RawUrl);
            };

            MainContent.Add(
                new InfoBox(
                    InfoBox.InfoBoxTypes.Warning,
                    new P(
                        new B("Note:"), " The request URL used to access this project's NuGet API (", new Span(thisBaseUrl), ") is different from the one that ProGet Deploy will use (", new Span(odataBaseUrl), ") to attempt to pull and install Chocolatey packages. This may cause deployment failures."
                    ),
                    new P("To configure this value to a custom value, set the ", new B("ODataBaseUrl"), " configuration setting on the ", new A("All Settings") { Href = AdvancedSettingsPage.BuildUrl(), Target = "_top" }, " page, or click the Update URL button to set the property to: ", new Span(newODataBaseUrl)),
                    new ActionButtonContainer(
                        updateButton
                        )
                )
                {
                    // The warning is always built and only hidden when the URLs match, so its
                    // Update URL button is present in the control tree on every request.
                    Visible = warnAboutOData
                },

                new InfoBox(
                    InfoBox.InfoBoxTypes.Info,
                    new P(
                        $"Clicking the Deploy button below will begin a deployment of version {this.ReleaseNumber} of the \"{this.Project.Project_Name}\" project. ",
                        "This project will be deployed to the following servers: "
                    ),
                    new Ul(
                        env.EnvironmentServers_Extended.Select(s => new Li(s.Server_Name)).DefaultIfEmpty(new Li(new I("(none)")))
                    )
                ),
                new ActionButtonContainer(
                    deployButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
