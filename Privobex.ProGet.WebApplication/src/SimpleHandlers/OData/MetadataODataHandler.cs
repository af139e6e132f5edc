/*
 * Serves the OData $metadata document for NuGet feed URLs. The handler's regex picks out requests
 * whose path ends in "$metadata" (or "%24metadata"), and ProcessRequestInternal hands the response
 * to NuGetMetadata.WriteData. WriteData streams a hard-coded EDMX tree straight to the response.
 * The tree is Edmx, then DataServices, then Schema, then the Package entity type and the
 * PackageContext container. Nothing is cached or shared: each request rebuilds the same XML from
 * constants.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Privobex.ProGet.OData;
using Privobex.ProGet.Packages;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.OData
{
    /// <summary>
    /// Matches "/nuget/{feed}/$metadata", with the "$" written either plainly or encoded as "%24".
    /// </summary>
    [RegexUrl("/nuget/", @"[^/]+/?(\$|%24)metadata$")]
    internal sealed class MetadataODataHandler : ODataHandlerBase
    {
        /// <summary>
        /// The group name comes from Index_FeedName, and ExplicitCapture keeps it the only capture.
        /// Because "/?" is optional and "[^/]+" backtracks, "/nuget/Main/$metadata",
        /// "/NuGet/Main%24metadata" and "/nuget/Main$metadata" all match, each with the feed
        /// "Main".
        /// </summary>
        private static readonly Regex UrlRegex = new Regex(
            @"^/nuget/(?<" + MetadataODataHandler.Index_FeedName + @">[^/]+)/?(\$|%24)metadata$",
            RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase
            );

        /// <summary>
        /// Returns the single static compiled instance, so the pattern is compiled once per process
        /// rather than once per request.
        /// </summary>
        protected override Regex UrlExpression
        {
            get { return UrlRegex; }
        }

        /// <summary>
        /// The match, feed name and package context go unused; the response depends only on
        /// context.
        /// </summary>
        protected override void ProcessRequestInternal(HttpContext context, Match match, string feedName, PackageContext packageContext)
        {
            NuGetMetadata.WriteData(context);
        }

        /// <summary>
        /// Writes a fixed EDMX document that describes the NuGet.Server.DataServices schema. It is
        /// the same for every feed, which is why the feed is ignored.
        /// </summary>
        private static class NuGetMetadata
        {
            /// <summary>
            /// Edm qualifies Schema and its children, Edmx the outer wrapper, and the two
            /// data-services URIs back the "d" and "m" prefixes.
            /// </summary>
            private const string EdmNamespace = "http://schemas.microsoft.com/ado/2006/04/edm";
            private const string EdmxNamespace = "http://schemas.microsoft.com/ado/2007/06/edmx";
            private const string DataServicesNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices";
            private const string DataServicesMetadataNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

            public static void WriteData(HttpContext context)
            {
                context.Response.ContentType = "text/xml";
                // With buffering off, the XML goes to the client as it is written rather than
                // being held until the request ends.
                context.Response.BufferOutput = false;

                // Disposing the writer at the end of the using block flushes anything it still
                // holds into Response.Output.
                using (var xml = XmlWriter.Create(context.Response.Output))
                {
                    xml.WriteStartElement("edmx", "Edmx", EdmxNamespace);
                    // The declaration repeats the URI already bound to "edmx" on this element, so
                    // the writer accepts it; a different URI for the same prefix would throw.
                    xml.WriteAttributeString("xmlns", "edmx", null, EdmxNamespace);

                    // DataServices
                    xml.WriteStartElement("DataServices", EdmxNamespace);
                    // Declares "m" here so that the DataServiceVersion attribute below is written
                    // as m:DataServiceVersion.
                    xml.WriteAttributeString("xmlns", "m", null, DataServicesMetadataNamespace);
                    // The client reads this to learn the data service protocol version that the
                    // feed speaks.
                    xml.WriteAttributeString("DataServiceVersion", DataServicesMetadataNamespace, "2.0");

                    // Schema
                    xml.WriteStartElement("Schema", EdmNamespace);
                    // No prefix is bound to EdmNamespace, so Schema takes it as its default
                    // namespace, and unprefixed children such as EntityType inherit it.
                    xml.WriteAttributeString("xmlns", "d", null, DataServicesNamespace);
                    xml.WriteAttributeString("xmlns", "m", null, DataServicesMetadataNamespace);
                    // This namespace qualifies the type names used later, for example
                    // "NuGet.Server.DataServices.Package".
                    xml.WriteAttributeString("Namespace", "NuGet.Server.DataServices");
                    // The entity type is written before the container that refers to it by name.
                    WritePackageMetadata(xml);
                    WritePackageContextMetadata(xml);
                    // Each call closes the innermost open element, so these must stay last and in
                    // this order.
                    xml.WriteEndElement(); // Schema
                    xml.WriteEndElement(); // DataServices
                    xml.WriteEndElement(); // Edmx
                }
            }

            private static void WritePackageMetadata(XmlWriter xml)
            {
                xml.WriteStartElement("EntityType");
                xml.WriteAttributeString("Name", "Package");
                // Marks Package as an entity that carries a binary stream alongside its
                // properties.
                xml.WriteAttributeString("HasStream", DataServicesMetadataNamespace, "true");

                // A package is identified by Id and Version together, not by Id alone.
                xml.WriteStartElement("Key");
                xml.WriteStartElement("PropertyRef");
                xml.WriteAttributeString("Name", "Id");
                xml.WriteEndElement();
                xml.WriteStartElement("PropertyRef");
                xml.WriteAttributeString("Name", "Version");
                xml.WriteEndElement();
                xml.WriteEndElement(); // key

                // The FC_ arguments map a property onto an Atom element, here the entry title, and
                // keep it out of the properties block.
                WritePropertyMetadata(xml, "Id", typeof(string), false, "SyndicationTitle", "text", false);
                // Key properties are written as non-nullable; Version has no feed mapping, so it
                // stays in the properties block.
                WritePropertyMetadata(xml, "Version", typeof(string), false);
                WritePropertyMetadata(xml, "Title", typeof(string), true);
                WritePropertyMetadata(xml, "Authors", typeof(string), true, "SyndicationAuthorName", "text", false);
                WritePropertyMetadata(xml, "IconUrl", typeof(string), true);
                WritePropertyMetadata(xml, "LicenseUrl", typeof(string), true);
                WritePropertyMetadata(xml, "ProjectUrl", typeof(string), true);
                // typeof(int) becomes "Edm.Int32".
                WritePropertyMetadata(xml, "DownloadCount", typeof(int), false);
                // typeof(bool) becomes "Edm.Boolean".
                WritePropertyMetadata(xml, "RequireLicenseAcceptance", typeof(bool), false);
                WritePropertyMetadata(xml, "Description", typeof(string), true);
                WritePropertyMetadata(xml, "Summary", typeof(string), true, "SyndicationSummary", "text", false);
                WritePropertyMetadata(xml, "ReleaseNotes", typeof(string), true);
                WritePropertyMetadata(xml, "Published", typeof(DateTime), false);
                // Maps LastUpdated onto the Atom updated element, and KeepInContent false drops it
                // from the properties block.
                WritePropertyMetadata(xml, "LastUpdated", typeof(DateTime), false, "SyndicationUpdated", "text", false);
                WritePropertyMetadata(xml, "Dependencies", typeof(string), true);
                WritePropertyMetadata(xml, "PackageHash", typeof(string), true);
                WritePropertyMetadata(xml, "PackageSize", typeof(long), false);
                WritePropertyMetadata(xml, "Copyright", typeof(string), true);
                WritePropertyMetadata(xml, "Tags", typeof(string), true);
                WritePropertyMetadata(xml, "IsAbsoluteLatestVersion", typeof(bool), false);
                WritePropertyMetadata(xml, "IsLatestVersion", typeof(bool), false);
                WritePropertyMetadata(xml, "Listed", typeof(bool), false);

                xml.WriteEndElement(); // EntityType
            }
            /// <summary>
            /// For example, ("Title", typeof(string), true) yields Name="Title", Type="Edm.String"
            /// and Nullable="true", with no m: attributes.
            /// </summary>
            private static void WritePropertyMetadata(XmlWriter xml, string name, Type type, bool nullable)
            {
                xml.WriteStartElement("Property");
                xml.WriteAttributeString("Name", name);
                // The CLR type name becomes the EDM type. For example, typeof(long) gives
                // "Edm.Int64" and typeof(DateTime) gives "Edm.DateTime", so only types whose names
                // match EDM names work here.
                xml.WriteAttributeString("Type", "Edm." + type.Name);
                xml.WriteAttributeString("Nullable", nullable ? "true" : "false");
                xml.WriteEndElement();
            }
            /// <summary>
            /// This overload adds feed customisation: targetPath names the Atom element that
            /// carries the value.
            /// </summary>
            private static void WritePropertyMetadata(XmlWriter xml, string name, Type type, bool nullable, string targetPath, string contentKind, bool keepInContent)
            {
                // Repeats the three base attributes of the shorter overload, so a change to the
                // type mapping must be made in both.
                xml.WriteStartElement("Property");
                xml.WriteAttributeString("Name", name);
                xml.WriteAttributeString("Type", "Edm." + type.Name);
                xml.WriteAttributeString("Nullable", nullable ? "true" : "false");
                // The three FC_ attributes go in the "m" namespace declared on Schema. For Id they
                // come out as m:FC_TargetPath="SyndicationTitle", m:FC_ContentKind="text" and
                // m:FC_KeepInContent="false".
                xml.WriteAttributeString("FC_TargetPath", DataServicesMetadataNamespace, targetPath);
                xml.WriteAttributeString("FC_ContentKind", DataServicesMetadataNamespace, contentKind);
                xml.WriteAttributeString("FC_KeepInContent", DataServicesMetadataNamespace, keepInContent ? "true" : "false");
                xml.WriteEndElement();
            }
            private static void WritePackageContextMetadata(XmlWriter xml)
            {
                xml.WriteStartElement("EntityContainer");
                xml.WriteAttributeString("Name", "PackageContext");
                // Marks PackageContext as the default container of the service.
                xml.WriteAttributeString("IsDefaultEntityContainer", DataServicesMetadataNamespace, "true");

                xml.WriteStartElement("EntitySet");
                xml.WriteAttributeString("Name", "Packages");
                // The schema Namespace plus "." plus the entity Name; renaming either means
                // updating this string and the ReturnType below.
                xml.WriteAttributeString("EntityType", "NuGet.Server.DataServices.Package");
                xml.WriteEndElement();

                // Search is a GET function that returns Packages. Its three parameters must match
                // the query-string names that SearchODataHandler requires.
                xml.WriteStartElement("FunctionImport");
                xml.WriteAttributeString("Name", "Search");
                xml.WriteAttributeString("EntitySet", "Packages");
                xml.WriteAttributeString("ReturnType", "Collection(NuGet.Server.DataServices.Package)");
                // Declares that clients invoke Search with an HTTP GET.
                xml.WriteAttributeString("HttpMethod", DataServicesMetadataNamespace, "GET");

                xml.WriteStartElement("Parameter");
                xml.WriteAttributeString("Name", "searchTerm");
                // Parameter types are written as literal EDM names rather than through type.Name.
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
                // Closes FunctionImport after its three parameters.
                xml.WriteEndElement();

                // Closes EntityContainer, returning control to WriteData, which closes Schema
                // next.
                xml.WriteEndElement();
            }
        }

    }
}
