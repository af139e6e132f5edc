/*
 * Routes /nuget/ URLs. GET and POST requests whose path is not /nuget/{feed}/package go to the
 * OData handler. Everything else, including package downloads, pushes and deletes, goes to
 * NuGetApi, which answers 400 to methods other than GET, PUT and DELETE.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Privobex.Diagnostics;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.NuGet
{
    [RegexUrl("/nuget/", "(?>[^/]+.*)")]
    internal sealed class NuGetHandler : HttpTaskAsyncHandler
    {
        private static readonly LazyRegex IsNuGetApiRegex = new LazyRegex(@"^/nuget/[^/]+/package(/.*)?$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        public override Task ProcessRequestAsync(HttpContext context)
        {
            if (string.Equals(context.Request.HttpMethod, WebRequestMethods.Http.Get, StringComparison.OrdinalIgnoreCase)
                || string.Equals(context.Request.HttpMethod, WebRequestMethods.Http.Post, StringComparison.OrdinalIgnoreCase))
            {
                if (!IsNuGetApiRegex.IsMatch(context.Request.Url.AbsolutePath))
                {
                    return ODataHandler.ProcessRequestAsync(context);
                }
            }

            return NuGetApi.ProcessRequestAsync(context);
        }
    }
}
