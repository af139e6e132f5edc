/*
 * Sends request URLs that begin with /v2, in any letter case, to a new DockerHandler and returns
 * null for all other URLs.
 */
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Docker;

/// <summary>
/// Handles absolute paths, like /v2/foo/bar.
/// </summary>
[WriteExceptionsAsText]
internal sealed class DockerAbsoluteUrlHandler : Handler
{
    public override Privobex.Web.IHttpAsyncHandler GetHttpHandler(GetHandlerParams args)
    {
        // This is only a prefix test, so /v2foo matches as well as /v2/foo.
        if (!args.Url.StartsWith("/v2", StringComparison.OrdinalIgnoreCase))
            return null;

        // Each matching call creates a new handler instance.
        return new DockerHandler();
    }
}
