/*
 * Handles the `delete` endpoint, which removes the file or folder at the path after the prefix.
 * The unpublish privilege is checked before the POST-only method check, and a path that matches
 * nothing is accepted with no effect.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Extensibility.FeedUrlResolvers;
using Privobex.ProGet.Extensibility.UserDirectory;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Data;
using Privobex.ProGet.Extensibility.FileSystems;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ServiceMessaging;
using Privobex.Web;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets
{
    internal sealed class AssetDeleteHandler : AssetSubHandler
    {
        protected override async Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string relativeUrl)
        {
            if (!relativeUrl.StartsWith("delete/", StringComparison.OrdinalIgnoreCase) && !string.Equals(relativeUrl, "delete", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Unpublish, feed.FeedId);
            // Example: `delete/docs/old` gives `docs/old` after trimming and unescaping. A bare
            // `delete` gives an empty path.
            string assetUrl = Uri.UnescapeDataString(relativeUrl["delete".Length..].Trim('/'));
            context.Request.EnsureMethod("POST");

            var item = await feed.GetItemAsync(assetUrl).ConfigureAwait(false);
            if (item != null)
            {
                // A folder is deleted recursively only when `recursive=true` is passed
                // (case-insensitive). A file is always deleted non-permanently.
                if (item.IsDirectory)
                {
                    await feed.DeleteDirectoryAsync(item.FullName, string.Equals(context.Request.QueryString["recursive"], "true", StringComparison.OrdinalIgnoreCase)).ConfigureAwait(false);
                }
                else
                {
                    await feed.DeleteFileAsync(item.FullName, permanent: false).ConfigureAwait(false);
                }
            }

            // Returns true even when no item was found, so a repeated delete succeeds silently.
            return true;
        }
    }
}
