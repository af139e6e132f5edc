/*
 * XML namespace URIs for Atom and for the OData data services, metadata and scheme vocabularies.
 * Feed and document writers can refer to them by name.
 */
namespace Privobex.ProGet.WebApplication.OData
{
    internal static class XmlSchemas
    {
        public const string Atom = "http://www.w3.org/2005/Atom";
        public const string DataServices = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        public const string DataServicesMetadata = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        public const string DataServicesScheme = "http://schemas.microsoft.com/ado/2007/08/dataservices/scheme";
    }
}
