/*
 * Claims "/users" and any "/users/" subpath, ignoring case, and rejects each such request with
 * NotSupportedException; other URLs are declined by returning false.
 */
using System.Web;
using System;
using Privobex.ProGet.Data.Tables;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Docker
{
    internal sealed class DockerUserHandler : DockerHandlerBase
    {
        public override bool ProcessRequest(HttpContext context, string url, Feeds feed)
        {
            if (!string.Equals("/users", url, StringComparison.OrdinalIgnoreCase) && !url.StartsWith("/users/", StringComparison.OrdinalIgnoreCase))
                return false;

            throw new NotSupportedException();
        }
    }
}
