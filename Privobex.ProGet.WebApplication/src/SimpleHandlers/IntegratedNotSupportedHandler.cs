using System;
using System.IO;
using System.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    internal sealed class IntegratedNotSupportedHandler : IHttpHandler
    {
        bool IHttpHandler.IsReusable
        {
            get { return true; }
        }

        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            // The page is sent with status 500 so clients treat the request as failed.
            context.Response.StatusCode = 500;
            context.Response.ContentType = "text/html";

            string template = new StreamReader(typeof(IntegratedNotSupportedHandler).Assembly.GetManifestResourceStream("Privobex.ProGet.WebApplication.EmbeddedResources.IntegratedNotSupported.html")).ReadToEnd();

            // The embedded template is a format string; {0} receives the machine name, and any
            // literal braces in it would need to be doubled.
            context.Response.Write(string.Format(template, Environment.MachineName));
            context.Response.End();
        }
    }
}
