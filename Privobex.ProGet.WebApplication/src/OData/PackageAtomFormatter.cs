/*
 * Writes one Atom entry per package into a caller-owned XmlWriter, in the shape an OData v2 NuGet
 * feed client reads. WriteAtomData emits each entry's Atom envelope (id, title, summary, updated,
 * author, two links, category and content), then calls WritePackageProperties to write the
 * m:properties block through the typed WriteProperty overloads. Each overload marks its element
 * with an Edm type attribute or a null marker, so a client can parse values without a schema. The
 * caller writes any enclosing feed element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Privobex.ProGet.WebApplication.Packages;

namespace Privobex.ProGet.WebApplication.OData
{
    internal static class PackageAtomFormatter
    {
        /// <summary>
        /// The separators are quoted literals, so the output ignores the current culture's
        /// separators. K appends 'Z' for UTC values, the offset for local ones, and nothing for
        /// unspecified ones.
        /// </summary>
        public const string AtomDateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ssK";

        /// <summary>
        /// Elements are written with no prefix or namespace argument, so they fall into whatever
        /// default namespace the caller has in scope. baseUrl must be an absolute URI, or the Uri
        /// constructor below throws. An empty sequence writes nothing.
        /// </summary>
        public static void WriteAtomData(IEnumerable<IPackage> packages, XmlWriter xml, string baseUrl)
        {
            foreach (var package in packages)
            {
                xml.WriteStartElement("entry");

                // baseUrl is concatenated directly, so it needs a trailing slash: a baseUrl ending
                // in 'feed/' gives '...feed/Packages(Id='A',Version='1.0')'.
                xml.WriteElementString("id", string.Format("{0}Packages(Id='{1}',Version='{2}')", baseUrl, package.Id, package.Version));

                xml.WriteStartElement("title");
                xml.WriteAttributeString("type", "text");
                xml.WriteValue(package.Id);
                xml.WriteEndElement();

                xml.WriteStartElement("summary");
                xml.WriteAttributeString("type", "text");
                xml.WriteValue(package.Summary);
                xml.WriteEndElement();

                xml.WriteElementString("updated", package.LastUpdated.ToString(AtomDateTimeFormat));

                xml.WriteStartElement("author");
                xml.WriteElementString("name", package.Authors);
                xml.WriteEndElement();

                xml.WriteStartElement("link");
                xml.WriteAttributeString("rel", "edit-media");
                xml.WriteAttributeString("title", "Package");
                // The href is relative. The /$value suffix addresses the package's binary content
                // rather than the entity that the edit link below points at.
                xml.WriteAttributeString("href", string.Format("Packages(Id='{0}',Version='{1}')/$value", package.Id, package.Version));
                xml.WriteEndElement();

                xml.WriteStartElement("link");
                xml.WriteAttributeString("rel", "edit");
                xml.WriteAttributeString("title", "Package");
                xml.WriteAttributeString("href", string.Format("Packages(Id='{0}',Version='{1}')", package.Id, package.Version));
                xml.WriteEndElement();

                xml.WriteStartElement("category");
                xml.WriteAttributeString("term", "NuGet.Server.DataServices.Package");
                xml.WriteAttributeString("scheme", "http://schemas.microsoft.com/ado/2007/08/dataservices/scheme");
                xml.WriteEndElement();

                // GetLeftPart keeps only the scheme and authority (host and port) of baseUrl and
                // drops its path, query and fragment.
                string prefix = new Uri(baseUrl).GetLeftPart(UriPartial.Authority);

                xml.WriteStartElement("content");
                xml.WriteAttributeString("type", "application/zip");
                // For hosted packages, DownloadUrl is appended to that scheme-and-authority
                // prefix, so a DownloadUrl of '/nuget/x.nupkg' gains the feed's host. For other
                // packages, DownloadUrl is written unchanged.
                if (package.IsProGetHosted)
                    xml.WriteAttributeString("src", prefix + package.DownloadUrl);
                else
                    xml.WriteAttributeString("src", package.DownloadUrl);
                xml.WriteEndElement();

                // The properties must be written while the entry is still open, so this call has
                // to stay ahead of the entry's final WriteEndElement.
                WritePackageProperties(package, xml);

                xml.WriteEndElement();
            }
        }

        private static void WritePackageProperties(IPackage package, XmlWriter xml)
        {
            // The element is in the metadata namespace. The xmlns attributes below bind d and m on
            // it, so the child properties and their m:type and m:null attributes can reuse those
            // prefixes.
            xml.WriteStartElement("properties", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");

            xml.WriteAttributeString("xmlns", "d", null, "http://schemas.microsoft.com/ado/2007/08/dataservices");
            xml.WriteAttributeString("xmlns", "m", null, "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");

            WriteProperty(xml, "Version", package.Version);
            WriteProperty(xml, "Title", package.Title);
            WriteProperty(xml, "IconUrl", package.IconUrl);
            WriteProperty(xml, "LicenseUrl", package.LicenseUrl);
            WriteProperty(xml, "ProjectUrl", package.ProjectUrl);
            WriteProperty(xml, "DownloadCount", package.DownloadCount);
            WriteProperty(xml, "VersionDownloadCount", package.VersionDownloadCount);
            WriteProperty(xml, "RequireLicenseAcceptance", package.RequireLicenseAcceptance);
            WriteProperty(xml, "Description", package.Description);
            WriteProperty(xml, "ReleaseNotes", package.ReleaseNotes);
            WriteProperty(xml, "Published", package.Published);
            // A null Dependencies is written as an empty element, not with the m:null marker that
            // other null strings get.
            WriteProperty(xml, "Dependencies", package.Dependencies ?? "");
            WriteProperty(xml, "PackageHash", package.PackageHash);
            WriteProperty(xml, "PackageSize", package.PackageSize);
            WriteProperty(xml, "Copyright", package.Copyright);
            // Tags gets xml:space="preserve", so leading and trailing spaces in the tag string
            // survive parsing.
            WriteProperty(xml, "Tags", package.Tags, true);
            WriteProperty(xml, "IsAbsoluteLatestVersion", package.IsAbsoluteLatestVersion);
            WriteProperty(xml, "IsLatestVersion", package.IsLatestVersion);
            WriteProperty(xml, "Listed", package.Listed);
            WriteProperty(xml, "Summary", package.Summary);

            xml.WriteEndElement();
        }

        /// <summary>
        /// A null value becomes an empty element with m:null="true". This keeps it distinct from an
        /// empty string, which is written as an empty element with no attribute.
        /// </summary>
        private static void WriteProperty(XmlWriter xml, string name, string value, bool preserveSpace = false)
        {
            xml.WriteStartElement(name, "http://schemas.microsoft.com/ado/2007/08/dataservices");
            if (preserveSpace)
                xml.WriteAttributeString("xml", "space", null, "preserve");

            if (value == null)
            {
                xml.WriteAttributeString("null", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata", "true");
            }
            else
            {
                xml.WriteValue(value);
            }
            xml.WriteEndElement();
        }
        private static void WriteProperty(XmlWriter xml, string name, int value)
        {
            xml.WriteStartElement(name, "http://schemas.microsoft.com/ado/2007/08/dataservices");
            xml.WriteAttributeString("type", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata", "Edm.Int32");
            xml.WriteValue(value);
            xml.WriteEndElement();
        }
        private static void WriteProperty(XmlWriter xml, string name, long value)
        {
            xml.WriteStartElement(name, "http://schemas.microsoft.com/ado/2007/08/dataservices");
            xml.WriteAttributeString("type", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata", "Edm.Int64");
            xml.WriteValue(value);
            xml.WriteEndElement();
        }
        private static void WriteProperty(XmlWriter xml, string name, bool value)
        {
            xml.WriteStartElement(name, "http://schemas.microsoft.com/ado/2007/08/dataservices");
            xml.WriteAttributeString("type", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata", "Edm.Boolean");
            // The values are written as lowercase literals because bool.ToString yields 'True' and
            // 'False', which the xsd boolean form does not accept.
            xml.WriteValue(value ? "true" : "false");
            xml.WriteEndElement();
        }
        private static void WriteProperty(XmlWriter xml, string name, DateTime value)
        {
            xml.WriteStartElement(name, "http://schemas.microsoft.com/ado/2007/08/dataservices");
            xml.WriteAttributeString("type", "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata", "Edm.DateTime");
            // The round-trip 'o' format keeps full tick precision. It appends 'Z' or an offset
            // only when the DateTime's kind is UTC or local.
            xml.WriteValue(value.ToString("o"));
            xml.WriteEndElement();
        }
    }
}
