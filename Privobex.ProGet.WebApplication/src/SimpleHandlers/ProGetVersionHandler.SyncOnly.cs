/*
 * Answers "/api/version" with the product name, the first three parts of this assembly's version
 * and its build number, and no license is required.
 */
using Privobex.Licensing;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/api/version")]
    [LicenseNotRequired]
    internal sealed class ProGetVersionHandler : IHttpHandler
    {
        public void ProcessRequest(AhHttpContext context)
        {
            var version = typeof(ProGetVersionHandler).Assembly.GetName().Version;

            context.Response.ContentType = "text/plain";
            context.Response.Output.Write($"ProGet {version.ToString(3)} (Build {version.Revision})");
        }
    }
}
