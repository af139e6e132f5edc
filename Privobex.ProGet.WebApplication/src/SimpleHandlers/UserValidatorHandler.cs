/*
 * Checks a user name and password supplied in the query string or the form. A blank user name
 * gives 400, a null result from WebSecurity.GetUser gives 403, and a valid pair completes without
 * writing any content.
 */
using System.Threading.Tasks;
using Privobex.Web;
using static Privobex.ProGet.Data.DB;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/api/validate-user")]
    internal sealed class UserValidatorHandler : ApiHandlerBase
    {
        protected override Task ProcessRequestInternalAsync(AhHttpContext context)
        {
            this.ProcessRequest2(context);
            // All work above is synchronous, so the method hands back PrivobexLib.NullTask instead
            // of awaiting anything.
            return PrivobexLib.NullTask;
        }
        private void ProcessRequest2(AhHttpContext context)
        {
            // Query string values are preferred over form values of the same name.
            string userName = AH.CoalesceString(context.Request.QueryString["userName"], context.Request.Form["userName"]);
            string password = AH.CoalesceString(context.Request.QueryString["password"], context.Request.Form["password"]);

            if (string.IsNullOrWhiteSpace(userName))
                throw new HttpException(400, "This handler requires userName and password arguments.");

            var user = Web.Security.WebSecurity.GetUser(userName, password);
            if (user == null)
                throw new HttpException(403, "Invalid user name or password.");
        }
    }
}
