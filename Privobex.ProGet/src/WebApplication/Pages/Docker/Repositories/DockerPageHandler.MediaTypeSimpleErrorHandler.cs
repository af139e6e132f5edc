/*
 * Writes a fixed plain-text error response. The constructor captures a status code and a message,
 * and ProcessRequest sets the content type and status before writing that message as the body.
 */
using System.Net.Mime;
using Privobex.ProGet.Data;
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
            context.Response.ContentType = MediaTypeNames.Text.Plain;
            context.Response.StatusCode = this.StatusCode;
            // A null message produces an empty body, so only the status code carries the error.
            context.Response.Write(this.Message ?? string.Empty);
        }
    }
}
