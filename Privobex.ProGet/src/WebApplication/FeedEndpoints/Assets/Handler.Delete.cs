/*
 * Handles the delete/ sub-route: after checking the delete privilege it requires POST and removes
 * the named file or directory, treating a path that does not exist as success.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets;

internal sealed class AssetDeleteHandler : AssetSubHandler
{
    protected override async Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Assets.AssetFeed feed, string relativeUrl)
    {
        if (!relativeUrl.StartsWith("delete/", StringComparison.OrdinalIgnoreCase) && !string.Equals(relativeUrl, "delete", StringComparison.OrdinalIgnoreCase))
            return false;

        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedDelete, feed.FeedId);

        string assetUrl = Uri.UnescapeDataString(relativeUrl["delete".Length..].Trim('/'));
        // The privilege check comes first, so an unprivileged caller using the wrong method fails
        // on privileges.
        context.Request.EnsureMethod("POST");

        var item = await feed.GetItemAsync(assetUrl);
        if (item != null)
        {
            // A directory is deleted recursively only when recursive=true is in the query string.
            if (item.IsDirectory)
                await feed.DeleteDirectoryAsync(item.FullName, string.Equals(context.Request.QueryString["recursive"], "true", StringComparison.OrdinalIgnoreCase));
            else
                await feed.DeleteFileAsync(item.FullName, false);
        }

        return true;
    }
}
