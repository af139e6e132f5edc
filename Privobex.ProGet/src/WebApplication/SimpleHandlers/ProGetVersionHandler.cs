using Privobex.Licensing;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

/// <summary>
/// Reachable without a license so clients can always learn which server version they are talking
/// to.
/// </summary>
[LicenseNotRequired]
[CanonicalUrl("/api/version")]
internal sealed class ProGetVersionHandler : IHttpHandler
{
    public void ProcessRequest(AhHttpContext context)
    {
        var version = this.GetType().Assembly.GetName().Version;
        context.Response.ContentType = "text/plain";
        // Formats as major.minor.build followed by the revision, e.g. version 2024.3.7.1234 gives
        // "ProGet 2024.3.7 (Build 1234)".
        context.Response.Output.Write($"ProGet {version.ToString(3)} (Build {version.Revision})");
    }
}
