/*
 * Permanently redirects any URL under /resources/mapped/ to the same path with that prefix
 * removed, and declines all other URLs.
 */
using System;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.SimpleHandlers;
/// <summary>
/// Redirects /resources/mapped/ URLs to their unmapped location.
/// </summary>
internal sealed class MappedResourceHandler : Handler
{
    public override IHttpAsyncHandler GetHttpHandler(GetHandlerParams args)
    {
        if (args.Url.StartsWith("/resources/mapped/", StringComparison.OrdinalIgnoreCase))
            return new RedirectHandler(args.Url[("/resources/mapped/".Length - 1)..], permanent: true, true).GetHttpHandler(args);

        return null;
    }
}
