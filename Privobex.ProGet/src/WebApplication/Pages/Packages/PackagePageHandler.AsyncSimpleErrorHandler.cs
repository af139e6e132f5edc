/*
 * Plain-text error responder nested in the package page handler, writing the captured status code
 * and message.
 */
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

internal sealed class PackagePageHandler : Handler
{
    private sealed class SimpleErrorHandler(int statusCode, string message) : IHttpHandler, IHttpAsyncHandler
    {
        /// <summary>
        /// Not reusable, so each error needs its own instance.
        /// </summary>
        public bool IsReusable => false;

        public void ProcessRequest(AhHttpContext context)
        {
            context.Response.ContentType = "text/plain";
            context.Response.StatusCode = statusCode;
            context.Response.Write(message ?? string.Empty);
        }
    }
}
