/*
 * Entry point for asset feed requests: it rejects disabled feeds with 409, then offers the request
 * to each subhandler in array order until one returns true. Exceptions are turned into plain-text
 * error responses. If no subhandler claims the request, nothing is written here. An API key in the
 * query string takes priority over the base class's way of building the caller's security context.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets
{
    internal sealed class AssetFeedHandler : FeedHandler<AssetFeed>
    {
        public static readonly AssetFeedHandler Instance = new();

        /// <summary>
        /// Order matters because the first subhandler that returns true ends the search.
        /// </summary>
        private static readonly AssetSubHandler[] Subhandlers = new AssetSubHandler[]
        {
            new AssetContentHandler(),
            new AssetExportHandler(),
            new AssetImportHandler(),
            new AssetDirectoryHandler(),
            new AssetDeleteHandler(),
            new AssetMetadataHandler(),
            new AssetFineUploadHandler()
        };

        public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string relativeUrl)
        {
            try
            {
                if (!feed.Data.Active_Indicator)
                    throw new HttpException(409, "This asset directory is disabled.");

                foreach (var subhandler in Subhandlers)
                {
                    bool result = await subhandler.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
                    if (result)
                        return;
                }
            }
            catch (HttpException ex)
            {
                var isClientGone = false;
                // If clearing fails, the response can no longer be reset. That is taken as the
                // client being gone, and the original exception is rethrown instead of writing an
                // error body.
                try
                {
                    context.Response.ClearHeaders();
                    context.Response.ClearContent();
                }
                catch
                {
                    isClientGone = true;
                }
                if (isClientGone)
                    throw;

                context.Response.StatusCode = ex.HttpCode;
                context.Response.ContentType = "text/plain";
                context.Response.Write(ex.Message);
            }
            catch (Exception ex)
            {
                var isClientGone = false;
                try
                {
                    context.Response.ClearHeaders();
                    context.Response.ClearContent();
                }
                catch
                {
                    isClientGone = true;
                }
                if (isClientGone)
                    throw;

                // Denied privilege checks become 401 for anonymous callers and 403 for signed-in
                // users. Any other exception that is not an HttpException becomes 500.
                if (ex is SecuredTaskDeniedException)
                    context.Response.StatusCode = WebUserContext.IsAnonymous ? 401 : 403;
                else
                    context.Response.StatusCode = 500;

                context.Response.ContentType = "text/plain";
                context.Response.Write(ex.Message);
            }
        }

        protected override WebApiContext CreateWebApiContext(AhHttpContext context, AssetFeed feed, string relativeUrl)
        {
            // A non-empty key query parameter is used in place of the base class's handling.
            if (!string.IsNullOrEmpty(context.Request.QueryString["key"]))
                return WebApiContext.CreateFromKey(context, context.Request.QueryString["key"], true);
            else
                return base.CreateWebApiContext(context, feed, relativeUrl);
        }
    }
}
