/*
 * Base type for Maven request sub-handlers: an implementation gets the request context, API
 * context, feed and parsed path, and returns true only when it has handled the request.
 */
using System.Threading.Tasks;
using Privobex.ExecutionEngine;
using Privobex.Web;
using Privobex.Web.Security;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.WebApplication.FeedEndpoints.Maven.SubHandlers;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven;

internal abstract class MavenRequestSubHandler
{
    public abstract Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Maven2Feed feed, ParsedMavenPath parsedUrl);
}
