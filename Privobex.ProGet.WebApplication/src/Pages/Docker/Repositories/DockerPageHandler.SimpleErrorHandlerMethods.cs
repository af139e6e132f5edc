/*
 * Nested handler inside DockerPageHandler that answers a request with a fixed HTTP status code and
 * a plain-text message. The constructor stores both values, and ProcessRequest writes them to the
 * response.
 */
using System.Text.Json;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Configurations;
using Privobex.ProGet.Data;
using Privobex.ProGet.Docker;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Web;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories
{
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
                // A null message produces an empty body, but the status code and content type are
                // still sent.
                context.Response.Write(this.Message ?? string.Empty);
            }
        }
    }
}
