/*
 * Serves "/robots.txt" as publicly cacheable plain text that tells every crawler to stay out of
 * the whole site.
 */
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/robots.txt")]
    internal sealed class RobotsHandler : IHttpHandler
    {
        public void ProcessRequest(AhHttpContext context)
        {
            context.Response.ContentType = "text/plain";
            // Public cacheability lets shared caches store this response.
            context.Response.Cache.SetCacheability(HttpCacheability.Public);

            // With the "*" user-agent and "Disallow: /", the rule applies to every crawler and
            // every path.
            context.Response.Output.WriteLine("User-agent: *");
            context.Response.Output.WriteLine("Disallow: /");
        }
    }
}
