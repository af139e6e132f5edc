/*
 * Defines Docker sub-handlers, which take a request, a URL and a feed and return whether they
 * handled it.
 */
using Privobex.ProGet.Data.Tables;
using System.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Docker
{
    internal abstract class DockerHandlerBase
    {
        public abstract bool ProcessRequest(HttpContext context, string url, Feeds feed);
    }
}
