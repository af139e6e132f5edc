/*
 * Parses npm request paths into an optional scope, a package name and an optional version, and
 * builds tarball download URLs, both for use by derived npm feed handlers. TryGetPackageName
 * unescapes each path segment into a PackageInfo, and GetTarballUrl escapes the parts back into a
 * "name/-/name-version.tgz" path appended to the feed's base URL.
 */
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensibility.UserDirectories;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using System;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Npm
{
    internal abstract class NpmPackageHandlerBase : NpmFeedHandlerBase
    {
        protected NpmPackageHandlerBase()
        {
        }

        protected static PackageInfo TryGetPackageName(string relativeUrl)
        {
            // Leading and trailing slashes are dropped first, so "/@types/node/1.0.0/" yields
            // three segments.
            var parts = relativeUrl.Trim('/').Split(new[] { '/' });
            if (parts.Length == 0)
                return null;

            var scope = string.Empty;
            string name;
            string version = null;

            if (parts[0].StartsWith("@"))
            {
                // A scoped path needs the name segment, so a lone "@scope" returns null.
                if (parts.Length <= 1 || parts.Length > 3)
                    return null;

                // Only the literal "@" is stripped, so "@types/node" gives scope "types", name
                // "node" and no version.
                scope = Uri.UnescapeDataString(parts[0].TrimStart('@'));
                name = Uri.UnescapeDataString(parts[1]);
                if (parts.Length == 3)
                {
                    version = Uri.UnescapeDataString(parts[2]);
                }
            }
            else
            {
                // An unscoped path holds only a name and an optional version, so "a/b/c" returns
                // null.
                if (parts.Length > 2)
                    return null;

                name = Uri.UnescapeDataString(parts[0]);
                if (parts.Length == 2)
                {
                    version = Uri.UnescapeDataString(parts[1]);
                }
            }

            // A leading "-" marks a special segment such as "/-/", not a package name or version.
            if (name.StartsWith("-") || version?.StartsWith("-") == true)
                return null;

            return new PackageInfo(scope, name, version);
        }

        protected static string GetTarballUrl(NpmFeed feed, string scope, string name, string version)
        {
            var url = feed.ProGetBaseUrl;

            if (string.IsNullOrEmpty(scope))
            {
                // With name "lodash" and version "4.17.21", this appends
                // "lodash/-/lodash-4.17.21.tgz".
                url += string.Format("{0}/-/{0}-{1}.tgz", Uri.EscapeUriString(name), Uri.EscapeUriString(version));
            }
            else
            {
                // The scope is data-escaped, while the name and version are URI-escaped.
                url += string.Format("@{0}/{1}/-/{1}-{2}.tgz", Uri.EscapeDataString(scope), Uri.EscapeUriString(name), Uri.EscapeUriString(version));
            }

            return url;
        }

        /// <summary>
        /// Scope is an empty string rather than null for unscoped packages, and Version is null
        /// when the path has no version segment.
        /// </summary>
        protected sealed class PackageInfo
        {
            public PackageInfo(string scope, string name, string version)
            {
                this.Name = name;
                this.Scope = scope;
                this.Version = version;
            }

            public string Name { get; }
            public string Scope { get; }
            public string Version { get; }
        }
    }
}
