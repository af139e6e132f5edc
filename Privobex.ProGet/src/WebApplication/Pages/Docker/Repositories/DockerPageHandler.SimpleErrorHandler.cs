/*
 * Answers a request with a plain-text body and the given status code; a null message produces an
 * empty body rather than an error.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

internal sealed partial class DockerPageHandler : Handler
{
    private sealed partial class SimpleErrorHandler : IHttpHandler
    {
        public SimpleErrorHandler(int statusCode, string message)
        {
            this.StatusCode = statusCode;
            this.Message = message;
        }

        public void ProcessRequest(AhHttpContext context)
        {
            context.Response.ContentType = "text/plain";
            context.Response.StatusCode = this.StatusCode;
            context.Response.Write(this.Message ?? string.Empty);
        }
    }
}
