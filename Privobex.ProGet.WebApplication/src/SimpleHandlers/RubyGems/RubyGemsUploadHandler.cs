/*
 * Accepts a gem push to the feed's "api/v1/gems" endpoint after checking the publish privilege,
 * and stores the raw request body as a new package.
 */
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Code;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.RubyGems
{
    internal sealed class RubyGemsUploadHandler : RubyGemsFeedHandler
    {
        /// <inheritdoc/>
        public override async Task<bool> ProcessRequestAsync(HttpContext context, RubyGemsFeed feed, string relativeUrl)
        {
            // A trailing slash is ignored, so "api/v1/gems/" also matches. "api/v1/gems/yank" does
            // not match and falls through to other handlers.
            if (!string.Equals(relativeUrl.TrimEnd('/'), "api/v1/gems", System.StringComparison.OrdinalIgnoreCase))
                return false;

            ValidatePrivileges(feed, SecuredTask.Feeds_PublishPackage);

            // The request body is passed on as the gem file itself. No HTTP method check is made
            // here.
            await feed.InstallPackageAsync(context.Request.InputStream, InstallPackageOptions.None);
            return true;
        }
    }
}
