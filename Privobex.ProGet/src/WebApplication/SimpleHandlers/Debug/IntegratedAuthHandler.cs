/*
 * Writes a plain-text diagnostic report of how the current request was authenticated. The report
 * shows the configuration flag, the logon user values, the HttpContext identity and the web user.
 * It then lists the active user directories and shows how each one parses the original logon user
 * and resolves the identity name. Each directory's logged messages are collected during its
 * lookups and printed after them. Every line goes through the local write function. Exceptions
 * raised after the header lines are written into the report instead of escaping.
 */
using Privobex.ProGet.Extensions.UserDirectories;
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
        context.Response.ContentType = "text/plain";
        write ("Note: specify query parameter bypassIntegrated=false to use integrated authentication for this url");
        // A null line concatenates as an empty string, so each of these calls emits a blank line.
        write (null);
        write (null);
        write ($"IntegratedAuthEnabled:\t{ProGetConfig.Web.IntegratedAuthenticationEnabled}");
        // This value is read from context.Items, not from server variables. Interpolation prints
        // nothing when the item is absent.
        write($"ORIGINAL_LOGON_USER:\t\t{context.Items["ORIGINAL_LOGON_USER"]}");
        write("LOGON_USER:\t\t" + context.Request.ServerVariables["LOGON_USER"]);
        write("HttpContext.User.Identity.Name:\t" + (context.User?.Identity?.Name ?? "(null)"));
        write("HttpContext.User.Identity.IsAuthenticated:\t" + (context.User?.Identity?.IsAuthenticated.ToString() ?? "(null)"));
        write("WebUserContext.UserInfo.Name:\t" + (WebUserContext.UserInfo?.Name ?? "(null)"));

        try
        {
            // The inner try lets a failure while listing directories be reported without stopping
            // the rest of the report.
            try
            {
                write("---------");
                write("Enabled User Directories:");
                foreach (var u in WebSecurity.ActiveUserDirectories)
                {
                    write($"{u.GetDescription()}: ({u.GetType()?.ToString()})");
                }
            }
            catch (Exception ex)
            {
                write("Error getting enabled user directories: " + ex);
            }
            write("---------");
            // A missing or non-string item becomes "" before parsing. A null DomainId ends the
            // report here.
            var domainId = DomainId.Parse(context.Items["ORIGINAL_LOGON_USER"] as string ?? "");
            if (domainId == null)
            {
                write("DomainId was parsed as null, cannot search for user.");
                return;
            }

            write("Domain:\t\t" + domainId.Domain);
            write("Id:\t\t" + domainId.Id);

            foreach (var u in WebSecurity.ActiveUserDirectories)
            {
                var messages = new List<string>();
                write("---------");
                write($"User Directory: {u.GetDescription()} ({u.GetType()?.ToString()})");
                // Each directory gets a fresh list and handler, which collect messages raised
                // during the two lookups below.
                u.MessageLogged += (s, e) => messages.Add(e.Message);
                // This parses the raw logon user from Items, while the lookup below uses the
                // identity name. Showing both lets the two paths be compared per directory.
                var parsedLogonUser = await u.TryParseLogonUserAsync(context.Items["ORIGINAL_LOGON_USER"] as string);
                if (parsedLogonUser is not null)
                    write("LOGON_USER parsed as: " + parsedLogonUser.Name);
                else
                    write("Could not parse ORIGINAL_LOGON_USER.");


                var userFromRequestHttpContext = await u.TryGetUserAsync(context.User?.Identity?.Name);
                if (userFromRequestHttpContext != null)
                    write("Username:\t\t" + userFromRequestHttpContext.Name);
                else
                    write("Username not found.");

                write("Additional messages:");
                foreach (var msg in messages)
                    write(" - " + msg);
            }
        }
        catch (Exception ex)
        {
            write(null);
            write("Exception occurred: " + ex);
        }

        // This is a local function over context, and each call ends the line with CRLF.
        void write(string? line = null)
        {
            context.Response.Write(line + "\r\n");
        }
    }
}
