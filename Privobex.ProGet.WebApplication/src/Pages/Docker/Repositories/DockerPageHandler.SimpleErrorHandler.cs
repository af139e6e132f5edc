/*
 * Answers a request with a status code and plain-text message fixed when the handler is built, for
 * use inside the Docker page handler. The constructor stores both values, and ProcessRequest
 * writes them to the response. A null message becomes an empty body. Nothing is read from the
 * request.
 */
using System.Web;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.ASTNodes;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.PackageAndAuditing;
using Privobex.ProGet.UPack;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.Pages.Docker.Repositories
{
    internal sealed partial class DockerPageHandler : Handler
    {
        private sealed partial class SimpleErrorHandler : IHttpHandler, IHttpAsyncHandler
        {
            /// <summary>
            /// Written to the response as given; the handler applies no range check of its own.
            /// </summary>
            private int StatusCode { get; }
            private string Message { get; }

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
}
