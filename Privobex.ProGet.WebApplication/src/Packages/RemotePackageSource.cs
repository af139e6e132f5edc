/*
 * Reads packages from a remote OData feed in Atom XML for one connector, and applies the
 * connector's allow and deny rules as an OData filter clause. The constructor that takes an ID
 * loads the connector row and its filter rows. InitializeConnectorFilter then uses BuildFilterText
 * to turn those rules into one filter string, or into a flag that blocks the connector entirely.
 * Each query or count call goes through GetWebClient, which resolves the base URL on first use,
 * merges the connector filter into the caller's options and writes them to the query string.
 * ReadPackage maps each feed entry to a RemotePackage tagged with the connector name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Data;
using System.Xml.Linq;
using System.IO;
using System.Web;

using Privobex.ProGet.WebApplication.Data;
using Privobex.ProGet.WebApplication.Data.TableDefs;
using Privobex.ProGet.WebApplication.OData;
using Privobex.Data;

namespace Privobex.ProGet.WebApplication.Packages
{
    /// <summary>
    /// Each instance resolves its base URL once and builds its filter once in the constructor, so
    /// changed rules take effect only in a new instance.
    /// </summary>
    internal sealed class RemotePackageSource : IPackageSource, IDisposable
    {
        /// <summary>
        /// Filled on the first read of BaseUrl by requesting the configured URL and taking the
        /// final response URI, so redirects are followed. The trailing slash lets relative paths
        /// such as "Packages()/" append cleanly. Lazy runs the request once per instance, and with
        /// this constructor form an exception from the request is cached and rethrown on later
        /// reads.
        /// </summary>
        private Lazy<string> actualBaseUrl;
        /// <summary>
        /// Holds the combined allow/deny clause, or null when there are no usable rules; with null,
        /// incoming filters pass through unchanged.
        /// </summary>
        private String odataConnectorFilter;
        /// <summary>
        /// Set when a deny rule is exactly "*"; every query then returns no packages and every
        /// count returns 0, without any request.
        /// </summary>
        private bool excluded;

        public RemotePackageSource(int connectorId)
        {
            // The stored procedure returns two result sets, which are named here so the connector
            // row and its filter rows can be read by table name.
            var ds = StoredProcs.Connectors_GetConnector(connectorId).ExecuteDataSet("Connectors", "ConnectorFilters");
            if (ds.Tables["Connectors"].Rows.Count == 0)
                throw new ArgumentException("Invalid connector ID.");

            var connector = ds.Tables["Connectors"].AsStrongTyped<Connectors.Row>().First();
            var connectorFilters = ds.Tables["ConnectorFilters"].AsStrongTyped<ConnectorFilters.Row>();
            InitializeConnectorFilter(connectorFilters);

            this.ConnectorName = connector.Connector_Name;
            this.actualBaseUrl = new Lazy<string>(
                delegate()
                {
                    using (WebResponse response = WebRequest.Create(connector.Connector_Url).GetResponse())
                        return VirtualPathUtility.AppendTrailingSlash(response.ResponseUri.ToString());
                }
            );
        }
        /// <summary>
        /// This form has no filter rules: odataConnectorFilter stays null, excluded stays false,
        /// and the URL itself serves as ConnectorName. Null or empty input throws.
        /// </summary>
        public RemotePackageSource(string baseUrl)
        {
            if (String.IsNullOrEmpty(baseUrl))
                throw new ArgumentNullException("baseUrl");

            this.ConnectorName = baseUrl;
            this.actualBaseUrl = new Lazy<string>(
                delegate()
                {
                    using (WebResponse response = WebRequest.Create(baseUrl).GetResponse())
                        return VirtualPathUtility.AppendTrailingSlash(response.ResponseUri.ToString());
                }
            );
        }

        public string ConnectorName { get; private set; }

        private string BaseUrl
        {
            get { return this.actualBaseUrl.Value; }
        }

        /// <summary>
        /// The whole response is downloaded into memory before parsing. The returned sequence is
        /// lazy, so ReadPackage runs and new RemotePackage objects are built each time the result
        /// is enumerated.
        /// </summary>
        public IEnumerable<IPackage> Query(QueryOptions options)
        {
            if (this.excluded)
                return Enumerable.Empty<IPackage>();

            var client = this.GetWebClient(options, "Packages()/");
            var data = client.DownloadData(String.Empty);
            var stream = new MemoryStream(data);
            var document = XDocument.Load(stream);
            // Only top-level Atom entry elements are read; other feed children, such as links, are
            // ignored.
            var packageEntries = document.Root.Elements(XName.Get("entry", "http://www.w3.org/2005/Atom"));

            return packageEntries.Select(entry => this.ReadPackage(entry));
        }
        /// <summary>
        /// searchTerm and targetFramework must not be null, because the GetWebClient overload used
        /// here calls Replace on them.
        /// </summary>
        public IEnumerable<IPackage> Search(QueryOptions options, string searchTerm, string targetFramework, bool includePrerelease)
        {
            if (this.excluded)
                return Enumerable.Empty<IPackage>();

            var client = this.GetWebClient(options, "Search()/", searchTerm, targetFramework, includePrerelease);
            var data = client.DownloadData(String.Empty);
            var stream = new MemoryStream(data);
            var document = XDocument.Load(stream);
            var packageEntries = document.Root.Elements(XName.Get("entry", "http://www.w3.org/2005/Atom"));

            return packageEntries.Select(entry => this.ReadPackage(entry));
        }

        public int QueryCount(QueryOptions options)
        {
            if (this.excluded)
                return 0;

            var client = this.GetWebClient(options, "Packages()/$count");
            // The $count endpoint answers with a bare integer in plain text; a non-numeric body
            // makes Int32.Parse throw FormatException.
            return Int32.Parse(client.DownloadString(String.Empty));
        }
        public int SearchCount(QueryOptions options, string searchTerm, string targetFramework, bool includePrerelease)
        {
            if (this.excluded)
                return 0;

            var client = this.GetWebClient(options, "Search()/$count", searchTerm, targetFramework, includePrerelease);
            return Int32.Parse(client.DownloadString(String.Empty));
        }

        void IDisposable.Dispose()
        {
        }

        /// <summary>
        /// Reading BaseUrl here triggers the one-time URL probe on the first call. The merged
        /// filter is written back into options.Filter, so the caller's object still carries the
        /// connector clause after this returns.
        /// </summary>
        private System.Net.WebClient GetWebClient(QueryOptions options, string relativeUrl)
        {
            var client = new WebClient { BaseAddress = this.BaseUrl + relativeUrl };

            // Modify incoming filter with the connector filter expression
            options.Filter = this.AppendConnectorFilter(options.Filter);

            options.WriteToQueryString(client.QueryString);

            return client;
        }
        /// <summary>
        /// Adds the search parameters after the shared query string, as OData string literals with
        /// single quotes doubled: O'Brien becomes 'O''Brien'. includePrerelease is sent as a bare
        /// true or false.
        /// </summary>
        private WebClient GetWebClient(QueryOptions options, string relativeUrl, string searchTerm, string targetFramework, bool includePrerelease)
        {
            var client = this.GetWebClient(options, relativeUrl);
            client.QueryString["searchTerm"] = string.Format("'{0}'", searchTerm.Replace("'", "''"));
            client.QueryString["targetFramework"] = string.Format("'{0}'", targetFramework.Replace("'", "''"));
            client.QueryString["includePrerelease"] = includePrerelease ? "true" : "false";
            return client;
        }

        private IPackage ReadPackage(XElement entry)
        {
            var properties = entry.Element(M("properties"));

            var authorElement = entry.Element(A("author"));
            string authorName = "Unknown";
            if (authorElement != null)
            {
                // A missing author element and a missing name under it both yield "Unknown".
                authorName = (string)authorElement.Element(A("name")) ?? "Unknown";
            }

            string downloadUrl = "";
            var contentElement = entry.Element(A("content"));
            if (contentElement != null)
            {
                downloadUrl = (string)contentElement.Attribute("src");
            }

            // Absent elements convert to null and then to defaults: 0 for counts and size,
            // DateTime.MinValue for dates and false for flags. Listed is the exception and
            // defaults to true.
            return new RemotePackage
            {
                Id = (string)entry.Element(A("title")),
                Summary = (string)entry.Element(A("summary")),
                Authors = authorName,

                Published = ((DateTime?)properties.Element(D("Published"))).GetValueOrDefault(),
                LastUpdated = ((DateTime?)entry.Element(A("updated"))).GetValueOrDefault(),
                Version = (string)properties.Element(D("Version")),
                Copyright = (string)properties.Element(D("Copyright")),
                Description = (string)properties.Element(D("Description")),
                DownloadCount = ((int?)properties.Element(D("DownloadCount"))).GetValueOrDefault(),
                VersionDownloadCount = ((int?)properties.Element(D("VersionDownloadCount"))).GetValueOrDefault(),
                Dependencies = (string)properties.Element(D("Dependencies")),
                IconUrl = (string)properties.Element(D("IconUrl")),
                ProjectUrl = (string)properties.Element(D("ProjectUrl")),
                LicenseUrl = (string)properties.Element(D("LicenseUrl")),
                IsLatestVersion = ((bool?)properties.Element(D("IsLatestVersion"))).GetValueOrDefault(),
                Listed = ((bool?)properties.Element(D("Listed"))).GetValueOrDefault(true),
                PackageSize = ((long?)properties.Element(D("PackageSize"))).GetValueOrDefault(),
                PackageHash = (string)properties.Element(D("PackageHash")),
                ReleaseNotes = (string)properties.Element(D("ReleaseNotes")),
                RequireLicenseAcceptance = ((bool?)properties.Element(D("RequireLicenseAcceptance"))).GetValueOrDefault(),
                Tags = (string)properties.Element(D("Tags")),
                Title = (string)properties.Element(D("Title")),

                DownloadUrl = downloadUrl,
                PackageSource = this.ConnectorName
            };
        }

        /// <summary>
        /// A, D and M build names in the Atom, OData data and OData metadata namespaces
        /// respectively.
        /// </summary>
        private static XName A(string name)
        {
            return XName.Get(name, "http://www.w3.org/2005/Atom");
        }
        private static XName D(string name)
        {
            return XName.Get(name, "http://schemas.microsoft.com/ado/2007/08/dataservices");
        }
        private static XName M(string name)
        {
            return XName.Get(name, "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");
        }

        /// <summary>
        /// Turns one wildcard rule into an OData boolean clause matched against the lowercased Id,
        /// so matching ignores case; single quotes in the rule are doubled inside each literal.
        /// </summary>
        private static string BuildFilterText(string connectorFilter)
        {
            string filter = connectorFilter.ToLower();

            // No wildcard, can use -eq
            if (!connectorFilter.Contains('*'))
            {
                // Example: "Foo.Bar" becomes (tolower(Id) eq 'foo.bar').
                return string.Format("(tolower(Id) eq '{0}')", filter.Replace("'", "''"));
            }
            else
            {
                var filters = new List<string>();
                // Splitting on '*' drops empty pieces, so runs of stars collapse. For example,
                // "a*b*c" gives [a, b, c], which yields startswith 'a', endswith 'c' and
                // substringof 'b', all joined with and.
                var parts = filter.Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
                var remainingParts = parts.AsEnumerable();

                // If we do not have a wildcard start, use startswith
                if (!connectorFilter.StartsWith("*"))
                {
                    filters.Add(string.Format("startswith(tolower(Id),'{0}')", parts[0].Replace("'", "''")));
                    // The first piece is used as the prefix, so it is removed from the middle
                    // pieces and not emitted again as substringof.
                    remainingParts = remainingParts.Skip(1);
                }

                // If we do not have a wildcard end, use endswith
                if (!connectorFilter.EndsWith("*"))
                {
                    filters.Add(string.Format("endswith(tolower(Id),'{0}')", parts[parts.Length - 1].Replace("'", "''")));
                    // The last piece is likewise removed from the middle pieces. For example,
                    // "*ab" yields only endswith 'ab' and no substringof clause.
                    remainingParts = remainingParts.Take(remainingParts.Count() - 1);
                }

                foreach (string part in remainingParts)
                    filters.Add(string.Format("substringof('{0}',tolower(Id))", part.Replace("'", "''")));

                return "(" + string.Join(" and ", filters) + ")";
            }
        }
        /// <summary>
        /// The incoming query is parenthesized so that an or inside it cannot bind with the
        /// connector clause; a blank query is replaced by the connector clause alone.
        /// </summary>
        private string AppendConnectorFilter(string query)
        {
            if (string.IsNullOrEmpty(this.odataConnectorFilter))
            {
                return query;
            }
            else if (string.IsNullOrWhiteSpace(query))
            {
                return this.odataConnectorFilter;
            }
            else
            {
                return string.Format("({0}) and {1}", query, this.odataConnectorFilter);
            }
        }
        /// <summary>
        /// Rules with Allow_Indicator "Y" allow and rules with "N" deny; blank rule text is skipped
        /// and the rest is trimmed. Allow rules are ORed together, deny rules are ORed and negated
        /// with ne true, and the two groups are ANDed when both exist.
        /// </summary>
        private void InitializeConnectorFilter(IEnumerable<ConnectorFilters.Row> connectorFilters)
        {
            var allowFilters = connectorFilters.Where(f => f.Allow_Indicator == "Y" && !string.IsNullOrWhiteSpace(f.Rule_Text)).Select(f => f.Rule_Text.Trim()).ToList();
            string allowFilter = null;
            // An allow rule of exactly "*" permits every package, so no allow clause is built even
            // if other allow rules exist.
            if (!allowFilters.Contains("*") && allowFilters.Count > 0)
            {
                var allowFragments = allowFilters.Select(BuildFilterText);
                allowFilter = "(" + string.Join(" or ", allowFragments) + ")";
            }

            var denyFilters = connectorFilters.Where(f => f.Allow_Indicator == "N" && !string.IsNullOrWhiteSpace(f.Rule_Text)).Select(f => f.Rule_Text.Trim()).ToList();
            string denyFilter = null;
            if (!denyFilters.Contains("*"))
            {
                if (denyFilters.Count > 0)
                {
                    var denyFragments = denyFilters.Select(BuildFilterText);
                    denyFilter = "((" + string.Join(" or ", denyFragments) + ") ne true)";
                }
            }
            else
            {
                // A deny rule of exactly "*" blocks the connector; an allow clause built above is
                // then never used, because every query method returns early.
                this.excluded = true;
            }

            // Example: the rules jQuery* and !jQuery.Templates give
            // ((startswith(tolower(Id),'jquery'))) and (((tolower(Id) eq 'jquery.templates')) ne
            // true), joined as (allow and deny). With neither group present, the field stays null.
            if (allowFilter != null && denyFilter == null)
                this.odataConnectorFilter = allowFilter;
            else if (allowFilter == null && denyFilter != null)
                this.odataConnectorFilter = denyFilter;
            else if (allowFilter != null && denyFilter != null)
                this.odataConnectorFilter = string.Format("({0} and {1})", allowFilter, denyFilter);
        }

        /// <summary>
        /// In-memory package built from one feed entry. It always reports IsProGetHosted as false,
        /// and its absolute-latest flag just mirrors the feed's IsLatestVersion.
        /// </summary>
        private sealed class RemotePackage : IPackage
        {
            public string Id { get; set; }
            public string Version { get; set; }
            public string Title { get; set; }
            public string Authors { get; set; }
            public string IconUrl { get; set; }
            public string LicenseUrl { get; set; }
            public string ProjectUrl { get; set; }
            public int DownloadCount { get; set; }
            public int VersionDownloadCount { get; set; }
            public bool RequireLicenseAcceptance { get; set; }
            public string Description { get; set; }
            public string Summary { get; set; }
            public string ReleaseNotes { get; set; }
            public DateTime Published { get; set; }
            public DateTime LastUpdated { get; set; }
            public string Dependencies { get; set; }
            public string PackageHash { get; set; }
            public long PackageSize { get; set; }
            public string Copyright { get; set; }
            public string Tags { get; set; }

            public bool IsAbsoluteLatestVersion { get { return this.IsLatestVersion; } }
            public bool IsLatestVersion { get; set; }
            public bool Listed { get; set; }
            public string DownloadUrl { get; set; }
            public bool IsProGetHosted { get { return false; } }
            public string PackageSource { get; set; }

            public override string ToString()
            {
                return String.Format("Id='{0}',Version='{1}'", this.Id, this.Version);
            }
        }
    }
}
