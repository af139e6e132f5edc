/*
 * Serves a publicly cacheable robots.txt at /robots.txt that asks every crawler to stay off the
 * whole site.
 */
using System.Net.Mime;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.IO;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

[CanonicalUrl("/robots.txt")]
internal sealed class RobotsHandler : IHttpHandler
{
    public void ProcessRequest(AhHttpContext context)
    {
        context.Response.ContentType = MediaTypeNames.Text.Plain;
        // Public cacheability lets browsers and shared caches store this fixed response.
        context.Response.Cache.SetCacheability(HttpCacheability.Public);
        // The wildcard user agent together with "Disallow: /" covers all paths for all crawlers.
        context.Response.Output.WriteLine("User-agent: *");
        context.Response.Output.WriteLine("Disallow: /");
    }
}
