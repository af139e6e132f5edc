/*
 * Returns an HTML fragment of list items, one per principal that a user directory finds for a
 * search text, and only for callers allowed to manage global security. ProcessRequest sets the
 * content type and hands off to ProcessRequestInternal. It turns that method's exceptions into
 * status codes: 403 for a failed permission check, 400 for argument errors, and 500 with a status
 * description for anything else.
 */
using System;
using System.Web;
using Privobex.Security;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/administration/security/browse-directory")]
    internal sealed class DirectoryBrowser : IHttpHandler
    {
        /// <summary>
        /// Reuse across requests works because the handler keeps no instance state.
        /// </summary>
        bool IHttpHandler.IsReusable => true;
        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            try
            {
                context.Response.ContentType = "text/html";
                ProcessRequestInternal(context);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Rethrown so that a request abort is not turned into a 500 response by the
                // general catch below.
                throw;
            }
            catch (System.Security.SecurityException)
            {
                context.Response.StatusCode = 403;
            }
            catch (ArgumentException)
            {
                context.Response.StatusCode = 400;
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                context.Response.StatusDescription = WUtil.GetSafeStatusDescription(ex.Message);
            }
        }

        private static void ProcessRequestInternal(HttpContext context)
        {
            // A failed check throws SecurityException, which ProcessRequest turns into a 403 with
            // no body.
            if (!Security.WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.ManageGlobalSecurity))
                throw new System.Security.SecurityException();

            // When AH.ParseInt yields null, as with no directoryId parameter, the configured web
            // user directory is searched instead.
            int directoryId = AH.ParseInt(context.Request.QueryString["directoryId"]) ?? ProGetConfig.Web.UserDirectoryId;
            string searchText = context.Request.QueryString["searchText"] ?? "";

            var directory = Factory.CreateUserDirectory(directoryId);
            var principals = directory.FindPrincipals(searchText);

            var writer = new Privobex.Web.SlimHtmlTextWriter(context.Response.Output);
            foreach (var principal in principals)
            {
                writer.WriteStartTag("li");
                // Each item is identified by the principal's name, e.g. "principal_admins" for a
                // principal named admins.
                writer.WriteAttribute("id", "principal_" + principal.Name);
                writer.WriteAttribute("class", "ui-widget-content");
                bool isUser = principal is Privobex.Extensibility.UserDirectories.IUserDirectoryUser;

                writer.WriteStartTag("img");
                // Users get principal-U.svg, and every other principal, such as a group, gets
                // principal-G.svg.
                writer.WriteAttribute("src", "/Resources/Images/Icons/principal-" + (isUser ? "U" : "G") + ".svg");
                writer.WriteAttribute("alt", isUser ? "User" : "Group");
                writer.WriteAttribute("title", isUser ? "User" : "Group");
                writer.WriteEndTag();

                // The display name follows the already closed img tag, inside the still open li.
                writer.WriteEncodedText(principal.DisplayName);

                writer.WriteEndTag();
            }
        }
    }
}
