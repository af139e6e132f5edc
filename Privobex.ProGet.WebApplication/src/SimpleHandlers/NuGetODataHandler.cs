/*
 * Serves the OData endpoints of a NuGet feed under /nuget/{feed}. One regular expression parses
 * the request path. PUT requests are redirected to the package API, and every other request must
 * hold the Feeds_ViewFeed privilege before it is routed. The Op group picks the Packages query or
 * the Search function, a $metadata segment picks the EDMX schema, and anything else gets the
 * AtomPub service document. Each nested static class writes one kind of response straight to the
 * response output, and ProcessRequest turns any exception into a plain-text 501 or 500 reply.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using Privobex.IO;
using Privobex.ProGet.OData;
using Privobex.ProGet.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    /// <summary>
    /// Handles OData requests to NuGet feeds.
    /// </summary>
    [RegexUrl("/nuget/", RegexText)]
    internal sealed class NuGetODataHandler : IHttpHandler
    {
        /// <summary>
        /// Pattern given to the RegexUrl attribute after the /nuget/ prefix. It has the same body
        /// as UrlRegex without the ^/nuget/ prefix and the closing $ anchor, so a change to one
        /// must be copied to the other or routed paths and parsed groups will disagree.
        /// </summary>
        private const string RegexText = @"(?<FeedName>[^/$]+)(((/?(?<Meta>\$metadata))|(/(((?<Op>Packages|Search)(\(\))?)/?)(?<Count>\$count)?))|/)?";
        /// <summary>
        /// FeedName stops at the first '/' or '$'. The optional tail is one of three forms:
        /// $metadata (slash optional); /Packages or /Search with optional "()", an optional slash
        /// and an optional $count; or a lone slash. For example, "/nuget/Main/Packages()/$count"
        /// gives FeedName "Main", Op "Packages" and a successful Count, and matching ignores case.
        /// </summary>
        private static readonly Regex UrlRegex = new Regex(@"^/nuget/(?<FeedName>[^/$]+)(((/?(?<Meta>\$metadata))|(/(((?<Op>Packages|Search)(\(\))?)/?)(?<Count>\$count)?))|/)?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public NuGetODataHandler()
        {
        }

        /// <summary>
        /// Returning true works because the handler keeps no instance state; every member works
        /// only on the HttpContext passed in.
        /// </summary>
        bool IHttpHandler.IsReusable
        {
            get { return true; }
        }
        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            try
            {
                ProcessRequestInternal(context);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Rethrown ahead of the general catch so that a thread abort, such as the one
                // raised when a response is ended, is not turned into a 500 reply.
                throw;
            }
            catch (SystemQueryNotSupportedExceptionException ex)
            {
                // Clear drops any output already buffered so the client sees only the message,
                // which is sent as both the status line and the body of the 501.
                context.Response.Clear();
                context.Response.StatusCode = 501;
                context.Response.StatusDescription = ex.Message;
                context.Response.ContentType = "text/plain";
                context.Response.Output.Write(ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure becomes a 500 with the exception message as a plain-text body;
                // unlike the 501 case, the status description keeps its default.
                context.Response.Clear();
                context.Response.StatusCode = 500;
                context.Response.ContentType = "text/plain";
                context.Response.Output.Write(ex.Message);
            }
        }
        private static void ProcessRequestInternal(HttpContext context)
        {
            // Only the path is matched, so OData options travel separately in the query string. If
            // the path does not match, every group is empty and unsuccessful, so feedName and
            // message are empty strings.
            var match = UrlRegex.Match(context.Request.Url.AbsolutePath);

            // The feed name is URL-decoded here, so "My%20Feed" becomes "My Feed", and it is
            // re-encoded wherever it goes back into a URL.
            string feedName = HttpUtility.UrlDecode(match.Groups["FeedName"].Value);
            string message = match.Groups["Op"].Value;

            // PUT is handled before the feed lookup and the authorization check. Passing false to
            // Redirect avoids ending the response through a thread abort, so the explicit return
            // is what stops further processing.
            if (context.Request.HttpMethod == "PUT")
            {
                context.Response.Redirect("/api/v2/package/" + HttpUtility.UrlEncode(feedName), false);
                return;
            }

            var packageContext = PackageContext.GetFeedPackageContext(feedName);
            // A caller without Feeds_ViewFeed on this feed gets a 401 with a Basic challenge whose
            // realm names the feed, and the status line and body name the current user.
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, packageContext.FeedId))
            {
                context.Response.StatusCode = 401;
                context.Response.AddHeader("WWW-Authenticate", string.Format("Basic realm=\"ProGet Feed {0}\"", feedName));
                context.Response.StatusDescription = string.Format("You are not authorized to view this feed because the user {0} does not have the Feeds_ViewFeed privilege.", WebUserContext.UserInfo.UserName);
                context.Response.Write(context.Response.StatusDescription);
                return;
            }

            // These comparisons ignore case, like the regex; the Count group then decides between
            // a full reply and a bare count.
            if (string.Equals(message, "Packages", StringComparison.OrdinalIgnoreCase))
            {
                NuGetPackages.WriteData(context, packageContext, match.Groups["Count"].Success, feedName);
            }
            else if (string.Equals(message, "Search", StringComparison.OrdinalIgnoreCase) || string.Equals(message, "Search()", StringComparison.OrdinalIgnoreCase))
            {
                NuGetSearch.WriteData(context, packageContext, match.Groups["Count"].Success, feedName);
            }
            else
            {
                // With no Op, a $metadata segment gets the EDMX schema, and a bare feed path, with
                // or without a trailing slash, gets the service document.
                if (match.Groups["Meta"].Success)
                    NuGetMetadata.WriteData(context);
                else
                    NuGetRoot.WriteData(context);
            }
        }

        /// <summary>
        /// Writes the AtomPub service document with a single collection, Packages, whose relative
        /// href resolves against the xml:base set to the request URL.
        /// </summary>
        private static class NuGetRoot
        {
            public static void WriteData(HttpContext context)
            {
                context.Response.ContentType = "text/xml";
                // Disposing the writer flushes it, and XmlWriter.Create leaves the underlying
                // response writer open by default.
                using (XmlWriter xml = XmlWriter.Create(context.Response.Output))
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
                    // These three calls close collection, workspace and service, in that order.
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                }
            }
        }
        /// <summary>
        /// Writes the EDMX metadata document: the Package entity type, plus the PackageContext
        /// container with its Packages set and Search function, all in schema namespace
        /// NuGet.Server.DataServices.
        /// </summary>
        private static class NuGetMetadata
        {
            private const string EdmNamespace = "http://schemas.microsoft.com/ado/2006/04/edm";
            private const string EdmxNamespace = "http://schemas.microsoft.com/ado/2007/06/edmx";
            private const string DataServicesNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices";
            private const string DataServicesMetadataNamespace = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

            public static void WriteData(HttpContext context)
            {
                context.Response.ContentType = "text/xml";
                using (XmlWriter xml = XmlWriter.Create(context.Response.Output))
                {
                    xml.WriteStartElement("edmx", "Edmx", EdmxNamespace);
                    xml.WriteAttributeString("xmlns", "edmx", null, EdmxNamespace);
                    xml.WriteStartElement("DataServices", EdmxNamespace);
                    xml.WriteAttributeString("xmlns", "m", null, DataServicesMetadataNamespace);
                    // DataServiceVersion is written in the metadata namespace, so it comes out
                    // with the m: prefix declared just above.
                    xml.WriteAttributeString("DataServiceVersion", DataServicesMetadataNamespace, "2.0");
                    xml.WriteStartElement("Schema", EdmNamespace);
                    xml.WriteAttributeString("xmlns", "d", null, DataServicesNamespace);
                    xml.WriteAttributeString("xmlns", "m", null, DataServicesMetadataNamespace);
                    xml.WriteAttributeString("Namespace", "NuGet.Server.DataServices");
                    WritePackageMetadata(xml);
                    WritePackageContextMetadata(xml);
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                }
            }

            /// <summary>
            /// Package is keyed by Id plus Version, so each version is a separate entity; HasStream
            /// marks it as a media link entry.
            /// </summary>
            private static void WritePackageMetadata(XmlWriter xml)
            {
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
                // The seven-argument overload maps Id, Authors, Summary and LastUpdated onto the
                // Atom title, author name, summary and updated elements. With keepInContent false,
                // these values are not repeated in the properties block.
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
                WritePropertyMetadata(xml, "Published", typeof(DateTime), false);
                WritePropertyMetadata(xml, "LastUpdated", typeof(DateTime), false, "SyndicationUpdated", "text", false);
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
            private static void WritePropertyMetadata(XmlWriter xml, string name, Type type, bool nullable)
            {
                xml.WriteStartElement("Property");
                xml.WriteAttributeString("Name", name);
                // The EDM type name comes from the CLR type name; for example, typeof(int) gives
                // "Edm.Int32" and typeof(long) gives "Edm.Int64". This works for the string, int,
                // long, bool and DateTime types passed here, whose CLR names match EDM names.
                xml.WriteAttributeString("Type", "Edm." + type.Name);
                xml.WriteAttributeString("Nullable", nullable ? "true" : "false");
                xml.WriteEndElement();
            }
            private static void WritePropertyMetadata(XmlWriter xml, string name, Type type, bool nullable, string targetPath, string contentKind, bool keepInContent)
            {
                xml.WriteStartElement("Property");
                xml.WriteAttributeString("Name", name);
                xml.WriteAttributeString("Type", "Edm." + type.Name);
                xml.WriteAttributeString("Nullable", nullable ? "true" : "false");
                // Feed customization attributes go in the metadata namespace, so they appear as
                // m:FC_TargetPath, m:FC_ContentKind and m:FC_KeepInContent.
                xml.WriteAttributeString("FC_TargetPath", DataServicesMetadataNamespace, targetPath);
                xml.WriteAttributeString("FC_ContentKind", DataServicesMetadataNamespace, contentKind);
                xml.WriteAttributeString("FC_KeepInContent", DataServicesMetadataNamespace, keepInContent ? "true" : "false");
                xml.WriteEndElement();
            }

            /// <summary>
            /// Search is declared as a GET function import over the Packages set with three input
            /// parameters, and NuGetSearch rejects any request that lacks one of them.
            /// </summary>
            private static void WritePackageContextMetadata(XmlWriter xml)
            {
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
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
        }
        /// <summary>
        /// Answers Packages requests with either the matching entries as an Atom or JSON feed, or
        /// only their count as plain text when the path ends in $count.
        /// </summary>
        private static class NuGetPackages
        {
            public static void WriteData(HttpContext context, PackageContext packageContext, bool writeCount, string feedName)
            {
                if (!writeCount)
                {
                    // OData options are read from the query string, and the same options object
                    // later supplies InlineCount to the formatter.
                    var options = QueryOptions.FromQueryString(context.Request.QueryString);

                    var results = packageContext.Query(options);
                    // A failed query still passes its results to the formatter; the connector
                    // errors are only reported, joined with newlines, in the x-pgconnectorerror
                    // header.
                    if (!results.Success)
                        context.Response.AppendHeader("x-pgconnectorerror", string.Join(Environment.NewLine, results.Errors.Select(x => x.Message)));

                    string baseAddress = ProGetConfig.ODataBaseUrl;
                    if (string.IsNullOrEmpty(baseAddress))
                    {
                        var parts = context.Request.Url.ToString().Split(new[] { '/' }, 4);
                        baseAddress = string.Format("{0}//{1}", parts[0], parts[2]);
                    }

                    baseAddress = baseAddress.TrimEnd('/') + "/nuget/" + HttpUtility.UrlEncode(feedName) + "/";

                    // Only $format=json, in any case, selects JSON; any other or missing value
                    // gets Atom.
                    if (string.Equals(context.Request.QueryString["$format"], "json", StringComparison.OrdinalIgnoreCase))
                    {
                        context.Response.ContentType = "application/json";
                        PackageFormatters.Json.WriteQuery(results, context.Response.Output, baseAddress, feedName, options.InlineCount);
                    }
                    else
                    {
                        context.Response.ContentType = "application/atom+xml";
                        PackageFormatters.Atom.WriteQuery(results, context.Response.Output, baseAddress, feedName, options.InlineCount);
                    }
                }
                else
                {
                    // The $count path parses the same options but writes only the number returned
                    // by QueryCount.
                    var options = QueryOptions.FromQueryString(context.Request.QueryString);
                    context.Response.ContentType = "text/plain";
                    context.Response.Output.Write(packageContext.QueryCount(options));
                }
            }
        }
        /// <summary>
        /// Answers the Search function. It checks the three parameters, then writes matches as Atom
        /// or JSON, or only their count for $count.
        /// </summary>
        private static class NuGetSearch
        {
            public static void WriteData(HttpContext context, PackageContext packageContext, bool writeCount, string feedName)
            {
                string searchTerm = context.Request.QueryString["searchTerm"];
                string targetFramework = context.Request.QueryString["targetFramework"];
                bool includePrerelease;

                // All three parameters must be present and includePrerelease must parse with
                // bool.TryParse, which accepts "true" or "false" in any case. Otherwise the reply
                // is a bare 400 with no body.
                if ((searchTerm == null) || (targetFramework == null) || (context.Request.QueryString["includePrerelease"] == null) || !bool.TryParse(context.Request.QueryString["includePrerelease"], out includePrerelease))
                {
                    context.Response.StatusCode = 400;
                    return;
                }

                // OData string literals arrive quoted, so "'json'" becomes "json"; Trim strips
                // every leading and trailing single quote, not just one pair.
                searchTerm = searchTerm.Trim('\'');
                targetFramework = targetFramework.Trim('\'');

                if (!writeCount)
                {
                    // Connector errors go into x-pgconnectorerror as in NuGetPackages, and the
                    // results are still written.
                    var results = packageContext.Search(QueryOptions.FromQueryString(context.Request.QueryString), searchTerm, targetFramework, includePrerelease);
                    if (!results.Success)
                        context.Response.AppendHeader("x-pgconnectorerror", string.Join(Environment.NewLine, results.Errors.Select(x => x.Message)));

                    var searchUrl = context.Request.Url.ToString();
                    // Cuts the request URL just before the last "Search" (any casing) ahead of the
                    // query string, so the formatters get the feed base, e.g.
                    // ".../nuget/Main/Search()?searchTerm='x'" gives ".../nuget/Main/". The route
                    // regex also admits "Search" without parentheses, which is cut the same way.
                    int queryStart = searchUrl.IndexOf('?');
                    // LastIndexOf searches backward from the '?', or from the last character when
                    // there is none, so a "search" inside the query string is never matched.
                    searchUrl = searchUrl.Substring(0, searchUrl.LastIndexOf("Search", queryStart < 0 ? searchUrl.Length - 1 : queryStart, StringComparison.OrdinalIgnoreCase));

                    // The options are parsed again here to read InlineCount for the formatter.
                    var options = QueryOptions.FromQueryString(context.Request.QueryString);

                    if (string.Equals(context.Request.QueryString["$format"], "json", StringComparison.OrdinalIgnoreCase))
                    {
                        context.Response.ContentType = "application/json";
                        PackageFormatters.Json.WriteSearch(results, context.Response.Output, searchUrl, feedName, options.InlineCount);
                    }
                    else
                    {
                        context.Response.ContentType = "application/atom+xml";
                        PackageFormatters.Atom.WriteSearch(results, context.Response.Output, searchUrl, feedName, options.InlineCount);
                    }
                }
                else
                {
                    context.Response.ContentType = "text/plain";
                    // The count uses the same search arguments as the full reply and is written as
                    // plain text.
                    context.Response.Output.Write(packageContext.SearchCount(QueryOptions.FromQueryString(context.Request.QueryString), searchTerm, targetFramework, includePrerelease));
                }
            }
        }
    }
}
