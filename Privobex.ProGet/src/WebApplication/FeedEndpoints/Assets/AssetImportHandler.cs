/*
 * Imports a zip or tgz archive from the POST body into an asset feed, at the folder named after
 * the import path. Other paths and methods are declined so later subhandlers can take them.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets
{
    internal sealed class AssetImportHandler : AssetSubHandler
    {
        protected override async Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string relativeUrl)
        {
            if (!relativeUrl.StartsWith("import/", StringComparison.OrdinalIgnoreCase) && !string.Equals(relativeUrl, "import", StringComparison.OrdinalIgnoreCase))
                return false;

            if (context.Request.HttpMethod != "POST")
                return false;

            // overwrite defaults to true when the parameter is missing or empty. bool.TryParse
            // accepts true or false in any case, and anything else gives a 400.
            var overwrite = true;

            if (!string.IsNullOrEmpty(context.Request.QueryString["overwrite"]) && !bool.TryParse(context.Request.QueryString["overwrite"], out overwrite))
                throw new HttpException(400, "overwrite must be true or false");

            // An overwriting import needs Backup_Restore, while a non-overwriting import needs
            // Backup_Write.
            if (overwrite)
                apiContext.ValidatePrivileges(ProGetSecuredTask.Backup_Restore, feed.FeedId);
            else
                apiContext.ValidatePrivileges(ProGetSecuredTask.Backup_Write, feed.FeedId);

            var url = Uri.UnescapeDataString(relativeUrl.Substring("import".Length).Trim('/'));

            // As with export, only a missing format defaults to zip.
            var format = context.Request.QueryString["format"];
            if (format == null)
                format = "zip";

            if (string.Equals(format, "zip", StringComparison.OrdinalIgnoreCase))
                await feed.ImportZipAsync(url, await WUtil.GetUnlimitedInputStreamAsync(context.Request), overwrite);
            else if (string.Equals(format, "tgz", StringComparison.OrdinalIgnoreCase))
                await feed.ImportTgzAsync(url, await WUtil.GetUnlimitedInputStreamAsync(context.Request), overwrite);
            else
                throw new HttpException(400, "Format not supported.");

            return true;
        }
    }
}
