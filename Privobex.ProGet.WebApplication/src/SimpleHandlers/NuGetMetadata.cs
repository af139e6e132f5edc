/*
 * Answers /nuget/$metadata with a fixed OData EDMX document that describes the package feed, and
 * redirects /nuget$metadata there with a 307. ProcessRequest sets an XML content type and streams
 * the document straight into the response through an XmlWriter. WriteData opens the Edmx,
 * DataServices and Schema elements, lets WritePackageMetadata and then WritePackageContextMetadata
 * fill the schema, and closes them. Each helper closes every element it opens, so the nesting
 * stays valid only while the calls keep this order. Nothing is stored between requests, which lets
 * the handler be reused.
 */
using System.Web;
using System.Xml;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/nuget/$metadata")]
    [AlternateUrl("/nuget$metadata", AlternateUrlAttribute.RedirectTypes.NewUrl307)]
    internal sealed class NuGetMetadata : IHttpHandler
    {
        private const string EdmNamespace = @"http://schemas.microsoft.com/ado/2006/04/edm";
        private const string EdmxNamespace = @"http://schemas.microsoft.com/ado/2007/06/edmx";
        private const string DataServicesNamespace = @"http://schemas.microsoft.com/ado/2007/08/dataservices";
        private const string DataServicesMetadataNamespace = @"http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/xml";

            // Disposing the writer at the end of the using block flushes the buffered XML into the
            // response output.
            using (var xml = XmlWriter.Create(context.Response.Output))
			{
				WriteData(xml);
			}
        }

        /// <summary>
        /// Writes the OData EDMX service document that NuGet clients read; the Edmx root is written
        /// in the edmx namespace, with the edmx prefix declared on it.
        /// </summary>
        private static void WriteData(XmlWriter xml)
        {
            xml.WriteStartElement("edmx", "Edmx", EdmxNamespace);
            xml.WriteAttributeString("xmlns", "edmx", null, EdmxNamespace);

            // Written in the edmx namespace without a prefix, so the writer reuses the edmx prefix
            // bound on the root. The m prefix is declared here so that DataServiceVersion comes
            // out as m:DataServiceVersion="2.0".
            xml.WriteStartElement("DataServices", EdmxNamespace);
            xml.WriteAttributeString("xmlns", "m", null, DataServicesMetadataNamespace);
            xml.WriteAttributeString("DataServiceVersion", DataServicesMetadataNamespace, "2.0");

            // No prefix is given, so the EDM namespace becomes the default namespace of Schema and
            // its children. The m prefix is declared again here for the attributes inside the
            // schema.
            xml.WriteStartElement("Schema", EdmNamespace);
            xml.WriteAttributeString("xmlns", "d", null, DataServicesNamespace);
            xml.WriteAttributeString("xmlns", "m", null, DataServicesMetadataNamespace);
            // This value must match the prefix of NuGet.Server.DataServices.Package used by the
            // EntitySet and by the Search return type, or those references do not resolve to the
            // Package type.
            xml.WriteAttributeString("Namespace", "NuGet.Server.DataServices");
            WritePackageMetadata(xml);
            WritePackageContextMetadata(xml);
			xml.WriteEndElement();

            xml.WriteEndElement();
            xml.WriteEndElement();
        }

        private static void WritePackageMetadata(XmlWriter xml)
        {
            // Id and Version together form the key, so each pair names exactly one package entity.
            // HasStream marks the entity as carrying a media stream besides its properties.
            xml.WriteStartElement("EntityType");
            xml.WriteAttributeString("Name", "Package");
            xml.WriteAttributeString("HasStream", DataServicesMetadataNamespace, "true");
            xml.WriteStartElement("Key");
            xml.WriteStartElement("PropertyRef");
            xml.WriteAttributeString("Name", "Id");
            xml.WriteEndElement();
            xml.WriteStartElement("PropertyRef");
            xml.WriteAttributeString("Name", "Version");
            xml.WriteEndElement();
            xml.WriteEndElement();

            // The longer overload maps a property onto an Atom feed element as plain text: Id onto
            // the entry title, Authors onto the author name, Summary onto the summary and
            // LastUpdated onto updated. KeepInContent false means the value is carried only in
            // that element and not also among the entry's properties.
            WritePropertyMetadata(xml, "Id", typeof(string), false, "SyndicationTitle", "text", false);
            WritePropertyMetadata(xml, "Version", typeof(string), false);
            WritePropertyMetadata(xml, "Title", typeof(string), true);
            WritePropertyMetadata(xml, "Authors", typeof(string), true, "SyndicationAuthorName", "text", false);
            WritePropertyMetadata(xml, "IconUrl", typeof(string), true);
            WritePropertyMetadata(xml, "LicenseUrl", typeof(string), true);
            WritePropertyMetadata(xml, "ProjectUrl", typeof(string), true);
            WritePropertyMetadata(xml, "DownloadCount", typeof(int), false);
            WritePropertyMetadata(xml, "RequireLicenseAcceptance", typeof(bool), false);
            WritePropertyMetadata(xml, "Description", typeof(string), true);
            WritePropertyMetadata(xml, "Summary", typeof(string), true, "SyndicationSummary", "text", false);
            WritePropertyMetadata(xml, "ReleaseNotes", typeof(string), true);
            WritePropertyMetadata(xml, "Published", typeof(System.DateTime), false);
            WritePropertyMetadata(xml, "LastUpdated", typeof(System.DateTime), false, "SyndicationUpdated", "text", false);
            WritePropertyMetadata(xml, "Dependencies", typeof(string), true);
            WritePropertyMetadata(xml, "PackageHash", typeof(string), true);
            WritePropertyMetadata(xml, "PackageSize", typeof(long), false);
            WritePropertyMetadata(xml, "Copyright", typeof(string), true);
            WritePropertyMetadata(xml, "Tags", typeof(string), true);
            WritePropertyMetadata(xml, "IsAbsoluteLatestVersion", typeof(bool), false);
            WritePropertyMetadata(xml, "IsLatestVersion", typeof(bool), false);
            WritePropertyMetadata(xml, "Listed", typeof(bool), false);
            xml.WriteEndElement();
        }

        private static void WritePropertyMetadata(XmlWriter xml, string name, System.Type type, bool nullable)
        {
            xml.WriteStartElement("Property");
            xml.WriteAttributeString("Name", name);
            // The EDM type name is built from the CLR type name: string gives Edm.String, int
            // Edm.Int32, bool Edm.Boolean, long Edm.Int64 and DateTime Edm.DateTime. This holds
            // only while the CLR name also names an EDM type, so check before passing a new type.
            xml.WriteAttributeString("Type", "Edm." + type.Name);
            xml.WriteAttributeString("Nullable", nullable ? "true" : "false");
            xml.WriteEndElement();
        }

        /// <summary>
        /// Writes the same three attributes as the shorter overload, plus three feed customization
        /// attributes in the metadata namespace.
        /// </summary>
        private static void WritePropertyMetadata(XmlWriter xml, string name, System.Type type, bool nullable, string targetPath, string contentKind, bool keepInContent)
        {
            xml.WriteStartElement("Property");
            xml.WriteAttributeString("Name", name);
            xml.WriteAttributeString("Type", "Edm." + type.Name);
            xml.WriteAttributeString("Nullable", nullable ? "true" : "false");
            xml.WriteAttributeString("FC_TargetPath", DataServicesMetadataNamespace, targetPath);
            xml.WriteAttributeString("FC_ContentKind", DataServicesMetadataNamespace, contentKind);
            xml.WriteAttributeString("FC_KeepInContent", DataServicesMetadataNamespace, keepInContent ? "true" : "false");
            xml.WriteEndElement();
        }

        private static void WritePackageContextMetadata(XmlWriter xml)
        {
            // The container is named PackageContext and marked as the default. Its entity set
            // Packages holds the Package type, and the Search function import returns a collection
            // from that set. Search is called with GET and takes searchTerm, targetFramework and
            // includePrerelease.
            xml.WriteStartElement("EntityContainer");
            xml.WriteAttributeString("Name", "PackageContext");
            xml.WriteAttributeString("IsDefaultEntityContainer", DataServicesMetadataNamespace, "true");
            xml.WriteStartElement("EntitySet");
            xml.WriteAttributeString("Name", "Packages");
            xml.WriteAttributeString("EntityType", "NuGet.Server.DataServices.Package");
            xml.WriteEndElement();
            xml.WriteStartElement("FunctionImport");
            xml.WriteAttributeString("Name", "Search");
            xml.WriteAttributeString("EntitySet", "Packages");
            xml.WriteAttributeString("ReturnType", "Collection(NuGet.Server.DataServices.Package)");
            xml.WriteAttributeString("HttpMethod", DataServicesMetadataNamespace, "GET");
            xml.WriteStartElement("Parameter");
            xml.WriteAttributeString("Name", "searchTerm");
            xml.WriteAttributeString("Type", "Edm.String");
            xml.WriteAttributeString("Mode", "In");
            xml.WriteEndElement();
            xml.WriteStartElement("Parameter");
            xml.WriteAttributeString("Name", "targetFramework");
            xml.WriteAttributeString("Type", "Edm.String");
            xml.WriteAttributeString("Mode", "In");
            xml.WriteEndElement();
            xml.WriteStartElement("Parameter");
            xml.WriteAttributeString("Name", "includePrerelease");
            xml.WriteAttributeString("Type", "Edm.Boolean");
            xml.WriteAttributeString("Mode", "In");
            xml.WriteEndElement();
            // These two closes end FunctionImport and then EntityContainer.
            xml.WriteEndElement();
            xml.WriteEndElement();
        }
    }
}
