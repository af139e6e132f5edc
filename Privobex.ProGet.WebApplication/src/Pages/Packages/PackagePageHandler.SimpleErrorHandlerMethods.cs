/*
 * Nested handler inside PackagePageHandler that ends a request with a given status code and
 * plain-text message. The constructor records both values, and ProcessRequest writes them out when
 * the handler runs.
 */
using Privobex.Data;
using Privobex.ProGet.Configurations;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.ApplicationHistory;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Packaging;
using Privobex.ProGet.Web;
using Privobex.ProGet.Web.Security;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Packages
{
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
            /// The host is told not to reuse this instance across requests.
            /// </summary>
            public bool IsReusable => false;
            public void ProcessRequest(AhHttpContext context)
            {
                context.Response.ContentType = "text/plain";
                context.Response.StatusCode = this.StatusCode;
                // A null message is written as an empty body, so only the status code carries the
                // result.
                context.Response.Write(this.Message ?? string.Empty);
            }
        }
    }
}
