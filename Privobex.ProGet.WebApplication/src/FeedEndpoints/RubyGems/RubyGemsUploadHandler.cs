/*
 * Handles a RubyGems push to "api/v1/gems" and returns false for any other path. It checks publish
 * rights, then installs the request body as a package, and allows an existing version to be
 * replaced only if the caller has overwrite rights.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;

internal sealed class RubyGemsUploadHandler : RubyGemsFeedHandler
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
    {
        // Trailing slashes are trimmed, so "api/v1/gems/" also matches.
        if (!string.Equals(relativeUrl.TrimEnd('/'), "api/v1/gems", StringComparison.OrdinalIgnoreCase))
            return false;

        // Rights are checked before the request body is read.
        ValidatePrivileges(apiContext, feed, ProGetSecuredTask.PublishPackages);

        // Without overwrite rights the push may not replace an existing version.
        var options = apiContext.IsAuthorizedForTask(ProGetSecuredTask.OverwritePackages, feed.FeedId) ? InstallPackageOptions.None : InstallPackageOptions.CreateOnly;
        // The whole request body is passed to the feed as the package.
        await feed.InstallPackageAsync(await WUtil.GetUnlimitedInputStreamAsync(context.Request), options);
        return true;
    }
}
