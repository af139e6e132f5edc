/*
 * Returns the running assembly's version as plain text at /api/version, and the endpoint is served
 * without a license.
 */
#nullable disable
using System.Net.Mime;
using Privobex.Licensing;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

[CanonicalUrl("/api/version")]
[LicenseNotRequired]
internal sealed class ProGetVersionHandler : IHttpHandler
{
    public void ProcessRequest(AhHttpContext context)
    {
        var minor = typeof(ProGetVersionHandler).Assembly.GetName().Version;
        context.Response.ContentType = MediaTypeNames.Text.Plain;
        context.Response.Output.Write($"ProGet {minor.ToString(3)} (Build {minor.Revision})");
    }
}
