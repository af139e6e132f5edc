/*
 * Reports the product version as plain text at /api/version, taken from this assembly's version;
 * no license is required.
 */
using System;
using System.Collections.Concurrent;
using System.Web;
using Privobex.Diagnostics;
using Privobex.Web;
using Privobex.Web.PageFree;
using Privobex.Licensing;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [LicenseNotRequired]
    [CanonicalUrl("/api/version")]
    internal sealed class ProGetVersionHandler : IHttpHandler, IHttpAsyncHandler
    {
        public void ProcessRequest(AhHttpContext context)
        {
            var version = this.GetType().Assembly.GetName().Version;

            context.Response.ContentType = "text/plain";
            context.Response.Output.Write($"ProGet {version.ToString(3)} (Build {version.Revision})");
        }
    }
}
