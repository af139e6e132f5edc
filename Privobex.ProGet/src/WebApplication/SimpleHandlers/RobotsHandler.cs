/*
 * Answers /robots.txt with rules that tell all crawlers to stay away from the whole site.
 */
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

[CanonicalUrl("/robots.txt")]
internal sealed class RobotsHandler : IHttpHandler, IHttpAsyncHandler
{
    public void ProcessRequest(AhHttpContext context)
    {
        context.Response.ContentType = "text/plain";
        // Marked publicly cacheable, since the body never changes.
        context.Response.Cache.SetCacheability(HttpCacheability.Public);
        context.Response.Output.WriteLine("User-agent: *");
        context.Response.Output.WriteLine("Disallow: /");
    }
}
