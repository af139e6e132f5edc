/*
 * Matches /docker/{name}/v1/ URLs and answers every request with NotSupportedException. IsReusable
 * is true because the handler holds no per-request state.
 */
using System;
using System.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [Web.PageFree.RegexUrl("/docker/", @"(?>[^/]+/v1/.*)")]
    internal sealed class DockerV1Handler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            throw new NotSupportedException();
        }
    }
}
