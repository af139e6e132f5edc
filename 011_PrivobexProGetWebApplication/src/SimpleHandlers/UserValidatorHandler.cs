using System.Threading.Tasks;
using System.Web;
using static Privobex.ProGet.Data.DB;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/api/validate-user")]
    internal sealed class UserValidatorHandler : ApiHandlerBase
    {
        protected override Task ProcessRequestInternalAsync(HttpContext context)
        {
            this.ProcessRequest2(context);
            return PrivobexLib.NullTask;
        }
        private void ProcessRequest2(HttpContext context)
        {
            string userName = AH.CoalesceString(context.Request.QueryString["userName"], context.Request.Form["userName"]);
            string password = AH.CoalesceString(context.Request.QueryString["password"], context.Request.Form["password"]);

            if (string.IsNullOrWhiteSpace(userName))
                throw new HttpException(400, "This handler requires userName and password arguments.");

            var directory = Security.WebUserContext.CurrentUserDirectory;
            var user = directory.TryGetAndValidateUser(userName, password);
            if (user == null)
                throw new HttpException(403, "Invalid user name or password.");
        }
    }
}
