/*
 * Serves the icon of one platform-specific extension version for
 * api/-/icons/{publisher}/{name}/{version}/{targetPlatform}. It looks the package up by its exact
 * platform-qualified id and streams the feed's icon asset.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.OpenVsx;

internal sealed class OpenVsxIconHandler : EndpointSubhandler<OpenVsxFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, OpenVsxFeed feed, string relativeUrl)
    {
        if (!relativeUrl.StartsWith("api/-/icons", StringComparison.OrdinalIgnoreCase))
            return false;

        // The remainder starts with a slash, which RemoveEmptyEntries drops:
        // "api/-/icons/pub/ext/1.0.0/linux-x64" yields [pub, ext, 1.0.0, linux-x64]. Any other
        // count is a 404, so the platform segment is required.
        var parts = relativeUrl["api/-/icons".Length..]
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 4)
            throw new HttpException(404, "Icon not found.");

        var publisher = Uri.UnescapeDataString(parts[0]);
        var name = Uri.UnescapeDataString(parts[1]);
        var version = PackageVersion<OpenVsxVersion>.Parse(Uri.UnescapeDataString(parts[2]));
        var targetPlatform = Uri.UnescapeDataString(parts[3]);

        var package = await feed.GetPackageAsync(
            new PackageVersionId(new PackageNameId(FeedType.OpenVsx, name, publisher), version.ToNormalizedUniqueString(), "platform=" + Uri.EscapeDataString(targetPlatform)), 
            true,
            context.CancellationToken);

        if (package == null)
            throw new HttpException(404, "Icon not found.");

        // A package without an IconUrl is rejected before the asset is fetched. The asset lookup
        // can still return null, which gives the same message.
        if (string.IsNullOrEmpty(package.IconUrl))
            throw new HttpException(404, "Package does not have an icon.");

        // The icon is streamed only when EnableCaching returns false for the extension timestamp.
        // Otherwise true is returned and nothing is written here.
        if (!context.EnableCaching(package.Extension.Timestamp))
        {
            using var file = await feed.GetPackageAssetAsync(package, "icon", context.CancellationToken)
                ?? throw new HttpException(404, "Package does not have an icon.");

            using var stream = file.GetContent();
            await context.Response.TransmitStreamAsync(stream, file.FileName, file.ContentType, file.ContentLength);
        }

        return true;
    }
}
