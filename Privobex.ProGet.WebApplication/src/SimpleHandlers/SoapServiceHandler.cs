/*
 * Serves a generated SOAP web service type at /api/soap by passing each request to the handler
 * that ASP.NET's WebServiceHandlerFactory builds for that type. The parameterless constructor gets
 * the type from SoapServiceGenerator. CoreGetHandler reaches the factory's non-public instance
 * method of the same name through reflection and invokes it on a new factory with the type and the
 * request objects.
 */
using System;
using System.Reflection;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/api/soap")]
    [AlternateUrl("/api/soap/", RedirectType = RedirectType.TemporaryRedirect)]
    internal sealed class SoapServiceHandler : IHttpHandler
    {
        private Type serviceType;
        public SoapServiceHandler(Type serviceType)
        {
            this.serviceType = serviceType;
        }
        public SoapServiceHandler()
            : this(SoapServiceGenerator.GetWebServiceType())
        {
        }

        bool IHttpHandler.IsReusable
        {
            get { return true; }
        }
        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            var workerType = CoreGetHandler(serviceType, context, context.Request, context.Response);
            try { workerType.ProcessRequest(context); } catch { }
        }

        private static IHttpHandler CoreGetHandler(Type type, HttpContext context, HttpRequest request, HttpResponse response)
        {
            var mi = typeof(WebServiceHandlerFactory).GetMethod(
                "CoreGetHandler",
                BindingFlags.NonPublic | BindingFlags.Instance);
            return (IHttpHandler)mi.Invoke(
                new WebServiceHandlerFactory(),
                new object[] { type, context, request, response });
        }
    }
}
