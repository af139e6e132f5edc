/*
 * Redirects /resources/mapped/ URLs to the rest of the path at the site root. For example,
 * /resources/mapped//x/y.js becomes /x/y.js, since the 18-character prefix and any leading slashes
 * are cut off.
 */
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;

internal sealed class MappedResourceHandler : Handler
{
    public override IHttpAsyncHandler? GetHttpHandler(GetHandlerParams args)
    {
        if (args.Url.StartsWith("/resources/mapped/", StringComparison.OrdinalIgnoreCase))
            return new RedirectHandler("/" + args.Url[18..].TrimStart('/', '\\'), true, true).GetHttpHandler(args);
        return null;
    }
}
