/*
 * Serves one Marketplace asset of an OpenVSX package for
 * asset/{publisher}/{name}/{version}/{assetType}. The path is split and unescaped, and the package
 * is resolved either by an exact platform-qualified id or by name and version. The handler then
 * streams either the whole package file or the feed asset that the asset type maps to.
 * HttpExceptions thrown here become JSON errors in MarketplaceHandlerBase.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.OpenVsx;

internal sealed class MarketplaceAssetHandler : MarketplaceHandlerBase
{
    protected override async Task<bool> ProcessMarketplaceRequestAsync(AhHttpContext context, WebApiContext apiContext, OpenVsxFeed feed, string relativeUrl)
    {
        // Only the prefix decides whether this handler claims the request. Once it does, a
        // malformed remainder ends in a 404 instead of falling through to later subhandlers.
        if (!relativeUrl.StartsWith("asset/", StringComparison.OrdinalIgnoreCase))
            return false;

        context.Response.AppendHeader("Access-Control-Allow-Origin", "*");
        context.Response.AppendHeader("Access-Control-Allow-Credentials", "true");

        context.Request.EnsureMethod("GET", "HEAD");

        // Empty segments are dropped, so
        // "asset/pub/ext/1.2.3/Microsoft.VisualStudio.Code.Manifest" yields exactly four parts,
        // and a trailing or doubled slash does not change the count.
        var parts = relativeUrl["asset/".Length..]
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (parts.Length != 4)
            throw new HttpException(404, "Icon not found.");

        var publisher = Uri.UnescapeDataString(parts[0]);
        var name = Uri.UnescapeDataString(parts[1]);
        var version = PackageVersion<OpenVsxVersion>.Parse(Uri.UnescapeDataString(parts[2]));
        var assetType = Uri.UnescapeDataString(parts[3]);

        var targetPlatform = context.Request.QueryString["targetPlatform"];

        IOpenVsxPackage? package;
        // With a targetPlatform query value, the lookup is exact and uses a "platform=" qualifier
        // with the value escaped. Without it, the first package the feed yields for that name and
        // normalized version is taken, whichever platform it is for.
        if (!string.IsNullOrEmpty(targetPlatform))
        {
            package = await feed.GetPackageAsync(
                new PackageVersionId(new PackageNameId(FeedType.OpenVsx, name, publisher), version.ToNormalizedUniqueString(), "platform=" + Uri.EscapeDataString(targetPlatform)),
                true,
                context.CancellationToken
            );
        }
        else
        {
            package = await feed.GetPackagesAsync(new PackageNameId(FeedType.OpenVsx, name, publisher), version.ToNormalizedUniqueString(), true, context.CancellationToken).FirstOrDefaultAsync(context.CancellationToken);
        }

        if (package == null)
            throw new HttpException(404, "Package not found.");

        // Downloading the package file needs the DownloadPackages privilege on top of the
        // FeedsView check done by OpenVsxFeedHandler. The other asset types below need only the
        // FeedsView check.
        if (assetType == "Microsoft.VisualStudio.Services.VSIXPackage")
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.DownloadPackages, feed.FeedId);
            // With no published date the file is always streamed. Otherwise it is streamed only
            // when EnableCaching returns false, and nothing is written here when it returns true.
            if (package.Published == null || !context.EnableCaching(package.Published.Value))
            {
                using var stream = await feed.DownloadPackageAsync(package, apiContext, OpenPackageOptions.Default, context.CancellationToken)
                    ?? throw new HttpException(404, "Package file not found.");

                await context.Response.TransmitStreamAsync(stream, package.FileName, null, package.Size);
            }
        }
        else
        {
            // Asset type strings are compared case-sensitively, and any string not listed ends in
            // a 404.
            var type = assetType switch
            {
                "Microsoft.VisualStudio.Code.Manifest" => "manifest",
                "Microsoft.VisualStudio.Services.Icons.Default" => "icon",
                "Microsoft.VisualStudio.Services.Content.Details" => "readme",
                "Microsoft.VisualStudio.Services.VsixSignature" => "signature",
                "Microsoft.VisualStudio.Services.PublicKey" => "publicKey",
                "Microsoft.VisualStudio.Services.Content.Changelog" => "changelog",
                "Microsoft.VisualStudio.Services.Content.License" => "license",
                _ => throw new HttpException(404, "Asset not found.")
            };

            // Asset caching keys on the extension timestamp, not on the package published date.
            if (!context.EnableCaching(package.Extension.Timestamp))
            {
                using var asset = await feed.GetPackageAssetAsync(package, type, context.CancellationToken)
                    ?? throw new HttpException(404, "Asset not found.");

                using var stream = asset.GetContent();
                await context.Response.TransmitStreamAsync(stream, asset.FileName, asset.ContentType, asset.ContentLength);
            }
        }

        return true;
    }
}
