/*
 * Entry point for URLs under /rubygems/. The first path segment names the feed, and the rest is
 * passed as a relative URL to each sub-handler in a fixed order until one of them claims it. The
 * feed is opened once per request and disposed when handling ends. An unknown feed gives 404, and
 * so does a URL that no handler accepts.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.Common.WebApplication.SimpleHandlers.Api;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.RubyGems
{
    //http://guides.rubygems.org/rubygems-org-api/
    //http://guides.rubygems.org/rubygems-org-api-v2/
    //http://guides.rubygems.org/run-your-own-gem-server/
    //https://ruby-doc.org/stdlib/libdoc/rubygems/rdoc/Gem/Server.html

    [AuthenticationNotRequired]
    [RegexUrl("/rubygems/", ".*")]
    internal sealed class RubyGemsHandler : ApiHandlerBase
    {
        private static readonly RubyGemsFeedHandler[] Handlers = {
            new RubyGemsSpecsHandler(),
            new RubyGemsDependenciesHandler(),
            new RubyGemsDownloadHandler(),
            new RubyGemsMarshalGemspecHandler(),
            new RubyGemsUploadHandler(),
            new RubyGemsYankHandler(),
            new RubyGemsApiHandler(), // handle "API" routes last - it's the last resort for some handlers.
        };

        protected async override Task ProcessRequestInternalAsync(HttpContext context)
        {
            const string PathPrefix = "/rubygems/";

            // Example: /rubygems/myfeed/api/v1/gems/rake.json yields the segments myfeed, api, v1,
            // gems and rake.json, so the feed is myfeed and the suffix is api/v1/gems/rake.json.
            var urlParts = context.Request.Url.AbsolutePath.Substring(PathPrefix.Length).Trim('/').Split('/');

            if (urlParts.Length < 1)
                throw new HandlerException(400, "Missing feed name from URL.");
            
            using (var feed = RubyGemsFeed.GetRubyGemsFeed(urlParts[0]))
            {
                if (feed == null)
                    throw new HandlerException(404, $"Ruby Gems feed \"{urlParts[0]}\" not found.");

                // Order matters here, because the first handler that returns true ends the
                // request.
                foreach (var handler in Handlers)
                {
                    var suffix = string.Join("/", urlParts.Skip(1));
                    if (await handler.ProcessRequestAsync(context, feed, suffix))
                        return;
                }

                throw new HandlerException(404, "API endpoint not available.");
            }
        }
    }
}
