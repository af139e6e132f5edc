/*
 * Reads package data from a remote Bower registry, either one package by name, a search result
 * list or the full package list. Each public method builds a URL under the "packages" endpoint and
 * fetches it through the base class's cached text reader. It then streams the JSON token by token
 * with Json.NET. ReadPackage turns one object into a BowerPackage, and every result goes through
 * the base class's IsPackageIncluded filter.
 */
using Newtonsoft.Json;

namespace Privobex.ProGet.Feeds.Bower
{
    public sealed class BowerConnector : Connector
    {
        private readonly Lazy<string> packagesUrl;

        public BowerConnector(Data.Tables.Connectors connector) : base(connector)
        {
            // Computed once on first use. A connector URL ending in "/api/" becomes
            // "/api/packages", while one already ending in "/packages" or "/packages/" is kept as
            // it is.
            this.packagesUrl = new Lazy<string>(() =>
            {
                if (!this.ConnectorUrl.EndsWith("/packages", StringComparison.OrdinalIgnoreCase) && !this.ConnectorUrl.EndsWith("/packages/", StringComparison.OrdinalIgnoreCase))
                    return this.ConnectorUrl.TrimEnd('/') + "/packages";
                else
                    return this.ConnectorUrl;
            });
        }

        public string PackagesUrl => this.packagesUrl.Value;

        public BowerPackage TryGetPackage(string packageName)
        {
            if (!this.IsPackageIncluded(packageName))
                return null;

            var url = this.PackagesUrl;
            // The packages URL may or may not end in a slash, so one is added before the name,
            // giving ".../packages/" plus the name.
            if (!url.EndsWith("/"))
                url += "/";

            url += Uri.EscapeUriString(packageName);

            // Blocks on the async fetch because this method is synchronous.
            using var textReader = this.GetCachedTextReaderAsync(url).GetAwaiter().GetResult();
            using var jsonReader = new JsonTextReader(textReader);
            // Expects a single JSON object; ReadPackage then reads from just after its opening
            // brace.
            if (!jsonReader.Read() || jsonReader.TokenType != JsonToken.StartObject)
                throw new Exception("Invalid JSON.");

            return ReadPackage(jsonReader);
        }

        /// <summary>
        /// As an iterator, it sends no request until enumeration starts, and the readers are
        /// disposed when enumeration ends.
        /// </summary>
        public IEnumerable<BowerPackage> Search(string searchText)
        {
            var url = this.PackagesUrl;
            if (!url.EndsWith("/"))
                url += "/";

            url += "search/" + Uri.EscapeUriString(searchText);

            using var textReader = this.GetCachedTextReaderAsync(url).GetAwaiter().GetResult();
            using var jsonReader = new JsonTextReader(textReader);
            if (!jsonReader.Read() || jsonReader.TokenType != JsonToken.StartArray)
                throw new Exception("Invalid JSON.");

            // Reads one object per array element and stops at the first token that is not an
            // object start, normally the closing bracket of the array.
            while (jsonReader.Read() && jsonReader.TokenType == JsonToken.StartObject)
            {
                var package = ReadPackage(jsonReader);
                // Packages that the connector's filter rejects are dropped here rather than by the
                // registry.
                if (this.IsPackageIncluded(package.Name))
                    yield return package;
            }
        }

        public IEnumerable<BowerPackage> EnumerateAllPackages()
        {
            using var textReader = this.GetCachedTextReaderAsync(this.PackagesUrl).GetAwaiter().GetResult();
            using var jsonReader = new JsonTextReader(textReader);
            if (!jsonReader.Read() || jsonReader.TokenType != JsonToken.StartArray)
                throw new Exception("Invalid JSON.");

            while (jsonReader.Read() && jsonReader.TokenType == JsonToken.StartObject)
            {
                var package = ReadPackage(jsonReader);
                if (this.IsPackageIncluded(package.Name))
                    yield return package;
            }
        }

        /// <summary>
        /// The reader must be positioned on the object's StartObject token. The method consumes
        /// property and value pairs up to the matching EndObject, keeping only "name", "url" and
        /// "hits".
        /// </summary>
        private static BowerPackage ReadPackage(JsonTextReader jsonReader)
        {
            string name = null;
            string url = null;
            long hits = 0;

            while (jsonReader.Read() && jsonReader.TokenType == JsonToken.PropertyName)
            {
                var propName = jsonReader.Value.ToString();

                // Advances from the property name to its value.
                if (!jsonReader.Read())
                    continue;

                if (propName == "name")
                    name = jsonReader.Value.ToString();
                else if (propName == "url")
                    url = jsonReader.Value.ToString();
                else if (propName == "hits")
                    hits = Convert.ToInt64(jsonReader.Value);
                else
                    jsonReader.Skip();
            }

            // The loop ends on the first token that is not a property name, which must close the
            // object.
            if (jsonReader.TokenType != JsonToken.EndObject)
                throw new Exception("Invalid JSON.");

            // Name and url are required, while hits defaults to 0 when absent.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(url))
                throw new Exception("Invalid package JSON.");

            // Packages read from a registry are never marked local.
            return new BowerPackage(name, url, hits, false);
        }
    }
}
