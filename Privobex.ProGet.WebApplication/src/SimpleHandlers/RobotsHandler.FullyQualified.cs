/*
 * Answers /robots.txt with rules that bar every crawler from the whole site, and marks the
 * response as publicly cacheable.
 */
namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [Privobex.Web.PageFree.CanonicalUrl("/robots.txt")]
    internal sealed class RobotsHandler : Privobex.Web.IHttpHandler, Privobex.Web.IHttpAsyncHandler
    {
        public void ProcessRequest(Privobex.Web.AhHttpContext context)
        {
            context.Response.ContentType = "text/plain";
            context.Response.Cache.SetCacheability(Privobex.Web.HttpCacheability.Public);

            context.Response.Output.WriteLine("User-agent: *");
            context.Response.Output.WriteLine("Disallow: /");
        }
    }
}
