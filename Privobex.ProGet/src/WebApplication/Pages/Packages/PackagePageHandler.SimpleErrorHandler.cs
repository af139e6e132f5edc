/*
 * Answers a request with a plain-text body and the given status code; a null message produces an
 * empty body rather than an error.
 */
using Privobex.DependencyScan.Feeds;
using Privobex.DependencyScan.Feeds.CocoaPods;
using Privobex.ProGet.Feeds;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers;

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
        /// Reports false, so the instance is not marked for reuse across requests; each error
        /// response is built around its own status and message.
        /// </summary>
        public bool IsReusable => false;

        public void ProcessRequest(AhHttpContext context)
        {
            context.Response.ContentType = "text/plain";
            context.Response.StatusCode = this.StatusCode;
            context.Response.Write(this.Message ?? string.Empty);
        }
    }
}
