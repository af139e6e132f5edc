/*
 * Answers every request under /api/soap with status 501 and a plain-text message stating that the
 * native SOAP API is not available.
 */
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api;

[RegexUrl("/api/soap", ".*")]
internal sealed class ProGetSoapApiHandler : SimpleHandler
{
    protected override void ProcessRequest(AhHttpContext context)
    {
        context.Response.StatusCode = 501;
        context.Response.Output.WriteLine("The native SOAP API is not available on this platform.");
    } 
}
