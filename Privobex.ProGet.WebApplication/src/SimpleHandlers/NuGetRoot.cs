/*
 * Serves the AtomPub service document for the NuGet endpoint. The document has one workspace
 * titled Default, which holds a single collection whose relative href is Packages. ProcessRequest
 * sets the XML content type and owns the writer. WriteData emits the nested elements, and its end
 * calls must match its start calls one for one.
 */
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Web;
using System.Xml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/nuget/")]
    [AlternateUrl("/nuget", AlternateUrlAttribute.RedirectTypes.Temporary)]
    internal sealed class NuGetRoot : IHttpHandler
    {
        /// <summary>
        /// Reuse is possible because the handler keeps no per-request fields.
        /// </summary>
        public bool IsReusable { get { return true; } }
        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/xml";

            // Disposing the writer flushes its buffered XML into the response output, so the using
            // block is what makes the body reach the client.
            using (var xml = XmlWriter.Create(context.Response.Output))
            {
                WriteData(context, xml);
            }
        }

        private static void WriteData(HttpContext context, XmlWriter xml)
        {
            xml.WriteStartElement("service", "http://www.w3.org/2007/app");
            xml.WriteAttributeString("xml", "base", null, context.Request.Url.ToString());
            xml.WriteAttributeString("xmlns", "atom", null, "http://www.w3.org/2005/Atom");
            xml.WriteAttributeString("xmlns", "app", null, "http://www.w3.org/2007/app");

            xml.WriteStartElement("workspace");
            xml.WriteElementString("title", "http://www.w3.org/2005/Atom", "Default");

            xml.WriteStartElement("collection");
            xml.WriteAttributeString("href", "Packages");
            xml.WriteElementString("title", "http://www.w3.org/2005/Atom", "Packages");
            // Closes collection.
            xml.WriteEndElement();

            // Closes workspace.
            xml.WriteEndElement();

            // Closes the root service element.
            xml.WriteEndElement();
        }
    }
}
