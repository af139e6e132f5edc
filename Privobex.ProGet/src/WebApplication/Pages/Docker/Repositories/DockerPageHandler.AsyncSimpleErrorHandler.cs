/*
 * Nested handler that ends a Docker repository page request with a bare plain-text error: it
 * stores the status code and message, and ProcessRequest writes them as the response.
 */
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories;

internal sealed partial class DockerPageHandler : Handler
{
    private sealed partial class SimpleErrorHandler : IHttpHandler, IHttpAsyncHandler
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
            // A null message produces an empty body with the status code still set.
            context.Response.Write(this.Message ?? string.Empty);
        }
    }
}
