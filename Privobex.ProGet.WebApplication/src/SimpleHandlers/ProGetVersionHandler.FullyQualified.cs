using System;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [Privobex.Licensing.LicenseNotRequired]
    [Privobex.Web.PageFree.CanonicalUrl("/api/version")]
    internal sealed class ProGetVersionHandler : Privobex.Web.IHttpHandler, Privobex.Web.IHttpAsyncHandler
    {
        public void ProcessRequest(Privobex.Web.AhHttpContext context)
        {
            var version = typeof(ProGetVersionHandler).Assembly.GetName().Version;

            context.Response.ContentType = "text/plain";
            context.Response.Output.Write($"ProGet {version.ToString(3)} (Build {version.Revision})");
        }
    }
}
