/*
 * Serves a robots.txt that tells every crawler to stay out of the whole site. It is marked
 * publicly cacheable so shared caches may keep it.
 */
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

[CanonicalUrl("/robots.txt")]
internal sealed class RobotsHandler : IHttpHandler
{
    public void ProcessRequest(AhHttpContext context)
    {
        context.Response.ContentType = "text/plain";
        context.Response.Cache.SetCacheability(HttpCacheability.Public);
        context.Response.Output.WriteLine("User-agent: *");
        context.Response.Output.WriteLine("Disallow: /");
    }
}
