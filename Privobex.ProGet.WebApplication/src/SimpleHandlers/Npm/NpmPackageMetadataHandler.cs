/*
 * Serves the npm registry document for a package, listing all its versions, when a GET names a
 * package without a version. After the download permission check, it loads each locally stored
 * version's package.json, publish time and dist-tags, then queries every connector whose filter
 * includes the package. Local entries are added first, so connector versions and times only fill
 * gaps. A connector dist-tag replaces an existing one only when it points at a higher version. The
 * version objects are merged in ascending order to form the top-level fields, then times, versions
 * and dist-tags are attached and the result is written as JSON.
 */
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Web;
using Privobex.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Npm
{
    internal sealed class NpmPackageMetadataHandler : NpmPackageHandlerBase
    {
        protected override async Task<bool> TryProcessRequestAsync(HttpContext context, NpmFeed feed, string relativeUrl)
        {
            // Non-GET requests return false without writing anything to the response.
            if (context.Request.HttpMethod != "GET")
                return false;

            var package = TryGetPackageName(relativeUrl);
            // A request that carries a version, or has no name, is not handled here.
            if (string.IsNullOrEmpty(package?.Name) || !string.IsNullOrEmpty(package?.Version))
                return false;

            // The permission check runs before any database or connector work.
            ValidateTasks(feed.FeedId, new[] { SecuredTask.Feeds_DownloadPackage });

            var versionData = new Dictionary<NpmVersion, JObject>();
            var versionTimes = new Dictionary<NpmVersion, DateTime>();
            // Tag names compare case-insensitively, so "Latest" and "latest" share one entry.
            var distTags = new Dictionary<string, NpmVersion>(StringComparer.OrdinalIgnoreCase);

            var localPackage = DB.NpmPackages_GetPackage(feed.FeedId, package.Name, package.Scope);
            var p = localPackage.NpmPackages.FirstOrDefault();
            if (p != null)
            {
                foreach (var v in localPackage.NpmPackageVersions)
                {
                    var nv = NpmVersion.Parse(v.Version_Text);
                    versionData.Add(nv, GetVersionMetadata(feed, p, v));
                    // The stored ticks are wrapped as UTC, so the serializer writes them as UTC
                    // whatever kind the row's value had.
                    versionTimes.Add(nv, new DateTime(v.Published_Date.Ticks, DateTimeKind.Utc));
                }

                foreach (var t in localPackage.NpmPackageTags)
                {
                    // If two tag rows have the same name, the later row overwrites the earlier
                    // one.
                    distTags[t.Tag_Name] = NpmVersion.Parse(t.Tag_Version);
                }
            }

            var connectors = from c in feed.Connectors
                             where c.IsPackageIncluded(package.Name)
                             select c;
            // Connectors are awaited one after another. Because existing keys are skipped, the
            // first connector to supply a version or time keeps it.
            foreach (NpmConnector c in connectors)
            {
                await AddConnectorVersionsAsync(context, feed, c, package.Scope, package.Name, versionData, versionTimes, distTags);
            }

            // Connector failures are swallowed, so an unreachable upstream with no local versions
            // also ends in this 404.
            if (versionData.Count == 0)
                throw new NpmException(404, "Package not found.", "Package was not found.");

            context.Response.ContentType = "application/json";
            using (var writer = new JsonTextWriter(context.Response.Output))
            {
                var mergedObject = new JObject();
                foreach (var d in versionData.OrderBy(o => o.Key))
                {
                    // Merging in ascending order lets the highest version's values win for shared
                    // top-level fields. Arrays are replaced, not concatenated: keywords [a,b] in
                    // 1.0.0 and [c] in 2.0.0 merge to [c].
                    mergedObject.Merge(d.Value, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                }

                // These fields are per-version values and are removed from the top level.
                // "dist-tags" is also removed so the Add below does not throw on a duplicate
                // property.
                mergedObject.Remove("version");
                mergedObject.Remove("dist");
                mergedObject.Remove("dist-tags");
                // Both the time and versions objects list the newest version first.
                mergedObject.Add(new JProperty("time", new JObject(versionTimes.OrderByDescending(t => t.Key).Select(t => new JProperty(t.Key.ToString(), t.Value)))));
                mergedObject.Add(new JProperty("versions", new JObject(versionData.OrderByDescending(v => v.Key).Select(v => new JProperty(v.Key.ToString(), v.Value)))));
                mergedObject.Add(new JProperty("dist-tags", new JObject(distTags.Select(t => new JProperty(t.Key, t.Value.ToString())))));

                mergedObject.WriteTo(writer);
            }

            return true;
        }

        /// <summary>
        /// Parses the stored package.json bytes as UTF-8 and passes author and each contributor
        /// through MungeUserName. It then overwrites name, version, dist and _id from the database
        /// row, so the values in the stored JSON never decide them.
        /// </summary>
        internal static JObject GetVersionMetadata(NpmFeed feed, Data.Tables.NpmPackages package, Data.Tables.NpmPackageVersions packageVersion)
        {
            JObject payload;

            using (var stream = new MemoryStream(packageVersion.PackageJson_Bytes, false))
            using (var sr = new StreamReader(stream, Encoding.UTF8))
            using (var reader = new JsonTextReader(sr))
            {
                payload = JObject.Load(reader);

                var author = payload.Property("author");
                if (author != null)
                    payload["author"] = MungeUserName(author.Value);

                var contributors = payload.Property("contributors");
                if (contributors != null)
                {
                    // If contributors is anything other than an array, it is left unchanged.
                    if (contributors.Value is JArray contribs)
                    {
                        for (int i = 0; i < contribs.Count; i++)
                        {
                            contribs[i] = MungeUserName(contribs[i]);
                        }
                    }
                }
            }

            string packageVersionText = packageVersion.Version_Text;
            string packageFullName = new NpmPackageId(package.Package_Name, package.Scope_Name).ToString();

            payload["name"] = packageFullName;
            payload["version"] = packageVersionText;
            // The tarball URL points at this feed, and shasum is the stored hash rendered as hex.
            payload["dist"] = new JObject(new JProperty("tarball", GetTarballUrl(feed, package.Scope_Name, package.Package_Name, packageVersionText)), new JProperty("shasum", FormatHash(packageVersion.PackageHash_Bytes)));
            payload["_id"] = packageFullName + "@" + packageVersionText;
            return payload;
        }

        /// <summary>
        /// Renders the bytes as lowercase hex, two characters per byte, high nibble first. For
        /// example, 0x3C becomes "3c", and an empty array gives an empty string.
        /// </summary>
        private static string FormatHash(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                // For b = 0xAF, the high nibble is 10, which maps to 'a', and the low nibble is
                // 15, which maps to 'f'.
                var nibble = (b >> 4) & 0xF;
                if (nibble < 10)
                    sb.Append((char)('0' + nibble));
                else
                    sb.Append((char)('a' + nibble - 10));

                nibble = b & 0xF;
                if (nibble < 10)
                    sb.Append((char)('0' + nibble));
                else
                    sb.Append((char)('a' + nibble - 10));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Fetches the connector's registry document and adds only versions and times not already
        /// present, while dist-tags follow the higher-version rule. Any exception is swallowed, so
        /// entries added before the failure remain.
        /// </summary>
        private static async Task AddConnectorVersionsAsync(
            HttpContext context,
            NpmFeed feed,
            NpmConnector connector,
            string packageScope,
            string packageName,
            Dictionary<NpmVersion, JObject> versions,
            Dictionary<NpmVersion, DateTime> times,
            Dictionary<string, NpmVersion> distTags
        )
        {
            try
            {
                string url = connector.ConnectorUrl;
                // The trailing slash keeps the package path from being glued onto the last segment
                // of the connector URL.
                if (!url.EndsWith("/"))
                    url += "/";

                // The slash after the scope is escaped: scope "types" with name "node" yields
                // "@types%2Fnode".
                if (!string.IsNullOrEmpty(packageScope))
                    url += "@" + Uri.EscapeDataString(packageScope + "/");

                url += Uri.EscapeUriString(packageName);

                using (var response = (HttpWebResponse)await connector.CreateWebRequest(url).GetResponseAsync())
                using (var s = response.GetResponseStream())
                using (var sr = new StreamReader(s, PrivobexLib.UTF8Encoding))
                using (var jts = new JsonTextReader(sr))
                {
                    var payload = JObject.Load(jts);

                    var readVersions = payload.Property("versions");
                    if (readVersions != null)
                    {
                        if (readVersions.Value is JObject vs)
                        {
                            foreach (var v in vs.Properties())
                            {
                                var npmVersion = NpmVersion.TryParse(v.Name);
                                // Unparsable versions and versions already known, from local
                                // storage or an earlier connector, are skipped.
                                if (npmVersion != null && !versions.ContainsKey(npmVersion))
                                {
                                    // If a version value is not an object, this cast throws. The
                                    // outer catch then abandons the rest of this connector's
                                    // document.
                                    var obj = (JObject)v.Value;
                                    var dist = obj.Property("dist");
                                    if (dist != null)
                                    {
                                        var distObj = dist.Value as JObject;
                                        // A version without a dist object is dropped entirely.
                                        // Otherwise only tarball is replaced with this feed's URL,
                                        // and shasum and the other dist fields are kept.
                                        if (distObj != null)
                                        {
                                            distObj["tarball"] = GetTarballUrl(feed, packageScope, packageName, npmVersion.ToString());
                                            versions.Add(npmVersion, obj);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    var loadedTimes = payload.Property("time");
                    if (loadedTimes != null)
                    {
                        if (loadedTimes.Value is JObject times2)
                        {
                            foreach (var time in times2.Properties())
                            {
                                // Keys that do not parse as versions are skipped. A time is kept
                                // even if its version was not added above.
                                var npmVersion = NpmVersion.TryParse(time.Name);
                                if (npmVersion != null && !times.ContainsKey(npmVersion))
                                {
                                    // A value that cannot convert to DateTime throws here and ends
                                    // processing of this connector.
                                    times.Add(npmVersion, (DateTime)time.Value);
                                }
                            }
                        }
                    }

                    var tags = payload.Property("dist-tags");
                    if (tags != null)
                    {
                        if (tags.Value is JObject tags2)
                        {
                            foreach (var tag in tags2.Properties())
                            {
                                var npmVersion = NpmVersion.TryParse(tag.Value.ToString());
                                if (npmVersion != null)
                                {
                                    // A missing tag returns null here. An existing tag is replaced
                                    // only by a higher version: with local latest at 1.2.0, a
                                    // remote 1.3.0 wins, but a remote 1.1.0 does not.
                                    var existing = distTags.GetValueOrDefault(tag.Name);
                                    if (existing == null || existing < npmVersion)
                                        distTags[tag.Name] = npmVersion;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
