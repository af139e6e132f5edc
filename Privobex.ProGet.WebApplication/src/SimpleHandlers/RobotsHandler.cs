/*
 * Serves /robots.txt, telling every crawler to stay out of the whole site.
 */
using System.Collections.Concurrent;
using System.Web;
using Privobex.Diagnostics;
using Privobex.Web;
using Privobex.Web.PageFree;
using Privobex.Licensing;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/robots.txt")]
    internal sealed class RobotsHandler : IHttpHandler, IHttpAsyncHandler
    {
        public void ProcessRequest(AhHttpContext context)
        {
            context.Response.ContentType = "text/plain";
            // Marked public so browsers and proxies may cache it; the body is the same for every
            // request.
            context.Response.Cache.SetCacheability(HttpCacheability.Public);
            context.Response.Output.WriteLine("User-agent: *");
            context.Response.Output.WriteLine("Disallow: /");
        }
    }
}
