/*
 * Writes a plain-text diagnostic report on integrated authentication: the config flag, the
 * original and current logon user, the HTTP identity and the web user. Then, for each active user
 * directory, it tries to parse the original logon user, looks up the identity name and echoes any
 * messages the directory logged. Exceptions are written into the report instead of failing the
 * request.
 */
using System.Web;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Debug;

[CanonicalUrl("/debug/integrated-auth")]
internal sealed class IntegratedAuthHandler : ApiHandlerBase
{
    protected override async Task ProcessRequestInternalAsync(AhHttpContext context)
    {
        // Ends every line with CRLF. Called with no argument, it writes an empty line.
        void Write(string line = null) => context.Response.Write(line + "\r\n");

        context.Response.ContentType = "text/plain";

        Write("Note: specify query parameter bypassIntegrated=false to use integrated authentication for this url");
        Write("");
        Write("");
        Write($"IntegratedAuthEnabled:\t{ProGetConfig.Web.IntegratedAuthenticationEnabled}");
        Write($"ORIGINAL_LOGON_USER:\t\t{((IDictionary<object, object>)context.Items)["ORIGINAL_LOGON_USER"]}");
        Write("LOGON_USER:\t\t" + context.Request.ServerVariables["LOGON_USER"]);
        Write("HttpContext.User.Identity.Name:\t" + (context.User?.Identity?.Name ?? "(null)"));
        Write("HttpContext.User.Identity.IsAuthenticated:\t" + (context.User?.Identity?.IsAuthenticated.ToString() ?? "(null)"));
        Write("WebUserContext.UserInfo.Name:\t" + (WebUserContext.UserInfo?.Name ?? "(null)"));
        // The outer catch covers domain parsing and every directory lookup. Any exception is
        // printed after a blank line, and the rest of the report is skipped.
        try
        {
            // The inner catch lets a failure in listing the directories still be followed by the
            // domain parse.
            try
            {
                Write("---------");
                Write("Enabled User Directories:");
                foreach (var dir in WebSecurity.ActiveUserDirectories)
                    Write($"{dir.GetDescription()}: ({dir.GetType()})");
            }
            catch (Exception ex)
            {
                Write("Error getting enabled user directories: " + ex);
            }

            Write("---------");
            // A missing or non-string ORIGINAL_LOGON_USER is parsed as an empty string. A null
            // result ends the report here.
            var domain = Extensions.UserDirectories.DomainId.Parse(context.Items["ORIGINAL_LOGON_USER"] as string ?? "");
            if (domain is null)
            {
                Write("DomainId was parsed as null, cannot search for user.");
                return;
            }

            Write("Domain:\t\t" + domain.Domain);
            Write("Id:\t\t" + domain.Id);

            foreach (var dir in WebSecurity.ActiveUserDirectories)
            {
                List<string> messages = [];
                Write("---------");
                Write($"User Directory: {dir.GetDescription()} ({dir.GetType()})");

                // Each directory gets its own message list. Anything it logs during the parse and
                // lookup below is printed under "Additional messages".
                dir.MessageLogged += (sender, e) => messages.Add(e.Message);
                var ouser = dir.TryParseLogonUser(context.Items["ORIGINAL_LOGON_USER"] as string);
                if (ouser is null)
                    Write("Could not parse ORIGINAL_LOGON_USER.");
                else
                    Write("LOGON_USER parsed as: " + ouser.Name);


                // The lookup uses the HTTP identity name, not the parsed ORIGINAL_LOGON_USER, so
                // the two results can differ.
                var user = await dir.TryGetUserAsync(context.User?.Identity?.Name);
                if (user is null)
                    Write("Username not found.");
                else
                    Write("Username:\t\t" + user.Name);

                Write("Additional messages:");
                foreach (var message in messages)
                {
                    Write(" - " + message);
                }
            }
        }
        catch (Exception ex)
        {
            Write();
            Write("Exception occurred: " + ex);
        }
    }
}
