/*
 * Imports an archive posted to "import" or "import/<path>" into the asset feed under that path.
 * The "format" query value picks zip (the default) or tgz. The "overwrite" query value picks which
 * privilege is needed.
 */
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets;

internal sealed class AssetImportHandler : AssetSubHandler
{
    protected override async Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Assets.AssetFeed feed, string relativeUrl)
    {
        if (!relativeUrl.StartsWith("import/", StringComparison.OrdinalIgnoreCase) && !string.Equals(relativeUrl, "import", StringComparison.OrdinalIgnoreCase))
            return false;

        // A non-POST request to this URL is declined with false instead of being rejected.
        if (context.Request.HttpMethod != "POST")
            return false;

        var overwrite = true;
        // A missing or empty value keeps overwrite true. Any value bool.TryParse rejects, such as
        // "yes", causes a 400.
        if (!string.IsNullOrEmpty(context.Request.QueryString["overwrite"]) && !bool.TryParse(context.Request.QueryString["overwrite"], out overwrite))
            throw new HttpException(400, "overwrite must be true or false");

        // Overwriting existing assets needs EditAsset, while a non-overwriting import needs only
        // UploadPackage.
        if (overwrite)
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.EditAsset, feed.FeedId);
        }
        else
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.UploadPackage, feed.FeedId);
        }

        // For example, "import/releases%2F2" becomes "releases/2", and a bare "import" gives an
        // empty path.
        var path = Uri.UnescapeDataString(relativeUrl.Substring("import".Length).Trim('/'));

        var format = context.Request.QueryString["format"] ?? "zip";
        if (string.Equals(format, "zip", StringComparison.OrdinalIgnoreCase))
        {
            // The request body is streamed straight into the import.
            await feed.ImportZipAsync(path, await context.Request.GetUnlimitedInputStreamAsync(), overwrite);
        }
        else if (string.Equals(format, "tgz", StringComparison.OrdinalIgnoreCase))
        {
            await feed.ImportTgzAsync(path, await context.Request.GetUnlimitedInputStreamAsync(), overwrite);
        }
        else
        {
            throw new HttpException(400, "Format not supported.");
        }

        return true;
    }
}
