/*
 * Builds the environments page: one box per environment listing its servers with a live status,
 * plus a box for servers outside every environment. CreateChildControls loads the sortable and
 * page scripts, queues a startup script that passes the page two handler URLs and the container's
 * client id, and asks the messenger to start server checking. It then fills ctlContainer from the
 * environment data. On the client, the script polls GetServerStatuses to refresh status cells and
 * posts drag-and-drop moves to ReorderEnvironment. Both the first render and the polling response
 * use GetStatusType and GetStatusDescription, so they show the same text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using Privobex.PrivobexLib.Util;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Messaging;
using Privobex.ProGet.Remoting;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Deploy.Environments
{
    [PageTitle("Environments")]
    [CanonicalUrl("/environments")]
    internal sealed class EnvironmentsOverviewPage : ProGetPageBase
    {
        /// <summary>
        /// Holds the environment boxes. The startup script receives its client id, and
        /// PartialRender draws it on its own.
        /// </summary>
        private Div ctlContainer;

        public static string BuildUrl()
        {
            return PageBase.BuildBaseUrl<EnvironmentsOverviewPage>();
        }

        protected override void CreateChildControls()
        {
            this.IncludeClientResource(PrivobexLibCR.jqui.jquery_ui_sortable);

            var proget_viewservers = new JavascriptResource
            {
                ResourcePath = "~/resources/scripts/proget_viewservers.js",
                CompatibleVersions = { PrivobexLibCR.Versions.jq171 },
                Dependencies = { new StylesheetResource { ResourcePath = "~/resources/styles/proget_infrastructure.css", CompatibleVersions = { PrivobexLibCR.Versions.jq171 } } }
            };
            this.IncludeClientResource(proget_viewservers);

            // The lambda reads ctlContainer only when it runs, not when it is added here. The
            // field is still unassigned at this point and is set further down.
            AdditionalHeadContent.Add(
                new RenderJQueryDocReadyDelegator(w =>
                {
                    w.Write("proget_viewservers(");
                    // Writes a call like proget_viewservers({getStatusesUrl: ...,
                    // reorderServersUrl: ..., containerId: ...}). The two URLs route back to the
                    // static handlers below.
                    JavaScript.WriteJson(w, new
                    {
                        getStatusesUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(GetServerStatuses),
                        reorderServersUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(ReorderEnvironment),
                        containerId = ctlContainer.ClientID
                    });
                    w.Write(");");
                })
            );

            WUtil.Service.Messenger.SendMessage(new RunExecuterMessage("ServerCheckerExecuter"));//start looking for server status immediately

            this.ctlContainer = new Div();

            var ctlServerless = new Div();

            var result = StoredProcs.Environments_GetEnvironments().Execute();
            // Ids of servers that belong to at least one environment. A server that is in several
            // environments still appears only once in the set.
            var serversInEnvironment = result.EnvironmentServers_Extended.Select(es => es.Server_Id).ToHashSet();

            // This Where is deferred. It runs once for the Any check and again when the serverless
            // box is built.
            var serversNotInEnvironment = StoredProcs.Servers_GetServers().Execute().Servers.Where(s => !serversInEnvironment.Contains(s.Server_Id));

            // Each environment becomes one box. The box carries data-environmentid for reordering,
            // a heading with a move anchor and a delete link, and one row per server. The status
            // cell gets the class "status ctlServer_id" plus the id (server 7 gives "status
            // ctlServer_id7"), so the polling script can find it. The last row is an Add Server
            // link preset to that environment.
            this.ctlContainer.Controls.AddRange(
                from e in result.Environments

                // this is LEFT JOIN in SQL (GroupJoin), to include environments with no servers
                join es in result.EnvironmentServers_Extended on e.Environment_Id equals es.Environment_Id into servers
                select new { Environment = e, Servers = servers } into g

                select new Div(
                    new ElementAttribute("class", "environment-box white-box padded-box"),
                    new ElementAttribute("data-environmentid", g.Environment.Environment_Id.ToString()),
                    new Div(
                        new H2(g.Environment.Environment_Name),
                        new ActionButtonContainer(new A { Class = "move" }, new ModalHyperLink { CssClass = "small-delete-button", NavigateUrl = DeleteEnvironmentPage.BuildUrl(g.Environment.Environment_Id), ModalHeight = 400, ModalWidth = 600 })
                    )
                    { Class = "heading" },
                    from s in g.Servers
                    let status = WUtil.Service.GetServerStatus(s.Server_Id)
                    select new Div(
                        new Div(new A { InnerText = s.Server_Name, Href = ServerDetailsPage.BuildUrl(s.Server_Id) }) { Class = "link" },
                        new Div(new StatusImg { Status = GetStatusType(status) }, new LiteralControl("&nbsp;"), new Span(GetStatusDescription(status))) { Class = "status ctlServer_id" + s.Server_Id.ToString() }
                    )
                    { Class = "server" },
                    new Div(new ModalHyperLink { Text = "Add Server", NavigateUrl = CreateOrUpdateServerPage.BuildUrl(null, g.Environment.Environment_Id), UpdateOnClose = this.ctlContainer, ModalHeight = 675, ModalWidth = 750 }) { Class = "server new" }
                )
            );

            // This box appears only when some server is in no environment. Its links open the
            // server editor with no environment and refresh the whole page when closed.
            if (serversNotInEnvironment.Any())
            {
                ctlServerless.Controls.Add
                (
                    new Div(
                        new ElementAttribute("class", "environment-box white-box padded-box"),
                        new H2("Servers Not Associated with an Environment"),
                        from s in serversNotInEnvironment
                        let status = WUtil.Service.GetServerStatus(s.Server_Id)
                        select new Div(
                            new Div(new ModalHyperLink { Text = s.Server_Name, NavigateUrl = CreateOrUpdateServerPage.BuildUrl(s.Server_Id, null), RefreshOnClose = true, ModalWidth = 675, ModalHeight = 620 }) { Class = "link" },
                            new Div(new StatusImg { Status = GetStatusType(status) }, new LiteralControl("&nbsp;"), new Span(GetStatusDescription(status))) { Class = "status ctlServer_id" + s.Server_Id.ToString() }
                        )
                        { Class = "server" }
                    )
                );
            }

            // Every environment adds exactly one Div, so a count of zero means there are no
            // environments. In that case a single Add Server link with no environment takes their
            // place.
            if (this.ctlContainer.Controls.Count == 0)
            {
                this.ctlContainer.Controls.Add
                (
                    new Div(new ModalHyperLink { Text = "Add Server", NavigateUrl = CreateOrUpdateServerPage.BuildUrl(null, null), ModalHeight = 675, ModalWidth = 750, UpdateOnClose = this.ctlContainer }) { Class = "server new" }
                );
            }

            this.MainContent.Add
            (
                new PageHeading { Title = this.Title },
                ctlContainer,
                ctlServerless,
                new ActionButtonContainer(new OpenModalButtonLink { Href = CreateOrUpdateEnvironmentPage.BuildUrl(null), InnerText = "Create New Environment" })
            );
        }
        /// <summary>
        /// Ignores data and redraws only the environment boxes. The heading, the serverless box and
        /// the create button are left out.
        /// </summary>
        protected override void PartialRender(HtmlTextWriter writer, string data)
        {
            this.ctlContainer.RenderControl(writer);
        }

        /// <summary>
        /// Uses the form fields environmentId and environmentSequence. int.Parse throws on a
        /// missing or non-numeric value, so the stored procedure is then never called. The caller
        /// must hold Admin_ManageEnvironments.
        /// </summary>
        [WriteExceptionsAsText]
        [SecuredTaskRequired(SecuredTask.Admin_ManageEnvironments)]
        public static void ReorderEnvironment(HttpContext context)
        {
            var id = int.Parse(context.Request.Form["environmentId"]);
            var sequence = int.Parse(context.Request.Form["environmentSequence"]);

            StoredProcs.Environments_MoveEnvironment(id, sequence).Execute();
        }

        /// <summary>
        /// Responds with {statuses: [{serverId, statusImageUrl, statusDescription}]}, one entry per
        /// status held by the service. The image URL comes from the same StatusType mapping that
        /// the first render uses.
        /// </summary>
        [WriteExceptionsAsText]
        private static void GetServerStatuses(HttpContext context)
        {
            context.Response.ContentType = "application/json";
            JavaScript.WriteJson
            (
                context.Response.Output, 
                new
                {
                    statuses = from s in WUtil.Service.GetAllServerStatuses()
                               select new
                               {
                                   serverId = s.Key,
                                   statusImageUrl = StatusImg.GetStatusImageUrl(GetStatusType(s.Value)),
                                   statusDescription = GetStatusDescription(s.Value)
                               }
                }
            );
        }

        /// <summary>
        /// Checks run in order, so a status that is both busy and faulted shows as Loading. A null
        /// status, meaning none has been recorded yet, maps to Pending. A status that is neither
        /// busy, faulted nor OK maps to NotApplicable.
        /// </summary>
        private static StatusType GetStatusType(RemoteServerStatus status)
        {
            if (status == null)
                return StatusType.Pending;
            else if (status.IsBusy)
                return StatusType.Loading;
            else if (status.IsFaulted)
                return StatusType.Failed;
            else if (status.IsOK)
                return StatusType.Success;
            else
                return StatusType.NotApplicable;
        }
        /// <summary>
        /// Follows the same branch order as GetStatusType. Busy shows the status message, or "Busy"
        /// if there is none. Both null and the fall-through case read "Unknown", even though they
        /// map to Pending and NotApplicable.
        /// </summary>
        private static string GetStatusDescription(RemoteServerStatus status)
        {
            if (status == null)
                return "Unknown";
            else if (status.IsBusy)
                return status.Message ?? "Busy";
            else if (status.IsFaulted)
                return "Error";
            else if (status.IsOK)
                return "OK";
            else
                return "Unknown";
        }
    }
}
