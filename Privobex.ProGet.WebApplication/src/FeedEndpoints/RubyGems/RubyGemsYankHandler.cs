/*
 * Handles the RubyGems yank endpoint by marking one gem version as unlisted rather than deleting
 * it. It accepts only DELETE and requires the delete-packages privilege. The gem name, version and
 * platform are read from form fields.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.RubyGems;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.RubyGems;

internal sealed class RubyGemsYankHandler : RubyGemsFeedHandler
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RubyGemsFeed feed, string relativeUrl)
    {
        if (!string.Equals(relativeUrl, "api/v1/gems/yank", StringComparison.OrdinalIgnoreCase))
            return false;

        if (context.Request.HttpMethod != "DELETE")
            throw new HttpException(405, "Only DELETE is supported by this URL.");

        ValidatePrivileges(apiContext, feed, ProGetSecuredTask.DeletePackages);

        var gemName = context.Request.Form["gem_name"];
        var gemVersion = context.Request.Form["version"];
        var gemPlatform = AH.CoalesceString(context.Request.Form["platform"], "ruby");

        // Both name and version are required. Each is checked separately so that the 400 response
        // names the field that is missing.
        if (string.IsNullOrEmpty(gemName))
            throw new HttpException(400, "Missing \"gem_name\" form field.");
        if (string.IsNullOrEmpty(gemVersion))
            throw new HttpException(400, "Missing \"version\" form field.");

        try
        {
            // The escaped platform is carried in a platform= qualifier, so only that platform's
            // build is unlisted. For example, platform x86-linux gives the qualifier
            // platform=x86-linux.
            await feed.SetPackageStatusAsync(new PackageVersionId(new PackageNameId("gem", gemName, null, null), gemVersion, $"platform={Uri.EscapeDataString(gemPlatform)}", null), new PackageStatus(Listed: false), cancellationToken: context.CancellationToken);
        }
        catch (ArgumentException)
        {
            // Any ArgumentException raised while changing the status is reported to the client as
            // 404.
            throw new HttpException(404, "Gem not found.");
        }
        return true;
    }
}
