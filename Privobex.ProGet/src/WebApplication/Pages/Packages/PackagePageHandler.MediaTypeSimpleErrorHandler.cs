/*
 * Writes a fixed plain-text error response. The constructor captures a status code and a message,
 * and ProcessRequest sets the content type and status before writing them.
 */
using System.Net.Mime;
using Privobex.ProGet.Data;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.IO;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

internal sealed partial class PackagePageHandler : Handler
{
    private sealed partial class SimpleErrorHandler : IHttpHandler
    {
        public SimpleErrorHandler(int statusCode, string message)
        {
            this.StatusCode = statusCode;
            this.Message = message;
        }

        /// <summary>
        /// Reports the instance as not reusable across requests.
        /// </summary>
        public bool IsReusable => false;
        public void ProcessRequest(AhHttpContext context)
        {
            context.Response.ContentType = MediaTypeNames.Text.Plain;
            context.Response.StatusCode = this.StatusCode;
            // A null message produces an empty body.
            context.Response.Write(this.Message ?? string.Empty);
        }
    }
}
